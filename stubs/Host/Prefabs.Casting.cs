// Stand-in for the game's prefabs casting looks up: the staves whose icons the aett skills borrow (art is blank), and
// the engine's built-in particle shader the rune visuals are made with.
using UnityEngine;

namespace RunicHost
{
    public static partial class Prefabs
    {
        static partial void AddCastingPrefabs(ObjectDB db, ZNetScene scene)
        {
            if (Shader.Find("Particles/Standard Unlit") == null) new Shader("Particles/Standard Unlit", "_MainTex", "_Color", "_EmissionColor");
            foreach (string staff in new[] { "StaffLightning", "StaffIceShards", "StaffShield" })
            {
                GameObject go = Item(staff, "$item_" + staff.ToLowerInvariant(), ItemDrop.ItemData.ItemType.TwoHandedWeapon);
                go.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { new Sprite { name = staff } };
                db.m_items.Add(go);
            }
        }
    }
}
