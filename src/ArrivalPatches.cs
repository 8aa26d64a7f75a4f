using HarmonyLib;

namespace MorphMod
{
    [HarmonyPatch]
    internal static class ArrivalPatches
    {
        // Swallows the local "X has arrived" shout before it is sent while the
        // option is on.
        [HarmonyPatch(typeof(Chat), nameof(Chat.SendText)), HarmonyPrefix]
        private static bool SendTextPrefix(Talker.Type type, string text)
        {
            if (!MorphModPlugin.SuppressArrivalMessage.Value || type != Talker.Type.Shout)
            {
                return true;
            }
            if (Localization.instance == null)
            {
                return true;
            }
            bool arrived = text == Localization.instance.Localize("$text_player_arrived");
            // Only an exact match with the localized arrival text is dropped; returning false
            // skips sending, any other shout goes through.
            return !arrived;
        }
    }
}
