/*
 * The BepInEx entry point wires the rest of the plugin together at startup. Awake publishes the
 * instance and logger, binds the configuration, and routes every setting change to
 * RunicRegistry.MarkDirty. It then discovers IRunicFeature implementations by reflection,
 * initialises each one, collects core and feature patch classes, and applies them one group at a
 * time so that one failure does not block the others. Update applies pending registry work each
 * frame, and OnDestroy removes this plugin's Harmony patches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using CalneVio.Core;

namespace CalneVio
{
    [BepInPlugin(Guid, Name, "0.3.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "weldevex.Runic";
        public const string Name = "Runic";

        /// <summary>
        /// Set at the start of Awake. Other classes read Log (BossDrops logs through it), so it is
        /// null until then.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// The Harmony id is Guid, so UnpatchSelf removes only the patches made under that id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(Guid);

        private static readonly Type[] CorePatchTypes =
        {
            typeof(RunicRegistry),
            typeof(RunicWords),
        };

        /// <summary>
        /// Holds only features whose constructor and Init both succeeded.
        /// </summary>
        internal static readonly List<IRunicFeature> Features = new List<IRunicFeature>();

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Runs before feature discovery because the RunicConfig overloads without a ConfigFile
            // argument read RunicConfig.File, which Init sets.
            RunicConfig.Init(Config);

            // The handler only marks the registry dirty. The re-registration itself happens in
            // Update.
            base.Config.SettingChanged += (_, __) => RunicRegistry.MarkDirty();

            var patchTypes = new List<Type>(CorePatchTypes);
            patchTypes.AddRange(LoadFeatures());
            ApplyPatches(patchTypes);

            RunicWords.Setup();

            Log.LogInfo($"{Name} 0.3.0 loaded ({Features.Count} features: "
                      + $"{string.Join(", ", Features.Select(f => f.Name))}).");
        }

        private static List<Type> LoadFeatures()
        {
            var patchTypes = new List<Type>();

            Type[] allTypes;
            try
            {
                allTypes = typeof(Plugin).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException rtle)
            {
                // If some types fail to load, the ones that did load are kept, so one bad type
                // does not hide every feature.
                allTypes = rtle.Types.Where(t => t != null).ToArray();
            }

            // Ordering by full name with ordinal comparison gives the same Init and patch order on
            // every run.
            var featureTypes = allTypes
                .Where(t => typeof(IRunicFeature).IsAssignableFrom(t) && !t.IsAbstract
                            && !t.IsInterface)
                .OrderBy(t => t.FullName, StringComparer.Ordinal);

            foreach (var type in featureTypes)
            {
                try
                {
                    // Needs a parameterless constructor. A throw here or in Init skips the feature
                    // and also its patch types.
                    var feature = (IRunicFeature)Activator.CreateInstance(type);
                    feature.Init();

                    Features.Add(feature);
                    if (feature.PatchTypes != null)
                        patchTypes.AddRange(feature.PatchTypes);
                }
                catch (Exception exception)
                {
                    Log.LogError($"{Name}: Feature Lost - {type.Name} failed to initialise and is "
                               + $"disabled. Reason: {exception}");
                }
            }

            return patchTypes;
        }

        private void ApplyPatches(List<Type> patchTypes)
        {
            int failed = 0;
            foreach (Type patchClass in patchTypes)
            {
                // Each class is patched separately, so an exception affects only that group.
                try { _harmony.PatchAll(patchClass); }
                catch (Exception exception)
                {
                    // Log the error, don't wreck the game. A failed patch group loses its own
                    // behaviour and leaves every other feature running.
                    failed++;
                    Log.LogError($"{Name}: Feature Lost - {patchClass.Name}. Related features are "
                               + $"disabled. Reason: {exception}");
                }
            }

            // For example, 5 groups with 1 failure logs "4/5 patch groups applied, 1 failed."
            if (failed > 0)
                Log.LogWarning($"{Name}: {patchTypes.Count - failed}/{patchTypes.Count} patch "
                             + $"groups applied, {failed} failed.");
        }

        void Update()
        {
            // Called every frame. A failure is logged and retried on the next frame only if the
            // registry stays dirty.
            try { RunicRegistry.ProcessDirty(); }
            catch (Exception exception)
            {
                Log.LogError("Runic: re-registration after a config change failed: " + exception);
            }
        }

        void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }
    }
}
