// Stand-in for the loader's own Harmony build, which offers UnpatchSelf; with the real Harmony
// package it removes every patch made under the instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
