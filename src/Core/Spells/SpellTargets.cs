using System.Collections.Generic;
using UnityEngine;

namespace CalneVio.Core.Spells
{
    /// <summary>
    /// Who a spell may touch: living foes of the caster, allies in range, and solid ground
    /// for placing spell effects.
    /// </summary>
    public static class SpellTargets
    {
        /// <summary>
        /// One buffer shared by every call. Results are copied into a new list, so callers may keep
        /// them after the buffer is reused.
        /// </summary>
        private static readonly List<Character> CharBuffer = new List<Character>();
        private static int _solidMask;

        /// <summary>
        /// A living foe, as SpellKit.IsFoe decides.
        /// </summary>
        public static bool IsLiveFoe(Character caster, Character target)
        {
            return target != null && !target.IsDead() && SpellKit.IsFoe(caster, target);
        }

        /// <summary>
        /// Foes within range, nearest first when capped.
        /// </summary>
        public static List<Character> FoesInRange(Character caster, Vector3 center, float radius,
            int max = 0)
        {
            CharBuffer.Clear();
            // A negative radius is treated as 0.
            Character.GetCharactersInRange(center, Mathf.Max(0f, radius), CharBuffer);
            List<Character> found = new List<Character>();
            foreach (Character c in CharBuffer)
            {
                if (!IsLiveFoe(caster, c)) continue;
                found.Add(c);
            }
            CharBuffer.Clear();

            // Sorting happens only when trimming. Uncapped results keep the order
            // GetCharactersInRange produced.
            if (max > 0 && found.Count > max)
            {
                found.Sort((a, b) => Utils.DistanceSqr(a.transform.position, center)
                    .CompareTo(Utils.DistanceSqr(b.transform.position, center)));
                found.RemoveRange(max, found.Count - max);
            }
            return found;
        }

        /// <summary>
        /// Foes inside a cone from origin (flattened on the ground plane), for "in front of
        /// the caster" area work. Reach includes each foe's radius.
        /// </summary>
        public static List<Character> FoesInCone(Character caster, Vector3 origin, Vector3 forward,
            float range, float halfAngleDegrees, float pointBlank = 1.5f)
        {
            List<Character> found = new List<Character>();
            forward.y = 0f;
            // A zero forward falls back to the caster's facing, then to world forward. The
            // caster's facing may tilt, so y is flattened again before normalising.
            if (forward.sqrMagnitude < 0.0001f)
                forward = caster != null ? caster.transform.forward : Vector3.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            // A half-angle of 90 gives cos 0, a half plane. 180 gives cos -1, every direction.
            float cos = Mathf.Cos(Mathf.Clamp(halfAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
            range = Mathf.Max(0f, range);

            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsLiveFoe(caster, c)) continue;
                Vector3 d = c.transform.position - origin;
                d.y = 0f;
                float dist = d.magnitude;
                // Reach counts the foe's radius: with range 10 and radius 0.5, a foe 10.4 away is
                // still in.
                if (dist > range + c.GetRadius()) continue;
                // Inside pointBlank distance never counts as outside the angle.
                if (dist > pointBlank && Vector3.Dot(d / dist, forward) < cos) continue;
                found.Add(c);
            }
            return found;
        }

        public static Character NearestFoe(Character caster, Vector3 point, float range)
        {
            Character best = null;
            // A foe exactly at range counts, and on equal distances the later foe wins.
            float bestSq = range * range;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsLiveFoe(caster, c)) continue;
                float sq = (c.transform.position - point).sqrMagnitude;
                if (sq > bestSq) continue;
                bestSq = sq;
                best = c;
            }
            return best;
        }

        /// <summary>Validates ctx.Target; without one, falls back to the nearest foe.</summary>
        public static Character BurstTarget(BurstContext ctx, float fallbackRange = 5f)
        {
            if (ctx == null || ctx.Owner == null) return null;
            if (ctx.Target != null)
                return IsLiveFoe(ctx.Owner, ctx.Target) ? ctx.Target : null;
            return NearestFoe(ctx.Owner, ctx.Owner.transform.position, fallbackRange);
        }

        /// <summary>
        /// Living players in range, optionally without the caster.
        /// </summary>
        public static List<Player> AlliesInRange(Character caster, Vector3 center, float radius,
            bool includeCaster = true)
        {
            List<Player> found = new List<Player>();
            foreach (Player p in SpellKit.PlayersInRange(center, Mathf.Max(0f, radius)))
            {
                if (p == null || p.IsDead()) continue;
                if (!includeCaster && p == caster) continue;
                found.Add(p);
            }
            return found;
        }

        /// <summary>Nearest living ally other than the caster.</summary>
        public static Player NearestAlly(Character caster, Vector3 point, float range)
        {
            Player best = null;
            float bestSq = range * range;
            // The caster is left out here, so a caster alone yields null.
            foreach (Player p in AlliesInRange(caster, point, range, false))
            {
                float sq = (p.transform.position - point).sqrMagnitude;
                if (sq > bestSq) continue;
                bestSq = sq;
                best = p;
            }
            return best;
        }

        /// <summary>
        /// Layers that count as solid ground or cover for spell placement.
        /// </summary>
        public static int SolidMask
        {
            get
            {
                // 0 means "not yet computed". The mask is built once on first use.
                if (_solidMask == 0)
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                        "piece", "terrain", "vehicle");
                return _solidMask;
            }
        }

        /// <summary>Ground under p, or p unchanged if there is none.</summary>
        public static Vector3 GroundPoint(Vector3 p, float lift = 1.5f, float depth = 60f)
        {
            // The ray starts lift above p so that a point slightly below the surface still finds
            // it. Its length of depth + lift reaches depth below p.
            if (!Physics.Raycast(p + Vector3.up * lift, Vector3.down, out RaycastHit hit,
                    depth + lift, SolidMask))
                return p;
            return hit.point;
        }

        /// <summary>
        /// Is anything solid overhead within height? roofPoint is the hit, or the point at
        /// full height when there is none.
        /// </summary>
        public static bool HasRoof(Vector3 ground, float height, out Vector3 roofPoint)
        {
            // Starting 0.5 up keeps the ground under the point from counting as the roof.
            if (Physics.Raycast(ground + Vector3.up * 0.5f, Vector3.up,
                    out RaycastHit hit, Mathf.Max(0f, height), SolidMask))
            {
                roofPoint = hit.point;
                return true;
            }
            roofPoint = ground + Vector3.up * height;
            return false;
        }
    }
}
