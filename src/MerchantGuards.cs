using System;
using HarmonyLib;
using UnityEngine;

namespace BeltaRa
{
    // Blocks player input while a merchant window is open.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class MerchantInputGuard
    {
        [HarmonyPostfix]
        private static void Postfix(ref bool __result)
        {
            // A false result stops movement and actions while the window is open.
            if (Plugin.IsInfoOpen)
            {
                __result = false;
            }
        }
    }

    // Blocks mouse look while the menu camera is guarded.
    [HarmonyPatch(typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) })]
    internal static class MerchantLookGuard
    {
        [HarmonyPostfix]
        private static void Postfix(bool look, ref bool __result)
        {
            // Only look input is blocked; other controller input still passes.
            if (look && Plugin.GuardMenuCamera)
            {
                __result = false;
            }
        }
    }

    // Freezes the camera while the menu camera is guarded, letting shake decay.
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera", new Type[] { typeof(float) })]
    internal static class MerchantCameraGuard
    {
        [HarmonyPrefix]
        private static bool Prefix(float dt, ref float ___m_shakeIntensity)
        {
            if (!Plugin.GuardMenuCamera)
            {
                return true;
            }
            // The camera stays frozen, but shake still fades by dt per frame. For example,
            // intensity 0.3 is gone after 0.3 seconds.
            ___m_shakeIntensity = Mathf.Max(0f, ___m_shakeIntensity - dt);
            return false;
        }
    }

    // Keeps the cursor free while a merchant window is open.
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class MerchantCursorGuard
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (!Plugin.IsInfoOpen)
            {
                return true;
            }
            // Vanilla capture is skipped, and the cursor is freed every frame.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }
    }

    // Escape closes the merchant window instead of opening the game menu.
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class MerchantEscapeGuard
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            if (!Plugin.IsInfoOpen)
            {
                return true;
            }
            // The menu's Update is skipped entirely, so Escape only closes the window.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Plugin.CloseInfo();
            }
            return false;
        }
    }
}
