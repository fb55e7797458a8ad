using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Portaler.Tests
{
    public class PreviewTests
    {
        // The output of each `state`, in order.
        private static string[] States(string output) => output.Split("> state").Skip(1).ToArray();

        private static float Num(string state, string pattern) =>
            float.Parse(Regex.Match(state, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

        // J15: resting on a near portal's row glides the map over HoverMoveSeconds to frame both
        // ends, draws the line from pin to pin and grows the previewed pin; 11 s off the list the map
        // glides back; the mouse on a pin grows it to PinSizeHover.
        [Fact]
        public void HoverPreviewsPortalOnMapAndGlidesBack()
        {
            string[] s = States(Host.Run(Host.NewData(), "portal 0 10 Oak; portal 500 10 Birch; enter Oak; wait 1; mouse 200 382; wait 0.5; state; "
                + "wait 1; state; mouse 1000 800; wait 11.5; state; mouse 1180 540; wait 1; state"));
            float zoom = Num(s[0], @"zoom ([\d.]+)");
            Assert.InRange(zoom, 0.04f, 0.0999f);
            Assert.Matches(@"line \d+ dots from \((\d+), 540\) to \((\d+), 540\)", s[0]);
            Assert.InRange(Num(s[1], @"zoom ([\d.]+)"), 0.01f, zoom - 0.01f);
            float oak = Num(s[1], @"""Oak"".* shown at \((\d+)"), birch = Num(s[1], @"""Birch"".* shown at \((\d+)");
            Assert.InRange(oak, 520f, 1920f);
            Assert.InRange(birch, oak + 100f, 1920f);
            Assert.Contains($"dots from ({oak}, 540) to ({birch}, 540)", s[1]);
            Assert.Contains("\"Birch\" Icon4 (500.0, 0.0, 10.0) shown at (" + birch + ", 540) scale 1.60", s[1]);
            Assert.Contains("map Large zoom 0.1000 offset (0.0, 0.0, 0.0)", s[2]);
            Assert.Contains("line off", s[2]);
            Assert.Contains("shown at (1180, 540) scale 1.30", s[3]);
        }

        // Within HoverMaxFitMeters the view glides to frame both ends; beyond it jumps at once,
        // centred on the target, at HoverZoomMeters (1500 m of the 24576 m map: 0.0610).
        [Fact]
        public void PreviewFitsWithinMaxFitMetersAndJumpsBeyond()
        {
            string[] s = States(Host.Run(Host.NewData(), "portal 0 10 Oak; portal 1990 10 In; portal 2010 10 Out; enter Oak; wait 1; "
                + "mouse 200 420; wait 0.5; state; wait 1; state; mouse 200 382; wait 0.5; state"));
            Assert.InRange(Num(s[0], @"offset \(([\d.]+)"), 1f, 1000f);
            Assert.InRange(Num(s[1], @"""Oak"".* shown at \((\d+)"), 520f, 1920f);
            Assert.InRange(Num(s[1], @"""In"".* shown at \((\d+)"), 520f, 1920f);
            Assert.Contains("map Large zoom 0.0610 offset (2010.0, 0.0, 0.0)", s[2]);
            Assert.Contains("\"Out\" Icon4 (2010.0, 0.0, 10.0) shown at (960, 540)", s[2]);
        }

        // The line has one dot per 4 px of its arc, never fewer than 6 nor more than 400.
        [Fact]
        public void LineDotCountIsClampedFrom6To400()
        {
            string[] s = States(Host.Run(Host.NewData(), "portal 0 10 Oak; portal 10 10 Near; portal 5000 10 Far; enter Oak; wait 1; "
                + "mouse 200 420; wait 1.5; state; mouse 200 382; wait 0.5; state"));
            Assert.Matches(@"line 6 dots", s[0]);
            Assert.Matches(@"line 400 dots", s[1]);
        }

        // A map the player dragged after leaving the list stays where it was dragged.
        [Fact]
        public void MapStaysWhereThePlayerMovedIt()
        {
            string[] s = States(Host.Run(Host.NewData(), "portal 0 10 Oak; portal 500 10 Birch; enter Oak; wait 1; mouse 200 382; wait 1.5; "
                + "mouse 1000 800; state; drag 1000 800 1200 800; wait 12; state"));
            float zoom = Num(s[0], @"zoom ([\d.]+)"), offset = Num(s[0], @"offset \(([\d.]+)");
            Assert.Equal(zoom, Num(s[1], @"zoom ([\d.]+)"));
            Assert.InRange(Num(s[1], @"offset \(([\d.]+)"), 1f, offset - 100f);
        }
    }
}
