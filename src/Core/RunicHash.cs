using System.Collections.Generic;

namespace CalneVio.Core
{
    // The one place Runic computes a prefab name's hash: the same stable hash ZNetScene and ObjectDB
    // key their lookups on, cached per name.
    public static class RunicHash
    {
        private static readonly Dictionary<string, int> Cache = new Dictionary<string, int>();

        public static int Of(string name)
        {
            // Null and empty map to 0 and are not cached.
            if (string.IsNullOrEmpty(name)) return 0;
            int h;
            if (Cache.TryGetValue(name, out h)) return h;
            // Entries are never evicted; there is one per distinct name.
            h = StringExtensionMethods.GetStableHashCode(name);
            Cache[name] = h;
            return h;
        }
    }
}
