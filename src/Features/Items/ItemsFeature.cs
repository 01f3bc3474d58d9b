using System.Linq;
using CalneVio.Core;

namespace CalneVio.Features.Items
{
    /// <summary>Spellbook, rune tablets, shards, class armor and the Runic station.</summary>
    public sealed class ItemsFeature : IRunicFeature
    {
        public string Name { get { return "Items"; } }
        public System.Type[] PatchTypes { get { return new[] { typeof(TabletUse) }; } }

        public void Init()
        {
            // Bound first, because every stage and the Changed handler below read these entries.
            ItemsConfig.Bind();
            BasicItems.BuildLookup();
            // Text is added once at init, for every rune in the catalog and every tier.
            ItemsText.AddAll();
            RunicRegistry.AddItemStage("Items: armor set effects", ArmorSets.EnsureEffects);
            RunicRegistry.AddItemStage("Items: spellbook, tablets, shards", BasicItems.Ensure);
            RunicRegistry.AddItemStage("Items: class armor", ArmorSets.EnsureItems);
            // The recipes point at the Runic station, inert until the station exists ...
            RunicRegistry.AddItemStage("Items: station recipes", StationRecipes.Ensure);
            // ... so once the station exists, link it ...
            RunicRegistry.AddSceneStage("Items: Runic station + extensions", StationPieces.Ensure);
            // ... and re-run the recipes, which now find it.
            RunicRegistry.AddSceneStage("Items: station recipes (after station)", StationRecipes.Ensure);
            // Tablets and shards drop in the world, so they join ZNetScene once it is up.
            RunicRegistry.AddSceneStage("Items: tablets and shards as world items", BasicItems.Ensure);
            // Config values may change after the stages ran, e.g. from the server;
            // re-apply on change.
            ItemsConfig.Changed += () => { ArmorSets.ReapplyAll(); StationRecipes.Ensure(); };
        }
    }
}
