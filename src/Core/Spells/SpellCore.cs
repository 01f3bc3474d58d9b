/*
 * One-time setup for the spell kit: it binds two synced caps for status effects received over the
 * network, registers the English tooltip words, then registers the network broadcast parts. Config
 * binding and registration sit in separate try blocks, so a binding failure leaves the caps at
 * their defaults and a registration failure is only logged. The flag is set before any work, so a
 * later call never repeats setup, even after one stage failed.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using CalneVio.Core.Vfx;

namespace CalneVio.Core.Spells;

public static class SpellCore
{
    public const string ConfigSection = "1 - Spells";

    private static bool _initialised;

    // Caps on status effects received over the network, so a modified client cannot apply an
    // endless or overly strong effect.
    public const float DefaultMaxDuration = 3600f;
    public const float DefaultMaxMagnitude = 5f;

    // Defaults keep this finite when binding never runs.
    internal static ConfigEntry<float> MaxStatusDuration;
    internal static ConfigEntry<float> MaxStatusMagnitude;

    /// <summary>
    /// Null when RunicConfig.File was null or binding threw, so the built-in default applies.
    /// </summary>
    public static float MaxDuration =>
        MaxStatusDuration == null ? DefaultMaxDuration : MaxStatusDuration.Value;
    public static float MaxMagnitude =>
        MaxStatusMagnitude == null ? DefaultMaxMagnitude : MaxStatusMagnitude.Value;

    public static void Init()
    {
        if (_initialised)
            return;
        _initialised = true;

        // These bind before the "Feature Lost" guard so the caps still exist, at their defaults,
        // when the rest of the spell kit fails.
        try
        {
            if (RunicConfig.File != null)
            {
                // The range's upper bound equals the default, so the setting can only lower the
                // duration cap.
                MaxStatusDuration = RunicConfig.Synced(RunicConfig.File, ConfigSection, "Max Status Duration", DefaultMaxDuration,
                    new ConfigDescription(
                        "Longest duration, in seconds, a spell status effect may be given when another player applies it to you or your creatures. " +
                        "Values off the network are clamped to this on the receiving machine, so a modified client cannot apply an endless root or mark.",
                        new AcceptableValueRange<float>(1f, DefaultMaxDuration)));
                MaxStatusMagnitude = RunicConfig.Synced(RunicConfig.File, ConfigSection, "Max Status Magnitude", DefaultMaxMagnitude,
                    new ConfigDescription(
                        "Largest strength multiplier a spell status effect may carry over the network (1 = the effect's base numbers). " +
                        "Clamped on the receiving machine. Effects whose strength is an amount (a heal in HP) set their own cap.",
                        new AcceptableValueRange<float>(0.1f, 100f)));
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Runic: spell kit config could not be bound; built-in limits are used. Reason: " + e);
        }

        // Gives the ScaledStats tooltip tokens their display text.
        RunicWords.Add(ScaledStats.TokenTaken, "Damage taken");
        RunicWords.Add(ScaledStats.TokenReduction, "Damage reduction");
        RunicWords.Add(ScaledStats.TokenDealt, "Damage dealt");

        try
        {
            SpellFxNet.EnsureRegistered();
            SpellKit.EnsureRegistered();
        }
        catch(Exception e)
        {
            Plugin.Log.LogError("Runic: Feature Lost - spell effect broadcast. Tinted spell effects will only show for the caster. Reason: " + e);
        }
    }
}
