/*
 * Registers a BepInEx plugin that applies this assembly's Harmony patches and attaches the
 * KeyboardOverlay and StartupFocus components to its own GameObject. The patches record each TMP
 * input field that is activated or selected, and they open the minimap name field for editing when
 * a controller user picks a nearby saved icon pin. They also watch for the local player losing
 * health while the overlay is open. While KeyboardOverlay reports that it blocks menus, they
 * suppress gamepad menu buttons, portal dropdown scrolling, hotbar clicks and navigation, and map
 * input. Any GuiInputField the overlay owns also skips its own Update. All shared state lives in
 * KeyboardOverlay's static members.
 */
using BepInEx;
using HarmonyLib;
using System.Reflection;
using TMPro;
using UnityEngine.UI;
using GUIFramework;
using System.Linq;
using UnityEngine;

#pragma warning disable IL2072
namespace ControllerKeyboard;

[BepInPlugin("ixtato.valheim.controllerkeyboard", "Valheim Controller Keyboard", "1.0.23")]
public sealed class ControllerKeyboardPlugin : BaseUnityPlugin {
    /// <summary>
    /// Set in Awake and cleared in OnDestroy, so Warn silently drops messages before load and after
    /// unload.
    /// </summary>
    internal static ControllerKeyboardPlugin Instance;
    Harmony _harmony;

    internal static void Warn(string message)
    {
        if (Instance != null) Instance.Logger.LogWarning(message);
    }

    void Awake()
    {
        Instance = this;
        _harmony = new Harmony("ixtato.valheim.controllerkeyboard");
        // PatchAll registers every [HarmonyPatch] class in this assembly, so a new patch class
        // here is applied with no extra wiring.
        _harmony.PatchAll();
        gameObject.AddComponent<KeyboardOverlay>();
        gameObject.AddComponent<StartupFocus>();
        Logger.LogInfo("Valheim Controller Keyboard 1.0.23 loaded. TextMeshPro and legacy Unity input fields supported; runtime controller detection retained.");
    }

    void OnDestroy() {
        // Unpatching by this instance's Id removes only the patches registered under this plugin's
        // ID.
        _harmony?.UnpatchAll(_harmony.Id);
        Instance = null;
    }
}

[HarmonyPatch(typeof(TMP_InputField), nameof(TMP_InputField.ActivateInputField))]
static class TmpFieldFocus_ActivateInputField {
    static void Postfix(TMP_InputField __instance) => KeyboardOverlay.RememberActivatedInput(__instance);
}

[HarmonyPatch(typeof(TMP_InputField), nameof(TMP_InputField.OnSelect))]
static class TmpFieldFocus_OnSelect {
    static void Postfix(TMP_InputField __instance) => KeyboardOverlay.RememberActivatedInput(__instance);
}

[HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
static class EditExistingMapPin {
    static readonly MethodInfo Closest = AccessTools.Method(typeof(Minimap), "GetClosestPin");
    static readonly MethodInfo Radius = AccessTools.PropertyGetter(typeof(Minimap), "PinInteractRadius");
    static readonly MethodInfo Subscribe = AccessTools.Method(typeof(Minimap), "SubscribeToVirtualKeyboardChange");

    /// <summary>
    /// Returning true lets the original ShowPinNameInput run, and returning false replaces it. The
    /// triple-underscore parameters are Harmony injections of Minimap's private fields, so
    /// assigning them writes the Minimap's own state.
    /// </summary>
    static bool Prefix(Minimap __instance, Vector3 pos, ref Minimap.PinData ___m_namePin, ref bool ___m_wasFocused) {
        if (ZInput.IsTouchActive()) return true;
        float radius = (float)Radius.Invoke(__instance, null);
        Minimap.PinData pin = (Minimap.PinData)Closest.Invoke(__instance, new object[] { pos, radius, true });
        // Only saved pins whose owner ID is zero are taken over. Touch input, no pin in range or
        // any other pin falls through to the original method.
        if (pin == null || !pin.m_save || pin.m_ownerID != 0L) return true;
        // Only the five icon pin types Icon0 to Icon4 are renamed through this path.
        var editable = pin.m_type is Minimap.PinType.Icon0 or Minimap.PinType.Icon1 or Minimap.PinType.Icon2
            or Minimap.PinType.Icon3 or Minimap.PinType.Icon4;
        if (!editable) return true;

        ___m_namePin = pin;
        GuiInputField input = __instance.m_nameInput;
        input.text = pin.m_name ?? string.Empty;
        input.gameObject.SetActive(true);
        // With an exclusive gamepad, the field sits 30 units below its parent's origin. Otherwise
        // the pointer position is converted into the parent's local space with a null camera and
        // the field is placed 30 units below it.
        if (ZInput.IsExclusiveGamepadActive()) input.transform.localPosition = new Vector3(0f, -30f, 0f);
        else {
            var parent = input.transform.parent.GetComponent<RectTransform>();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, ZInput.pointerPosition, null, out var point);
            input.transform.localPosition = new Vector3(point.x, point.y - 30f, 0f);
        }
        input.Select();
        input.ActivateInputField();
        // Subscribing before setting m_wasFocused mirrors what the original method would leave
        // behind after focusing the field.
        Subscribe.Invoke(__instance, null);
        ___m_wasFocused = true;
        return false;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
static class KeyboardDamageGuard {
    /// <summary>
    /// __state passes the pre-damage health to Postfix, and -1 marks calls that are not tracked.
    /// For example, 50 before and 42 after triggers OnLocalPlayerDamaged, while an unchanged 50
    /// does not.
    /// </summary>
    static void Prefix(Character __instance, out float __state) {
        __state = KeyboardOverlay.IsOpen && Player.m_localPlayer != null && __instance == Player.m_localPlayer ? __instance.GetHealth() : -1f;
    }

    static void Postfix(Character __instance, float __state) {
        if (__state >= 0f && __instance == Player.m_localPlayer && __instance.GetHealth() < __state) KeyboardOverlay.OnLocalPlayerDamaged();
    }
}

[HarmonyPatch(typeof(UIGamePad), nameof(UIGamePad.ButtonPressed))]
static class KeyboardDialogShortcutGuard {
    /// <summary>
    /// Forcing __result to false and skipping the original makes every gamepad button read as not
    /// pressed.
    /// </summary>
    static bool Prefix(ref bool __result) { if (!KeyboardOverlay.BlocksMenu) return true; __result = false; return false; }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp))]
static class KeyboardPortalDropdownGuard {
    /// <summary>
    /// __0 is the button name. Only the two portal dropdown scroll names are suppressed, and all
    /// other buttons pass through.
    /// </summary>
    static bool Prefix(string __0, ref bool __result) {
        if (!KeyboardOverlay.BlocksMenu || __0 is not "XPortal_DropdownScrollUp" and not "XPortal_DropdownScrollDown") return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(GuiInputField), "Update")]
static class KeyboardFieldGuard { static bool Prefix(GuiInputField __instance) => !KeyboardOverlay.Owns(__instance); }

[HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.ElementClicked))]
static class KeyboardHotbarClickGuard {
    static bool Prefix() => !KeyboardOverlay.BlocksMenu;
}

[HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.Update))]
static class KeyboardHotbarGuard {
    static readonly MethodInfo UpdateIcons = AccessTools.Method(typeof(HotkeyBar), "UpdateIcons");
    static bool Prefix(HotkeyBar __instance) {
        if (!KeyboardOverlay.BlocksMenu) return true;
        // Preserve hotbar icons/cooldowns while suppressing hover items, icon flashes and slot navigation.
        UpdateIcons.Invoke(__instance, new object[] { Player.m_localPlayer });
        return false;
    }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateMap))]
static class KeyboardMapInputGuard {
    /// <summary>
    /// Sets UpdateMap's third argument to false before the original runs.
    /// </summary>
    static void Prefix(ref bool __2) { if (KeyboardOverlay.BlocksMenu) __2 = false; }
}

[HarmonyPatch(typeof(UIGamePad), nameof(UIGamePad.ButtonPressed))]
static class KeyboardMenuGuard { static bool Prefix(ref bool __result) { if (!KeyboardOverlay.BlocksMenu) return true; __result = false; return false; } }
# pragma warning restore IL2072
