using System;
using CalneVio.Core.Authority;
using UnityEngine;

namespace CalneVio.Core.Vfx
{
    /// <summary>
    /// Cosmetic, fire-and-forget rune effects, anchored to a world position (or
    /// following a character), visible to every client. The server broadcasts a
    /// small transient effect message; clients ignore it if they are outside the
    /// distance cull or on a headless host. No ZDO/save state is written, and a
    /// lost effect only means a missing ping, never a wrong ability state.
    /// </summary>
    public static class RuneFx
    {
        private const string Rpc = "Runic_RuneFx";
        private static bool _registered;

        /// <summary>
        /// Play an effect for everyone near <paramref name="position"/>. The
        /// server fans it out and each nearby client renders it. Safe to call from the
        /// server (ability dispatch) or a client (incantation progress).
        /// </summary>
        public static void Play(RuneFxKind kind, Vector3 position, string runeId,
            float scale = 1f, Character follow = null, float duration = 4f)
        {
            try
            {
                // Unknown rune ids are dropped before sending, so receivers never get a message
                // that TryRead would reject.
                if (RuneCatalog.Get(runeId) == null) return;
                // The follow target travels as the character's ZDO id. A character without a valid
                // net view sends ZDOID.None, and the aura then stays at the position.
                ZDOID followId = follow != null && follow.m_nview != null && follow.m_nview.IsValid()
                    ? follow.m_nview.GetZDO().m_uid : ZDOID.None;

                // Registration is lazy, so the first Play on either side sets up the channel.
                EnsureRegistered();
                // The write order here must match TryRead field for field; reordering either side
                // misparses every message.
                ZPackage pkg = new ZPackage();
                pkg.Write((int)kind);
                pkg.Write(position);
                pkg.Write(runeId);
                pkg.Write(scale);
                pkg.Write(followId);
                pkg.Write(duration);

                // This local path skips TryRead, so it applies the same clamps the network path
                // does.
                if (!RunicRpc.Broadcast(Rpc, pkg))
                {
                    // No delivery channel (solo/offline) or the send failed: the
                    // effect is cosmetic, so it degrades to a local-only burst.
                    Render(kind, position, runeId,
                        Mathf.Clamp(scale, 0.1f, 6f), followId, Mathf.Clamp(duration, 0.2f, 30f));
                }
            }
            catch (Exception ex)
            {
                // Cosmetic: never let an effect break gameplay.
                Plugin.Log.LogWarning("Runic: rune effect failed (cosmetic only): " + ex.Message);
            }
        }

        /// <summary>
        /// One broadcast channel everyone receives. The server accepts only a
        /// message that parses cleanly; clients render it. The wire format is the
        /// exact <see cref="Play"/> payload.
        /// </summary>
        public static void EnsureRegistered()
        {
            // Guards against registering the handler twice.
            if (_registered) return;
            _registered = true;
            RunicRpc.RegisterBroadcast(Rpc, OnBroadcast, ServerAccepts);
        }

        /// <summary>Six fields, parsed identically by every client path.</summary>
        private struct Wire
        {
            public RuneFxKind Kind;
            public Vector3 Position;
            public string RuneId;
            public float Scale;
            public ZDOID Follow;
            public float Duration;
        }

        private static bool TryRead(ZPackage pkg, out Wire w)
        {
            // Fields are read in the exact order Play writes them.
            w = new Wire
            {
                Kind = (RuneFxKind)pkg.ReadInt(),
                Position = pkg.ReadVector3(),
                RuneId = pkg.ReadString(),
                Scale = pkg.ReadSingle(),
                Follow = pkg.ReadZDOID(),
                Duration = pkg.ReadSingle(),
            };
            // Only kinds from Burst through Aura are accepted; a kind placed outside that range
            // would be dropped.
            if ((int)w.Kind < (int)RuneFxKind.Burst || (int)w.Kind > (int)RuneFxKind.Aura) return false;
            // A non-finite position has no sensible default, so it is rejected rather than
            // clamped.
            if (!Finite(w.Position.x) || !Finite(w.Position.y) || !Finite(w.Position.z)) return false;
            // Cosmetic and transient, but still validate and bound it: unknown
            // rune ids and out-of-range scales from other clients are dropped or
            // clamped rather than trusted.
            if (RuneCatalog.Get(w.RuneId) == null) return false;
            // A non-finite scale falls back to 1, and a finite one is clamped to 0.1..6. For
            // example, 10 becomes 6 and 0.01 becomes 0.1.
            w.Scale = Finite(w.Scale) ? Mathf.Clamp(w.Scale, 0.1f, 6f) : 1f;
            // A non-finite duration falls back to 4 seconds, and a finite one is clamped to
            // 0.2..30.
            w.Duration = Finite(w.Duration) ? Mathf.Clamp(w.Duration, 0.2f, 30f) : 4f;
            return true;
        }

        private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }

        /// <summary>Server-side: reject any message that does not parse cleanly.</summary>
        private static bool ServerAccepts(RunicSender who, ZPackage pkg)
        {
            // Acceptance depends only on the payload parsing; the sender is not consulted.
            Wire w;
            return TryRead(pkg, out w);
        }

        private static void OnBroadcast(ZPackage pkg)
        {
            try
            {
                Wire w;
                if (!TryRead(pkg, out w)) return;
                Render(w.Kind, w.Position, w.RuneId, w.Scale, w.Follow, w.Duration);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Runic: rune effect failed (cosmetic only): " + ex.Message);
            }
        }

        private static void Render(RuneFxKind kind, Vector3 pos, string runeId,
            float scale, ZDOID follow, float duration)
        {
            // Headless hosts return before any particle or material work.
            if (RuneVisuals.Headless || RuneCatalog.Get(runeId) == null) return;
            // Cull by distance so distant ability use costs nothing.
            if (Player.m_localPlayer != null &&
                Vector3.Distance(Player.m_localPlayer.transform.position, pos) > 120f) return;

            Color color = RuneVisuals.Primary(runeId);
            switch (kind)
            {
                case RuneFxKind.Burst: Burst(pos, color, scale); break;
                case RuneFxKind.Ring: Ring(pos, color, scale); break;
                case RuneFxKind.Glyph: Glyph(pos, color, runeId, scale); break;
                case RuneFxKind.Aura:
                    Transform followed = null;
                    // If the followed object isn't instantiated on this client, the aura stays at
                    // the fixed position.
                    if (!follow.IsNone() && ZNetScene.instance != null)
                    {
                        GameObject go = ZNetScene.instance.FindInstance(follow);
                        if (go != null) followed = go.transform;
                    }
                    Aura(followed, pos, color, scale, duration); break;
            }
        }

        /// <summary>A non-looping world-space particle system at a position that destroys itself.</summary>
        private static ParticleSystem OneShot(Vector3 pos, Color color, string name, float life)
        {
            ParticleSystemRenderer r;
            ParticleSystem ps = RunePs.Create(null, name, color, out r);
            if (ps == null) return null;
            ps.transform.position = pos;
            var m = ps.main;
            m.loop = false;
            // Bursts fire at time 0, so a 0.1 s duration ends emission at once. The Destroy stop
            // action then removes the object once the last particle dies.
            m.duration = 0.1f;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.stopAction = ParticleSystemStopAction.Destroy;
            // This is a timed backstop after life + 1 s. Each caller passes a life at least its
            // longest particle lifetime: 1.2 vs 1.1, 1.6 vs 1.5, 1 vs 0.9.
            UnityEngine.Object.Destroy(ps.gameObject, life + 1f);
            return ps;
        }

        private static void Burst(Vector3 pos, Color color, float scale)
        {
            ParticleSystem ps = OneShot(pos, color, "Runic_FxBurst", 1.2f);
            if (ps == null) return;
            var m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(1.2f * scale, 3.0f * scale);
            m.startSize = new ParticleSystem.MinMaxCurve(0.15f * scale, 0.32f * scale);
            m.gravityModifier = -0.1f;
            var emit = ps.emission;
            emit.rateOverTime = 0f;
            // Counts scale linearly and truncate to short. Scale 0.1 gives 1..2 particles, and
            // scale 6 gives 84..132.
            emit.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(14 * scale), (short)(22 * scale)) });
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.2f * scale;
            var lvl = ps.limitVelocityOverLifetime;
            lvl.enabled = true;
            // Drag damps the outward speed so the burst stays compact.
            lvl.drag = new ParticleSystem.MinMaxCurve(3f);
            RunePs.FadeInOut(ps, 0.06f);
            ps.Play();
        }

        /// <summary>A thin horizontal ring burst of motes at ground level.</summary>
        private static void Ring(Vector3 pos, Color color, float radius)
        {
            // Ring takes the scale as its radius in metres. It is lifted 0.15 m above the
            // position.
            ParticleSystem ps = OneShot(pos + Vector3.up * 0.15f, color, "Runic_FxRing", 1.6f);
            if (ps == null) return;
            // The Circle shape lies in the local XY plane; a 90° turn about X lays it flat on the
            // ground.
            ps.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            var m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.5f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.4f);
            m.gravityModifier = -0.35f;
            var emit = ps.emission;
            emit.rateOverTime = 0f;
            // The mote count grows with the ring's radius, within bounds, so a
            // large ring still reads as a ring.
            short ringCount = (short)Mathf.Clamp(10f * radius, 12f, 90f);
            emit.SetBursts(new[] { new ParticleSystem.Burst(0f, ringCount) });
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.radiusThickness = 0.05f;
            RunePs.FadeInOut(ps, 0.1f);
            ps.Play();
        }

        /// <summary>A single rune glyph that grows and fades in place.</summary>
        private static void Glyph(Vector3 pos, Color color, string runeId, float scale)
        {
            ParticleSystem ps = OneShot(pos, color, "Runic_FxGlyph", 1f);
            if (ps == null) return;
            RunePs.FixGlyph(ps, runeId);
            var m = ps.main;
            // Zero start rotation keeps the glyph upright.
            m.startRotation = 0f;
            m.startLifetime = 0.9f;
            m.startSpeed = 0f;
            m.startSize = 0.9f * scale;
            m.gravityModifier = -0.05f;
            var emit = ps.emission;
            emit.rateOverTime = 0f;
            // Exactly one particle, which is the glyph itself.
            emit.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
            // Swells from 70% to 125% while it dissolves, so it grows and fades
            // as one motion from where it appeared.
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.25f));
            RunePs.FadeInOut(ps, 0.15f);
            ps.Play();
        }

        /// <summary>A persistent orbit while active; follows its owner and self-stops after the duration.</summary>
        private static void Aura(Transform target, Vector3 pos, Color color, float scale, float duration)
        {
            ParticleSystemRenderer r;
            ParticleSystem ps = RunePs.Create(target, "Runic_FxAura", color, out r);
            if (ps == null) return;
            // The system is only positioned explicitly when there is no target.
            if (target == null) ps.transform.position = pos;
            ps.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var m = ps.main;
            m.loop = true;
            m.duration = 1f;
            // World space while following: local space is transformed by the
            // moving owner every frame, which traced a vertical band behind
            // them instead of a ring around them.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.12f * scale, 0.24f * scale);
            m.gravityModifier = -0.3f;
            // This cap binds at high scale. At scale 6, emission is 72/s with lifetimes up to 1.6
            // s, which would want about 115 particles.
            m.maxParticles = 80;
            var emit = ps.emission;
            emit.rateOverTime = 12f * scale;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.55f * scale;
            shape.radiusThickness = 0.2f;
            RunePs.FadeInOut(ps, 0.12f);
            ps.Play();
            // The stopper ends the loop after the duration; without it the aura would emit
            // indefinitely.
            ps.gameObject.AddComponent<RuneFxStopper>().StopAfter = duration;
        }
    }

    /// <summary>Stops the looping effect after its duration and cleans it up.</summary>
    internal sealed class RuneFxStopper : MonoBehaviour
    {
        public float StopAfter = 4f;
        private float _t;
        private bool _stopped;
        private void Update()
        {
            _t += Time.deltaTime;
            // _stopped keeps Stop and Destroy to one call. The 2.5 s delay outlasts the longest
            // aura particle (1.6 s) so the remaining motes fade rather than vanish.
            if (!_stopped && _t >= StopAfter)
            {
                _stopped = true;
                var ps = GetComponent<ParticleSystem>();
                if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                UnityEngine.Object.Destroy(gameObject, 2.5f);
            }
        }
    }
}
