using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalneVio.Core.Spells
{
    /// <summary>
    /// Factory + registry for the runic status effects the auras and impacts apply.
    /// </summary>
    public static class SpellEffects
    {
        /// <summary>
        /// One status effect per asset name for the session. An entry that was destroyed, or that
        /// is of another type than the caller asks for, is replaced in place, so a name never maps
        /// to two live instances.
        /// </summary>
        private static readonly Dictionary<string, StatusEffect> Made = new Dictionary<string, StatusEffect>();
        /// <summary>
        /// Keys carry an "icon:", "fx:" or "net:" prefix, so each kind of missing donor is logged
        /// once per name and the kinds never collide.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        /// <summary>
        /// Build (once) the status effect for <paramref name="assetName"/>, applying <paramref name="configure"/>
        /// the first time. Returns the cached instance thereafter. <c>T</c> lets a caller configure a
        /// <see cref="SE_Stats"/> with a modifier and get it back typed.
        /// </summary>
        public static T Ensure<T>(string assetName, Action<T> configure = null) where T : StatusEffect
        {
            if (string.IsNullOrEmpty(assetName)) throw new ArgumentException("A Runic status effect needs an asset name.", "assetName");

            StatusEffect effect;
            // A destroyed ScriptableObject compares equal to null under Unity's rules, so a cached
            // entry that was unloaded is rebuilt here rather than returned.
            if (!Made.TryGetValue(assetName, out effect) || effect == null || !(effect is T))
            {
                effect = ScriptableObject.CreateInstance<T>();
                effect.name = assetName;
                effect.hideFlags = HideFlags.HideAndDontSave; // survive scene unloads, never show in a hierarchy
                // Safe defaults so a subclass that leaves these unset cannot zero out a stat.
                var stats = effect as SE_Stats;
                if (stats != null)
                {
                    stats.m_healthRegenMultiplier = 1f;
                    stats.m_staminaRegenMultiplier = 1f;
                    stats.m_eitrRegenMultiplier = 1f;
                    stats.m_damageModifier = 1f;
                }
                Made[assetName] = effect;
            }

            // configure runs on every call, for a cached instance as well as a new one, so it must
            // give the same result when repeated.
            if (configure != null) configure((T)effect);
            // Reached on both paths, after configure.
            RunicEffects.Ensure(effect);
            return (T)effect;
        }

        public static StatusEffect Get(string assetName)
        {
            StatusEffect e;
            return assetName != null && Made.TryGetValue(assetName, out e) ? e : null;
        }

        /// <summary>The hash an effect lands under; <c>0</c> for a blank name rather than a throw.</summary>
        public static int Hash(string assetName)
        {
            // The same stable hash that ObjectDB.GetStatusEffect is looked up with in FindIcon and
            // BorrowEffects.
            return string.IsNullOrEmpty(assetName) ? 0 : assetName.GetStableHashCode();
        }

        /// <summary>True once the game has shipped its status effects: ObjectDB and at least one known effect.</summary>
        public static bool VanillaEffectsReady
        {
            get
            {
                // Wet is used only as a probe. Until it resolves, every vanilla lookup fails
                // because of load order, so the warnings below stay quiet.
                return ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectWet) != null;
            }
        }

        /// <summary>
        /// The first icon any of <paramref name="names"/> resolves to. Accepts a status effect name, or an item
        /// (status effect first; else its item icon). <c>null</c> when none resolve.
        /// </summary>
        public static Sprite FindIcon(params string[] names)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || names == null) return null;
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                // A name is tried as a status effect first, and only then as an item prefab.
                StatusEffect e = db.GetStatusEffect(name.GetStableHashCode());
                if (e != null && e.m_icon != null) return e.m_icon;
                GameObject item = db.GetItemPrefab(name);
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                Sprite[] icons = drop != null ? drop.m_itemData?.m_shared?.m_icons : null;
                if (icons != null && icons.Length > 0 && icons[0] != null) return icons[0];
            }
            return null;
        }

        /// <summary>Borrow the first <paramref name="names"/> icon that resolves; leave it alone when none does, or when the effect already has one.</summary>
        public static void BorrowIcon(StatusEffect se, params string[] names)
        {
            if (se == null || se.m_icon != null) return;
            Sprite icon = FindIcon(names);
            if (icon != null) { se.m_icon = icon; return; }
            // Warn only once vanilla effects are loaded, because before that every donor is
            // missing. Warn at most once per effect name.
            if (VanillaEffectsReady && Warned.Add("icon:" + se.name))
                Plugin.Log.LogWarning("Runic: no icon donor [" + string.Join(", ", names ?? new string[0]) + "] for status effect '" + se.name + "'; it will not show on the HUD.");
        }

        /// <summary>
        /// Point <paramref name="se"/> at the start/stop <see cref="EffectList"/>s a named vanilla effect uses.
        /// Leaves <paramref name="se"/> untouched when the effect already has its own visuals, when
        /// it has no vanilla counterpart, or when the game has not loaded that effect yet.
        /// </summary>
        public static void BorrowEffects(StatusEffect se, string vanillaAssetName)
        {
            // Only the start effects are checked, but start and stop are borrowed together as a
            // pair.
            if (se == null || HasEffects(se.m_startEffects) || ObjectDB.instance == null || string.IsNullOrEmpty(vanillaAssetName)) return;
            StatusEffect vanilla = ObjectDB.instance.GetStatusEffect(vanillaAssetName.GetStableHashCode());
            if (vanilla == null)
            {
                if (VanillaEffectsReady && Warned.Add("fx:" + vanillaAssetName))
                    Plugin.Log.LogWarning("Runic: vanilla status effect '" + vanillaAssetName + "' not found; '" + se.name + "' has no start/stop effect.");
                return;
            }
            // The vanilla EffectList objects are shared by reference, not copied. Editing them
            // here would also change the vanilla effect.
            se.m_startEffects = vanilla.m_startEffects;
            se.m_stopEffects = vanilla.m_stopEffects;
        }

        /// <summary>
        /// Collect the named prefabs that carry a <see cref="ZNetView"/> into a <see cref="EffectList"/>. Prefabs lacking one
        /// cannot be instantiated over the network and are skipped.
        /// </summary>
        public static EffectList NetworkedEffects(params string[] prefabNames)
        {
            var list = new List<EffectList.EffectData>();
            // With no ZNetScene, an empty list is returned, never null, and HasEffects reports
            // false for it.
            if (ZNetScene.instance != null && prefabNames != null)
            {
                foreach (string name in prefabNames)
                {
                    GameObject prefab = SpellFx.FindPrefab(name);
                    if (prefab == null) continue;
                    if (prefab.GetComponent<ZNetView>() == null)
                    {
                        if (Warned.Add("net:" + name))
                            Plugin.Log.LogWarning("Runic: '" + name + "' has no ZNetView, so it cannot be a status start effect (skipped).");
                        continue;
                    }
                    list.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_attach = true, m_variant = -1 });
                }
            }
            return new EffectList { m_effectPrefabs = list.ToArray() };
        }

        public static bool HasEffects(EffectList list)
        {
            return list != null && list.m_effectPrefabs != null && list.m_effectPrefabs.Length > 0;
        }
    }
}
