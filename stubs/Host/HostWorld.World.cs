// Stand-in for the world's part: locations (camps, dungeons with their rooms) placed as the world generates them,
// chests, biomes, a creature's level, the player interacting with an object, and what lies around the player.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        partial void AddWorldCommands()
        {
            AddCommand("location", a => SpawnLocation(a[1], At(a, 2), a.Contains("test")));
            AddCommand("chest", a => PlaceChest(a[1], At(a, 2), a.Contains("built"), a.Contains("old")));
            AddCommand("biome", a => SetBiome((Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), a[1], true), At(a, 2), a.Length > 4 ? F(a[4]) : 64f));
            AddCommand("level", a => { FindCharacter(a[1]).SetLevel(int.Parse(a[2], CultureInfo.InvariantCulture)); HostLog.Print("[spawn] " + Describe(FindCharacter(a[1])) + " level " + a[2]); });
            AddCommand("interact", a => Interact(a.Length > 1 ? a[1] : ""));
            Localization.instance.AddWord("KEY_Use", "E");
            AddCommand("objects", a => { foreach (string line in Objects(a.Length > 1 ? F(a[1]) : 40f)) HostLog.Print(line); });
        }

        // "X Z" at that index, else the player's position.
        Vector3 At(string[] a, int i) =>
            a.Length > i + 1 && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? new Vector3(x, 0f, F(a[i + 1])) : Player.transform.position;

        /// <summary>Places a location as the world generator does (or as the dev console's test spawn does).</summary>
        public void SpawnLocation(string name, Vector3 at, bool test)
        {
            ZoneSystem.ZoneLocation location = ZoneSystem.instance.GetLocation(name);
            if (location == null) { HostLog.Print("[host] unknown location: " + name); return; }
            if (test) ZoneSystem.instance.TestSpawnLocation(name, at);
            else ZoneSystem.instance.SpawnLocation(location, 0, at, Quaternion.identity, ZoneSystem.SpawnMode.Full, null, false);
            HostLog.Print(string.Format(CultureInfo.InvariantCulture, "[location] {0} at ({1:0.#}, {2:0.#}){3}", name, at.x, at.z, test ? " (test)" : ""));
            foreach (Room room in Resources.FindObjectsOfTypeAll<Room>().Where(r => r.gameObject.activeInHierarchy && r.transform.parent.position == at))
                HostLog.Print("[room] " + Utils.GetPrefabName(room.gameObject) + " at " + Place(room.transform.position));
            Tick(1);
        }

        /// <summary>A chest as the world holds it: new, built by the player (its creator set), or one that was filled
        /// before the mod was added (its ZDO already filled, the mod's marks absent).</summary>
        public Container PlaceChest(string prefab, Vector3 at, bool built, bool old)
        {
            GameObject go;
            if (old)
            {
                ZDO zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
                zdo.Set(ZDOVars.s_addedDefaultItems, true);
                Tick(1);
                go = ZNetScene.instance.FindInstance(zdo.m_uid);
            }
            else go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            ZNetView view = go.GetComponent<ZNetView>();
            if (built) view.GetZDO().Set(ZDOVars.s_creator, Player.GetPlayerID());
            HostLog.Print("[chest] " + prefab + " at " + Place(at) + (built ? " built by " + Player.GetPlayerName() : old ? " (from before the mod)" : ""));
            return go.GetComponent<Container>();
        }

        public void SetBiome(Heightmap.Biome biome, Vector3 at, float radius)
        {
            WorldGenerator.instance.SetBiome(at, radius, biome);
            HostLog.Print(string.Format(CultureInfo.InvariantCulture, "[biome] {0} within {1:0.#} m of ({2:0.#}, {3:0.#})", biome, radius, at.x, at.z));
        }

        /// <summary>The player looks at the nearest object whose name starts so (any reach) and presses Use.</summary>
        public void Interact(string name)
        {
            Vector3 me = Player.transform.position;
            MonoBehaviour target = Live().Where(v => v.GetComponent<Interactable>() != null && v.name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(v => Vector3.Distance(v.transform.position, me)).FirstOrDefault();
            if (target == null) { HostLog.Print("[host] nothing to use: " + name); return; }
            if (target.GetComponent<Hoverable>() is Hoverable hover) HostLog.Print("[hover] " + Localization.instance.Localize(hover.GetHoverText()));
            target.GetComponent<Interactable>().Interact(Player, false, false);
            Tick(3);
        }

        /// <summary>The networked objects around the player that are not characters: what they are, where, what they show.</summary>
        public string[] Objects(float radius)
        {
            Vector3 me = Player.transform.position;
            return Live().Where(v => v.GetComponent<global::Character>() == null && Vector3.Distance(v.transform.position, me) <= radius)
                .Select(v =>
                {
                    ItemDrop item = v.GetComponent<ItemDrop>();
                    Hoverable hover = v.GetComponent<Hoverable>();
                    return "[object] " + Utils.GetPrefabName(v.gameObject) + (item != null ? " x" + item.m_itemData.m_stack : "") + " at " + Place(v.transform.position)
                        + (hover != null ? ": " + Localization.instance.Localize(hover.GetHoverText()) : "");
                }).ToArray();
        }

        static System.Collections.Generic.IEnumerable<ZNetView> Live() =>
            Resources.FindObjectsOfTypeAll<ZNetView>().Where(v => v.gameObject.activeInHierarchy && v.IsValid());

        static string Place(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", p.x, p.y, p.z);
    }
}
