// Stand-in for the game's platform layer: the local user of the distribution platform.
namespace Splatform
{
    public struct PlatformUserID
    {
        private readonly string m_id;
        public PlatformUserID(string id) { m_id = id; }
        public override string ToString() => m_id ?? "";
    }

    public class PlatformUser
    {
        public PlatformUserID PlatformUserID { get; set; }
    }

    public class DistributionPlatform
    {
        public PlatformUser LocalUser { get; set; } = new PlatformUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
    }
}
