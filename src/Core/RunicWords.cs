using System.Collections.Generic;
using HarmonyLib;

namespace CalneVio.Core
{
    /// <summary>
    /// The mod's words: buffered while the features initialise, then put into the game's
    /// Localization, and again whenever the game sets up a language.
    /// </summary>
    [HarmonyPatch]
    public static class RunicWords
    {
        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>();

        /// <summary>Token with or without its leading '$'.</summary>
        public static void Add(string token, string text)
        {
            string key = token.TrimStart('$');
            Words[key] = text;
            if (Localization.instance != null) Localization.instance.AddWord(key, text);
        }

        public static void Setup()
        {
            if (Localization.instance != null) AddAll(Localization.instance);
        }

        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage)), HarmonyPostfix]
        private static void AddAll(Localization __instance)
        {
            foreach (KeyValuePair<string, string> w in Words) __instance.AddWord(w.Key, w.Value);
        }
    }
}
