// Stand-in for the one member of HarmonyX (the Harmony fork that BepInEx ships) that the plugin calls and
// Lib.Harmony, the real package used here, lacks: Harmony.UnpatchSelf().
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
