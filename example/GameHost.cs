// The host example: it plays the loader's part (finds the [BepInPlugin] class in the plugin's assembly and adds
// it to a new GameObject) and the game's (a small scene of the game's objects, a connected pad and the frame
// loop), runs the README's commands one at a time and reports after each what the player would see.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Example;

/// <summary>
/// Built once, then driven by one Run call per command; Report empties the engine's log, so each
/// report shows only what happened since the previous one.
/// </summary>
public sealed class GameHost
{
    readonly EventSystem _events;
    readonly InputField _password;
    /// <summary>
    /// After unload destroys this object, Unity's null check makes it false, so Report shows the
    /// keyboard closed.
    /// </summary>
    readonly GameObject _plugin;
    /// <summary>
    /// Not readonly: plug stores a new device here after an unplug, and Button reads whichever pad
    /// is stored.
    /// </summary>
    Gamepad _pad;

    /// <summary>Ends any scene before it, loads the plugin, builds the scene and runs its first frame.</summary>
    public GameHost()
    {
        Engine.Reset();
        _pad = InputSystem.AddDevice<Gamepad>();
        // Single throws unless exactly one type in the assembly carries [BepInPlugin].
        var plugin = Assembly.Load("ControllerKeyboard").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
        _plugin = new GameObject(plugin.GetCustomAttribute<BepInPlugin>().GUID);
        _plugin.AddComponent(plugin);

        _events = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule)).GetComponent<EventSystem>();
        var start = new GameObject("StartButton", typeof(RectTransform), typeof(Button));
        var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(start.transform, false);
        label.GetComponent<TMP_Text>().font = new TMP_FontAsset { name = "GameFont" };
        label.GetComponent<TMP_Text>().text = "Start";
        _events.firstSelectedGameObject = start;
        new GameObject("FejdStartup", typeof(FejdStartup));
        new GameObject("Player", typeof(Player));
        new GameObject("Chat", typeof(RectTransform), typeof(Chat));
        new GameObject("TextInput", typeof(RectTransform), typeof(TextInput));
        var map = new GameObject("Minimap", typeof(RectTransform), typeof(Minimap)).GetComponent<Minimap>();
        // Home (10, 10), Camp (200, 200) with owner ID 4242 and Boss (-200, -200) lie on the x and
        // z plane, with Home and Camp about 269 units apart.
        map.AddPin(new Vector3(10f, 0f, 10f), Minimap.PinType.Icon0, "Home", true);
        map.AddPin(new Vector3(200f, 0f, 200f), Minimap.PinType.Icon1, "Camp", true, 4242L);
        map.AddPin(new Vector3(-200f, 0f, -200f), Minimap.PinType.Boss, "Boss", true);
        new GameObject("HotkeyBar", typeof(HotkeyBar));
        new GameObject("Console", typeof(Console));
        new GameObject("Menu", typeof(GameMenu));
        _password = new GameObject("PasswordField", typeof(RectTransform), typeof(InputField)).GetComponent<InputField>();
        _password.contentType = InputField.ContentType.Password;
        Engine.Frame();
    }

    public string Run(string line)
    {
        // An empty line leaves no words, so words[0] throws IndexOutOfRangeException and the line
        // is reported as not understood.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string error = null;
        try
        {
            switch (words[0])
            {
                // The chat object is shown first because Report only lists fields that are active
                // in the hierarchy.
                case "chat": Chat.instance.gameObject.SetActive(true); Focus(Chat.instance.m_input); break;
                case "dialog": TextInput.instance.RequestText("Sign", 20); Engine.Frame(); break;
                case "legacy": Focus(_password); break;
                case "pin":
                    // The pad's A on the large map asks a name for a pin at the map's center.
                    Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                    // The arguments are the world x and z: pin 200 200 centers the map on Camp.
                    Minimap.instance.m_mapCenter = new Vector3(Number(words[1]), 0f, Number(words[2]));
                    Press(_pad.aButton);
                    break;
                case "hold": Hold(Button(words[1]), Number(words[2])); break;
                // The stick keeps this value until another stick command, such as stick 0 0,
                // resets it.
                case "stick": _pad.leftStick = new Vector2(Number(words[1]), Number(words[2])); Engine.Frame(); break;
                // The label is everything after the command word, trimmed, so a label with spaces
                // stays whole.
                case "click": error = Click(line.Substring(line.IndexOf("click", StringComparison.Ordinal) + 5).Trim()); break;
                // Slots are typed from 1 and passed from 0; the bar wraps modulo 8, so slot 9 uses
                // slot 1 and slot 0 uses slot 8.
                case "slot": Resources.FindObjectsOfTypeAll<HotkeyBar>()[0].ElementClicked(int.Parse(words[1]) - 1); Engine.Frame(); break;
                // From full health, hit 30 takes the player from 100 to 70; health stops at 0.
                case "hit": Player.m_localPlayer.ApplyDamage(Number(words[1])); Engine.Frame(); break;
                case "unplug": InputSystem.RemoveDevice(_pad); Engine.Frame(); break;
                // A pad is added only if the stored one is gone, so repeated plug commands keep a
                // single pad.
                case "plug": if (!Gamepad.all.Contains(_pad)) _pad = InputSystem.AddDevice<Gamepad>(); Engine.Frame(); break;
                case "unfocus": Engine.SetFocus(false); Engine.Frame(); break;
                case "focus": Engine.SetFocus(true); Engine.Frame(); break;
                case "console": Resources.FindObjectsOfTypeAll<Console>()[0].m_visible ^= true; Engine.Frame(); break;
                case "wait": Wait(Number(words[1])); break;
                case "unload": UnityEngine.Object.Destroy(_plugin); Engine.Frame(); break;
                // Any other word is a button name; an unknown one throws ArgumentException and is
                // reported as not understood.
                default: Press(Button(words[0])); break;
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException) { error = "not understood: " + line; }
        return Report(error);
    }

    /// <summary>The keyboard as shown, the focused field, the selection, and the log lines since the last report.</summary>
    public string Report(string error = null)
    {
        var report = new StringBuilder();
        if (error != null) report.AppendLine(error);
        // The overlay's type lives in the plugin's assembly, so it is found by name; a destroyed
        // plugin gives null.
        var overlay = _plugin ? _plugin.GetComponents<MonoBehaviour>().FirstOrDefault(c => c.GetType().Name == "KeyboardOverlay") : null;
        // IsOpen is read as a static property of the overlay's type.
        if (overlay && Traverse.Create(overlay.GetType()).Property("IsOpen").GetValue<bool>())
        {
            var state = Traverse.Create(overlay);
            // The key shown is the private _keys entry at index _selected.
            var key = state.Field("_keys").GetValue<IList>()[state.Field("_selected").GetValue<int>()];
            report.AppendLine("keyboard: open")
                .AppendLine("preview: " + state.Field("_preview").GetValue<TMP_Text>().text)
                .AppendLine("mode: " + state.Field("_mode").GetValue<TMP_Text>().text)
                .AppendLine("key: " + Traverse.Create(key).Field("Label").GetValue<string>());
        }
        else report.AppendLine("keyboard: closed");
        // Either kind of field, TMP or legacy, counts; the first one that is focused and active is
        // shown.
        var field = Resources.FindObjectsOfTypeAll<InputFieldCore>().FirstOrDefault(f => f.isFocused && f.gameObject.activeInHierarchy);
        report.AppendLine(field ? $"focused: {field.gameObject.name} \"{field.text}\"" : "focused: none");
        report.AppendLine("selected: " + (_events.currentSelectedGameObject ? _events.currentSelectedGameObject.name : "none"));
        foreach (var entry in Engine.Log) report.AppendLine("log: " + entry);
        Engine.Log.Clear();
        return report.ToString();
    }

    /// <summary>
    /// Invariant culture makes 0.5 parse under any locale; a word that is not a number throws
    /// FormatException.
    /// </summary>
    static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    ButtonControl Button(string name) => name switch
    {
        "a" => _pad.aButton, "b" => _pad.bButton, "x" => _pad.xButton, "y" => _pad.yButton, "start" => _pad.startButton,
        "up" => _pad.dpad.up, "down" => _pad.dpad.down, "left" => _pad.dpad.left, "right" => _pad.dpad.right,
        _ => throw new ArgumentException(name),
    };

    // The game focuses a field by selecting and activating it.
    static void Focus(InputFieldCore field)
    {
        field.gameObject.SetActive(true);
        field.Select();
        field.ActivateInputField();
        Engine.Frame();
    }

    static void Press(ButtonControl button)
    {
        // The button is down for one frame and up for the next, so both the press and the release
        // are seen, as the menu's button-up checks need.
        button.isPressed = true;
        Engine.Frame();
        button.isPressed = false;
        Engine.Frame();
    }

    static void Hold(ButtonControl button, float seconds)
    {
        // The button stays down through every frame of the wait, and one more frame runs after
        // release.
        button.isPressed = true;
        Wait(seconds);
        button.isPressed = false;
        Engine.Frame();
    }

    static void Wait(float seconds)
    {
        // At least one frame runs; otherwise the count is seconds over the frame step, rounded to
        // nearest with ties to even, so wait 0 still runs one frame.
        for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds / Engine.FrameStep)); i++) Engine.Frame();
    }

    // A pointer click on the shown key of that label.
    string Click(string label)
    {
        // Only an active text whose parent has a Button counts, so a hidden key is not clicked;
        // the click goes to that parent button.
        var text = Resources.FindObjectsOfTypeAll<TMP_Text>().FirstOrDefault(t => t.text == label && t.gameObject.activeInHierarchy && t.transform.parent?.GetComponent<Button>() != null);
        if (!text) return "no key shown: " + label;
        _events.GetComponent<InputSystemUIInputModule>().PointerClick(text.transform.parent.gameObject);
        Engine.Frame();
        return null;
    }
}

/// <summary>The game's pause menu and portal list, as far as they read the pad.</summary>
sealed class GameMenu : MonoBehaviour
{
    void Update()
    {
        if (ZInput.GetButtonDown("JoyMenu")) Debug.Log("Menu: paused");
        if (ZInput.GetButtonUp("XPortal_DropdownScrollUp")) Debug.Log("Portal list: scrolled up");
        if (ZInput.GetButtonUp("XPortal_DropdownScrollDown")) Debug.Log("Portal list: scrolled down");
    }
}
