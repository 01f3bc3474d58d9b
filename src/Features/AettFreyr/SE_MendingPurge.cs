using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core;

namespace CalneVio.Features.AettFreyr
{
    // Removes a configured set of status effects from its carrier when it lands,
    // and shows a notice when anything was removed.
    public class SE_MendingPurge : StatusEffect
    {
        // Comma-separated status effect names to remove.
        public string Names = "Burning,Poison";
        public string Notice = "";

        // Parsed hash lists, cached per configured name string.
        private static readonly Dictionary<string, List<int>> Parsed = new Dictionary<string, List<int>>();

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (m_character == null) return;
            SEMan sem = m_character.GetSEMan();
            if (sem == null) return;

            bool removed = false;
            foreach (int hash in Parse(Names))
            {
                // Never itself.
                if (hash == NameHash()) continue;
                if (sem.RemoveStatusEffect(hash, true)) removed = true;
            }
            if (removed && !string.IsNullOrEmpty(Notice)) m_character.Message(MessageHud.MessageType.TopLeft, Notice);
        }

        // Splits a comma-separated name list into stable name hashes.
        internal static List<int> Parse(string raw)
        {
            // Null reads as an empty list. Blank parts from ",," or a trailing comma are skipped.
            raw = raw ?? "";
            List<int> hashes;
            if (Parsed.TryGetValue(raw, out hashes)) return hashes;
            hashes = new List<int>();
            foreach (string part in raw.Split(','))
            {
                string name = part.Trim();
                // These hashes are the same ones HaveStatusEffect and RemoveStatusEffect receive
                // elsewhere.
                if (name.Length > 0) hashes.Add(name.GetStableHashCode());
            }
            Parsed[raw] = hashes;
            return hashes;
        }
    }
}
