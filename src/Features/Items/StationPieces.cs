using System;
using HarmonyLib;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.Items
{
    /// <summary>
    /// The Runic Workbench - the crafting station every rune armor recipe is
    /// pinned to - plus its seven upgrade extensions, all built with the Hammer:
    ///
    ///   Runic_Station - a clone of the vanilla magetable taking
    ///      "$runic_station". Build: 20 Wood, 10 Stone, 2 Hard Antler, at a
    ///      workbench.
    ///
    ///   Runic_Station_Ext - the extensions, each cloned from a vanilla
    ///      workbench or magetable extension and attached to the Runic
    ///      station, each with its own icon and name token:
    ///
    ///        2 Carving Block      FineWood 10 + Bronze 3 + GreydwarfEye 10
    ///        3 Hide Stretcher     ElderBark 10 + Iron 4 + Guck 5
    ///        4 Frost Whetstone    Silver 5 + Obsidian 8 + FreezeGland 4
    ///        5 Linen Scroll Rack  BlackMetal 5 + LinenThread 10 + Needle 5
    ///        6 Galdr Lectern      YggdrasilWood 10 + BlackMarble 10 + Eitr 5
    ///        7 Ember Reliquary    FlametalNew 5 + Blackwood 10 + SulfurStone 5
    ///        8 Northern Rune Loom Gold 6 + MooseHide 4 + SealHide 6
    /// </summary>
    internal static class StationPieces
    {
        internal const string StationToken = "$runic_station";

        /// <summary>
        /// The piece that gets cloned into the Runic station. The workbench below is only where the
        /// station is built.
        /// </summary>
        private const string StationDonor = "piece_magetable";
        private const string BuildStationDonor = "piece_workbench";

        internal sealed class ExtDef
        {
            public int Tier;
            public string Donor;
            public string DisplayName;
            public string[] Items;
            public int[] Amounts;
        }

        /// <summary>
        /// Items and Amounts are parallel arrays. Amounts needs at least as many entries as Items,
        /// or the requirement loop in EnsureExtension throws.
        /// </summary>
        private static ExtDef E(int tier, string donor, string name,
            string[] items, int[] amounts)
        {
            return new ExtDef { Tier = tier, Donor = donor, DisplayName = name,
                                Items = items, Amounts = amounts };
        }

        /// <summary>
        /// Tiers here must stay within 2..8, because AddToHammer walks exactly that range. A tier
        /// outside it would still be cloned and registered, but it would never appear in the
        /// Hammer.
        /// </summary>
        internal static readonly ExtDef[] Extensions =
        {
            E(2, "piece_workbench_ext1", "Carving Block",
              new[] { "FineWood", "Bronze", "GreydwarfEye" }, new[] { 10, 3, 10 }),
            E(3, "piece_workbench_ext2", "Hide Stretcher",
              new[] { "ElderBark", "Iron", "Guck" }, new[] { 10, 4, 5 }),
            E(4, "piece_workbench_ext3", "Frost Whetstone",
              new[] { "Silver", "Obsidian", "FreezeGland" }, new[] { 5, 8, 4 }),
            E(5, "piece_workbench_ext4", "Linen Scroll Rack",
              new[] { "BlackMetal", "LinenThread", "Needle" }, new[] { 5, 10, 5 }),
            E(6, "piece_magetable_ext", "Galdr Lectern",
              new[] { "YggdrasilWood", "BlackMarble", "Eitr" }, new[] { 10, 10, 5 }),
            E(7, "piece_magetable_ext3", "Ember Reliquary",
              new[] { "FlametalNew", "Blackwood", "SulfurStone" }, new[] { 5, 10, 5 }),
            E(8, "piece_magetable_ext4", "Northern Rune Loom",
              new[] { "Gold", "MooseHide", "SealHide" }, new[] { 6, 4, 6 })
        };

        /// <summary>The name token of the extension of the given tier.</summary>
        internal static string ExtToken(int tier)
        {
            // For example, tier 3 gives "$runic_station_ext3", and its description token is
            // "$runic_station_ext3_desc".
            return "$runic_station_ext" + tier;
        }

        /// <summary>The bundled icon file of the extension of the given tier.</summary>
        internal static string ExtIconFile(int tier)
        {
            return "station_ext" + tier + ".png";
        }

        /// <summary>The Runic station piece - null until the pieces exist.</summary>
        internal static CraftingStation Station
        {
            get
            {
                GameObject go = PrefabCloner.Get("Runic_Station");
                return go != null ? go.GetComponent<CraftingStation>() : null;
            }
        }

        /// <summary>Build the station and its extensions once ZNetScene is
        /// up, register them, and put them in the Hammer - safe to call on
        /// every rebuild pass.</summary>
        internal static void Ensure()
        {
            // This returns quietly while the scene or ObjectDB is not ready. A later rebuild pass
            // does the work.
            if (ZNetScene.instance == null || !PrefabCloner.IsObjectDbReady())
            {
                return;
            }
            CraftingStation station = EnsureStation();
            // Extensions are bound to the station, so none are built until it exists.
            if (station == null)
            {
                return;
            }
            foreach (ExtDef d in Extensions)
            {
                EnsureExtension(d, station);
            }
            AddToHammer();
        }

        private static CraftingStation EnsureStation()
        {
            GameObject s = PrefabCloner.CloneScenePrefab(StationDonor, "Runic_Station");
            if (s == null)
            {
                return null;
            }
            Piece piece = s.GetComponent<Piece>();
            CraftingStation station = s.GetComponent<CraftingStation>();
            if (piece == null || station == null)
            {
                Plugin.Log.LogError(
                    "Runic: Feature Lost - Runic station. Donor 'piece_magetable' has no Piece/CraftingStation.");
                return null;
            }
            station.m_name = StationToken;
            piece.m_name = StationToken;
            Sprite icon = ItemIcons.Get("station.png");
            if (icon != null)
            {
                piece.m_icon = icon;
            }
            piece.m_description = "$runic_station_desc";
            piece.m_enabled = true;
            // Cleared so the clone carries no DLC gate over from the donor.
            piece.m_dlc = "";
            // Crafting tab, no biome restriction.
            piece.m_category = Piece.PieceCategory.Crafting;
            piece.m_usage = Piece.UsageTagFlags.Furniture;
            piece.m_onlyInBiome = Heightmap.Biome.None;

            GameObject bench = ZNetScene.instance.GetPrefab(BuildStationDonor);
            // If the workbench prefab is missing, this stays null instead of aborting the station.
            piece.m_craftingStation = bench != null ? bench.GetComponent<CraftingStation>() : null;

            piece.m_resources = ItemKit.Reqs(
                ItemKit.Req("Wood", 20),
                ItemKit.Req("Stone", 10),
                ItemKit.Req("HardAntler", 2)
            );

            StationLook.Dress(s);

            PrefabCloner.RegisterInZNetScene(s);
            return station;
        }

        private static void EnsureExtension(ExtDef d, CraftingStation station)
        {
            // The extension's prefab id comes from RunicIds, and AddToHammer looks it up again
            // through the same call. Both must agree.
            string id = RunicIds.StationExtension(d.Tier);
            GameObject s = PrefabCloner.CloneScenePrefab(d.Donor, id);
            if (s == null)
            {
                return;
            }
            Piece piece = s.GetComponent<Piece>();
            StationExtension ext = s.GetComponent<StationExtension>();
            if (piece == null || ext == null)
            {
                Plugin.Log.LogError(
                    "Runic: Feature Lost - '" + id + "'. Donor '" + d.Donor + "' has no Piece/StationExtension.");
                return;
            }
            piece.m_name = ExtToken(d.Tier);
            Sprite icon = ItemIcons.Get(ExtIconFile(d.Tier));
            if (icon != null)
            {
                piece.m_icon = icon;
            }
            piece.m_description = ExtToken(d.Tier) + "_desc";
            piece.m_enabled = true;
            piece.m_dlc = "";
            piece.m_category = Piece.PieceCategory.Crafting;
            piece.m_usage = Piece.UsageTagFlags.Furniture;
            piece.m_onlyInBiome = Heightmap.Biome.None;

            // Built at, and extending, the Runic station.
            piece.m_craftingStation = station;
            ext.m_craftingStation = station;
            // No stacking.
            ext.m_stack = false;

            // Builds one requirement per item, using the amount at the same index.
            Piece.Requirement[] reqs = new Piece.Requirement[d.Items.Length];
            for (int i = 0; i < d.Items.Length; i++)
            {
                reqs[i] = ItemKit.Req(d.Items[i], d.Amounts[i]);
            }
            piece.m_resources = ItemKit.Reqs(reqs);

            StationLook.Dress(s);

            PrefabCloner.RegisterInZNetScene(s);
        }

        private static void AddToHammer()
        {
            GameObject hammerGo = ObjectDB.instance.GetItemPrefab("Hammer");
            // If the Hammer prefab is missing or destroyed, this yields null and is handled below
            // as "no table".
            PieceTable table = ItemKit.IsAlive(hammerGo)
                ? hammerGo.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces
                : null;
            if (table == null)
            {
                Plugin.Log.LogWarning(
                    "Runic: the Hammer's PieceTable was not found - the Runic station can't be built this session.");
                return;
            }
            AddOne(table, PrefabCloner.Get("Runic_Station"));
            // Must cover the same tiers as Extensions.
            for (int tier = 2; tier <= 8; tier++)
            {
                AddOne(table, PrefabCloner.Get(RunicIds.StationExtension(tier)));
            }
        }

        private static void AddOne(PieceTable table, GameObject piece)
        {
            // A null means that clone failed earlier. The Contains check keeps repeated passes
            // from adding duplicates to the Hammer.
            if (piece == null || table.m_pieces.Contains(piece))
            {
                return;
            }
            table.m_pieces.Add(piece);
            RunicConfig.LogDebug($"Added '{piece.name}' to the Hammer.");
        }
    }
}
