using CalneVio.Core.Authority;

namespace CalneVio.Core.Spells
{
    /// <summary>
    /// Shows a spell's non-networked VFX on every nearby client.
    ///
    /// A prefab without a <c>ZNetView</c> cannot be replicated, so its identity and position are relayed and each
    /// client instantiates the prefab itself through <see cref="SpellFx.CloneLocal"/>. Every consumer of this class
    /// spawns local-only presentation (particles, lights, trails, a short-lived self-destructing object).
    ///
    /// Requests for effects that carry a <c>ZNetView</c> stay on the normal ZDO path and never come through here.
    /// </summary>
    public static class SpellFxNet
    {
        /// <summary>
        /// The RPC name must be identical on every peer for the relay to register and dispatch.
        /// </summary>
        public const string Rpc = "Runic_Spell_Fx";

        /// <summary>Clients further than this from the effect get nothing.</summary>
        private const float CullDistance = 64f;

        /// <summary>
        /// The server rebroadcasts only when the sender is within this distance of the effect. It is not a
        /// defence against a modified client.
        /// </summary>
        private const float MaxSenderDistance = 150f;

        /// <summary>
        /// This flag makes registration happen at most once per session, whoever calls
        /// EnsureRegistered first.
        /// </summary>
        private static bool _registered;

        public static void EnsureRegistered()
        {
            if (_registered) return;
            _registered = true;
            RunicRpc.RegisterBroadcast(Rpc, OnBroadcast, ServerAccepts);
        }

        /// <summary>
        /// Relay an effect's identity to every client in place of spawning the clone. Falls back to drawing it
        /// locally when the relay cannot send.
        /// </summary>
        internal static void Broadcast(UnityEngine.GameObject prefab, UnityEngine.Vector3 pos, UnityEngine.Quaternion rot,
            float lifetime, float scale, bool tint, UnityEngine.Color colour, float strength)
        {
            // The receiver looks up the prefab by this name hash through ZNetScene.GetPrefab.
            var wire = new Wire
            {
                Hash = prefab.name.GetStableHashCode(),
                Pos = pos,
                Rot = rot,
                Lifetime = lifetime,
                Scale = scale,
                Tint = tint,
                Colour = colour,
                Strength = strength
            };

            EnsureRegistered();
            // The write order here must match the read order in TryRead field for field. Alpha is
            // never sent, and the receiver forces it to 1.
            ZPackage pkg = new ZPackage();
            pkg.Write(wire.Hash);
            pkg.Write(wire.Pos);
            pkg.Write(wire.Rot);
            pkg.Write(wire.Lifetime);
            pkg.Write(wire.Scale);
            pkg.Write(wire.Tint);
            pkg.Write(wire.Colour.r);
            pkg.Write(wire.Colour.g);
            pkg.Write(wire.Colour.b);
            pkg.Write(wire.Strength);

            if (!RunicRpc.Broadcast(Rpc, pkg))
                Draw(Clamp(wire)); // no relay available (standalone or mid-teardown): at least show it here
        }

        private static bool TryRead(ZPackage pkg, out Wire w)
        {
            // Object initializers run in textual order, so the reads follow the write order in
            // Broadcast.
            w = new Wire
            {
                Hash = pkg.ReadInt(),
                Pos = pkg.ReadVector3(),
                Rot = pkg.ReadQuaternion(),
                Lifetime = pkg.ReadSingle(),
                Scale = pkg.ReadSingle(),
                Tint = pkg.ReadBool(),
                Colour = new UnityEngine.Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()),
                Strength = pkg.ReadSingle()
            };

            if (!Finite(w.Pos.x) || !Finite(w.Pos.y) || !Finite(w.Pos.z)) return false;
            if (!Finite(w.Rot.x) || !Finite(w.Rot.y) || !Finite(w.Rot.z) || !Finite(w.Rot.w)) return false;
            // Only a hash that resolves to a prefab in the receiver's own scene is drawn. Anything
            // else is dropped.
            if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(w.Hash) == null) return false;

            w = Clamp(w);
            return true;
        }

        private static Wire Clamp(Wire w)
        {
            // Bound every value so a hostile-but-valid packet cannot be made extreme.
            w.Lifetime = Finite(w.Lifetime) ? UnityEngine.Mathf.Clamp(w.Lifetime, 0.2f, 30f) : SpellFx.DefaultLifetime;
            w.Scale = Finite(w.Scale) ? UnityEngine.Mathf.Clamp(w.Scale, 0.1f, 6f) : 1f;
            // A non-finite strength becomes 0, which Draw treats as no tint.
            w.Strength = Finite(w.Strength) ? UnityEngine.Mathf.Clamp01(w.Strength) : 0f;
            // A non-finite colour channel becomes 1.
            w.Colour = new UnityEngine.Color(Clamp01(w.Colour.r), Clamp01(w.Colour.g), Clamp01(w.Colour.b), 1f);
            // A zeroed quaternion is not a rotation; normalising it would be NaN.
            if (w.Rot.x == 0f && w.Rot.y == 0f && w.Rot.z == 0f && w.Rot.w == 0f) w.Rot = UnityEngine.Quaternion.identity;
            return w;
        }

        private static float Clamp01(float f) { return Finite(f) ? UnityEngine.Mathf.Clamp01(f) : 1f; }
        private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }

        private static bool ServerAccepts(RunicSender who, ZPackage pkg)
        {
            Wire w;
            if (!TryRead(pkg, out w)) return false;

            UnityEngine.Vector3 from;
            // The packet is refused only when the sender's position is known and lies more than
            // 150 m from the effect. An unknown sender or position passes.
            return who == null || !who.TryGetPosition(out from) || UnityEngine.Vector3.Distance(from, w.Pos) <= MaxSenderDistance;
        }

        private static void OnBroadcast(ZPackage pkg)
        {
            try
            {
                Wire w;
                if (TryRead(pkg, out w)) Draw(w);
            }
            catch (System.Exception ex)
            {
                // Visual only: a bad packet must never take the global RPC dispatcher down.
                RunicConfig.LogDebug("Runic: spell effect broadcast failed (visual only): " + ex.Message);
            }
        }

        private static void Draw(Wire w)
        {
            if (SpellFx.Headless || ZNetScene.instance == null) return;
            // Headless has already ruled out a null local player here.
            if (UnityEngine.Vector3.Distance(Player.m_localPlayer.transform.position, w.Pos) > CullDistance) return;

            UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(w.Hash);
            if (prefab == null) return;

            UnityEngine.GameObject clone = SpellFx.CloneLocal(prefab, w.Pos, w.Rot, w.Lifetime);
            if (clone == null) return;

            if (!UnityEngine.Mathf.Approximately(w.Scale, 1f))
                clone.transform.localScale = prefab.transform.localScale * w.Scale;
            // At strength 0 recolouring would change nothing, so it is skipped.
            if (w.Tint && w.Strength > 0f)
                SpellFx.RecolourParticles(clone, w.Colour, w.Strength);
        }

        private struct Wire
        {
            public int Hash;
            public UnityEngine.Vector3 Pos;
            public UnityEngine.Quaternion Rot;
            public float Lifetime;
            public float Scale;
            public bool Tint;
            public UnityEngine.Color Colour;
            public float Strength;
        }
    }
}
