/*
 * Drives the on-screen keyboard through the host's commands and reads its printed state lines to
 * check opening, typing, case and symbol modes, the preview, selection movement, character limits
 * and the return of navigation. A and the click commands type a key, the directions and stick move
 * the selection, and B closes the keyboard.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Tests;

public class KeyboardTests : HostTest
{
    [Fact]
    public void FocusedFieldsOpenTheKeyboardWithOneShotCaps()
    {
        var chat = Run("chat");
        Assert.Contains("keyboard: open", chat);
        Assert.Contains("preview: |  Enter text...", chat);
        Assert.Contains("mode: Caps ON", chat);
        Assert.Contains("key: Q", chat);
        Assert.Contains("keyboard: closed", Run("b"));
        var legacy = Run("legacy");
        Assert.Contains("keyboard: open", legacy);
        Assert.Contains("focused: PasswordField", legacy);
    }

    [Fact]
    public void NoPadReadOnlyFieldOrHeldButtonOpensOrTypesNothing()
    {
        Assert.Contains("keyboard: closed", Run("unplug", "chat"));
        Run("plug", "b");
        // A read-only field must not open the keyboard, and the flag is put back so that the
        // held-A case below uses a normal field.
        Chat.instance.m_input.readOnly = true;
        Assert.Contains("keyboard: closed", Run("chat"));
        Chat.instance.m_input.readOnly = false;
        // The A that activates the field is still held when the keyboard opens.
        var held = Run("hold a 0.5");
        Assert.Contains("keyboard: open", held);
        Assert.Contains("focused: ChatInput \"\"", held);
    }

    [Fact]
    public void KeysTypeInEachCaseModeAndSymbolPage()
    {
        // Q and w come from one-shot caps and then lower case, E and R from Caps Lock, 1 and !
        // from the symbol pages, the space is removed by Backspace, and x removes the t, leaving
        // QwER1!y.
        var typed = Run("chat", "a", "right", "a", "click Caps Lock", "click E", "click R", "click Lock ON",
            "click 123", "click 1", "y", "click !", "click Space", "click Backspace", "click ABC", "click t", "x", "click y");
        Assert.Contains("focused: ChatInput \"QwER1!y\"", typed);
        Assert.Contains("preview: QwER1!y|", typed);
        Assert.Contains("mode: abc", typed);
        // Pointer clicks on keys leave the field selected.
        Assert.Contains("selected: ChatInput", typed);
        // The extra symbols page (Y, still on) has the pound key, and its glyph is in the frozen atlas.
        Run("click 123");
        var pound = Resources.FindObjectsOfTypeAll<TMP_Text>().Single(t => t.text == "£" && t.gameObject.activeInHierarchy);
        Assert.True(pound.font.characterLookupTable.ContainsKey('£'));
    }

    [Fact]
    public void PreviewCutsLongTextAndHidesPasswords()
    {
        Assert.Contains("preview: ***|", Run("legacy", "a", "a", "a"));
        Run("b", "chat");
        // 41 presses type Q and 40 q, and the preview keeps only the last 30 characters after an
        // ellipsis, so the Q is cut.
        var longText = Run(Enumerable.Repeat("a", 41).ToArray());
        Assert.Contains("preview: …" + new string('q', 30) + "|", longText);
    }

    [Fact]
    public void DPadStickAndClickMoveTheSelection()
    {
        Assert.Contains("key: A", Run("chat", "down"));
        Assert.Contains("key: S", Run("stick 1 0"));
        // A held direction repeats after its first step.
        Assert.Contains("key: H", Run("wait 0.6", "stick 0 0"));
        Assert.Contains("key: Space", Run("click Space"));
        var console = Run("console", "up");
        Assert.Contains("key: Space", console);
        Assert.Contains("Console: previous command", console);
    }

    [Fact]
    public void RowsAndRowEndsWrap()
    {
        // Left from Q wraps to Backspace at the row's end, up from Q wraps to Caps ON, and down
        // comes back to Q.
        Assert.Contains("key: Backspace", Run("chat", "left"));
        Assert.Contains("key: Q", Run("right"));
        Assert.Contains("key: Caps ON", Run("up"));
        Assert.Contains("key: Q", Run("down"));
    }

    [Fact]
    public void CharacterLimitCutsInsertsAndKeepsOneShotCaps()
    {
        Run("dialog");
        // The dialog field takes 20 characters: 21 presses give Q and 19 q, and the last press
        // adds nothing.
        Assert.Contains("focused: TextInputField \"Q" + new string('q', 19) + "\"", Run(Enumerable.Repeat("a", 21).ToArray()));
        // At the limit W is refused, yet one-shot caps is still on afterwards.
        Assert.Contains("mode: Caps ON", Run("click Caps", "click W"));
        // A symbol changes the text but leaves one-shot caps on for the next letter.
        Assert.Contains("mode: Caps ON", Run("b", "dialog", "click 123", "click 1", "click ABC"));
        Assert.Contains("focused: TextInputField \"1Wr\"", Run("click W", "click r"));
    }

    [Fact]
    public void UnplugAndUnfocusCloseTheKeyboardAndGiveNavigationBack()
    {
        Run("chat");
        // While the keyboard is open, the event system's navigation events are off, and both
        // unplugging and losing focus turn them back on.
        Assert.False(EventSystem.current.sendNavigationEvents);
        Assert.Contains("keyboard: closed", Run("unplug"));
        Assert.True(EventSystem.current.sendNavigationEvents);
        Assert.Contains("keyboard: open", Run("plug"));
        Assert.Contains("keyboard: closed", Run("unfocus"));
        Assert.True(EventSystem.current.sendNavigationEvents);
    }
}
