// Stand-in for the player's hands and eyes when casting: pressing a key combo, aiming, reading status effects, the skill
// list and the spell visuals around; and a joined player's machine sending spell visuals of its own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        partial void AddCastingCommands()
        {
            // !press LeftAlt+Alpha1: the keys go down together for one frame.
            AddCommand("press", a =>
            {
                foreach (string key in a[1].Split('+')) Input.Tap((KeyCode)Enum.Parse(typeof(KeyCode), key, true));
                Tick(1);
            });
            // !aim NAME|X Z: the player turns to look at a character's centre or at a point on the ground.
            AddCommand("aim", a => Aim(a.Length > 2 ? Ground(F(a[1]), F(a[2])) : FindCharacter(a[1]).GetCenterPoint()));
            // !status NAME|me: the character's status effects.
            AddCommand("status", a => PrintStatus(FindCharacter(a[1]), a[1]));
            // !skills: the player's skill list as the skills window shows it.
            AddCommand("skills", a =>
            {
                foreach (Skills.SkillDef def in Player.GetSkills().m_skills)
                    HostLog.Print("[skills] " + Localization.instance.Localize("$skill_" + def.m_skill.ToString().ToLower()) + " "
                        + (int)Player.GetSkills().GetSkill(def.m_skill).m_level + (def.m_icon != null ? " (icon " + def.m_icon.name + ")" : ""));
            });
            // !peerfx NAME [X Z]: the joined player's machine sends out, as its own, the spell visuals it received (standing at X Z).
            AddCommand("peerfx", a =>
            {
                ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_playerName == a[1]);
                if (a.Length > 3) ZDOMan.instance.GetZDO(peer.m_characterID).SetPosition(Ground(F(a[2]), F(a[3])));
                HostLog.Print("[peer] " + a[1] + " sends " + _fxReceived[a[1]].Count + " spell visuals");
                foreach ((string rpc, byte[] bytes) in _fxReceived[a[1]].ToList()) peer.m_rpc.m_remote.Invoke(rpc, new ZPackage(bytes));
                _fxReceived[a[1]].Clear();
                Tick(1);
            });
            // !fx: the spell visuals drawn here.
            AddCommand("fx", a =>
            {
                foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (t.name.StartsWith("Runic_") && t.GetComponent<ZNetView>() == null)
                        HostLog.Print(string.Format(CultureInfo.InvariantCulture, "[fx] {0} at ({1:0.#}, {2:0.#})", t.name, t.position.x, t.position.z));
            });
        }

        private readonly Dictionary<string, List<(string, byte[])>> _fxReceived = new Dictionary<string, List<(string, byte[])>>();

        /// <summary>A joined player's machine keeps the spell visuals the server relays to it.</summary>
        private void WatchSpellFx(string name, ZRpc client)
        {
            _fxReceived[name] = new List<(string, byte[])>();
            foreach (string rpc in new[] { "Runic_Spell_Fx", "Runic_RuneFx" })
                client.Register<ZPackage>(rpc, (r, pkg) => _fxReceived[name].Add((rpc, pkg.GetArray())));
        }

        public static Vector3 Ground(float x, float z) => new Vector3(x, Physics.groundHeight != null ? Physics.groundHeight(x, z) : 0f, z);

        /// <summary>Turns the player towards the point and the eye onto it; the camera follows in the frame after.</summary>
        public void Aim(Vector3 point)
        {
            Vector3 flat = point - Player.transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f) Player.transform.rotation = Quaternion.LookRotation(flat);
            Player.m_eye.rotation = Quaternion.LookRotation(point - Player.m_eye.position);
            Tick(1);
        }

        /// <summary>Each status effect with its time left and its tooltip, as the HUD shows them.</summary>
        public static void PrintStatus(global::Character c, string name)
        {
            if (c == null) { HostLog.Print("[host] no character " + name); return; }
            var lines = c.GetSEMan().GetStatusEffects().Select(se => (se.m_name.Length > 0 ? Localization.instance.Localize(se.m_name) : se.name)
                + (se.m_ttl > 0f ? string.Format(CultureInfo.InvariantCulture, " {0:0.0}s", se.GetRemaningTime()) : "")
                + (se.GetTooltipString().Length > 0 ? " (" + Regex.Replace(Localization.instance.Localize(se.GetTooltipString()), "<[^>]+>", "").Replace("\n", "; ") + ")" : ""));
            HostLog.Print("[status] " + c.GetHoverName() + ": " + (lines.Any() ? string.Join(", ", lines) : "none"));
        }
    }
}
