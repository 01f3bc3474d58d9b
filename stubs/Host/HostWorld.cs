// Stand-in for the game's start and its world: boots BepInEx's part, the game's objects and the local player,
// steps the frames and carries out the player's and the world's '!' commands. The tests drive it too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Splatform;
using UnityEngine;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        public const string WorldName = "Midgard";
        private static GameObject _manager;
        private readonly Dictionary<string, Action<string[]>> _commands = new Dictionary<string, Action<string[]>>();
        private GameObject _main;
        public bool Running => _main != null;
        public Player Player => Player.m_localPlayer;

        /// <summary>BepInEx loads the mod once per process (its config under the save folder), after the partner mods asked
        /// for; then the world starts.</summary>
        public static HostWorld Boot(string saveDir, params string[] with)
        {
            Directory.CreateDirectory(saveDir);
            Utils.SetSaveDataPath(saveDir);
            PlatformManager.DistributionPlatform = new LocalPlatform();
            if (_manager == null)
            {
                Paths.ConfigPath = Path.Combine(saveDir, "BepInEx", "config");
                _manager = new GameObject("BepInEx_Manager");
                foreach (string partner in with) Chainloader.LoadPlugin(Partners[partner], _manager);
                Chainloader.LoadPlugin(typeof(CalneVio.Plugin), _manager);
            }
            var world = new HostWorld();
            world.Start();
            return world;
        }

        private HostWorld()
        {
            _commands["tick"] = a => Tick(a.Length > 1 ? int.Parse(a[1], CultureInfo.InvariantCulture) : 1);
            _commands["wait"] = a => Tick(Mathf.CeilToInt(float.Parse(a[1], CultureInfo.InvariantCulture) * 60f));
            _commands["save"] = a => { ZNet.instance.Save(true); Tick(1); };
            _commands["quit"] = a => Quit();
            _commands["spawn"] = a => Spawn(a[1], a.Length > 3 ? new Vector3(F(a[2]), 0f, F(a[3])) : Player.transform.position + Player.transform.forward * 3f);
            _commands["chars"] = a => { foreach (global::Character c in global::Character.GetAllCharacters()) HostLog.Print(Describe(c)); };
            _commands["goto"] = a => Player.transform.position = new Vector3(F(a[1]), 0f, F(a[2]));
            _commands["kill"] = a => { FindCharacter(a[1]).SetHealth(0f); Tick(1); };
            _commands["weather"] = a => { EnvMan.instance.m_currentEnv = new EnvSetup { m_name = a[1] }; HostLog.Print("[weather] " + a[1]); };
            // Each feature's '!' commands live in a HostWorld.<Feature>.cs part of their own.
            AddAuthorityCommands(); AddItemsCommands(); AddCastingCommands(); AddSpellCommands(); AddFreyrCommands();
            AddInscriptionsCommands(); AddUiCommands(); AddWorldCommands(); AddPartnerCommands();
        }

        partial void AddAuthorityCommands();
        partial void AddItemsCommands();
        partial void AddCastingCommands();
        partial void AddSpellCommands();
        partial void AddFreyrCommands();
        partial void AddInscriptionsCommands();
        partial void AddUiCommands();
        partial void AddWorldCommands();
        partial void AddPartnerCommands();

        /// <summary>Adds a '!' command: the handler gets the words of the line, its name first.</summary>
        public void AddCommand(string name, Action<string[]> handler) => _commands[name] = handler;

        /// <summary>The game's objects (Awake with their prefab lists filled), the world, the player, the console.</summary>
        private void Start()
        {
            _main = new GameObject("_GameMain");
            _main.SetActive(false);
            var prefabs = new GameObject("_Prefabs");
            prefabs.SetActive(false);
            var db = _main.AddComponent<ObjectDB>();
            var scene = _main.AddComponent<ZNetScene>();
            Prefabs.Build(prefabs.transform, db, scene);
            _main.AddComponent<ZoneSystem>();
            _main.AddComponent<MessageHud>();
            _main.AddComponent<Hud>();
            _main.AddComponent<InventoryGui>();
            _main.AddComponent<Minimap>();
            _main.AddComponent<EnvMan>().m_currentEnv = new EnvSetup { m_name = "Clear" };
            _main.AddComponent<Game>();
            new GameObject("GameCamera").AddComponent<GameCamera>().transform.SetParent(_main.transform, false);
            _main.SetActive(true);
            prefabs.transform.SetParent(_main.transform, false);

            ZNet.m_world = new global::World { m_name = WorldName };
            _main.AddComponent<ZNet>();
            SpawnPlayer(Vector3.zero);
            if (Console.instance == null) new GameObject("Console").AddComponent<Console>();
            Tick(1);
        }

        /// <summary>The local player spawns with the profile's data, as the game spawns it.</summary>
        private void SpawnPlayer(Vector3 at)
        {
            var p = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>();
            p.SetLocalPlayer();
            p.SetPlayerID(LocalPlatform.PlayerId, LocalPlatform.PlayerName);
            Game.instance.GetPlayerProfile().LoadPlayerData(p);
            p.OnSpawned(false);
        }

        /// <summary>A '!' line is the player's or the world's part; any other line is typed into the console.</summary>
        public void Do(string line)
        {
            if (!line.StartsWith("!")) { Console.instance.TryRunCommand(line); Tick(1); return; }
            string[] a = line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || !_commands.TryGetValue(a[0], out Action<string[]> command)) { HostLog.Print("[host] unknown command: " + line); return; }
            try { command(a); }
            catch (Exception e) { HostLog.Print("[host] could not carry out " + line + ": " + e.Message); }
        }

        public static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>A character spawned from its prefab, as the game's spawners do.</summary>
        public global::Character Spawn(string prefab, Vector3 at)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            var c = go.GetComponent<global::Character>();
            HostLog.Print("[spawn] " + Describe(c));
            return c;
        }

        /// <summary>"me", or the first character whose name or prefab name starts with the text.</summary>
        public global::Character FindCharacter(string name)
        {
            if (name == "me") return Player;
            return global::Character.GetAllCharacters().Find(c => c != Player && (c.GetHoverName().StartsWith(name, StringComparison.OrdinalIgnoreCase)
                || c.gameObject.name.StartsWith(name, StringComparison.OrdinalIgnoreCase)));
        }

        public static string Describe(global::Character c)
        {
            Vector3 p = c.transform.position;
            return string.Format(CultureInfo.InvariantCulture, "{0} hp {1:0.#}/{2:0.#} at ({3:0.#}, {4:0.#}){5}", c.GetHoverName(), c.GetHealth(),
                c.GetMaxHealth(), p.x, p.z, c.IsDead() ? " dead" : "");
        }

        public void Tick(int frames)
        {
            for (int i = 0; i < frames; i++) EngineLoop.Step();
        }

        /// <summary>Saves the world and ends it, as quitting to the menu does.</summary>
        public void Quit()
        {
            if (_main == null) return;
            ZNet.instance.Save(true);
            // The world's objects (the player, what was spawned and built) go with it.
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(view.gameObject);
            UnityEngine.Object.Destroy(_main);
            _main = null;
            EngineLoop.Step();
        }

        private sealed class LocalPlatform : IDistributionPlatform, IUser
        {
            public const long PlayerId = 4711;
            public const string PlayerName = "Ymir";
            public IUser LocalUser => this;
            public PlatformUserID PlatformUserID => new PlatformUserID("Steam", "76561190000000001");
        }
    }
}
