// Stand-in for the HarmonyX additions that BepInEx 5 ships in its 0Harmony.dll: the real NuGet Lib.Harmony
// lacks Harmony.UnpatchSelf, which removes only the patches made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
