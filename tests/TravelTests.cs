using Xunit;

namespace Portaler.Tests
{
    public class TravelTests
    {
        private const string ThreePortals = "portal 0 10 Oak; portal 200 10 Birch; portal 600 10 Cliff; wait 3; ";

        // J4: walking into a portal opens the large map with the list (the portal stood at marked,
        // distances on the rows); walking 4 m away or Close ends it; the hover text is Portaler's.
        [Fact]
        public void WalkInOpensListAndLeavingClosesIt()
        {
            string output = Host.Run(Host.NewData(), ThreePortals + "enter Oak; screen; state; walk 0 15; state; enter Oak; click Close; state; look Oak");
            Assert.Contains("] Portaler", output);
            Assert.Contains("] 200 m", output);
            Assert.Contains("] you are here", output);
            Assert.Contains("map Large", output);
            string[] states = output.Split("> state");
            Assert.Contains("map Large", states[1]);
            Assert.Contains("map Small", states[2]);
            Assert.Contains("map Small", states[3]);
            Assert.Contains("Edit portal", states[3]);
            Assert.Contains("[<color=yellow><b>L</b></color>] Link", states[3]);
        }

        // J5: a click on a row travels to the front of that portal and closes the map; a portal
        // that vanished while its menu was open only gives its message.
        [Fact]
        public void ClickOnRowTravels()
        {
            string output = Host.Run(Host.NewData(), ThreePortals + "enter Oak; click Birch; wait 1; state; " +
                "wait 1; enter Birch; click Cliff right; remove Cliff; wait 3; click Travel here; state");
            Assert.Contains("Teleporting to Birch", output);
            string[] states = output.Split("> state");
            Assert.Contains("player (200.0, 1.0, 11.0)", states[1]);
            Assert.Contains("map Small", states[1]);
            Assert.Contains("message: This portal no longer exists", states[2]);
        }

        // J6: a left click on a portal pin travels; empty map and the list never travel by the map.
        [Fact]
        public void ClickOnPinTravels()
        {
            string output = Host.Run(Host.NewData(), ThreePortals + "enter Oak; click 1300 800; click 250 118; wait 2; state; click 1048 540; wait 2; state");
            string[] states = output.Split("> state");
            Assert.Contains("player (0.0, 0.0, 10.0)", states[1]);
            Assert.Contains("player (200.0, 1.0, 11.0)", states[2]);
        }

        // J7: a pin per portal; another mod's pin within 4 m of a portal is hidden on the large map.
        [Fact]
        public void PinsPerPortalHideForeignOnes()
        {
            string output = Host.Run(Host.NewData(), "pin 204 10 Mine; pin 300 10 Far; " + ThreePortals + "enter Oak; state");
            Assert.Contains("pin \"Mine\" Icon0 (204.0, 0.0, 10.0) hidden", output);
            Assert.Contains("pin \"Far\" Icon0 (300.0, 0.0, 10.0) shown", output);
            Assert.Contains("pin \"Cliff\" Icon4 (600.0, 0.0, 10.0) shown", output);
        }

        // The game's own pairing of equal tags is off: walking into a twin opens the list.
        [Fact]
        public void EqualTagsAreNotPaired()
        {
            string output = Host.Run(Host.NewData(), "portal 0 10 Twin; portal 200 10 Twin; wait 3; enter Twin; wait 3; state");
            Assert.Contains("map Large", output);
            Assert.Contains("player (0.0, 0.0, 10.0)", output);
        }

        // J19: with QuickArrival the trip moves as soon as the screen is dark and ends once the
        // place is ready; without it the game's 2 s and 8 s apply.
        [Fact]
        public void QuickArrivalShortensTheWaits()
        {
            string data = Host.NewData();
            string quick = Host.Run(data, ThreePortals + "enter Oak; click Birch; wait 1.7; state");
            Assert.Contains("player (200.0, 1.0, 11.0)\n", quick);
            Host.Setting(data, "QuickArrival", "false");
            string slow = Host.Run(data, "enter Oak; click Birch; wait 1.7; state; wait 6; state; wait 0.5; state");
            string[] states = slow.Split("> state");
            Assert.Contains("player (0.0, 0.0, 10.0) teleporting", states[1]);
            Assert.Contains("player (200.0, 1.0, 11.0) teleporting", states[2]);
            Assert.Contains("player (200.0, 1.0, 11.0)\n", states[3]);
        }
    }
}
