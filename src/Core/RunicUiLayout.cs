using System.Collections.Generic;
using UnityEngine;

namespace CalneVio.Core
{
    /// <summary>
    /// Screen rects that one Runic window publishes for another, so they can keep clear of each other.
    /// </summary>
    public static class RunicUiLayout
    {
        private static readonly Dictionary<string, Rect> Drawn = new Dictionary<string, Rect>();

        /// <summary>Records where a window is drawn, or that it is not drawn.</summary>
        public static void Publish(string key, bool drawn, Rect rect)
        {
            if (drawn) Drawn[key] = rect;
            else Drawn.Remove(key);
        }

        /// <summary>True with the rect while the window is drawn.</summary>
        public static bool TryRead(string key, out Rect rect)
        {
            return Drawn.TryGetValue(key, out rect);
        }
    }
}
