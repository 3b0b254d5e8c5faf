// Stand-in for the part of the loader's own Harmony build that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
