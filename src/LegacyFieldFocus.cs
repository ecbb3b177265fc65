/*
 * Reports each legacy Unity InputField to the keyboard overlay after it is activated or selected.
 * Both postfixes run after the original method and make the same call.
 */
using HarmonyLib;
using UnityEngine.UI;

namespace ControllerKeyboard;

[HarmonyPatch(typeof(InputField), nameof(InputField.ActivateInputField))]
static class LegacyFieldFocus_ActivateInputField
{
    static void Postfix(InputField __instance) => KeyboardOverlay.RememberActivatedInput(__instance);
}

[HarmonyPatch(typeof(InputField), nameof(InputField.OnSelect))]
static class LegacyFieldFocus_OnSelect
{
    static void Postfix(InputField __instance) => KeyboardOverlay.RememberActivatedInput(__instance);
}
