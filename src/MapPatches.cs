using HarmonyLib;

namespace MorphMod
{
    /// <summary>
    /// Keeps the player's position off the map while the option is on, and
    /// remembers the setting the player asked for.
    /// </summary>
    [HarmonyPatch]
    internal static class MapPatches
    {
        /// <summary>
        /// Holds the last value the game asked for, even while it is being overridden.
        /// </summary>
        internal static bool WantedPublic;

        private static bool ForceHidden => MorphModPlugin.HidePlayerOnMap;

        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.SetPublicReferencePosition))]
        private static void SetPublicPrefix(ref bool pub)
        {
            // Saved before the override so the requested setting can be reported back.
            WantedPublic = pub;
            if (ForceHidden)
            {
                pub = false;
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.IsReferencePositionPublic))]
        private static void IsPublicPostfix(ref bool __result)
        {
            if (ForceHidden)
            {
                // Reports the requested setting rather than the forced false, so the player's
                // choice keeps looking unchanged while hidden.
                __result = WantedPublic;
            }
        }
    }
}
