using BepInEx;

namespace CalneVio.Core
{
    // Runes inscribed on items and the spellbook's loadout, both kept in the item's customData.
    public static class ItemRunes
    {
        public const int LoadoutSlots = 4;

        // The rune an item carries, or null.
        public static RuneDef GetInscription(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null)
            {
                return null;
            }

            // An id the catalog no longer knows reads as null. Such an item counts as uninscribed
            // and can be inscribed again, overwriting the stale id.
            return item.m_customData.TryGetValue("calnevio.inscription", out string id) ? RuneCatalog.Get(id) : null;
        }

        public static bool IsInscribed(ItemDrop.ItemData item)
        {
            return GetInscription(item) != null;
        }

        // An item takes one rune only, and only one it may carry.
        public static bool Inscribe(ItemDrop.ItemData item, string runeId)
        {
            RuneDef rune = RuneCatalog.Get(runeId);
            // The catalog lookup comes first, so an unknown id fails the same way as an already
            // inscribed item.
            if (item == null || rune == null || IsInscribed(item) || !CanInscribeWith(item, rune))
            {
                return false;
            }

            item.m_customData["calnevio.inscription"] = runeId;
            return true;
        }

        public static bool IsArmor(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                    return true;
                default:
                    return false;
            }
        }

        // A rune can be inscribed on this item: a known rune, an inscribable item, and, on armor,
        // a rune fit for armor.
        public static bool CanInscribeWith(ItemDrop.ItemData item, RuneDef rune)
        {
            // This does not check for an existing inscription. Inscribe adds that check.
            return rune != null
                && RuneCatalog.Available(rune)
                && CanBeInscribed(item)
                && (!IsArmor(item) || rune.ArmorOk);
        }

        // Items that can carry a rune: weapons, shields and bows (but not staves), and armor pieces.
        // Everything else cannot.
        public static bool CanBeInscribed(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Bow:
                    // Staves are excluded by animation state, whatever their item type says.
                    return item.m_shared.m_animationState != ItemDrop.ItemData.AnimationState.Staves;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                    return true;
                default:
                    return false;
            }
        }

        // True for the bag item itself (and only that item).
        public static bool IsSpellbook(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == "Runic_Spellbook";
        }

        // The spellbook worn in the trinket slot, or null.
        public static ItemDrop.ItemData EquippedSpellbook(Humanoid humanoid)
        {
            ItemDrop.ItemData worn = humanoid?.m_trinketItem;
            return IsSpellbook(worn) ? worn : null;
        }

        // The loadout is one comma-separated customData value, so saved books carry it across sessions.
        public static string[] GetLoadout(ItemDrop.ItemData book)
        {
            // The result always has four entries, with "" marking an empty slot.
            string[] slots = new string[LoadoutSlots];
            for (int i = 0; i < LoadoutSlots; i++)
            {
                slots[i] = "";
            }

            if (book?.m_customData == null)
            {
                return slots;
            }

            // One CSV value, saved with the book: the bag holds four runes.
            if (!book.m_customData.TryGetValue("calnevio.loadout", out string value) || string.IsNullOrEmpty(value))
            {
                return slots;
            }

            string[] parts = value.Split(',');
            for (int i = 0; i < LoadoutSlots && i < parts.Length; i++)
            {
                // Unknown ids become empty slots, and parts past the fourth are ignored.
                slots[i] = RuneCatalog.Get(parts[i]) != null ? parts[i] : "";
            }

            return slots;
        }

        public static void SetLoadoutSlot(ItemDrop.ItemData book, int slot, string runeId)
        {
            if (book == null || slot < 0 || slot >= LoadoutSlots)
            {
                return;
            }

            string[] slots = GetLoadout(book);
            // An unknown runeId clears the slot.
            slots[slot] = RuneCatalog.Get(runeId) != null ? runeId : "";

            // A rune may stand in one place only: taking a slot evicts that rune from any other.
            for (int i = 0; i < LoadoutSlots; i++)
            {
                // Empty slots never evict each other. Setting slot 2 to A in [A,B,,] gives
                // [,B,A,].
                if (i != slot && slots[i] == slots[slot] && slots[slot] != "")
                {
                    slots[i] = "";
                }
            }

            // A rune id containing a comma would split across slots on the next read.
            book.m_customData["calnevio.loadout"] = string.Join(",", slots);
        }
    }
}
