/*
 * Maps a world position to a two-letter biome code and gives each code a display name and a sort
 * position. CodeAt gets the biome from the world generator and looks up its enum name; Order and
 * SortIndex rank the codes for display.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Portaler
{
    /// <summary>
    /// Short biome codes for world positions, and their display order.
    /// </summary>
    public static class Biomes
    {
        /// <summary>
        /// Pairs a code with its display name for Order.
        /// </summary>
        public struct Entry { public string Code; public string Display; public Entry(string code, string display) { Code = code; Display = display; } }

        public static string CodeAt(Vector3 position)
        {
            // The code is XX when there is no world generator instance, and also for any biome
            // name missing from the table.
            if (WorldGenerator.instance == null) return "XX";
            var b = WorldGenerator.instance.GetBiome(position);
            return ByEnumName.TryGetValue(b.ToString(), out var c) ? c : "XX";
        }
        /// <summary>
        /// Keyed by each biome value's name exactly as ToString returns it.
        /// </summary>
        private static readonly Dictionary<string, string> ByEnumName = new Dictionary<string, string>
        {
            { "Meadows", "ME" }, { "BlackForest", "BF" }, { "Swamp", "SW" }, { "Mountain", "MO" },
            { "Plains", "PL" }, { "Ocean", "OC" }, { "Mistlands", "MI" }, { "AshLands", "AL" }, { "DeepNorth", "DN" },
        };

        /// <summary>
        /// Display order of the biomes. Unknown biomes sort last.
        /// </summary>
        public static readonly Entry[] Order =
        {
            new Entry("ME", "Meadows"), new Entry("BF", "Black Forest"), new Entry("SW", "Swamp"),
            new Entry("MO", "Mountain"), new Entry("PL", "Plains"), new Entry("OC", "Ocean"),
            new Entry("MI", "Mistlands"), new Entry("AL", "Ashlands"), new Entry("DN", "Deep North"),
            new Entry("XX", "Other"),
        };

        /// <summary>
        /// Linear search over Order: XX ranks 9, and any code not listed returns 10, which places
        /// it after XX.
        /// </summary>
        public static int SortIndex(string code)
        {
            for (var i = 0; i < Order.Length; i++) if (Order[i].Code == code) return i;
            return Order.Length;
        }
    }
}
