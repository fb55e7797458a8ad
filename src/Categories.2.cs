/*
 * Fixed table of nine categories: Keys form the art file names, Names hold display text, and Clamp
 * folds out-of-range indices to 0.
 */
namespace Portaler
{
    // Portal categories; index 0 ("none") means no category.
    public static class Categories
    {
        public const int Count = 9;
        public static int Clamp(int c) { return c >= 0 && c < Count ? c : 0; }
        public static readonly string[] Keys = { "none", "base", "mine", "farm", "trader", "boss", "danger", "dungeon", "explore" };
        public static readonly string[] Names = { "None", "Base", "Mine", "Farm", "Trader", "Boss", "Danger", "Dungeon", "Explore" };
    }
}
