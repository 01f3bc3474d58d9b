// Stand-in for the game's own code: Splatform, the platform layer (user ids "Platform_id", the local user).
namespace Splatform
{
    public partial struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }

        public static bool TryParse(string value, out PlatformUserID id)
        {
            int i = value == null ? -1 : value.IndexOf('_');
            bool ok = i > 0 && i < value.Length - 1;
            id = ok ? new PlatformUserID(value.Substring(0, i), value.Substring(i + 1)) : default;
            return ok;
        }

        public override string ToString() => string.IsNullOrEmpty(m_platform) ? "" : m_platform + "_" + m_userID;
    }

    public partial interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public partial interface IDistributionPlatform
    {
        IUser LocalUser { get; }
    }

    public static partial class PlatformManager
    {
        public static IDistributionPlatform DistributionPlatform { get; set; }
    }
}
