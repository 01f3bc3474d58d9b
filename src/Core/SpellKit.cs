using System.Collections.Generic;
using CalneVio.Core.Authority;
using CalneVio.Core.Spells;
using UnityEngine;

namespace CalneVio.Core
{
    /// <summary>What a spell may do to characters: status effects that reach the target's owner, and who counts as a foe.</summary>
    public static class SpellKit
    {
        private const string StatusRpc = "Runic_Spell_Status";
        private static bool _registered;

        /// <summary>
        /// Duration in tenths (0 = the effect's own). The owner of the target applies it, within
        /// SpellCore's duration cap; the effect caps the magnitude itself (SpellStatus.MagnitudeOf).
        /// </summary>
        public static void ApplyStatus(Character target, int hash, int durationTenths, float magnitude, bool resetTime)
        {
            if (target == null || hash == 0) return;
            ZNetView nview = target.m_nview;
            if (nview == null || !nview.IsValid() || nview.IsOwner())
            {
                Receive(target, hash, durationTenths, magnitude, resetTime);
                return;
            }
            EnsureRegistered();
            ZPackage pkg = new ZPackage();
            pkg.Write(target.GetZDOID());
            pkg.Write(hash);
            pkg.Write(durationTenths);
            pkg.Write(magnitude);
            pkg.Write(resetTime);
            RunicRpc.Broadcast(StatusRpc, pkg);
        }

        internal static void EnsureRegistered()
        {
            if (_registered) return;
            _registered = true;
            RunicRpc.RegisterBroadcast(StatusRpc, OnStatus);
        }

        private static void OnStatus(ZPackage pkg)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(pkg.ReadZDOID()) : null;
            Character target = go != null ? go.GetComponent<Character>() : null;
            if (target != null && target.m_nview.IsOwner())
                Receive(target, pkg.ReadInt(), pkg.ReadInt(), pkg.ReadSingle(), pkg.ReadBool());
        }

        private static void Receive(Character target, int hash, int durationTenths, float magnitude, bool resetTime)
        {
            int tenths = Mathf.Clamp(durationTenths, 0, Mathf.RoundToInt(SpellCore.MaxDuration * 10f));
            target.GetSEMan().AddStatusEffect(hash, resetTime, tenths, Mathf.Max(0f, magnitude));
        }

        /// <summary>An enemy of the caster; never null or the caster itself.</summary>
        public static bool IsFoe(Character caster, Character target)
        {
            return caster != null && target != null && caster != target && BaseAI.IsEnemy(caster, target);
        }

        /// <summary>Whether the owner's spells and bursts may hurt the target, by the game's enemy rule.</summary>
        public static bool CanHarm(Character owner, Character target)
        {
            return IsFoe(owner, target);
        }

        public static List<Player> PlayersInRange(Vector3 point, float radius)
        {
            List<Player> players = new List<Player>();
            Player.GetPlayersInRange(point, radius, players);
            return players;
        }
    }

    /// <summary>Keeps the mod's status effects in ObjectDB, so SEMan finds them by hash.</summary>
    public static class RunicEffects
    {
        public static void Ensure(StatusEffect effect)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || effect == null) return;
            int hash = effect.NameHash();
            db.m_StatusEffects.RemoveAll(e => e == null || (e != effect && e.NameHash() == hash));
            if (!db.m_StatusEffects.Contains(effect)) db.m_StatusEffects.Add(effect);
        }
    }

    /// <summary>The local player's cooldowns, as the server last pushed them.</summary>
    public static class SpellCooldowns
    {
        public static float Get(string runeId) => RunicMirror.CooldownLeft(runeId);

        public static bool IsReady(string runeId) => Get(runeId) <= 0f;
    }
}
