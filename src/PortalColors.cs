/*
 * Maps each portal's stored colour integer to a display colour and a name, and turns any colour
 * into an integer that can be stored. The two kinds of integer are kept apart by the flag byte.
 * Values 0 to 8 index the preset tables, and anything with the flag holds raw red, green and blue.
 * Clamp and Has keep callers inside the preset arrays, so Name and Get never index past them.
 */
using UnityEngine;

namespace Portaler
{
    /// <summary>The colors a named portal can carry, and how a color is kept.
    /// A color is stored as an integer: 0 is the vanilla look (no color),
    /// 1..8 are the named choices below, and an integer with the custom flag
    /// set holds any other color as red, green and blue.</summary>
    public static class PortalColors
    {
        /// <summary>How many preset integers there are: vanilla and the
        /// named colors below.</summary>
        public const int Count = 9;

        /// <summary>Names for the preset colors, in the order of their
        /// integers.</summary>
        public static readonly string[] Names = {
            "Vanilla", "Ice", "Green", "Gold", "Red", "Purple", "Teal", "White", "Pink"
        };

        /// <summary>The color of each preset integer. The first is clear,
        /// standing for no color.</summary>
        public static readonly Color[] Values = {
            Color.clear,
            new Color32(110, 185, 255, 255), // ice
            new Color32(110, 210, 110, 255), // green
            new Color32(222, 165, 40, 255),  // gold
            new Color32(235, 75, 55, 255),   // red
            new Color32(180, 110, 240, 255), // purple
            new Color32(60, 205, 190, 255),  // teal
            new Color32(240, 236, 225, 255), // white
            new Color32(245, 120, 180, 255)  // pink
        };

        // A custom colour carries this flag, with the red in the byte below
        // it, then green, then blue, so a preset is never mistaken for a
        // colour and a colour is never a preset.
        private const int CustomFlag = 0x0100_0000;

        /// <summary>Whether an integer holds a colour rather than a preset.</summary>
        public static bool IsCustom(int c) => (c & 0x7f00_0000) == CustomFlag;

        /// <summary>A preset index kept inside the range of presets; anything
        /// out of range maps to vanilla. Custom colours are kept as they are.</summary>
        public static int Clamp(int c) => IsCustom(c) || (c >= 0 && c < Count) ? c : 0;

        /// <summary>Is this integer one of the colours Portaler knows.</summary>
        public static bool Has(int c) => IsCustom(c) || (c > 0 && c < Count);

        /// <summary>The colour an integer stands for: its preset, or the custom
        /// colour made from the red, green and blue it holds.</summary>
        public static Color Get(int c)
        {
            // Custom integers are decoded before the preset range check, because a flagged value
            // is always far above Count.
            if (IsCustom(c))
            {
                // Each channel is one byte, shifted back out in the order FromColor packed it. For
                // example, 0x01FF0080 gives red 255, green 0 and blue 128. Alpha is not stored and
                // always comes back as 255.
                return new Color32(
                    (byte)((c >> 16) & 0xff),
                    (byte)((c >> 8) & 0xff),
                    (byte)(c & 0xff),
                    255);
            }
            // Zero and any out-of-range integer both give clear, the same as Values[0], so Get(0)
            // and Get(42) both show the vanilla look.
            return (c > 0 && c < Count) ? Values[c] : Color.clear;
        }

        /// <summary>A colour as an integer the portal can store, always kept
        /// as a custom colour with the flag set so it cannot collide with a
        /// preset index.</summary>
        public static int FromColor(Color c)
        {
            // The conversion to Color32 clamps each channel to 0..1 and scales it to a byte, so
            // colours brighter than 1 are stored at 255.
            Color32 p = c;
            // A colour with bytes 255, 0, 128 becomes 0x01FF0080. Alpha is dropped.
            return CustomFlag | (p.r << 16) | (p.g << 8) | p.b;
        }

        /// <summary>The name of the colour an integer stands for: the preset
        /// name, or "Custom" for any custom colour.</summary>
        public static string Name(int c) => IsCustom(c) ? "Custom" : Names[Clamp(c)];
    }
}
