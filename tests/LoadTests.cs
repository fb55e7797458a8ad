using System.IO;
using Xunit;

namespace Portaler.Tests
{
    public class LoadTests
    {
        // J1: the loader creates the plugin; Awake binds every setting into the config file and
        // reads edited values back; the patches are applied (the game's portal hover text is
        // Portaler's); OnDestroy at quit leaves no error.
        [Fact]
        public void PluginLoadsBindsSettingsAndPatches()
        {
            string data = Host.NewData();
            string first = Host.Run(data, "portal 0 10 Oak; wait 3; look Oak");
            Assert.Contains("[Info   :Portaler] Portaler 2.1.0 loaded", first);
            Assert.Contains("Edit portal", first);
            Assert.DoesNotContain("[Error", first);
            string cfg = File.ReadAllText(Path.Combine(data, "BepInEx", "config", "lanvario.Portaler.cfg"));
            foreach (string key in new[] { "VanillaRestrictions", "RenameKey", "CategoryKey", "LinkKey", "ColorKey", "FloatingNames",
                "FloatingNameDistance", "FloatingNamePictureFont", "DistanceOnEveryRow", "UIScale", "BringTames", "BringMounts", "BringCarts",
                "GraveDialog", "Gamepad", "HoverShowsMap", "HoverDelay", "HoverZoomMeters", "HoverReturn", "HoverStaySeconds",
                "HoverMaxFitMeters", "HoverMoveSeconds", "PinSizePreview", "PinSizeHover", "HoverLine", "QuickArrival", "PerfLog" })
                Assert.Contains("\n" + key + " = ", cfg);

            Host.Setting(data, "PerfLog", "true");
            Host.Setting(data, "UIScale", "7");
            string second = Host.Run(data, "wait 11");
            Assert.Contains("[Perf]", second);
            Assert.Contains("UIScale = 2", File.ReadAllText(Path.Combine(data, "BepInEx", "config", "lanvario.Portaler.cfg")));
        }
    }
}
