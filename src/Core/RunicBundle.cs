using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CalneVio.Core
{
    // The custom meshes for the Rune Stone and the Runic Station, loaded from the assembly's embedded
    // resource Runic.Bundles.runic_assets. Safe to call any number of times: the bundle opens once
    // per session and a missing or unreadable resource falls back quietly.
    public static class RunicBundle
    {
        public const string ResourceName = "Runic.Bundles.runic_assets";

        /// <summary>
        /// Set on the first Load call and never reset, so a missing or failed bundle is not retried
        /// this session.
        /// </summary>
        private static bool _tried;
        private static AssetBundle _bundle;

        private static bool IsAlive(UnityEngine.Object o)
        {
            return o != null && (UnityEngine.Object)o != null;
        }

        public static AssetBundle Bundle
        {
            get
            {
                Load();
                // Also null when the bundle object has since been destroyed.
                return IsAlive(_bundle) ? _bundle : null;
            }
        }

        // Loads an asset from THIS bundle, or default when the bundle or asset is unavailable.
        public static T Get<T>(string name) where T : UnityEngine.Object
        {
            AssetBundle ab = Bundle;
            if (ab == null)
            {
                // default(T) is null here, since T is a Unity object type.
                return default(T);
            }
            try
            {
                // LoadAsset returns null for a name that is not in the bundle. Only an exception
                // reaches the catch.
                return ab.LoadAsset<T>(name);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Runic: loading '" + name + "' from '" + ResourceName + "' failed. " + e.Message);
                return default(T);
            }
        }


        // Debug aid: the asset names actually inside the bundle.
        public static string[] AssetNames
        {
            get
            {
                AssetBundle ab = Bundle;
                // With no bundle, or on any failure, this gives an empty array, never null.
                try { return ab != null ? ab.GetAllAssetNames() : new string[0]; }
                catch { return new string[0]; }
            }
        }


        // ---------------------------------------------------------------------
        private static void Load()
        {
            if (_tried) return;
            // Flagged before the attempt, so an exception below still counts as the one try.
            _tried = true;

            try
            {
                byte[] data;
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        // Normal for a copy built without the bundle: vanilla meshes everywhere, no error.
                        Plugin.Log.LogInfo("Runic: no embedded '" + ResourceName + "' - the rune stone and the Runic station use vanilla meshes.");
                        return;
                    }

                    // Guard the short read: a truncated resource must not reach LoadFromMemory.
                    data = new byte[s.Length];
                    int got = 0;
                    while (got < data.Length)
                    {
                        // Read may return fewer bytes than asked for, so the loop keeps reading
                        // until the buffer is full or the stream ends.
                        int n = s.Read(data, got, data.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    if (got != data.Length)
                        throw new IOException("read " + got + " of " + data.Length + " bytes");
                }

                _bundle = AssetBundle.LoadFromMemory(data);
                if (_bundle == null)
                {
                    // KB uses integer division: 1536 bytes logs as 1.
                    Plugin.Log.LogWarning("Runic: '" + ResourceName + "' (" + (data.Length / 1024) + " KB) did not open as an AssetBundle (built with a different Unity?) - the rune stone and the Runic station use vanilla meshes.");
                    return;
                }

                RunicConfig.LogDebug("Core: bundle '" + ResourceName + "' opened (" + (data.Length / 1024) + " KB): [" + string.Join(", ", _bundle.GetAllAssetNames()) + "].");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Runic: loading '" + ResourceName + "' failed - the rune stone and the Runic station use vanilla meshes. " + e);
                // Also covers LoadFromMemory throwing, and leaves Bundle returning null.
                _bundle = null;
            }
        }
    }
}
