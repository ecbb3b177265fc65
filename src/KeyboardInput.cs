/*
 * Lets overlay code read and edit a TextMeshPro TMP_InputField and a legacy Unity InputField
 * through one set of static helpers that take a Selectable. Each helper tests for TMP_InputField
 * first and otherwise casts to InputField, so callers must pass one of these two types. The
 * exceptions are Focused, which reports false for other types, and ReadOnly, which reports true.
 */
using HarmonyLib;
using TMPro;
using GUIFramework;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

#pragma warning disable IL2072
namespace ControllerKeyboard;

static class KeyboardInput {
    internal static string Text(Selectable f) => f is TMP_InputField t ? t.text : ((InputField)f).text;
    internal static void SetText(Selectable f, string v) { if (f is TMP_InputField t) t.text = v; else ((InputField)f).text = v; }
    /// <summary>
    /// For TMP, the String selection positions are used so that anchor and focus are indices into
    /// text, like the legacy field's positions.
    /// </summary>
    internal static int Anchor(Selectable f) => f is TMP_InputField t ? t.selectionStringAnchorPosition : ((InputField)f).selectionAnchorPosition;
    internal static int Focus(Selectable f) => f is TMP_InputField t ? t.selectionStringFocusPosition : ((InputField)f).selectionFocusPosition;
    internal static void SetAnchor(Selectable f, int v) { if (f is TMP_InputField t) t.selectionStringAnchorPosition = v; else ((InputField)f).selectionAnchorPosition = v; }
    internal static void SetFocus(Selectable f, int v) { if (f is TMP_InputField t) t.selectionStringFocusPosition = v; else ((InputField)f).selectionFocusPosition = v; }
    internal static void SetCaret(Selectable f, int v) { if (f is TMP_InputField t) t.caretPosition = v; else ((InputField)f).caretPosition = v; }
    internal static bool Focused(Selectable f) => f is TMP_InputField t ? t.isFocused : f is InputField i && i.isFocused;
    /// <summary>
    /// Any Selectable that is not an input field counts as read-only, so it is never edited.
    /// </summary>
    internal static bool ReadOnly(Selectable f) => f is TMP_InputField t ? t.readOnly : f is not InputField i || i.readOnly;
    internal static int Limit(Selectable f) => f is TMP_InputField t ? t.characterLimit : ((InputField)f).characterLimit;
    /// <summary>
    /// Legacy types are folded into TMP enums: only Password maps to Password, and every other
    /// legacy value becomes Standard.
    /// </summary>
    internal static TMP_InputField.ContentType Content(Selectable f) => f is TMP_InputField t ? t.contentType : ((InputField)f).contentType == InputField.ContentType.Password ? TMP_InputField.ContentType.Password : TMP_InputField.ContentType.Standard;
    internal static TMP_InputField.InputType Input(Selectable f) => f is TMP_InputField t ? t.inputType : ((InputField)f).inputType == InputField.InputType.Password ? TMP_InputField.InputType.Password : TMP_InputField.InputType.Standard;
    internal static void ActivateInputField(Selectable f) { if (f is TMP_InputField t) t.ActivateInputField(); else ((InputField)f).ActivateInputField(); }
    /// <summary>
    /// The false argument tells TMP not to clear the current selection while deactivating.
    /// </summary>
    internal static void DeactivateInputField(Selectable f) { if (f is TMP_InputField t) t.DeactivateInputField(false); else ((InputField)f).DeactivateInputField(); }
    internal static void ForceLabelUpdate(Selectable f) { if (f is TMP_InputField t) t.ForceLabelUpdate(); else ((InputField)f).ForceLabelUpdate(); }

    /// <summary>
    /// Replaces the text without raising the field's onValueChanged event.
    /// </summary>
    internal static void SetTextWithoutNotify(Selectable f, string v) { if (f is TMP_InputField t) t.SetTextWithoutNotify(v); else ((InputField)f).SetTextWithoutNotify(v); }
}
