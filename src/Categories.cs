/*
 * Fixed table of marker categories, where index, resource key and display name share positions and
 * Clamp guards every lookup.
 */
using UnityEngine;

namespace Portaler
{
    /// <summary>
    /// A marker's category. Count is the length of both tables below.
    /// </summary>
    /// <remarks>
    /// None is 0; values out of range read as 0.
    /// </remarks>
    public static class Categories
    {
        /// <summary>
        /// Must equal the length of Keys and Names, because Clamp uses it as the upper bound.
        /// </summary>
        public const int Count = 9;

        /// <summary>One key per category, used in resource names.</summary>
        public static readonly string[] Keys  = { "none", "base", "mine", "farm", "trader", "boss", "danger", "dungeon", "explore" };
        /// <summary>One display name per category.</summary>
        public static readonly string[] Names = { "None", "Base", "Mine", "Farm", "Trader", "Boss", "Danger", "Dungeon", "Explore" };

        /// <summary>Out-of-range reads must not index past either table.</summary>
        public static int Clamp(int c) { return c >= 0 && c < Count ? c : 0; }
    }
}
