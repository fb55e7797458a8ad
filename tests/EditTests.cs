using System;
using System.IO;
using System.Linq;
using Xunit;
using static Portaler.Tests.Host;

namespace Portaler.Tests
{
    public class EditTests
    {
        // J10: E on a hovered row opens the edit window; the typed name becomes the portal's tag
        // through the server; T opens it again, and a category tile with Save is stored on the
        // server and filters the list.
        [Fact]
        public void EditWindowRenamesAndStoresCategory()
        {
            string data = Host.NewData();
            string output = Host.Run(data, "portal 0 10 Oak; portal 200 10 Birch; wait 3; enter Oak; mouse 200 530; key E; screen; "
                + "type Elm; key Return; wait 1; state; mouse 200 530; key T; click Mine; click Save; wait 1; click 204 305; screen");
            Assert.Contains("Save  (Enter)", output);
            Assert.Contains("Explore", output);
            Assert.Contains("Purple", output);
            Assert.Contains("portal \"Elm\"", output);
            Assert.Contains("pin \"Elm\"", output);
            Assert.Contains("1 of 2 portals match Mine", output);
            Assert.Contains("cat 2000_0_100 2", File.ReadAllText(DataFile(data)));
            Assert.DoesNotContain("[Error", output);
        }

        // J11: a red portal's glow, light and particles take red at their own brightness and alpha (the
        // glow here is twice as bright as 1, the particles' alpha 0.85), and its pin gets a red ring,
        // shown already while red is picked and not saved.
        [Fact]
        public void ColourTintsPortalAndRingsPin()
        {
            string data = Host.NewData();
            string output = Host.Run(data, "portal 0 10 Oak; portal 200 10 Birch; wait 3; enter Oak; mouse 200 530; key C; click Red; state; click Save; wait 1; state");
            Assert.Contains("ring (0.92, 0.29, 0.22, 1.00)", After(output, "state")[0]);
            Assert.Contains("portal \"Birch\" (200.0, 0.0, 10.0) glow (1.84, 0.59, 0.43, 1.00) light (0.93, 0.42, 0.36, 1.00) particles (0.93, 0.46, 0.40, 0.85)", output);
            Assert.Contains("portal \"Oak\" (0.0, 0.0, 10.0) glow (2.00, 1.10, 0.35, 1.00) light (1.00, 0.55, 0.20, 1.00) particles (1.00, 0.62, 0.25, 0.85)", output);
            Assert.Contains("ring (0.92, 0.29, 0.22, 1.00)", After(output, "state")[1]);
            Assert.Contains("color 2000_0_100 4", File.ReadAllText(DataFile(data)));
        }

        // Opened from the world with the map closed (Use, then C): the name is trimmed, cut to 25
        // characters (the game's own tag box, cut at 10, never opens), and Escape keeps it.
        [Fact]
        public void NameIsTrimmedCutAndKeptOnEscape()
        {
            string output = Host.Run(Host.NewData(), "portal 0 10 Oak; wait 3; look Oak; use; key Space; type Ash; key Space; key Return; wait 1; state; "
                + "look Ash; key C; type abcdefghijklmnopqrstuvwxyz0123; key Return; wait 1; "
                + "look abcdefghijklmnopqrstuvwxy; use; type Pine; key Escape; wait 1; state");
            Assert.Contains("portal \"Ash\"", output);
            Assert.Contains("map Small", output);
            string last = output.Substring(output.LastIndexOf("> state", StringComparison.Ordinal));
            Assert.Contains("portal \"abcdefghijklmnopqrstuvwxy\"", last);
        }

        // Colour integers from the server's file: a flagged custom colour and a preset are shown,
        // an out-of-range preset and a value with another flag read as no colour. Vanilla puts the
        // original glow and particles back and takes the ring away; the own colour is stored flagged.
        [Fact]
        public void ColourIntegersAndVanillaRestore()
        {
            string data = Host.NewData();
            Host.Run(data, "portal 0 10 A; portal 0 30 B; portal 0 50 C; portal 0 70 D; wait 3");
            string[] keys = File.ReadAllLines(DataFile(data)).Where(l => l.StartsWith("built ")).Select(l => l.Split(' ')[1]).ToArray();
            File.AppendAllLines(DataFile(data), new[] { $"color {keys[0]} {0x013366CC}", $"color {keys[1]} 4", $"color {keys[2]} 42", $"color {keys[3]} {0x02FF0000}" });

            string output = Host.Run(data, "wait 3; key M; state; key M; look B; use; click Vanilla; click Save; wait 1; "
                + "look C; use; click Own...; click 900 470; key Return; key Return; wait 1; key M; state");
            string first = output.Substring(output.IndexOf("> state", StringComparison.Ordinal));
            Assert.Matches("pin \"A\" [^\n]* ring \\(0.20, 0.40, 0.80, 1.00\\)", first);
            Assert.Matches("pin \"B\" [^\n]* ring \\(0.92, 0.29, 0.22, 1.00\\)", first);
            Assert.Matches("pin \"C\" [^\n]*scale 1.00\r?\n", first);
            Assert.Contains("portal \"C\" (0.0, 0.0, 50.0) glow (2.00, 1.10, 0.35, 1.00) light (1.00, 0.55, 0.20, 1.00) particles (1.00, 0.62, 0.25, 0.85)", first);
            Assert.Contains("portal \"D\" (0.0, 0.0, 70.0) glow (2.00, 1.10, 0.35, 1.00) light (1.00, 0.55, 0.20, 1.00) particles (1.00, 0.62, 0.25, 0.85)", first);

            string last = output.Substring(output.LastIndexOf("> state", StringComparison.Ordinal));
            Assert.Contains("portal \"B\" (0.0, 0.0, 30.0) glow (2.00, 1.10, 0.35, 1.00) light (1.00, 0.55, 0.20, 1.00) particles (1.00, 0.62, 0.25, 0.85)", last);
            Assert.Matches("pin \"B\" [^\n]*scale 1.00\r?\n", last);
            string own = File.ReadAllLines(DataFile(data)).Single(l => l.StartsWith($"color {keys[2]} "));
            int value = int.Parse(own.Split(' ')[2]);
            Assert.Equal(1, value >> 24);
            Assert.Contains(string.Format(System.Globalization.CultureInfo.InvariantCulture, "ring ({0:0.00}, {1:0.00}, {2:0.00}, 1.00)",
                ((value >> 16) & 255) / 255f, ((value >> 8) & 255) / 255f, (value & 255) / 255f), last);
        }
    }
}
