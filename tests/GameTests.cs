/*
 * Drives the host example through its text commands and checks what the game prints while the
 * keyboard plugin is loaded. Run returns only the last command's output and RunAll joins every
 * output, so the choice between them sets which lines an assertion sees. Each test starts from a
 * new GameHost scene, and the tests run one at a time.
 */
using Xunit;

namespace Tests;

public class GameTests : HostTest
{
    [Fact]
    public void DoneSubmitsAndCancelPutsTheTextBack()
    {
        // Chat opens with one-shot caps on key Q, so A types "Q" and Start sends it.
        Assert.Contains("Chat: sent \"Q\"", Run("chat", "a", "start"));
        Assert.Contains("TextInput: \"Sign\" set to \"Q\"", Run("dialog", "a", "click Done"));
        var cancelled = Run("dialog", "a", "b");
        Assert.Contains("TextInput: \"Sign\" cancelled", cancelled);
        Assert.Contains("focused: none", cancelled);
        Assert.Contains("Minimap: pin name input hidden", Run("pin 100 100", "click Cancel"));
        // A dismissed field stays closed until A activates it again.
        Assert.Contains("keyboard: closed", Run("chat", "b", "wait 0.1"));
        Assert.Contains("keyboard: open", Run("a"));
    }

    [Fact]
    public void GameInputStaysQuietWhileTheKeyboardIsOpen()
    {
        // RunAll is used so that a line printed by any of these steps, not only the last, fails
        // the check.
        var open = RunAll("dialog", "x", "slot 3", "left", "up", "hold start 0.2");
        Assert.DoesNotContain("UIGamePad", open);
        Assert.DoesNotContain("HotkeyBar", open);
        Assert.DoesNotContain("Portal list", open);
        Assert.DoesNotContain("Menu: paused", open);
        Run("chat");
        // The chat field's submit handler is called directly rather than through a button, and the
        // map steps below must still print no game submission.
        Chat.instance.m_input.OnSubmit(null);
        var map = RunAll("b", "pin 100 100", "a");
        Assert.DoesNotContain("submitted by the game", map);
        // The A that types on the pin name input does not also place a pin again.
        Assert.Contains("focused: PinNameInput \"Q\"", map);
        Run("click Cancel", "wait 0.1");
        Assert.Contains("HotkeyBar: slot 8 selected", Run("left"));
        Assert.Contains("Portal list: scrolled up", Run("up"));
    }

    [Fact]
    public void DamageDismissesWithoutSubmitting()
    {
        var chat = Run("chat", "a", "hit 10");
        Assert.Contains("keyboard: closed", chat);
        Assert.Contains("Chat: hidden", chat);
        Assert.Contains("draft not submitted", chat);
        Assert.Contains("selected: none", chat);
        Assert.DoesNotContain("Chat: sent", chat);
        Assert.Equal("", Chat.instance.m_input.text);
        var map = Run("wait 0.6", "pin 100 100", "hit 10");
        Assert.Contains("Minimap: pin name input hidden", map);
        Assert.Contains("Minimap: map Small", map);
        Assert.Contains("TextInput: \"Sign\" cancelled", Run("wait 0.6", "dialog", "hit 10"));
    }

    [Fact]
    public void DamageThatTakesNoHealthLeavesTheKeyboardOpen()
    {
        Assert.Contains("keyboard: open", Run("chat", "hit 0"));
    }

    [Fact]
    public void PlatformKeyboardIsOfferedOnlyWithoutThePlugin()
    {
        Assert.DoesNotContain("platform keyboard opened", Run("chat"));
        // With the plugin unloaded, the same chat step reaches the game's platform keyboard, which
        // the first run never prints.
        Assert.Contains("ChatInput: platform keyboard opened", Run("b", "unload", "dialog", "chat"));
    }

    [Fact]
    public void PinNearThePlayersOwnPinRenamesIt()
    {
        Assert.Contains("focused: PinNameInput \"Home\"", Run("pin 12 9"));
        var renamed = Run("click Backspace", "click Done");
        Assert.Contains("Minimap: pin named \"Hom\"", renamed);
        Assert.Contains("Minimap: label \"Hom\" drawn", renamed);
    }

    [Fact]
    public void PinsOfOthersOrOtherTypesOrNoPinGetTheGamesNewPinInput()
    {
        Assert.Contains("new pin at (195, 195)", Run("pin 195 195"));
        Assert.Contains("new pin at (-200, -200)", Run("b", "pin -200 -200"));
        Assert.Contains("new pin at (80, 80)", Run("b", "pin 80 80"));
    }

    [Fact]
    public void StartupFocusSelectsTheStartButtonOnceAfterASecond()
    {
        Assert.DoesNotContain("Startup focus", Run("wait 0.5"));
        // 0.5 plus 0.6 seconds passes the one-second mark, so the focus runs here, and the later
        // wait shows that it does not run again.
        var ready = Run("wait 0.6");
        Assert.Contains("Startup focus: focused=True, selected=none", ready);
        Assert.Contains("selected: StartButton", ready);
        Assert.DoesNotContain("Startup focus", Run("wait 1"));
        Assert.Contains("Application focus=False", Run("unfocus"));
    }

    [Fact]
    public void PauseStaysBlockedUntilAFrameAfterTheClosingStartIsReleased()
    {
        // None of these outputs may show a pause, and only the next Start, pressed after the
        // release, pauses.
        Assert.DoesNotContain("Menu: paused", RunAll("chat", "hold start 0.5", "start"));
        Assert.Contains("Menu: paused", Run("start"));
    }
}
