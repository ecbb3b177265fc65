/*
 * Runs a single startup focus check on the start screen. Update waits until FejdStartup.instance
 * and an EventSystem exist, then waits one more second of unscaled time. It then logs the focus
 * state. On the Windows player, if the game is unfocused, it asks for the process main window to
 * come to the foreground. If nothing is selected, it selects the EventSystem's first selected
 * object. OnApplicationFocus logs every focus change.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ControllerKeyboard;

internal sealed class StartupFocus : MonoBehaviour
{
    /// <summary>
    /// Set once the check runs, so it never repeats.
    /// </summary>
    bool _attempted;
    /// <summary>
    /// A negative value means the one-second wait has not started yet.
    /// </summary>
    float _readyAt = -1f;

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(System.IntPtr window);

    void Update()
    {
        if (_attempted || FejdStartup.instance == null) return;
        var events = EventSystem.current;
        if (events == null) return;
        if (_readyAt < 0f)
        {
            // For example, if everything is first ready at 12.3 s, the check runs at 13.3 s.
            // Unscaled time ignores Time.timeScale.
            _readyAt = Time.unscaledTime + 1f;
            return;
        }
        if (Time.unscaledTime < _readyAt) return;
        // Set before the work, so a later exception cannot cause a retry.
        _attempted = true;
        ControllerKeyboardPlugin.Warn("Startup focus: focused=" + Application.isFocused + ", selected=" + (events.currentSelectedGameObject ? events.currentSelectedGameObject.name : "none"));
        if (!Application.isFocused && Application.platform == RuntimePlatform.WindowsPlayer)
        {
            try
            {
                using var process = Process.GetCurrentProcess();
                var window = process.MainWindowHandle;
                // A zero handle means there is no main window; the && skips SetForegroundWindow in
                // that case.
                ControllerKeyboardPlugin.Warn("One-time startup focus request accepted=" + (window != System.IntPtr.Zero && SetForegroundWindow(window)));
            }
            catch (System.Exception error)
            {
                ControllerKeyboardPlugin.Warn("Startup focus request: " + error.Message);
            }
        }
        // The first selected object is only used if it is active in the hierarchy.
        if (events.currentSelectedGameObject == null && events.firstSelectedGameObject != null && events.firstSelectedGameObject.activeInHierarchy) events.SetSelectedGameObject(events.firstSelectedGameObject);
    }
    void OnApplicationFocus(bool focused) => ControllerKeyboardPlugin.Warn("Application focus=" + focused);
}
