using System.Text.RegularExpressions;
using Xunit;

namespace Portaler.Tests
{
    public class CompanionTests
    {
        private const string Portals = "portal 0 10 Oak; portal 200 10 Birch; ";

        // J18: the following tames, the ridden mount and the pulled cart go along; the player sits
        // in the saddle again and the cart is hitched again in front of the exit.
        [Fact]
        public void TamesMountAndCartTravelAlong()
        {
            string output = Host.Run(Host.NewData(), Portals + "tame Wolf; tame Boar; ride Lox; cart Wood; enter Oak; click Birch; wait 3; state");
            Assert.Contains("Taking along: 3 animal(s) and a cart", output);
            Assert.Matches(new Regex("tame \"Wolf\" \\(20\\d\\.\\d, 0\\.2, 1\\d\\.\\d\\)\\n"), output);
            Assert.Matches(new Regex("tame \"Boar\" \\(20\\d\\.\\d, 0\\.2, 1\\d\\.\\d\\)\\n"), output);
            Assert.Contains("tame \"Lox\" (198.0, 0.2, 17.6) ridden", output);
            Assert.Contains("cart (198.0, 0.1, 15.8) hitched", output);
            Assert.DoesNotContain("[Error", output);
        }

        // Tames that follow by their AI or by the name in their record and stand within 12 m go,
        // the eight nearest only, nearest first into the slots three abreast in front of the exit
        // (1 m out, at 1 m height): rows 2.5 m further, then 2 m more each.
        [Fact]
        public void NearestEightFollowersTakeTheSlots()
        {
            string output = Host.Run(Host.NewData(), Portals + "walk 0 8; tame Ninth 11.5 name; tame A 2 name; tame B 3 ai; tame C 4 name; "
                + "tame D 5 name; tame E 6 name; tame F 7 name; tame G 8 name; tame H 9 name; tame Lone 1 none; tame Away 20 name; "
                + "enter Oak; click Birch; wait 3; state");
            Assert.Contains("Taking along: 8 animal(s)", output);
            foreach (string place in new[] { "A\" (198.0, 0.2, 13.5)", "B\" (200.0, 0.2, 13.5)", "C\" (202.0, 0.2, 13.5)",
                "D\" (198.0, 0.2, 15.5)", "H\" (200.0, 0.2, 17.5)", "Ninth\" (11.5, 0.0, 8.0)", "Lone\" (1.0, 0.0, 8.0)", "Away\" (20.0, 0.0, 8.0)" })
                Assert.Contains("tame \"" + place, output);
        }

        // J20: with the server's VanillaRestrictions off, ore, the world keys and a boss fight
        // stop nothing and the loaded cart goes along; on, each blocks the trip with the game's
        // message, and a cart loaded with ore stays while the player travels.
        [Fact]
        public void VanillaRestrictionsBlockTripsAndHoldTheLoadedCart()
        {
            string data = Host.NewData();
            string free = Host.Run(data, Portals + "item CopperOre; globalkey NoPortals; globalkey NoBossPortals; bossevent Eikthyr; "
                + "cart CopperOre; enter Oak; click Birch; wait 3; state");
            Assert.Contains("Taking along: 0 animal(s) and a cart", free);
            Assert.Contains("cart (200.0, 0.1, 13.3) hitched", free);

            Host.Setting(data, "VanillaRestrictions", "true");
            string rules = Host.Run(data, "cart CopperOre; enter Oak; click Birch; wait 3; state; item CopperOre; enter Birch; click Oak; state; "
                + "globalkey NoBossPortals; bossevent Eikthyr; click Oak; state; globalkey NoPortals; click Oak; state");
            Assert.Contains("player (200.0, 1.0, 11.0)", rules);
            Assert.Contains("cart (0.0, 0.0, 8.2)\n", rules);
            Assert.Contains("message: The cart stays here: its load cannot go through portals", rules);
            Assert.Contains("message: You can't teleport with these items", rules);
            Assert.Contains("message: Portals are blocked during a boss fight", rules);
            Assert.Contains("message: Portals are blocked in this world", rules);
            Assert.DoesNotContain("Teleporting to Oak", rules);
        }
    }
}
