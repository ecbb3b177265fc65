/*
 * When the keyboard overlay prefers its own keyboard, these prefixes skip
 * GuiInputField.OpenSteamKeyboard and VirtualKeyboardAvailable and force both to return false. The
 * Steam keyboard then neither opens nor reports as available.
 */
using GUIFramework;
using HarmonyLib;

namespace ControllerKeyboard;

[HarmonyPatch(typeof(GuiInputField), nameof(GuiInputField.OpenSteamKeyboard))]
static class SteamKeyboardGuard_OpenSteamKeyboard
{
    static bool Prefix(ref bool __result)
    {
        // If the mod keyboard is not preferred, the original runs unchanged.
        if (!KeyboardOverlay.PreferModKeyboard()) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(GuiInputField), nameof(GuiInputField.VirtualKeyboardAvailable))]
static class SteamKeyboardGuard_VirtualKeyboardAvailable
{
    static bool Prefix(ref bool __result)
    {
        if (!KeyboardOverlay.PreferModKeyboard()) return true;
        __result = false;
        return false;
    }
}
