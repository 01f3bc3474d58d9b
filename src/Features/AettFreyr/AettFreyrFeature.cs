using System;
using CalneVio.Core;
using CalneVio.Core.Spells;

namespace CalneVio.Features.AettFreyr
{
    /// <summary>
    /// Freyr's aett: each spell is set up, its item and scene stages added and the spell registered;
    /// one that fails is logged and skipped.
    /// </summary>
    public sealed class AettFreyrFeature : IRunicFeature
    {
        public string Name => "AettFreyr";
        public Type[] PatchTypes => new[] { typeof(FreyrPatches) };

        public void Init()
        {
            SpellCore.Init();

            foreach (IFreyrSpell spell in new IFreyrSpell[]
            {
                new ThurisazSpell(), new FehuSpell(), new KenazSpell(), new UruzSpell(),
                new RaidhoSpell(), new AnsuzSpell(), new GeboSpell(), new WunjoSpell(),
                new BrambleBlightSpell(), new ChainLightningSpell(), new OasisBloomSpell(), new MendingLightSpell()
            })
            {
                try
                {
                    spell.Setup();
                    RunicRegistry.AddItemStage("Freyr " + spell.RuneId + " effects", spell.ItemStage);
                    RunicRegistry.AddSceneStage("Freyr " + spell.RuneId + " prefabs", spell.SceneStage);
                    SpellRegistry.Register(spell);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Runic: Feature Lost - Freyr spell '{spell.RuneId}' failed to initialise. Reason: {ex}");
                }
            }
        }
    }

    /// <summary>A Freyr spell: set up once, then its effects and prefabs built at the registry's stages.</summary>
    internal interface IFreyrSpell : ISpell
    {
        void Setup();
        void ItemStage();
        void SceneStage();
    }
}
