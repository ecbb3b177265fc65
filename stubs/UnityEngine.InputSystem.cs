// Stand-in for Unity's Input System (UnityEngine.InputSystem): gamepads whose buttons and stick the host sets,
// sampled once at the start of each frame. No device is read.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        public bool enabled { get; internal set; } = true;
    }

    public class Gamepad : InputDevice
    {
        internal static readonly List<Gamepad> s_all = new List<Gamepad>();
        public static Gamepad current { get; internal set; }
        public static IReadOnlyList<Gamepad> all => s_all;
        public readonly DpadControl dpad = new DpadControl();
        public readonly ButtonControl aButton = new ButtonControl(), bButton = new ButtonControl(), xButton = new ButtonControl(), yButton = new ButtonControl(), startButton = new ButtonControl();
        /// <summary>The left stick, up and right positive.</summary>
        public Vector2 leftStick;
        internal IEnumerable<ButtonControl> buttons => new[] { dpad.up, dpad.down, dpad.left, dpad.right, aButton, bButton, xButton, yButton, startButton };
    }

    public static class InputSystem
    {
        public static T AddDevice<T>() where T : Gamepad, new()
        {
            var pad = new T();
            Gamepad.s_all.Add(pad);
            Gamepad.current = pad;
            return pad;
        }
        public static void RemoveDevice(Gamepad pad)
        {
            pad.enabled = false;
            Gamepad.s_all.Remove(pad);
            if (Gamepad.current == pad) Gamepad.current = Gamepad.s_all.LastOrDefault();
        }
        internal static void RemoveAll() { foreach (var pad in Gamepad.s_all.ToList()) RemoveDevice(pad); }
        /// <summary>
        /// This update only re-samples each pad's buttons, whereas Unity's InputSystem.Update
        /// processes queued device events.
        /// </summary>
        internal static void Update() { foreach (var button in Gamepad.s_all.SelectMany(p => p.buttons)) button.Sample(); }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// Unlike Unity's ButtonControl, which reads a float axis against a press point, this holds a
    /// plain bool the host sets, and its frame edges change only when Sample runs.
    /// </summary>
    public class ButtonControl
    {
        bool m_last;
        /// <summary>Set by the host; the frame edges below follow at the next frame's sample.</summary>
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        internal void Sample()
        {
            wasPressedThisFrame = isPressed && !m_last;
            wasReleasedThisFrame = !isPressed && m_last;
            m_last = isPressed;
        }
    }

    public class DpadControl
    {
        public readonly ButtonControl up = new ButtonControl(), down = new ButtonControl(), left = new ButtonControl(), right = new ButtonControl();
    }
}
