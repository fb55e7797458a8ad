using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Portaler.Tests.Host;

namespace Portaler.Tests
{
    public class PadTests
    {
        private const string Four = "portal 0 10 Oak; portal 200 10 Birch; portal 400 10 Cedar; portal 600 10 Dogwood; wait 1";

        // J21: arrow keys move the focus from the first row (Dogwood) and Enter travels; the D-pad
        // moves, Y opens the focused row's menu, B closes that menu and not the map, X makes the row
        // a favourite, RB changes the sort, A travels. With [Controls] Gamepad = false the pad does
        // nothing in the list; Down and Enter on a menu's "Edit portal..." open the edit window and
        // leave it open.
        [Fact]
        public void ArrowKeysAndPadNavigateTheList()
        {
            string keys = Host.Run(Host.NewData(), Four + "; enter Oak; key DownArrow; key DownArrow; screen; key Return; wait 3");
            Assert.Contains("Arrow keys: up/down = move", After(keys, "screen")[0]);
            Assert.Contains("Teleporting to Birch", keys);

            string data = Host.NewData();
            string pad = Host.Run(data, Four + "; enter Oak; wait 1; pad JoyDPadDown; pad JoyButtonY; screen; pad JoyButtonB; state; screen; "
                + "pad JoyButtonX; pad JoyTabRight; screen; pad JoyButtonA; wait 3");
            string[] screens = After(pad, "screen");
            Assert.Contains("Cedar\n", screens[0].Substring(screens[0].IndexOf("Close")));
            Assert.Contains("Travel here", screens[0]);
            Assert.Contains("map Large", After(pad, "state")[0]);
            Assert.DoesNotContain("Travel here", screens[1]);
            Assert.Contains("Favorites  (1)", screens[2]);
            Assert.Contains("Name  A-Z", screens[2]);
            Assert.Contains("Teleporting to Cedar", pad);

            Host.Setting(data, "Gamepad", "false");
            string off = Host.Run(data, "walk 400 20; enter Cedar; wait 1; pad JoyDPadDown; pad JoyTabRight; pad JoyButtonA; wait 3; screen; "
                + "click Oak right; key DownArrow; key Return; screen");
            Assert.Contains("Name  A-Z", After(off, "screen")[0]);
            Assert.Contains("Save  (Enter)", After(off, "screen")[1]);
            Assert.DoesNotContain("Teleporting", off);
        }

        // The pad's buttons are the game's while the list is closed, and B is the game's with no
        // window open (it closes the map); a held move fires at once, after 0.4 s and then every
        // 0.09 s: the stick held 0.55 s makes three steps.
        [Fact]
        public void ButtonsAreTakenOnlyWhileOpenAndHeldMovesRepeat()
        {
            string output = Host.Run(Host.NewData(), "portal 0 10 Zed; portal 100 10 P1; portal 200 10 P2; portal 300 10 P3; portal 400 10 P4; "
                + "portal 500 10 P5; enter Zed; wait 1; pad JoyButtonB; state; wait 1; look Zed; pad JoyButtonA; screen; key Escape; look none; "
                + "walk 0 0; enter Zed; wait 1; stick 0 1; wait 0.55; stick 0 0; pad JoyButtonA; wait 3");
            Assert.Contains("map Small", After(output, "state")[0]);
            Assert.Contains("Save  (Enter)", After(output, "screen")[0]);
            // Rows: P5, P4, P3 (last built), then P1 in the list of all portals.
            Assert.Contains("Teleporting to P1", output);
        }

        // J22: with [Debug] PerfLog the summary names the parts it measured, its per-frame total is
        // the sum of the parts that are not nested in another (marked *), and a trip gets its line.
        [Fact]
        public void PerfLogSumsPartsAndTimesTrips()
        {
            string data = Host.NewData();
            Host.Run(data, "portal 0 10 Oak; portal 200 10 Birch");
            Host.Setting(data, "PerfLog", "true");
            string output = Host.Run(data, "enter Oak; wait 11; click Birch; wait 5");
            string line = output.Split('\n').First(l => l.Contains("[Perf] 10s"));
            foreach (string part in new[] { "srvTick", "cliTick", "gui", "pinRefresh*" }) Assert.Contains(" " + part + " ", line);
            double total = double.Parse(Regex.Match(line, @"Portaler avg ([\d.]+) ms").Groups[1].Value, CultureInfo.InvariantCulture);
            var parts = Regex.Matches(line.Substring(line.IndexOf("per frame (*")), @" (\w+)(\*?) ([\d.]+)/").Cast<Match>();
            double outer = parts.Where(m => m.Groups[2].Value == "").Sum(m => double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
            Assert.InRange(total, outer - 0.005, outer + 0.005);
            Assert.Contains("[Perf] Teleport to 'Birch' (0.2 km): moved after", output);
        }

        // J23: [List] UIScale 1.5 draws the list 1.5 times as large and as far from the corner,
        // and a click on a row still travels; the game's GUI scale multiplies in, and the product
        // is clamped to 2.5.
        [Fact]
        public void UiScaleSizesTheListAndClicksStillLand()
        {
            string data = Host.NewData();
            Host.Run(data, "portal 0 10 Oak; portal 200 10 Birch");
            Host.Setting(data, "UIScale", "1.5");
            string output = Host.Run(data, "enter Oak; screen; guiscale 2; screen; guiscale 1; click Birch; wait 3");
            string[] screens = After(output, "screen");
            Assert.Contains("[63,150 702x54] Portaler", screens[0]);
            Assert.Contains("[105,250 1170x90] Portaler", screens[1]);
            Assert.Contains("Teleporting to Birch", output);
        }

        // J24: a key typed in the search field goes into the field, not to the map (M keeps it
        // open) nor to the portal looked at (E would edit it); while the edit window is open and for 0.3 s after it closes, use does not reach
        // the portal (it would open the window again with the stored name).
        [Fact]
        public void TypingStaysInTheFieldAndUseIsHeldAroundTheEditWindow()
        {
            string output = Host.Run(Host.NewData(), "portal 0 10 Oak; portal 200 10 Birch; look Oak; enter Oak; click Search; type elm; key Return; screen; state; "
                + "key Escape; key Escape; walk 0 5; look Oak; use; type x; use; screen; key Escape; use; screen; wait 0.5; use; screen");
            string[] screens = After(output, "screen");
            Assert.Contains("0 of 2 portals match \"elm\"", screens[0]);
            Assert.DoesNotContain("Portal renamed", output);
            Assert.Contains("map Large", After(output, "state")[0]);
            Assert.Contains("] 1 / 25", screens[1]);
            Assert.DoesNotContain("Save  (Enter)", screens[2]);
            Assert.Contains("] Oak\n", screens[3]);
        }
    }
}
