// Stand-in for the partner mods' part in the world: which of them the start loads (`--with`), their lands (a Ninefall
// realm, the Wastes), the player's heat meter and the world's clock that makes the Wastes' day.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        /// <summary>The partner plugins `--with` can load, by the name it takes.</summary>
        static readonly Dictionary<string, Type> Partners = new Dictionary<string, Type>
        {
            ["ninefall"] = typeof(Ninefall.Core.NinefallPlugin), ["hearthshare"] = typeof(HearthShare.Plugin), ["wastes"] = typeof(Wastes.WastesPlugin),
        };

        public static bool Loaded(string partner) => Chainloader.PluginInfos.Values.Any(i => i.Instance != null && i.Instance.GetType() == Partners[partner]);

        partial void AddPartnerCommands()
        {
            // !realm NAME [X Z [RADIUS]]: the land within the radius (default 64 m) becomes that Ninefall realm, or the Wastes.
            AddCommand("realm", a =>
            {
                Heightmap.Biome biome = a[1].Equals("Wastes", StringComparison.OrdinalIgnoreCase) ? Wastes.WastesApi.Biome
                    : Ninefall.Core.NinefallApi.Realms.First(r => r.Name.Equals(a[1], StringComparison.OrdinalIgnoreCase)).Biome;
                Vector3 at = At(a, 2);
                float radius = a.Length > 4 ? F(a[4]) : 64f;
                WorldGenerator.instance.SetBiome(at, radius, biome);
                HostLog.Print(string.Format(CultureInfo.InvariantCulture, "[biome] {0} within {1:0.#} m of ({2:0.#}, {3:0.#})", a[1], radius, at.x, at.z));
            });
            // !heat [LEVEL]: the player's heat meter (0 to 1, as lava heats it) is set to the level; prints it.
            AddCommand("heat", a =>
            {
                if (a.Length > 1) Player.m_lavaHeatLevel = F(a[1]);
                HostLog.Print(string.Format(CultureInfo.InvariantCulture, "[heat] {0} {1:0.00}", Player.GetPlayerName(), Player.m_lavaHeatLevel));
            });
            // !time FRACTION: the world's clock moves on to that time of the day (0.5 is noon; a day is 1800 s).
            AddCommand("time", a =>
            {
                double day = Wastes.WastesApi.DayLength, now = ZNet.instance.m_netTime, to = Math.Floor(now / day) * day + F(a[1]) * day;
                ZNet.instance.m_netTime = to < now ? to + day : to;
                HostLog.Print(string.Format(CultureInfo.InvariantCulture, "[time] day {0}, {1:0.00}", (int)(ZNet.instance.m_netTime / day) + 1, F(a[1])));
                Tick(1);
            });
        }
    }
}
