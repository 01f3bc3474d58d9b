/*
 * Plugs the World feature into the feature system: it lists its Harmony patch classes, binds its
 * config and words, queues its rune stone prefab and chest loot setup as scene stages, and
 * registers the stone RPCs.
 */
using System;
using CalneVio.Core;

namespace CalneVio.Features.World
{
    /// <summary>The World feature: rune stones, chest loot, shard and boss drops.</summary>
    public sealed class WorldFeature : IRunicFeature
    {
        public string Name => "World";

        /// <summary>
        /// A new array is built on each read.
        /// </summary>
        public Type[] PatchTypes => new[]
        {
            typeof(StoneReading), typeof(StonePlacement), typeof(ChestTablets), typeof(ChestLoot), typeof(ShardDrops), typeof(BossDrops)
        };

        public void Init()
        {
            WorldConfig.Bind();
            WorldWords.Add();
            // Scene stages run later, by name; StoneReading.Register instead runs right away in
            // Init.
            RunicRegistry.AddSceneStage("World: rune stone prefab", RuneStonePrefab.Register);
            RunicRegistry.AddSceneStage("World: chest loot tables", () =>
            {
                ChestLoot.RegisterPrefabs();
                HearthShareCompat.TryHook();
            });
            StoneReading.Register();
        }
    }
}
