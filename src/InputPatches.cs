/*
 * Harmony patches that react to two states: possession being active and the mob menu being open.
 * During possession the local player takes no input of its own, doesn't auto-pick up items, and
 * isn't treated as an enemy by or of anything; its controls are handed to Possession.Drive
 * instead. While the menu is open, player and controller input is refused, and each patched ZInput
 * button, key and scroll query reads as idle. The cursor is also freed after the camera's own
 * capture logic runs. Each prefix that returns false skips the game's method, so the value it set
 * becomes the result.
 */
using HarmonyLib;
using UnityEngine;

namespace MorphMod
{
    /// <summary>
    /// Routes the player's controls to the possessed mob and blocks game input
    /// while the mob menu is open.
    /// </summary>
    [HarmonyPatch]
    internal static class InputPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        private static void PlayerTakeInputPostfix(ref bool __result)
        {
            // A postfix, so the game's own checks still run; the result is only ever forced to
            // false.
            if (Possession.IsActive || MobMenu.IsOpen)
            {
                __result = false;
            }
        }

        // While possessing, the player and others are never enemies of each other.
        [HarmonyPrefix, HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
        private static bool IsEnemyPrefix(Character a, Character b, ref bool __result)
        {
            if (!Possession.IsActive)
            {
                return true;
            }
            Player me = Player.m_localPlayer;
            // Pairs that don't involve the local player keep the game's answer.
            if (!me || (a != me && b != me))
            {
                return true;
            }
            // Both steps are needed: returning false skips IsEnemy, so the value set here is what
            // callers receive.
            __result = false;
            return false;
        }

        // An animal doesn't pick up dropped items.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
        private static bool AutoPickupPrefix()
        {
            return !Possession.IsActive;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
        private static void ControllerTakeInputPostfix(ref bool __result)
        {
            if (MobMenu.IsOpen)
            {
                __result = false;
            }
        }

        // While possessing, the player's controls drive the mob instead.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static bool SetControlsPrefix(Player __instance, Vector3 movedir, bool attackHold, bool blockHold, bool secondaryAttackHold, bool jump, bool run)
        {
            // Only the local player is redirected; other players' controls go through as usual.
            if (!Possession.IsActive || __instance != Player.m_localPlayer)
            {
                return true;
            }
            Possession.Drive(movedir, attackHold, blockHold, secondaryAttackHold, jump, run);
            return false;
        }

        // GameCamera.UpdateMouseCapture sets the cursor lock itself, so the free
        // cursor for the menu is restored after it.
        [HarmonyPostfix, HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static void MouseCapturePostfix()
        {
            if (!MobMenu.IsOpen)
            {
                return;
            }
            // This runs after the original method, so it overrides the lock state set there.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        // While the menu is open, game buttons and keys read as not pressed.
        [HarmonyPrefix, HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
        private static bool GetButtonPrefix(ref bool __result)
        {
            return BlockBool(ref __result);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
        private static bool GetButtonDownPrefix(ref bool __result)
        {
            return BlockBool(ref __result);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp))]
        private static bool GetButtonUpPrefix(ref bool __result)
        {
            return BlockBool(ref __result);
        }

        /// <summary>
        /// Only the (KeyCode, bool) overload of the key queries is patched here.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKey), new[] { typeof(KeyCode), typeof(bool) })]
        private static bool GetKeyPrefix(ref bool __result)
        {
            return BlockBool(ref __result);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown), new[] { typeof(KeyCode), typeof(bool) })]
        private static bool GetKeyDownPrefix(ref bool __result)
        {
            return BlockBool(ref __result);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyUp), new[] { typeof(KeyCode), typeof(bool) })]
        private static bool GetKeyUpPrefix(ref bool __result)
        {
            return BlockBool(ref __result);
        }

        // The scroll wheel is blocked as well.
        [HarmonyPrefix, HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
        private static bool ScrollPrefix(ref float __result)
        {
            if (!MobMenu.IsOpen)
            {
                return true;
            }
            __result = 0f;
            return false;
        }

        /// <summary>
        /// Shared by every button and key prefix: it passes through when the menu is closed, and
        /// otherwise forces false and skips the original.
        /// </summary>
        private static bool BlockBool(ref bool result)
        {
            if (!MobMenu.IsOpen)
            {
                return true;
            }
            result = false;
            return false;
        }
    }
}
