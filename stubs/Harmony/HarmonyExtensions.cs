// Stand-in for HarmonyX's Harmony.UnpatchSelf: hands on to Lib.Harmony's UnpatchAll with this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
