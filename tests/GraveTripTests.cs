using System.IO;
using Xunit;

namespace Portaler.Tests
{
    public class GraveTripTests
    {
        private const string Portals = "portal 0 10 Oak; portal 200 10 Birch; portal 600 10 Cliff; wait 3; enter Oak; click Cliff; wait 10";

        // J16: after a death near Cliff, which was also the last trip, the first walk-in offers
        // Cliff once, merged, and clicking it travels there; the next walk-in does not ask again.
        [Fact]
        public void GraveDialogOffersThePortalNearTheGraveOnce()
        {
            string output = Host.Run(Host.NewData(), Portals + "; walk 590 40; die; enter Oak; screen; " +
                "click Nearest to your grave and last trip; wait 10; state; walk 600 0; enter Oak; screen");
            string[] runs = output.Split("> walk 600 0");
            Assert.Contains("You died", runs[0]);
            Assert.Contains("30 m from your grave  ·  600 m from here", runs[0]);
            Assert.DoesNotContain("] Last trip\n", runs[0]);
            Assert.Contains("player (600.0, 1.0, 11.0)", runs[0]);
            Assert.Contains("you are here", runs[1]);
            Assert.DoesNotContain("You died", runs[1]);
        }

        // The newest grave counts by the day in its pin name; a new grave asks again, offering the
        // portal nearest it and the last trip's apart when they differ; GraveDialog = false never asks.
        [Fact]
        public void NewestGraveByDayAsksOnceAndTheSettingTurnsItOff()
        {
            string data = Host.NewData();
            string output = Host.Run(data, Portals + "; walk 590 40; die; enter Oak; key Escape; walk 0 0; " +
                "wait 1200; walk 190 40; die; enter Oak; screen");
            Assert.Contains("Your grave (day 2) is waiting. Press 1 or 2", output);
            Assert.Matches(@"\] Nearest to your grave\n.*\] Birch\n", output);
            Assert.Matches(@"\] Last trip\n.*\] Cliff\n", output);

            Host.Setting(data, "GraveDialog", "false");
            Assert.DoesNotContain("You died", Host.Run(data, "wait 3; walk 590 40; die; enter Oak; screen"));
        }

        // J17: a friend's trip shows in TRIPS with its age, the local player's own does not; the
        // Players window unticks her, and the choice is kept for the character after a restart.
        [Fact]
        public void FriendsTripsShowAndThePlayersWindowChoosesWhom()
        {
            string data = Host.NewData();
            string output = Host.Run(data, Portals + "; peer Astrid; peertrip Astrid Birch; wait 3; enter Oak; screen; " +
                "click Players: 1 of 1; click Astrid; screen");
            string[] clicks = output.Split("> click Players");
            Assert.Matches(@"\] Birch\n.*\] A\n.*\] Astrid, just now\n", clicks[0]);
            Assert.DoesNotContain("Player, ", clicks[0]);
            Assert.Contains("Players: 0 of 1", clicks[1]);
            Assert.DoesNotContain("Astrid, ", clicks[1]);

            string again = Host.Run(data, "wait 3; peer Astrid; enter Oak; screen");
            Assert.Contains("Players: 0 of 1", again);
            Assert.DoesNotContain("Astrid, ", again);
            Assert.Contains("\nTrack.", File.ReadAllText(Path.Combine(data, "Portaler.prefs")));
        }

        // Only online players' trips show, and their age grows while the list is open.
        [Fact]
        public void TripsOfOnlinePlayersShowWithTheirAge()
        {
            string data = Host.NewData();
            string output = Host.Run(data, "portal 0 10 Oak; portal 200 10 Birch; portal 600 10 Cliff; wait 3; peer Astrid; peer Bjorn; " +
                "peertrip Astrid Birch; peertrip Bjorn Cliff; enter Oak; wait 130; screen");
            Assert.Contains("Astrid, 2 min ago", output);

            string again = Host.Run(data, "wait 3; peer Bjorn; enter Oak; screen");
            Assert.Contains("Bjorn, just now", again);
            Assert.DoesNotContain("Astrid, ", again);
        }
    }
}
