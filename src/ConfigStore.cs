/*
 * Static local settings, written by Plugin.Sync and read by Net.
 */
namespace ShieldBubble
{
    public static class ConfigStore
    {
        public static float Radius { get; set; } = 30f;
        public static bool Enabled { get; set; } = true;
    }
}
