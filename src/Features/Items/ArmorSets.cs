/*
 * Defines the class armor pieces (three classes, four tiers, helmet, chest and legs), clones their
 * donor items into new prefabs, and keeps the clones' stats, set bonus and look in step with
 * config. The static list of piece definitions drives every pass. EnsureEffects fills the
 * per-class set-effect cache, which Apply reads when it assigns each piece's set status effect, so
 * it must run before EnsureItems or ReapplyAll for the bonus to attach. EnsureItems creates or
 * reuses each clone, dresses only new ones and applies stats every time. ReapplyAll repeats just
 * the stat pass on clones that already exist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using CalneVio.Core;
using UnityEngine;

namespace CalneVio.Features.Items
{
    /// <summary>
    /// The class armor pieces (Mage / SpellSword / Paladin × 4 tiers × helmet, chest, legs). Each piece clones donor gear
    /// (the clone is what's crafted and equipped) and carries that class's set status effect, so wearing the full set keeps the
    /// class bonus active. Piece tints and the shared status effects are built here; the model swap lives in <see cref="ArmorLook"/>.
    /// </summary>
    internal static class ArmorSets
    {
        /// <summary>
        /// BuildDefs casts the column index 0..2 to this enum, so the order Helmet, Chest, Legs
        /// must match the donor table's column order.
        /// </summary>
        internal enum Slot { Helmet, Chest, Legs, Back }

        /// <summary>
        /// One armor piece; its prefab id and text tokens are derived from Class, Tier and Slot on
        /// each read.
        /// </summary>
        internal sealed class ArmorDef
        {
            public RunicClass Class;
            public int Tier;               // 1-4
            public Slot Slot;
            public string Donor;          // ObjectDB item the look comes from
            public string StatDonor;      // ObjectDB item the stats come from; differs from Donor where a T4 look is overridden
            public string Prefab => RunicIds.Armor(Class, Tier, Slot.ToString());
            /// <summary>
            /// For example, SpellSword tier 2 chest gives "$runic_armor_spellsword_t2_chest".
            /// </summary>
            public string NameToken => $"$runic_armor_{Class.ToString().ToLowerInvariant()}_t{Tier}_{Slot.ToString().ToLowerInvariant()}";
            /// <summary>
            /// One description token per class, shared by all tiers and slots, e.g.
            /// "$runic_armor_paladin_desc", matching the entries in AddWords.
            /// </summary>
            public string DescToken => $"$runic_armor_{Class.ToString().ToLowerInvariant()}_desc";
            /// <summary>
            /// No tier maps to station level 2.
            /// </summary>
            public int MinStationLevel => Tier == 1 ? 1 : Tier + 1;   // T1 → Lv1; T2 → Lv3; T3 → Lv4; T4 → Lv5
            /// <summary>
            /// Gives shard tiers 2, 4, 6 and 8 for tiers 1 to 4.
            /// </summary>
            public int ShardTier => Tier == 4 ? 8 : Tier * 2;
        }

        /// <summary>
        /// Iteration order here sets the order of All and of the effects built in EnsureEffects.
        /// </summary>
        private static readonly RunicClass[] Classes = { RunicClass.Mage, RunicClass.SpellSword, RunicClass.Paladin };

        /// <summary>
        /// Indexed as Donors[class][tier - 1][slot ordinal]; these names supply both look and stats
        /// unless T4LookDonors overrides the look.
        /// </summary>
        private static readonly Dictionary<RunicClass, string[][]> Donors = new Dictionary<RunicClass, string[][]>
        {   // per class: [tier-1..4][helmet, chest, legs]
            [RunicClass.Mage] = new[] {
                new[] { "HelmetTrollLeather",   "ArmorTrollLeatherChest",     "ArmorTrollLeatherLegs" },
                new[] { "HelmetFenring",        "ArmorFenringChest",          "ArmorFenringLegs" },
                new[] { "HelmetMage_Ashlands",  "ArmorMageChest_Ashlands",    "ArmorMageLegs_Ashlands" },
                new[] { "HelmetDNMage",         "ArmorDeepNorthMageChest",    "ArmorDeepNorthMagelegs" }, },
            [RunicClass.SpellSword] = new[] {
                new[] { "HelmetRoot",           "ArmorRootChest",             "ArmorRootLegs" },
                new[] { "HelmetDrake",          "ArmorWolfChest",             "ArmorWolfLegs" },
                new[] { "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest","ArmorAshlandsMediumlegs" },
                new[] { "HelmetDNMediumHood",   "ArmorDeepNorthMediumChest",  "ArmorDeepNorthMediumlegs" }, },
            [RunicClass.Paladin] = new[] {
                new[] { "HelmetBronze",         "ArmorBronzeChest",           "ArmorBronzeLegs" },
                new[] { "HelmetPadded",         "ArmorPaddedCuirass",         "ArmorPaddedGreaves" },
                new[] { "HelmetFlametal",       "ArmorFlametalChest",         "ArmorFlametalLegs" },
                new[] { "HelmetDNHeavy",        "ArmorDeepNorthHeavyChest",   "ArmorDeepNorthHeavylegs" }, }
        };

        /// <summary>Per-class T4 look donors for chest + legs; the stats stay those of the tier-4 entry in
        /// <see cref="Donors"/>. The helmet keeps its own look.</summary>
        private static readonly Dictionary<RunicClass, string[]> T4LookDonors = new Dictionary<RunicClass, string[]>
        {
            [RunicClass.Mage]    = new[] { "ArmorMageChest",       "ArmorMageLegs" },
            [RunicClass.Paladin] = new[] { "ArmorCarapaceChest",   "ArmorCarapaceLegs" },
        };

        /// <summary>
        /// Built once at type initialisation: 3 classes × 4 tiers × 3 slots = 36 definitions,
        /// ordered by class, then tier, then slot.
        /// </summary>
        internal static readonly List<ArmorDef> All = BuildDefs();

        private static List<ArmorDef> BuildDefs()
        {
            var list = new List<ArmorDef>();
            foreach (var c in Classes)
                for (int t = 1; t <= 4; t++)
                    for (int s = 0; s < 3; s++)
                    {
                        string statDonor = Donors[c][t - 1][s];
                        // Only tier-4 chest and legs can take an override, with s - 1 mapping
                        // chest to 0 and legs to 1. Mage tier 4 chest: stats from
                        // "ArmorDeepNorthMageChest", look from "ArmorMageChest". SpellSword has no
                        // entry, so its donor equals its stat donor.
                        string donor = (t == 4 && s > 0 && T4LookDonors.TryGetValue(c, out var t4) ? t4[s - 1] : statDonor);
                        list.Add(new ArmorDef { Class = c, Tier = t, Slot = (Slot)s, Donor = donor, StatDonor = statDonor });
                    }
            return list;
        }

        /// <summary>
        /// Per-class set effects, filled by EnsureEffects and read by Apply.
        /// </summary>
        private static readonly Dictionary<RunicClass, StatusEffect> SetEffects = new Dictionary<RunicClass, StatusEffect>();

        internal static string SetEffectName(RunicClass c) => RunicIds.SetEffect(c);

        private static string SetEffectToken(RunicClass c) => "$runic_se_set_" + c.ToString().ToLowerInvariant();

        /// <summary>
        /// Recreates a class effect when it is missing or ItemKit.IsAlive rejects it, then rewrites
        /// its text fields and icon on every call.
        /// </summary>
        internal static void EnsureEffects()
        {
            foreach (var c in Classes)
            {
                if (!SetEffects.TryGetValue(c, out var se) || !ItemKit.IsAlive(se))
                {
                    se = ScriptableObject.CreateInstance<StatusEffect>();
                    se.name = SetEffectName(c);
                    // HideAndDontSave keeps the runtime-made effect out of the hierarchy, out of
                    // saving and out of unused-asset unloading.
                    se.hideFlags = HideFlags.HideAndDontSave;
                    SetEffects[c] = se;
                }
                se.m_name = SetEffectToken(c);
                se.m_tooltip = SetEffectToken(c) + "_tooltip";
                se.m_ttl = 0f;
                // Prefers the tier-1 helmet's icon from ArmorLook. Failing that, an icon already
                // set is kept; only when there is none is the first icon of the tier-1 helmet
                // donor used (for Mage, "HelmetTrollLeather").
                var sprite = ArmorLook.IconFor(RunicIds.Armor(c, 1, Slot.Helmet.ToString()));
                if (sprite != null) se.m_icon = sprite;
                else if (se.m_icon == null)
                {
                    var icons = ItemKit.DonorShared(Donors[c][0][0])?.m_icons;
                    if (icons != null && icons.Length > 0) se.m_icon = icons[0];
                }
                RunicEffects.Ensure(se);
            }
        }

        /// <summary>
        /// Runs the full pipeline for every piece: reuse or clone, dress if new, apply stats, apply
        /// the look, register.
        /// </summary>
        internal static void EnsureItems()
        {
            foreach (var d in All)
            {
                var clone = PrefabCloner.Get(d.Prefab);
                bool isNew = clone == null;
                // Cloning starts from the look donor; the stat donor is only read later in Apply.
                if (isNew) clone = PrefabCloner.CloneItem(d.Donor, d.Prefab);
                // A piece whose clone cannot be made is skipped; the remaining pieces are still
                // processed.
                if (clone == null) continue;
                // Dressing runs only on a fresh clone because Tint multiplies the current material
                // colour, so a second pass would darken an existing clone again.
                if (isNew) Dress(d, clone);
                Apply(d, clone);
                ArmorLook.Apply(d, clone, TintFor(d.Class));
                PrefabCloner.RegisterInObjectDb(clone);
            }
        }

        /// <summary>Re-apply the gameplay edits to the live clones.</summary>
        internal static void ReapplyAll()
        {
            if (!PrefabCloner.IsObjectDbReady()) return;              // clones only exist once the item DB is built
            // Pieces with no clone yet are skipped; this pass never creates clones.
            foreach (var d in All)
            {
                var clone = PrefabCloner.Get(d.Prefab);
                if (clone != null) Apply(d, clone);
            }
        }

        /// <summary>Armor scales with the class armor multiplier; weight, durability, movement, quality and damage
        /// modifiers mirror the stat donor. Where the look donor differs, the clone first takes the stat donor's
        /// gameplay fields.</summary>
        private static void Apply(ArmorDef d, GameObject clone)
        {
            // Stats come from the stat donor's shared data. If it cannot be found, the clone is
            // left unchanged.
            var stat = ItemKit.DonorShared(d.StatDonor);
            if (stat == null) return;
            // Only the overridden tier-4 Mage and Paladin chest and legs reach this. The bulk copy
            // runs first so the explicit assignments below win over copied values.
            if (d.StatDonor != d.Donor) CopyGameplay(d.StatDonor, stat, clone);
            var sh = ItemKit.PrepareItem(clone, d.NameToken, d.DescToken);
            if (sh == null) return;
            // Example: stat donor armor 20 and per-level 2 with multiplier 1.5 give 30 and 3.
            float mult = ItemsConfig.ArmorMultiplier(d.Class);
            sh.m_armor             = stat.m_armor * mult;
            sh.m_armorPerLevel     = stat.m_armorPerLevel * mult;
            sh.m_weight            = stat.m_weight;
            sh.m_useDurability     = stat.m_useDurability;
            sh.m_maxDurability     = stat.m_maxDurability;
            sh.m_durabilityPerLevel= stat.m_durabilityPerLevel;
            sh.m_movementModifier  = stat.m_movementModifier;
            sh.m_maxQuality        = stat.m_maxQuality;
            // Only Mage pieces add the configured eitr bonus on top of the donor's modifier.
            sh.m_eitrRegenModifier = stat.m_eitrRegenModifier + (d.Class == RunicClass.Mage ? ItemsConfig.MageEitrRegenBonus.Value : 0f);
            // A fresh list, so later edits to the clone's modifiers leave the donor's list alone;
            // a null donor list becomes empty.
            sh.m_damageModifiers   = stat.m_damageModifiers != null ? new List<HitData.DamageModPair>(stat.m_damageModifiers) : new List<HitData.DamageModPair>();
            // Every tier of a class gets the same set name, so the three slots may come from
            // different tiers and still count as one set of size 3.
            sh.m_setName           = ClassBonuses.SetName(d.Class);
            sh.m_setSize           = 3;
            var se = SetEffects.TryGetValue(d.Class, out var found) ? found : null;
            // If EnsureEffects has not run, or the cached effect is no longer alive, the piece
            // carries no set effect.
            sh.m_setStatusEffect   = ItemKit.IsAlive(se) ? se : null;
            if (d.Slot == Slot.Helmet) sh.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
        }

        /// <summary>Copies every non-look field of the stat donor onto the clone (lists copied, not shared) and takes
        /// the stat donor's durability.</summary>
        private static void CopyGameplay(string statDonor, ItemDrop.ItemData.SharedData from, GameObject clone)
        {
            var drop = clone.GetComponent<ItemDrop>();
            var localStat = drop != null ? drop.m_itemData?.m_shared : null;
            // Returns when there is nothing to copy into, nothing to copy from, or when the clone
            // still shares the donor's SharedData instance.
            if (localStat == null || from == null || localStat == from) return;
            foreach (var f in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (LookFields.Contains(f.Name)) continue;
                object value = f.GetValue(from);
                // Non-array lists are rebuilt as a new instance of the same type from the donor's
                // items. Arrays and other references are assigned as they are.
                if (value is System.Collections.IList list && !(value is Array))
                    value = Activator.CreateInstance(value.GetType(), list);
                f.SetValue(localStat, value);
            }
            // Durability lives on the per-item ItemData rather than on SharedData, so it is read
            // from the stat donor's ObjectDB prefab. Here drop cannot be null, because the guard
            // above required its shared data.
            var statPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(statDonor) : null;
            var statDrop = statPrefab != null ? statPrefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (statDrop != null) drop.m_itemData.m_durability = statDrop.m_durability;
        }

        // fields that keep the look donor's values
        private static readonly HashSet<string> LookFields = new HashSet<string>
        {
            "m_name", "m_description", "m_subtitle", "m_icons", "m_armorMaterial", "m_variants",
            "m_hoverOffset", "m_centerCamera", "m_itemStandOffsets", "m_helmetHideHair", "m_helmetHideBeard",
            "m_helmetHairSettings", "m_helmetBeardSettings", "m_dlc"
        };

        /// <summary>
        /// Indexed directly by Tier, 1 to 4.
        /// </summary>
        private static readonly string[] TierWord = { "", "Runebound", "Frostrune", "Emberrune", "Deeprune" };

        /// <summary>
        /// When true, Dress and Tint return at once and the clone keeps its donor look.
        /// </summary>
        private static bool Headless => ArmorLook.Headless;

        /// <summary>per-class tint as a material multiply: Mage cool, SpellSword pale-mint, Paladin warm. A spec
        /// colour takes the class's place when one is set.</summary>
        internal static Color TintFor(RunicClass c)
        {
            // A tint from ArmorSpec takes precedence over the built-in class colours.
            var spec = ArmorSpec.Tint(c);
            if (spec.HasValue) return spec.Value;
            switch (c) {
                case RunicClass.Mage:       return new Color(0.74f, 0.84f, 1f);
                case RunicClass.SpellSword: return new Color(0.82f, 1f, 0.9f);
                default:                    return new Color(1f, 0.93f, 0.76f); // Paladin: warm
            }
        }

        /// <summary>Helmets try the model swap and fall back to a tint; chest + legs get the extras and the model swap.</summary>
        private static void Dress(ArmorDef d, GameObject clone)
        {
            if (Headless) return;
            if (d.Slot == Slot.Helmet)
            {
                // A helmet gets the colour tint only when ArmorModels.Dress reports that the model
                // swap did not happen.
                if (!ArmorModels.Dress(d, clone))
                    Tint(clone, d);
            }
            else
            {
                // Chest and legs get the extras with the class tint, then the model swap, whose
                // result is not checked and has no tint fallback.
                ArmorLook.DressExtras(d, clone, TintFor(d.Class));
                ArmorModels.Dress(d, clone);
            }
        }

        /// <summary>Cosmetic only: stores tinted material instances, never mutates a shared asset; a failure here
        /// leaves the donor look intact.</summary>
        internal static void Tint(GameObject clone, ArmorDef d)
        {
            if (Headless) return;
            try
            {
                Color c = TintFor(d.Class);
                // Passing true includes renderers on inactive children.
                foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    // sharedMaterials returns a copy of the array, so edits only take effect once
                    // it is assigned back below.
                    var shared = r.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < shared.Length; i++)
                    {
                        if (shared[i] == null || !shared[i].HasProperty("_Color")) continue;
                        var mat = new Material(shared[i]) { name = shared[i].name + "_runic" };  // never edit the shared asset
                        // A component-wise multiply: white (1, 1, 1) with the Mage tint gives
                        // (0.74, 0.84, 1); mid-grey 0.5 gives (0.37, 0.42, 0.5).
                        mat.SetColor("_Color", shared[i].GetColor("_Color") * c);
                        // Emission is tinted only when the material already has emission switched
                        // on.
                        if (mat.HasProperty("_EmissionColor") && mat.IsKeywordEnabled("_EMISSION"))
                            mat.SetColor("_EmissionColor", mat.GetColor("_EmissionColor") * c);
                        shared[i] = mat;
                        changed = true;
                    }
                    // Renderers with no tintable material are left untouched.
                    if (changed) r.sharedMaterials = shared;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Runic: could not tint '{d.Prefab}' (cosmetic; it keeps the donor look). Reason: {e.Message}");
            }
        }

        /// <summary>
        /// Legs fall into the last branch of each case. Paladin chest gives "Breastplate";
        /// SpellSword helmet gives "Helm".
        /// </summary>
        private static string SlotWord(RunicClass c, Slot s)
        {
            switch (c)
            {
                case RunicClass.Mage:       return s == Slot.Chest ? "Robe"       : s == Slot.Helmet ? "Hood" : "Leggings";
                case RunicClass.SpellSword: return s == Slot.Chest ? "Tunic"      : s == Slot.Helmet ? "Helm" : "Breeches";
                default:                    return s == Slot.Chest ? "Breastplate": s == Slot.Helmet ? "Helm" : "Greaves";
            }
        }

        internal static void AddWords()
        {
            foreach (var d in All)
                RunicWords.Add(d.NameToken, $"{TierWord[d.Tier]} {d.Class} {SlotWord(d.Class, d.Slot)}");
            RunicWords.Add("$runic_armor_mage_desc",       "Light runic armor, woven for spell-casters. Wear a full Mage set (helmet, chest, legs; any tier) for shorter spell cooldowns and stronger spells.");
            RunicWords.Add("$runic_armor_spellsword_desc", "Medium runic armor for those who fight with inscribed steel. Wear a full SpellSword set (any tier) to build Runic Charge faster and hit harder with bursts.");
            RunicWords.Add("$runic_armor_paladin_desc",    "Heavy runic armor for the group's shield. Wear a full Paladin set (any tier) for a wider reach on ally spells and stronger shield bursts.");
            // Name and tooltip keys follow SetEffectToken plus "_tooltip", so they must stay in
            // step with EnsureEffects.
            RunicWords.Add("$runic_se_set_mage",           "Mage");
            RunicWords.Add("$runic_se_set_mage_tooltip",   "Runic set: shorter spell cooldowns, stronger spells.");
            RunicWords.Add("$runic_se_set_spellsword",     "SpellSword");
            RunicWords.Add("$runic_se_set_spellsword_tooltip", "Runic set: Runic Charge builds faster, bursts hit harder.");
            RunicWords.Add("$runic_se_set_paladin",        "Paladin");
            RunicWords.Add("$runic_se_set_paladin_tooltip","Runic set: bigger ally spell radius, stronger shield bursts.");
        }
    }
}
