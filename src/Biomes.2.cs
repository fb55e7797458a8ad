/*
 * Turns a world position into a two-letter biome code by asking the world generator for the biome
 * and matching its enum name. It also gives each code a rank in the fixed display order, where
 * unknown codes sort last.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Portaler
{
    // Two-letter biome codes; "XX" for anything else.
    public static class Biomes
    {
        public struct Entry { public string Code, Display; public Entry(string code, string display) { Code = code; Display = display; } }

        // Display order: ME, BF, SW, MO, PL, OC, MI, AL, DN.
        public static readonly Entry[] Order =
        {
            new Entry("ME", "Meadows"),
            new Entry("BF", "Black Forest"),
            new Entry("SW", "Swamp"),
            new Entry("MO", "Mountain"),
            new Entry("PL", "Plains"),
            new Entry("OC", "Ocean"),
            new Entry("MI", "Mistlands"),
            new Entry("AL", "Ashlands"),
            new Entry("DN", "Deep North"),
            new Entry("XX", "Other"),
        };

        static readonly Dictionary<string, string> ByEnumName = new Dictionary<string, string>
        {
            { "Meadows", "ME" }, { "BlackForest", "BF" }, { "Swamp", "SW" }, { "Mountain", "MO" },
            { "Plains", "PL" }, { "Ocean", "OC" }, { "Mistlands", "MI" }, { "AshLands", "AL" }, { "DeepNorth", "DN" },
        };

        public static string CodeAt(Vector3 position)
        {
            // With no world generator there is no biome to look up, so "XX" is returned.
            if (WorldGenerator.instance == null) return "XX";
            Heightmap.Biome b = WorldGenerator.instance.GetBiome(position);
            // Matching is by exact enum name, case-sensitive, so any name missing from the table
            // gives "XX".
            return ByEnumName.TryGetValue(b.ToString(), out string code) ? code : "XX";
        }

        public static int SortIndex(string code)
        {
            // Codes not found in Order get Order.Length, 10, after "XX".
            for (int i = 0; i < Order.Length; i++) if (Order[i].Code == code) return i;
            return Order.Length;
        }
    }
}
