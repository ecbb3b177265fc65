/*
 * Cancels GuiInputField.OnSubmit for fields the keyboard overlay owns; other fields submit
 * normally.
 */
using HarmonyLib;
using GUIFramework;

namespace ControllerKeyboard;

[HarmonyPatch(typeof(GuiInputField), nameof(GuiInputField.OnSubmit))]
static class KeyboardSubmitGuard
{
    static bool Prefix(GuiInputField __instance) => !KeyboardOverlay.Owns(__instance);
}
