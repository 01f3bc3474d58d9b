// Stand-in for the world's part in the aett spells: claiming a bed, and a spell's cast or burst called directly as the
// program calls it (aimed as the last !aim left the player).
using System.Globalization;
using CalneVio.Core;
using UnityEngine;

namespace RunicHost
{
    public sealed partial class HostWorld
    {
        partial void AddSpellCommands()
        {
            // !bed X Z: a bed is built there and the player claims it (the spawn point).
            AddCommand("bed", a =>
            {
                GameObject bed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("bed"), Ground(F(a[1]), F(a[2])), Quaternion.identity);
                bed.GetComponent<Bed>().Interact(Player, false, false);
                Tick(1);
            });
            // !cast RUNE: the rune's spell cast on the player's aim at the player's aett skill, past the book and the server.
            AddCommand("cast", a =>
            {
                ISpell spell = SpellRegistry.Get(a[1]);
                RuneDef rune = RuneCatalog.Get(a[1]);
                Vector3 eye = Player.GetEyePoint(), dir = Player.m_eye.forward;
                global::Character target = AimedCharacter(eye, dir, out Vector3 point);
                var ctx = new SpellContext
                {
                    Caster = Player, Rune = rune, AimPoint = point, AimDirection = (point - eye).normalized, AimTarget = target,
                    SkillFactor = AettSkills.Factor(Player, rune.Aett),
                };
                HostLog.Print("[cast] " + rune.Id + (spell.Cast(ctx) ? " fired" : " did not fire"));
                Tick(1);
            });
            // !burst RUNE NAME|me POWER [armor]: the rune's burst from an item of that power, on that character.
            AddCommand("burst", a =>
            {
                RuneDef rune = RuneCatalog.Get(a[1]);
                global::Character target = FindCharacter(a[2]);
                SpellRegistry.Get(a[1]).Burst(new BurstContext
                {
                    Owner = Player, Target = target == Player ? null : target, Point = target.GetCenterPoint(), Rune = rune,
                    ItemPower = F(a[3]), SkillFactor = AettSkills.Factor(Player, rune.Aett), FromArmor = a.Length > 4 && a[4] == "armor",
                });
                Tick(1);
            });
        }

        /// <summary>The nearest character (not the player) or the ground along the eye's ray, within 40 m.</summary>
        global::Character AimedCharacter(Vector3 eye, Vector3 dir, out Vector3 point)
        {
            RaycastHit[] hits = new RaycastHit[32];
            int n = Physics.RaycastNonAlloc(eye, dir, hits, 40f, ~0, QueryTriggerInteraction.Ignore);
            point = eye + dir * 40f;
            float nearest = float.MaxValue;
            global::Character found = null;
            for (int i = 0; i < n; i++)
            {
                global::Character c = hits[i].collider != null ? hits[i].collider.GetComponentInParent<global::Character>() : null;
                if (c == Player || hits[i].distance >= nearest) continue;
                nearest = hits[i].distance;
                point = hits[i].point;
                found = c;
            }
            return found;
        }
    }
}
