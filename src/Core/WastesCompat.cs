/*
 * Answers biome and heat questions by calling the Wastes add-on's static API through delegates
 * that are bound by reflection on first use. Installed looks the add-on up in the BepInEx plugin
 * list. Link binds the delegates, caches the outcome and is called by every public member. When
 * Link fails, the hash reads 0.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace CalneVio.Core
{
    /// <summary>
    /// The seam between Runic and the Wastes add-on, reached by reflection like NinefallCompat.
    /// With the add-on absent, or its API not on the supported terms, every question answers no.
    /// </summary>
    public static class WastesCompat
    {
        public const string PluginGuid = "weldevex.wastes";
        public const int SupportedApi = 1;
        /// <summary>
        /// Assembly-qualified name for Type.GetType; if that lookup fails, Link searches the loaded
        /// plugin instance's own assembly for the type.
        /// </summary>
        internal const string ApiTypeName = "Wastes.WastesApi, Wastes";

        /// <summary>
        /// Set before the first bind attempt, so a failed attempt is never retried; after that, a
        /// non-null _isWastes is the only sign of success.
        /// </summary>
        private static bool _linkTried;
        private static Func<Heightmap.Biome, bool> _isWastes;
        private static Func<Vector3, bool> _isWastesAt;
        private static Func<Vector3, bool> _isWastesDay;
        private static int _heatResistHash;

        /// <summary>True when the add-on is loaded.</summary>
        public static bool Installed => Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(PluginGuid);

        public static bool IsWastes(Heightmap.Biome biome) => Link() && _isWastes(biome);

        public static bool IsWastesAt(Vector3 point) => Link() && _isWastesAt(point);

        /// <summary>True in the Wastes while the add-on says it is day there.</summary>
        public static bool IsWastesDay(Vector3 point) => Link() && _isWastesDay(point);

        /// <summary>The add-on's heat resistance status effect, 0 without it.</summary>
        public static int HeatResistHash => Link() ? _heatResistHash : 0;

        private static bool Link()
        {
            if (!Installed) return false;
            if (_linkTried) return _isWastes != null;
            _linkTried = true;
            try
            {
                Type api = Type.GetType(ApiTypeName, false);
                if (api == null && Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) && info.Instance != null)
                    api = info.Instance.GetType().Assembly.GetType("Wastes.WastesApi", false);
                FieldInfo version = api?.GetField("ApiVersion", BindingFlags.Static | BindingFlags.Public);
                // ApiVersion must be a public const int equal to SupportedApi. A static readonly
                // field, a non-int value or any other number counts as a mismatch.
                if (version == null || !version.IsLiteral || !(version.GetRawConstantValue() is int v) || v != SupportedApi)
                {
                    Plugin.Log.LogWarning("Runic: the Wastes add-on's API is missing or not version " + SupportedApi + "; the Wastes link is off.");
                    return false;
                }
                const BindingFlags Flags = BindingFlags.Static | BindingFlags.Public;
                // If GetMethod finds no match, CreateDelegate gets null and throws. A signature
                // that does not fit the Func type also throws. Either way the catch below logs a
                // warning and leaves the link off.
                var isWastes = (Func<Heightmap.Biome, bool>)Delegate.CreateDelegate(typeof(Func<Heightmap.Biome, bool>), api.GetMethod("IsWastes", Flags));
                var isWastesAt = (Func<Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, bool>), api.GetMethod("IsWastesAt", Flags));
                var isWastesDay = (Func<Vector3, bool>)Delegate.CreateDelegate(typeof(Func<Vector3, bool>), api.GetMethod("IsWastesDay", Flags));
                _heatResistHash = (int)api.GetField("HeatResistHash", Flags).GetValue(null);
                // The delegates are stored only after every lookup has succeeded, with _isWastes
                // last, so a failure earlier on leaves _isWastes null and Link reports no link.
                _isWastesAt = isWastesAt;
                _isWastesDay = isWastesDay;
                _isWastes = isWastes;
                Plugin.Log.LogInfo("Runic: linked to the Wastes add-on's API v" + SupportedApi + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Runic: could not link to the Wastes add-on's API: " + ex.Message);
            }
            return _isWastes != null;
        }
    }
}
