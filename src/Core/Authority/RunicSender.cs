using UnityEngine;

namespace CalneVio.Core.Authority
{
    /// <summary>
    /// Who sent an authority request, as far as the server can say it.
    ///
    /// <para>The <b>uid</b> identifies the connection; the character's platform id and player id together
    /// form the stable <see cref="Key"/>.</para>
    /// </summary>
    public sealed class RunicSender
    {
        public long Uid;
        public bool IsLocal;
        public ZNetPeer Peer;
        public ZDO Character;
        /// <summary>
        /// Stays None until the character is known.
        /// </summary>
        public ZDOID CharacterId = ZDOID.None;

        /// <summary>The sender's host name.</summary>
        public string HostName;
        /// <summary>The character's platform id. With <see cref="PlayerId"/> this forms the stable key.</summary>
        public string PlatformId;
        /// <summary>Whether the sender has admin status.</summary>
        public bool IsAdmin;

        /// <summary>The player's own id in its platform profile, the second half of <see cref="Key"/>.
        /// 0 while unknown.</summary>
        public long PlayerId;

        /// <summary>The character's name, for logs.</summary>
        public string Name;

        /// <summary>The key Runic stores records under, or null until both the platform id and the player id
        /// are known.</summary>
        public string Key
        {
            get
            {
                // Null until both halves are known. Platform id "abc" with player id 42 gives
                // "abc:42".
                if (string.IsNullOrEmpty(PlatformId) || PlayerId == 0) return null;
                return PlatformId + ":" + PlayerId;
            }
        }

        /// <summary>Where the sender is, for range checks. False when the character is nowhere this side can
        /// see -- a distance against an absent character is not zero, it is no answer.</summary>
        public bool TryGetPosition(out Vector3 position)
        {
            position = Vector3.zero;
            // The local sender reads the local player's transform rather than its ZDO.
            if (IsLocal && Player.m_localPlayer != null) { position = Player.m_localPlayer.transform.position; return true; }
            // An invalid ZDO means no position; callers must not treat it as the origin.
            if (Character == null || !Character.IsValid()) return false;
            position = Character.GetPosition();
            return true;
        }

        /// <summary>
        /// Safe to log with a missing name or an unresolved key.
        /// </summary>
        public override string ToString() => $"{Name ?? "?"} ({Key ?? "unresolved"}, peer {Uid})";
    }
}
