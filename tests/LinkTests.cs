using System.IO;
using System.Linq;
using Xunit;
using static Portaler.Tests.Host;

namespace Portaler.Tests
{
    public class LinkTests
    {
        private const string Three = "portal 0 10 Oak; portal 200 10 Birch; portal -300 50 Cliff; wait 3; ";
        // From the list opened at Oak: L over the Birch row, then Link in the link window.
        private const string LinkOakBirch = "enter Oak; wait 1; mouse 200 570; key L; click Link; wait 0.5; ";

        private static string Links(string data) => string.Join("\n",
            File.ReadAllLines(Path.Combine(data, "worlds", "World.portaler.txt")).Where(l => l.StartsWith("link ")));

        /// <summary>What the n-th command starting with cmd printed.</summary>
        private static string Screen(string output, int n) => After(output, "screen")[n];

        // J12: L on a row opens the link window (Oak → Birch); one way stores one link line on the
        // server; walking into Oak then travels straight to Birch.
        [Fact]
        public void LinkWindowStoresLinkAndWalkInTravels()
        {
            string data = Host.NewData();
            string output = Host.Run(data, Three + "enter Oak; wait 1; mouse 200 570; key L; screen; click one way; click Link; wait 0.5; "
                + "walk 0 -5; enter Oak; wait 3; state");
            Assert.Contains("Link portal", Screen(output, 0));
            Assert.Contains("] Birch", Screen(output, 0));
            Assert.Equal("link 0_0_100 2000_0_100", Links(data));
            Assert.Contains("message: Travelling to Birch", output);
            Assert.Contains("player (200.0, 1.0, 11.0)", output);
            Assert.Contains("map Small", output.Substring(output.LastIndexOf("> state")));
            Assert.DoesNotContain("[Error", output);
        }

        // J13: within 20 m of linked Oak with the map closed the destination's name floats above
        // it, in glyph textures with the picture font and as text without; farther away nothing.
        [Fact]
        public void FloatingNameShowsNearLinkedPortal()
        {
            string data = Host.NewData();
            string output = Host.Run(data, Three + LinkOakBirch + "walk 0 -5; wait 0.5; screen; walk 0 -20; screen");
            Assert.DoesNotContain("Birch", Screen(output, 0));
            Assert.Contains("  7 textures", Screen(output, 0)); // arrow, its shadow, B I R C H
            Assert.DoesNotContain("]", Screen(output, 1));
            Host.Setting(data, "FloatingNamePictureFont", "false");
            string text = Host.Run(data, "walk 0 -5; wait 0.5; screen");
            Assert.Contains("] Birch", Screen(text, 0));
        }

        // J14: a right click on Cliff's row or pin opens the menu; a linked portal's menu also
        // offers Remove link; the items act; Esc closes.
        [Fact]
        public void PinMenuItemsAct()
        {
            string data = Host.NewData();
            string output = Host.Run(data, Three + "enter Oak; wait 1; click Cliff right; screen; click Link...; click Link; wait 0.5; "
                + "click 828 522 right; screen; click Remove link; wait 0.5; click 828 522 right; click Favorite: mine; wait 0.5; "
                + "click 828 522 right; key Escape; screen; click 828 522 right; click Travel here; wait 3; state");
            string menu = Screen(output, 0);
            foreach (string item in new[] { "Travel here", "Edit portal...", "Link...", "Favorite: mine" }) Assert.Contains(item, menu);
            Assert.DoesNotContain("Remove link", menu);
            Assert.Contains("Remove link", Screen(output, 1));
            Assert.Equal("link 0_0_100 -3000_0_500", Links(data));
            Assert.Contains("Favorites  (1)", Screen(output, 2));
            Assert.DoesNotContain("Travel here", Screen(output, 2));
            Assert.Contains("player (-300.0, 1.0, 51.0)", output);
        }

        // L at a portal in the world: unlinked, it picks where the portal leads (itself is ignored,
        // Esc returns to the window); linked, a second L within 3 s removes the link, one after 4 s
        // only asks again.
        [Fact]
        public void WorldKeyPicksAndConfirmsRemoval()
        {
            string data = Host.NewData();
            string output = Host.Run(data, "portal 0 10 Oak; portal 200 10 Birch; wait 3; walk 0 3; look Oak; key L; click Oak; screen; "
                + "key Escape; wait 0.5; screen; click Change...; click Birch; click Link; key Escape; wait 0.5; look Oak; "
                + "key L; wait 4; key L; wait 0.5; state; look Oak; key L; wait 0.5; state; look Oak");
            Assert.Contains("Choose where \"Oak\" leads", Screen(output, 0));
            Assert.Contains("press Change... to choose", Screen(output, 1));
            Assert.DoesNotContain("[Error", output);
            string[] states = output.Split("> state");
            Assert.Equal(2, states[1].Split("message: Press L again to remove the link to Birch").Length - 1);
            Assert.Contains("message: Oak is an open portal again", states[2]);
            Assert.Equal("link 2000_0_100 0_0_100", Links(data));
            Assert.EndsWith("] Remove link", After(output, "look")[1].Trim());
            Assert.EndsWith("] Link", After(output, "look")[3].Trim());
        }

        // The server forgets the links of a removed portal; walking into a portal whose target has
        // vanished opens the list instead of travelling.
        [Fact]
        public void LinksOfRemovedPortalsForgotten()
        {
            string data = Host.NewData();
            string output = Host.Run(data, Three + LinkOakBirch + "walk 0 -5; remove Birch; wait 3; enter Oak; wait 1; screen; state");
            Assert.Equal("", Links(data));
            Assert.DoesNotContain("Travelling", output);
            Assert.Contains("you are here", Screen(output, 0));
            Assert.Contains("player (0.0, 0.0, 10.0)", output);
        }
    }
}
