/*
 * Skips EventSystem.SetSelectedGameObject while the keyboard overlay wants to keep pointer focus,
 * so the current selection stays.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ControllerKeyboard;

[HarmonyPatch(
    typeof(EventSystem),
    nameof(EventSystem.SetSelectedGameObject),
    typeof(GameObject),
    typeof(BaseEventData))]
static class KeyboardPointerFocusGuard
{
    /// <summary>
    /// A Harmony prefix that returns false cancels the original call.
    /// </summary>
    static bool Prefix(EventSystem __instance, BaseEventData __1)
        => !KeyboardOverlay.KeepKeyboardPointerFocus(__instance, __1);
}
