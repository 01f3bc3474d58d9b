/*
 * Keeps two ordered lists of labelled registration callbacks and runs them from Harmony postfixes
 * on ObjectDB and ZNetScene startup, or on demand after MarkDirty. Within a pass, item stages run
 * first, then ObjectDB's registers are refreshed, then scene stages. Stages run again on every
 * trigger, so each must cope with repeats.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CalneVio.Core
{
    /// <summary>
    /// Runs the features' registration stages: item stages once ObjectDB holds the game's items,
    /// scene stages once ZNetScene is up, after the item stages. A config change marks the
    /// registry dirty and the next ProcessDirty runs both again.
    /// </summary>
    [HarmonyPatch]
    public static class RunicRegistry
    {
        private static readonly List<KeyValuePair<string, Action>> ItemStages = new List<KeyValuePair<string, Action>>();
        private static readonly List<KeyValuePair<string, Action>> SceneStages = new List<KeyValuePair<string, Action>>();
        private static bool _dirty;

        public static void AddItemStage(string label, Action stage) => ItemStages.Add(new KeyValuePair<string, Action>(label, stage));

        public static void AddSceneStage(string label, Action stage) => SceneStages.Add(new KeyValuePair<string, Action>(label, stage));

        public static void MarkDirty() => _dirty = true;

        public static void ProcessDirty()
        {
            if (!_dirty) return;
            // The flag is cleared before the check in RunItemStages, so a pass asked for while
            // ObjectDB is still empty is dropped, not kept for later.
            _dirty = false;
            RunItemStages();
        }

        private static bool ItemsReady => ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0;

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake)), HarmonyPostfix]
        private static void RunItemStages()
        {
            if (!ItemsReady) return;
            Run(ItemStages);
            ObjectDB.instance.UpdateRegisters();
            RunSceneStages();
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake)), HarmonyPostfix]
        private static void RunSceneStages()
        {
            // Scene stages also need the items, so a ZNetScene that wakes first runs nothing until
            // the item pass.
            if (ItemsReady && ZNetScene.instance != null) Run(SceneStages);
        }

        private static void Run(List<KeyValuePair<string, Action>> stages)
        {
            foreach (KeyValuePair<string, Action> stage in stages)
            {
                // A stage that throws is logged under its label, and the rest still run.
                try { stage.Value(); }
                catch (Exception e) { Plugin.Log.LogError("Runic: registration stage '" + stage.Key + "' failed: " + e); }
            }
        }
    }
}
