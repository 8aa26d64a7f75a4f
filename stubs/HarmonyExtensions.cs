// Stand-in for the one Harmony member the served Lib.Harmony lacks: UnpatchSelf, handed on to
// UnpatchAll with this instance's id, so only this plug-in's patches are removed.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
