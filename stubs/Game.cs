// Stand-ins for the game's own classes (the global namespace, and GUIFramework.GuiInputField) that the plugin
// patches and calls: each does its plain part of the game's work, with only the members the plugin and the host
// example call, and logs what the game did to the engine's log. No game runs here.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

/// <summary>The game's input: its button names read from the connected pad.</summary>
public static class ZInput
{
    public static Vector2 pointerPosition { get; set; }
    // No touch screen is modelled.
    public static bool IsTouchActive() => false;
    public static bool IsExclusiveGamepadActive() => Gamepad.current != null;
    public static bool GetButton(string name) => Control(name)?.isPressed ?? false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Control(name)?.wasPressedThisFrame ?? false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Control(name)?.wasReleasedThisFrame ?? false;
    public static float GetJoyLeftStickX(bool smooth = false) => Gamepad.current?.leftStick.x ?? 0f;
    // The game's vertical stick axis grows downward.
    public static float GetJoyLeftStickY(bool smooth = false) => -(Gamepad.current?.leftStick.y ?? 0f);

    static ButtonControl Control(string name)
    {
        var pad = Gamepad.current;
        if (pad == null) return null;
        return name switch
        {
            "JoyDPadUp" or "XPortal_DropdownScrollUp" => pad.dpad.up,
            "JoyDPadDown" or "XPortal_DropdownScrollDown" => pad.dpad.down,
            "JoyDPadLeft" => pad.dpad.left,
            "JoyDPadRight" => pad.dpad.right,
            "JoyButtonA" => pad.aButton,
            "JoyButtonB" => pad.bButton,
            "JoyButtonX" => pad.xButton,
            "JoyButtonY" => pad.yButton,
            "JoyStart" or "JoyMenu" => pad.startButton,
            _ => null,
        };
    }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float GetHealth() => m_health;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(float damage)
    {
        m_health = Mathf.Max(0f, m_health - damage);
        Debug.Log($"{gameObject.name}: hit for {damage}, health {m_health}");
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    void Awake() => m_localPlayer = this;
}

public class Console : MonoBehaviour
{
    static Console s_instance;
    public bool m_visible;
    void Awake() => s_instance = this;
    public static bool IsVisible() => s_instance && s_instance.m_visible;
    // The console browses its command history with the D-pad.
    void Update()
    {
        if (m_visible && ZInput.GetButtonDown("JoyDPadUp")) Debug.Log("Console: previous command");
        if (m_visible && ZInput.GetButtonDown("JoyDPadDown")) Debug.Log("Console: next command");
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    void Awake() => instance = this;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public GuiInputField m_input;
    void Awake()
    {
        instance = this;
        m_input = GuiInputField.Create("ChatInput", transform);
        m_input.onSubmit.AddListener(SendText);
    }
    void SendText(string text)
    {
        if (text.Length > 0) Debug.Log("Chat: sent \"" + text + "\"");
        m_input.text = string.Empty;
    }
    public void Hide()
    {
        gameObject.SetActive(false);
        Debug.Log("Chat: hidden");
    }
}

/// <summary>The game's text dialog: a panel with its field and an OK button that the pad's X clicks.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public GuiInputField m_inputField;
    string m_topic;
    void Awake()
    {
        instance = this;
        m_panel = new GameObject("TextInputPanel", typeof(RectTransform));
        m_panel.transform.SetParent(transform, false);
        m_inputField = GuiInputField.Create("TextInputField", m_panel.transform);
        var ok = new GameObject("OK", typeof(RectTransform), typeof(Button));
        ok.transform.SetParent(m_panel.transform, false);
        ok.GetComponent<Button>().onClick.AddListener(OnEnter);
        var shortcut = ok.AddComponent<UIGamePad>();
        shortcut.m_zinputKey = "JoyButtonX";
        shortcut.m_button = ok.GetComponent<Button>();
        m_panel.SetActive(false);
    }
    public static bool IsVisible() => instance && instance.m_panel.activeInHierarchy;
    public void RequestText(string topic, int charLimit)
    {
        m_topic = topic;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = string.Empty;
        m_panel.SetActive(true);
        m_inputField.Select();
        m_inputField.ActivateInputField();
        Debug.Log($"TextInput: \"{topic}\" asked, at most {charLimit} characters");
    }
    public void OnEnter()
    {
        Debug.Log($"TextInput: \"{m_topic}\" set to \"{m_inputField.text}\"");
        m_panel.SetActive(false);
    }
    public void OnCancel()
    {
        Debug.Log($"TextInput: \"{m_topic}\" cancelled");
        m_panel.SetActive(false);
    }
}

/// <summary>A UI button's pad shortcut: its key clicks the button.</summary>
public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey;
    public Button m_button;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ButtonPressed() => m_button.IsInteractable() && ZInput.GetButtonDown(m_zinputKey);
    void Update()
    {
        if (!ButtonPressed()) return;
        Debug.Log($"UIGamePad: {m_zinputKey} clicks {m_button.gameObject.name}");
        m_button.onClick.Invoke();
    }
}

public class HotkeyBar : MonoBehaviour
{
    public const int Slots = 8;
    public int m_selected;
    public string m_icons;
    /// <summary>The D-pad moves the selected slot; the icons follow the player each frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        if (ZInput.GetButtonDown("JoyDPadLeft")) Select(m_selected - 1);
        if (ZInput.GetButtonDown("JoyDPadRight")) Select(m_selected + 1);
        UpdateIcons(player);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ElementClicked(int slot)
    {
        Select(slot);
        Debug.Log($"HotkeyBar: slot {m_selected + 1} used");
    }
    void Select(int slot)
    {
        m_selected = (slot % Slots + Slots) % Slots;
        Debug.Log($"HotkeyBar: slot {m_selected + 1} selected");
    }
    void UpdateIcons(Player player) => m_icons = string.Join(" ", Enumerable.Range(0, Slots).Select(i => i == m_selected ? $"[{i + 1}]" : $"{i + 1}")) + $" health {player.GetHealth()}";
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PinNameData m_NamePinData;
    }

    /// <summary>A pin's name label on the map.</summary>
    public class PinNameData
    {
        public readonly PinData Pin;
        public GameObject PinNameGameObject { get; private set; }
        public PinNameData(PinData pin) => Pin = pin;
        internal void SetTextAndGameObject(GameObject text)
        {
            PinNameGameObject = text;
            text.GetComponent<TMP_Text>().text = Pin.m_name;
            Debug.Log($"Minimap: label \"{Pin.m_name}\" drawn");
        }
    }

    public static Minimap instance;
    public GuiInputField m_nameInput;
    public MapMode m_mode = MapMode.Small;
    /// <summary>The world point at the large map's center, where the pad places a pin.</summary>
    public Vector3 m_mapCenter;
    public float m_removeRadius = 32f;
    readonly List<PinData> m_pins = new List<PinData>();
    PinData m_namePin;
    bool m_wasFocused;
    float PinInteractRadius => m_removeRadius;

    void Awake()
    {
        instance = this;
        m_nameInput = GuiInputField.Create("PinNameInput", transform);
        m_nameInput.gameObject.SetActive(false);
        m_nameInput.onSubmit.AddListener(OnPinTextEntered);
    }
    void Update() => UpdateMap(Player.m_localPlayer, Time.deltaTime, m_mode == MapMode.Large);

    /// <summary>With input, the pad's A on the large map asks a name for a pin at its center.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (takeInput && ZInput.GetButtonDown("JoyButtonA")) ShowPinNameInput(m_mapCenter);
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        Debug.Log("Minimap: map " + mode);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_ownerID = ownerID };
        pin.m_NamePinData = new PinNameData(pin);
        m_pins.Add(pin);
        // Only named pins get a label.
        if (name.Length == 0) return pin;
        var label = new GameObject("PinName", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(transform, false);
        pin.m_NamePinData.SetTextAndGameObject(label);
        return pin;
    }

    PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        float Distance(PinData p) => new System.Numerics.Vector2(p.m_pos.x - pos.x, p.m_pos.z - pos.z).Length();
        return m_pins.Where(p => Distance(p) < radius).OrderBy(Distance).FirstOrDefault();
    }

    /// <summary>The game's new-pin name input: a new pin at pos, named by the field.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPinNameInput(Vector3 pos)
    {
        m_namePin = AddPin(pos, PinType.Icon3, string.Empty, true);
        m_nameInput.text = string.Empty;
        m_nameInput.gameObject.SetActive(true);
        m_nameInput.Select();
        m_nameInput.ActivateInputField();
        SubscribeToVirtualKeyboardChange();
        m_wasFocused = true;
        Debug.Log($"Minimap: new pin at ({pos.x}, {pos.z}) asks a name");
    }

    // The platform keyboard is not modelled; the game listens for its text here.
    void SubscribeToVirtualKeyboardChange() => Debug.Log("Minimap: listening to the platform keyboard");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPinTextEntered(string text)
    {
        if (m_namePin != null) m_namePin.m_name = text;
        Debug.Log($"Minimap: pin named \"{text}\"");
        HidePinTextInput(false);
    }

    void HidePinTextInput(bool delayTextInputReset)
    {
        // A new pin left without a name is dropped.
        if (m_namePin != null && string.IsNullOrEmpty(m_namePin.m_name)) m_pins.Remove(m_namePin);
        m_namePin = null;
        m_wasFocused = false;
        m_nameInput.gameObject.SetActive(false);
        Debug.Log("Minimap: pin name input hidden");
    }
}

namespace GUIFramework
{
    /// <summary>The game's text field: its own pad handling, its submit, and the platform keyboard it offers.</summary>
    public class GuiInputField : TMP_InputField
    {
        internal static GuiInputField Create(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<GuiInputField>();
        }

        // While focused, the pad's B leaves the field.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (!isFocused || !ZInput.GetButtonDown("JoyButtonB")) return;
            DeactivateInputField();
            Debug.Log(gameObject.name + ": left with B");
        }

        /// <summary>A submit event on the focused field submits its text; on an unfocused one it activates it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnSubmit(BaseEventData eventData)
        {
            if (!isFocused) { base.OnSubmit(eventData); return; }
            Debug.Log(gameObject.name + ": submitted by the game");
            onSubmit.Invoke(text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            OpenSteamKeyboard();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OpenSteamKeyboard()
        {
            if (!VirtualKeyboardAvailable()) return false;
            Debug.Log(gameObject.name + ": platform keyboard opened");
            return true;
        }

        // The platform offers its keyboard to pad players.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool VirtualKeyboardAvailable() => Gamepad.current != null;
    }
}
