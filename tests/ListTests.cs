using System.IO;
using Xunit;
using static Portaler.Tests.Host;

namespace Portaler.Tests
{
    public class ListTests
    {
        // Twelve portals, four in each of the Meadows, Black Forest and Swamp rings, two trips
        // (Oak → Pine → Bog), then the list at Bog.
        private const string Twelve = "portal 0 10 Oak; portal 200 10 Birch; portal 400 10 Ash; portal 600 10 Elm; " +
            "portal 1200 10 Pine; portal 1400 10 Fir; portal 1600 10 Spruce; portal 1800 10 Yew; " +
            "portal 2200 10 Reed; portal 2400 10 Moss; portal 2600 10 Bog; portal 2800 10 Fen; wait 3; " +
            "enter Oak; click Pine; wait 2; walk 1200 30; enter Pine; click Bog; wait 2; walk 2600 30; enter Bog; ";

        private static string Prefs(string data) => Path.Combine(data, "Portaler.prefs");

        // J8: groups in their order with their titles; a header click folds, a grip drag moves a
        // group, a sort button sorts (again: reversed), a count box sets the rows shown; fold,
        // order, sort and count survive a restart; the wheel scrolls; with DistanceOnEveryRow off
        // only the distance sort shows distances.
        [Fact]
        public void GroupsFoldMoveSortAndCountAcrossRestart()
        {
            string data = Host.NewData();
            // With both folded, "Last built" spans y 412-440 with its grip at x 40-58, "All portals"
            // 448-476; the Back group's "2" box is at (455, 348).
            string first = Host.Run(data, Twelve + "screen; mouse 250 700; wheel 10; screen; wheel -10; " +
                "click Last built; click All portals; drag 48 426 48 520; click Name; click 455 348");
            string[] screens = first.Split("> screen");
            InOrder(screens[1], "Back to", "previous portal", "Last built", "All portals  (12)", "Swamp  (4)", "Black Forest  (4)");
            Assert.DoesNotContain("Meadows  (4)", screens[1]);
            InOrder(screens[2], "Meadows  (4)", "] Oak");

            Host.Setting(data, "DistanceOnEveryRow", "false");
            string second = Host.Run(data, "enter Bog; screen; click All portals; screen; click A-Z; screen; click Distance; click Near first; screen");
            screens = second.Split("> screen");
            InOrder(screens[1], "Name  A-Z", "Back to", "Pine", "Oak", "2 trips ago", "All portals  (12)", "Last built", "Close");
            Assert.DoesNotContain("Fen", screens[1]);
            string all = screens[2].Substring(screens[2].IndexOf("All portals"));
            InOrder(all, "Ash", "Birch", "Bog", "Elm", "Fen", "Fir", "Moss", "Oak", "Pine", "Reed", "Spruce", "Yew");
            Assert.DoesNotContain(" km", all);
            InOrder(screens[3].Substring(screens[3].IndexOf("All portals")), "Yew", "Spruce", "Reed", "Pine", "Oak", "Moss", "Fir", "Fen", "Elm", "Bog", "Birch", "Ash");
            Assert.Contains("Name  Z-A", screens[3]);
            InOrder(screens[4], "Far first", "All portals", "Oak", "2.6 km", "Birch", "Ash", "Elm", "Pine", "Fir", "Spruce", "Yew", "Reed", "Moss");
        }

        // Prefs file: every key kind is read back and written again; the counts are clamped to
        // 1-3 and 1-5; a stored group order drops unknown names and puts missing groups back
        // before the next one present (FAV before LAST) or at the end (PORTALS).
        [Fact]
        public void PrefsFileReadBackWithClampsAndGroupOrder()
        {
            string data = Host.NewData();
            Host.Run(data, "portal 0 10 Oak; portal 200 10 Birch; portal 400 10 Ash; portal 600 10 Elm; portal 800 10 Fir; wait 3");
            string id = File.ReadAllLines(Path.Combine(data, "player.txt"))[0];
            File.AppendAllText(Path.Combine(data, "worlds", "World.portaler.txt"), "fav " + id + " 2000_0_100\n");
            string[] kinds =
            {
                "SortMode=Distance", "SortReversed=true", "Collapsed." + id + "=PORTALS", "Back." + id + "=200;0;10|400;0;10|600;0;10|800;0;10",
                "Dest." + id + "=0;0;10", "Grave." + id + "=grave", "Groups." + id + "=LAST,BOGUS,BACK", "Track." + id + "=-",
            };
            File.WriteAllLines(Prefs(data), kinds);
            File.AppendAllText(Prefs(data), "BackCount=7\nLastBuiltCount=0\n");
            string output = Host.Run(data, "enter Oak; screen; click Back to");
            string screen = output.Split("> screen")[1];
            InOrder(screen, "Far first", "Favorites  (1)", "Birch", "Last built", "Fir", "Back to", "Birch", "Ash", "Elm", "All portals  (5)", "Close");
            Assert.DoesNotContain("Elm", screen.Substring(screen.IndexOf("Last built"), screen.IndexOf("Back to") - screen.IndexOf("Last built")));
            Assert.DoesNotContain("Fir", screen.Substring(screen.IndexOf("Back to")));

            string[] lines = File.ReadAllLines(Prefs(data));
            foreach (string kind in kinds) Assert.Contains(kind.Replace("=PORTALS", "=PORTALS,BACK"), lines);
            Assert.Contains("BackCount=3", lines);
            Assert.Contains("LastBuiltCount=1", lines);
        }

        // The search field: "n of m portals match" with the match coloured; a category adds its
        // name; Enter leaves the field and keeps the filter; Esc clears the search; no hit shows
        // "No portal matches.". The category button again shows all.
        [Fact]
        public void SearchAndCategoryFilter()
        {
            string data = Host.NewData();
            Host.Run(data, "portal 0 10 Oak; portal 200 10 Birch; portal 1200 10 Pine; portal 2200 10 Bog; wait 3");
            File.AppendAllText(Path.Combine(data, "worlds", "World.portaler.txt"), "cat 2000_0_100 1\ncat 12000_0_100 1\n");
            // The "Base" filter box is at (157, 305), the search field at (200, 265).
            string output = Host.Run(data, "enter Oak; click Search; type bir; screen; click 157 305; key Return; type zz; screen; " +
                "click 200 265; key Escape; screen; click 157 305; click Search; type zz; screen");
            string[] screens = output.Split("> screen");
            InOrder(screens[1], "1 of 4 portals match \"bir\"", "<color=#ffbe3c>Bir</color>ch");
            Assert.DoesNotContain("Pine", screens[1]);
            Assert.Contains("1 of 4 portals match \"bir\" + Base", screens[2]);
            InOrder(screens[3], "Search...", "2 of 4 portals match Base", "Pine", "Birch");
            Assert.DoesNotContain("Bog", screens[3]);
            InOrder(screens[4], "0 of 4 portals match \"zz\"", "No portal matches.");
        }
    }
}
