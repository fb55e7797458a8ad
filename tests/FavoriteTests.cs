using System.IO;
using System.Linq;
using Xunit;
using static Portaler.Tests.Host;

namespace Portaler.Tests
{
    public class FavoriteTests
    {
        // J9: the star cycles none → mine → shared → none, on the row and in the server's file;
        // mine are the player's own, shared are seen by another player too; favourites dragged by
        // their grips keep that order after a restart; a removed portal leaves the group and file.
        [Fact]
        public void StarCyclesAndFavoritesKeepTheirOrder()
        {
            string data = Host.NewData();
            // With "Last built" folded: Birch's star in the list at (57, 492); then Ash's at
            // (57, 532); the second favourite row's grip at (48, 420) and its star at (77, 420).
            string first = Host.Run(data, "portal 0 10 Oak; portal 100 10 Birch; portal 200 10 Ash; portal 300 10 Elm; wait 3; " +
                "enter Oak; click Last built; click 57 492; screen; click 57 532; drag 48 420 48 360; click 77 420; wait 1; screen");
            string[] screens = first.Split("> screen");
            InOrder(screens[1], "Favorites  (1)", "Birch", "Last built");
            InOrder(screens[2], "Favorites  (2)", "Ash", "Birch", "Last built");
            string id = File.ReadAllLines(Path.Combine(data, "player.txt"))[0];
            string[] lines = File.ReadAllLines(DataFile(data));
            Assert.Contains("fav " + id + " 2000_0_100", lines);
            Assert.Contains("shared 1000_0_100", lines);
            Assert.Contains("order " + id + " 2000_0_100,1000_0_100", lines);
            Assert.DoesNotContain("fav " + id + " 1000_0_100", lines);

            string player = File.ReadAllText(Path.Combine(data, "player.txt"));
            File.WriteAllText(Path.Combine(data, "player.txt"), "77\nOther\n");
            string other = Host.Run(data, "enter Oak; screen").Split("> screen")[1];
            InOrder(other, "Favorites  (1)", "Birch", "Last built");
            Assert.DoesNotContain("Ash", other.Substring(0, other.IndexOf("Last built")));

            File.WriteAllText(Path.Combine(data, "player.txt"), player);
            string again = Host.Run(data, "enter Oak; screen; click Birch right; screen; key Escape; click 77 420; remove Ash; wait 3; screen");
            screens = again.Split("> screen");
            InOrder(screens[1], "Favorites  (2)", "Ash", "Birch", "Last built");
            Assert.Contains("Remove favorite", screens[2]);
            Assert.DoesNotContain("Favorites", screens[3]);
            Assert.DoesNotContain(File.ReadAllLines(DataFile(data)), l => l.StartsWith("fav ") || l.StartsWith("shared ") || l.StartsWith("order "));
        }

        // The favourites' order takes each id's first place in the saved order, skips ids whose
        // portal is gone, and puts favourites not in it last, by name.
        [Fact]
        public void OrderSkipsRepeatedAndVanishedIds()
        {
            string data = Host.NewData();
            Host.Run(data, "portal 0 10 Oak; portal 100 10 Pine; portal 200 10 Ash; portal 300 10 Elm; portal 400 10 Birch; portal 500 10 Yew; wait 3");
            string id = File.ReadAllLines(Path.Combine(data, "player.txt"))[0];
            File.AppendAllLines(DataFile(data), new[] { "1000", "2000", "3000", "4000", "5000" }.Select(k => "fav " + id + " " + k + "_0_100")
                .Append("order " + id + " 3000_0_100,5000_0_100,2000_0_100,5000_0_100"));
            string screen = Host.Run(data, "remove Elm; wait 3; enter Oak; screen").Split("> screen")[1];
            InOrder(screen, "Favorites  (4)", "Yew", "Ash", "Birch", "Pine", "Last built");
            Assert.DoesNotContain("Elm", screen);
        }
    }
}
