/*
 * Harmony prefix that makes ZInput.GetButtonDown report false for buttons the keyboard overlay
 * blocks.
 */
using HarmonyLib;

namespace ControllerKeyboard;

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
static class KeyboardPauseButtonGuard
{
    static bool Prefix(string __0, ref bool __result)
    {
        if (!KeyboardOverlay.BlockPausePress(__0)) return true;
        __result = false;
        // Returning false skips the original check.
        return false;
    }
}
