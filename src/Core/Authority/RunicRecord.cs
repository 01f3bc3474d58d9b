using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalneVio.Core.Authority
{
    /// <summary>
    /// Everything the server knows about one character, keyed to a persistent
    /// identity.
    /// </summary>
    public sealed class RunicRecord
    {
        [JsonProperty("name")]
        public string Name = "";   // last seen, for operators' eyes

        [JsonProperty("learned")]
        public List<string> Learned = new List<string>();   // rune ids

        /// <summary>Aett levels 0-100, indexed by <see cref="Aett"/>.</summary>
        [JsonProperty("level")]
        public float[] Level = new float[3];

        /// <summary>Fractional progress toward the next whole level, per aett.</summary>
        [JsonProperty("accum")]
        public float[] Accum = new float[3];

        /// <summary>
        /// <b>Replicated clock</b> (<see cref="ZNet.GetTimeSeconds"/>) at which each
        /// rune's cooldown ends. Compare only against the same replicated clock.
        /// </summary>
        [JsonProperty("cooldowns")]
        public Dictionary<string, double> CooldownEnd = new Dictionary<string, double>();

        /// <summary>
        /// Far in the past, so the first death always falls outside the hard-death cooldown.
        /// </summary>
        [JsonProperty("lastDeath")]
        public double LastDeath = -1e9;

        /// <summary>True when this rune is in the character's known spell list.</summary>
        public bool IsLearned(string runeId)
        {
            // Null is never learned.
            return runeId != null && Learned.Contains(runeId);
        }

        /// <summary>
        /// Clamps anything out of range back into it, drops duplicate runes and
        /// runes the mod does not know, and cooldowns of unknown runes.
        /// </summary>
        internal void Sanitise()
        {
            if (Name == null) { Name = ""; }
            if (Learned == null) { Learned = new List<string>(); }
            Learned.RemoveAll(id => RuneCatalog.Get(id) == null);
            HashSet<string> seen = new HashSet<string>();
            // Unknown ids go first, then repeats. HashSet.Add fails on a repeat, so the first
            // occurrence stays.
            Learned.RemoveAll(id => !seen.Add(id));

            // Resize keeps the leading values and pads with zero: [12, 40] becomes [12, 40, 0].
            if (Level == null || Level.Length != 3) { Level = Resize(Level); }
            if (Accum == null || Accum.Length != 3) { Accum = Resize(Accum); }
            for (int i = 0; i < 3; i++)
            {
                // NaN becomes 0. Progress has no upper bound.
                Level[i] = UnityEngine.Mathf.Clamp(float.IsNaN(Level[i]) ? 0f : Level[i], 0f, 100f);
                Accum[i] = UnityEngine.Mathf.Max(0f, float.IsNaN(Accum[i]) ? 0f : Accum[i]);
            }

            if (CooldownEnd == null) { CooldownEnd = new Dictionary<string, double>(); }
            // The keys are copied so entries can be removed during the loop.
            foreach (string id in new List<string>(CooldownEnd.Keys)) { if (RuneCatalog.Get(id) == null) { CooldownEnd.Remove(id); } }
        }

        private static float[] Resize(float[] a)
        {
            float[] b = new float[3];
            if (a != null) { Array.Copy(a, b, Math.Min(3, a.Length)); }
            return b;
        }
    }
}
