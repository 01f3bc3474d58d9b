using UnityEngine;

namespace CalneVio.Core
{
    /// <summary>
    /// Moonforges: wearing a full moonforged set tips a class, and the class answers with a modest spell bonus.
    /// The set is recognised by IDENTITY - every moonforged piece names its moonforge in its vanilla m_setName
    /// ("Runic_Paladin"), which the game already shows in the item tooltip - never by generic set size, so we never
    /// touch another mod's sets. The bonuses are deterministic: a Mage is ready a fifth sooner and casts 15%
    /// stronger, a SpellSword needs one less strike per charge and bursts a quarter harder, a Paladin's ally
    /// radius and shield bursts grow. Balance lives here in one file.
    /// </summary>
    public static class ClassBonuses
    {
        // The vanilla set name a class's moonforged pieces carry.
        public static string SetName(RunicClass c)
        {
            // None gives "", which never matches, because Worn requires the "Runic_" prefix.
            return c == RunicClass.None ? "" : "Runic_" + c.ToString();
        }

        // The class the worn moonforge names. Reads the items themselves, never cached flags: the player may swap
        // a slot any time and stale flags would leave the bonus on for a naked chest. The set counts only when
        // helmet, chest and legs all carry a moonforge of the SAME class - three pieces naming three different
        // moonforges are a coincidence, and a coincidence buys nothing.
        public static RunicClass Worn(Humanoid h)
        {
            if (h == null)
            {
                return RunicClass.None;
            }

            string helm = h.m_helmetItem?.m_shared?.m_setName;
            if (string.IsNullOrEmpty(helm) || !helm.StartsWith("Runic_"))
            {
                return RunicClass.None;
            }

            // A missing chest or leg piece compares as null against the helmet's name, so the set
            // fails.
            if (h.m_chestItem?.m_shared?.m_setName != helm || h.m_legItem?.m_shared?.m_setName != helm)
            {
                return RunicClass.None;
            }

            // A "Runic_" name outside the three classes still returns None.
            return helm == SetName(RunicClass.SpellSword) ? RunicClass.SpellSword
                 : helm == SetName(RunicClass.Paladin) ? RunicClass.Paladin
                 : helm == SetName(RunicClass.Mage) ? RunicClass.Mage
                 : RunicClass.None;
        }

        // The same answer, read from a character's synced ZDO instead of its worn items. On the server the local
        // Player is the host's own, so the class is read back from the equipped item hashes the caster's ZDO holds.
        public static RunicClass WornFromZdo(ZDO character)
        {
            // ObjectDB is needed to turn the item hashes back into set names.
            if (character == null || !character.IsValid() || ObjectDB.instance == null)
            {
                return RunicClass.None;
            }

            string helm = SetNameOf(character.GetInt(ZDOVars.s_helmetItem, 0));
            if (string.IsNullOrEmpty(helm) || !helm.StartsWith("Runic_"))
            {
                return RunicClass.None;
            }

            if (SetNameOf(character.GetInt(ZDOVars.s_chestItem, 0)) != helm
                || SetNameOf(character.GetInt(ZDOVars.s_legItem, 0)) != helm)
            {
                return RunicClass.None;
            }

            return FromSetName(helm);
        }

        // The item's set name, read from the prefab ObjectDB holds for that hash. Null when the hash matches no item.
        private static string SetNameOf(int itemHash)
        {
            // 0 is an empty slot.
            if (itemHash == 0)
            {
                return null;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop?.m_itemData?.m_shared?.m_setName;
        }

        // The three moonforges' set names back to their class (the value, not SetName's concatenation).
        private static RunicClass FromSetName(string setName)
        {
            // These literals must equal what SetName produces. Renaming an enum member changes
            // SetName but not this map.
            return setName == "Runic_SpellSword" ? RunicClass.SpellSword
                 : setName == "Runic_Paladin" ? RunicClass.Paladin
                 : setName == "Runic_Mage" ? RunicClass.Mage
                 : RunicClass.None;
        }

        // Multiplier on cooldown (lower = ready sooner): a Mage is ready a fifth sooner.
        public static float CooldownMultiplier(Humanoid h)
        {
            return CooldownMultiplier(Worn(h));
        }

        // The same answer from an already-read class.
        public static float CooldownMultiplier(RunicClass c)
        {
            // A 10 s cooldown becomes 8 s.
            return c == RunicClass.Mage ? 0.8f : 1f;
        }

        // Mage: spell power 15% stronger.
        public static float SpellPowerMultiplier(Humanoid h)
        {
            // Each of these helpers re-reads the worn items. Use CooldownMultiplier(RunicClass)
            // when one class read already exists.
            return Worn(h) == RunicClass.Mage ? 1.15f : 1f;
        }

        // SpellSword: one strike fewer on the charge threshold.
        public static int ChargeHitReduction(Humanoid h)
        {
            return Worn(h) == RunicClass.SpellSword ? 1 : 0;
        }

        // SpellSword: bursts hit a quarter harder.
        public static float BurstMultiplier(Humanoid h)
        {
            return Worn(h) == RunicClass.SpellSword ? 1.25f : 1f;
        }

        // Paladin: wider ally auras (Radius x 1.5), shield bursts hit harder (x1.4).
        public static float AllyRadiusMultiplier(Humanoid h)
        {
            return Worn(h) == RunicClass.Paladin ? 1.5f : 1f;
        }

        public static float ShieldBurstMultiplier(Humanoid h)
        {
            return Worn(h) == RunicClass.Paladin ? 1.4f : 1f;
        }
    }
}
