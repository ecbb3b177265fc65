/*
 * Shows an on-screen keyboard, driven by a gamepad, whenever an editable text field is focused,
 * and writes each key press into that field. Update checks for a connected controller and window
 * focus, then finds the focused TMP_InputField or legacy InputField through the EventSystem,
 * falling back to the field last passed to RememberActivatedInput. The first time a field is found
 * it builds the overlay canvas, which needs a readable font. Each frame it turns gamepad buttons
 * into bitmasks, moves a selection across a four-row grid of KeySpec entries and edits the field's
 * text, caret and selection through KeyboardInput calls. While the overlay is open it turns off
 * the EventSystem's navigation events, restoring them afterwards. Done, Cancel and damage record
 * the field as dismissed, so it is not reopened until it is activated again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ControllerKeyboard
{
    /// <summary>
    /// The large negative order runs this component's Awake, Update and LateUpdate before scripts
    /// that use the default order.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    internal sealed class KeyboardOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; every static member reads the overlay's state
        /// through it.
        /// </summary>
        private static KeyboardOverlay _instance;
        internal static bool IsOpen { get; private set; }
        /// <summary>
        /// Does not test IsOpen directly: Show and Hide switch _root on and off, so an active root
        /// with a live target stands for an open keyboard that can take input right now.
        /// </summary>
        internal static bool Capturing => _instance != null && _instance.isActiveAndEnabled && Application.isFocused && _instance._root != null && _instance._root.activeInHierarchy && _instance._target != null && _instance._target.gameObject.activeInHierarchy;
        internal static bool BlocksMenu
        {
            get
            {
                // Stays true for one frame after Capturing ends, because Hide sets _releaseFrame
                // to the next frame number. For example, closing on frame 100 keeps this true
                // through frame 101.
                return Capturing || (_instance != null && _instance.isActiveAndEnabled && Time.frameCount <= _instance._releaseFrame);
            }
        }
        internal static bool Owns(UnityEngine.UI.Selectable field) => Capturing && _instance._target == field;
        /// <summary>
        /// The EventSystem whose sendNavigationEvents HoldNavigation turned off; null when nothing
        /// needs restoring.
        /// </summary>
        private EventSystem _events;
        /// <summary>
        /// The navigation setting _events had before it was held, written back by
        /// RestoreNavigation.
        /// </summary>
        private bool _navigationBefore;
        private bool _armed;
        private bool _fontFailed;
        /// <summary>
        /// Last frame of the grace period after Hide; -1 means there is no grace period.
        /// </summary>
        private int _releaseFrame = -1;
        private UnityEngine.UI.Selectable _target;
        /// <summary>
        /// The field most recently closed by Done, Cancel or damage. Update skips it while it stays
        /// focused, and RememberActivatedInput clears it.
        /// </summary>
        private UnityEngine.UI.Selectable _dismissedTarget;
        /// <summary>
        /// Text of the field when the keyboard opened; Cancel and damage write it back without
        /// firing change events.
        /// </summary>
        private string _originalText;
        /// <summary>
        /// Unscaled time before which Update does nothing, set half a second ahead by
        /// DismissForDamage.
        /// </summary>
        private float _damageCooldown;
        /// <summary>
        /// Font taken from the game's UI, used only for the title.
        /// </summary>
        private TMP_FontAsset _font;
        /// <summary>
        /// Font built from the embedded TTF and used for every other label; its atlas holds
        /// printable ASCII plus the euro, pound and ellipsis glyphs.
        /// </summary>
        private TMP_FontAsset _readableFont;
        /// <summary>
        /// Temporary copy of the embedded font, deleted by ReleaseFontCache.
        /// </summary>
        private string _fontCachePath;
        private TMP_Text _mode;
        /// <summary>
        /// The three lists are parallel: index i in each describes the same key, in the order
        /// AddKey created them.
        /// </summary>
        private readonly List<KeySpec> _keys = new List<KeySpec>();
        private readonly List<Image> _keyImages = new List<Image>();
        private readonly List<Vector2> _keyPositions = new List<Vector2>();
        /// <summary>
        /// Index of the key playing the press animation, or -1; the animation ends at _pressedUntil
        /// (unscaled time).
        /// </summary>
        private int _pressed = -1;
        private float _pressedUntil;
        private GameObject _root;
        private RectTransform _keyRoot;
        private TMP_Text _preview;
        private TMP_Text _hint;
        /// <summary>
        /// Index into _keys of the highlighted key.
        /// </summary>
        private int _selected;
        /// <summary>
        /// _upper capitalises the next letter only; _capsLock capitalises every letter; _symbols
        /// shows the symbol pages instead of letters.
        /// </summary>
        private bool _upper;
        private bool _capsLock;
        private bool _symbols;
        /// <summary>
        /// Direction seen last frame and the time the held direction may repeat, used for stick and
        /// d-pad auto-repeat.
        /// </summary>
        private Vector2Int _lastDirection;
        private float _nextRepeat;
        /// <summary>
        /// MethodInfo for the stick-axis methods, found once by reflection; shared by every
        /// instance.
        /// </summary>
        private static MethodInfo _leftStickXMethod;
        private static MethodInfo _leftStickYMethod;
        private static bool _axisLookupLogged;
        /// <summary>
        /// Values last drawn by UpdatePreview and UpdateSelection; when nothing differs from them,
        /// redrawing is skipped.
        /// </summary>
        private Selectable _drawnTarget;
        private string _drawnText;
        private int _drawnCaret;
        private TMP_InputField.ContentType _drawnContent;
        private TMP_InputField.InputType _drawnInput;
        private bool _drawnKeysValid;
        private int _drawnSelected;
        private bool _drawnUpper;
        private bool _drawnCapsLock;
        private int _drawnPressed;
        private float _drawnPressedUntil;
        /// <summary>
        /// On symbol pages, picks the second page of symbols.
        /// </summary>
        private bool _extraSymbols;
        /// <summary>
        /// Button bitmasks (bits from KeyboardButtonMask): held now, newly pressed this sample, and
        /// held since opening but not yet released.
        /// </summary>
        private int _keyboardHeld;
        private int _keyboardDown;
        private int _keyboardBlocked;
        /// <summary>
        /// Horizontal position in key-cell units that vertical moves aim for; 0.5 is the centre of
        /// the first column.
        /// </summary>
        private float _navigationColumn = 0.5f;
        /// <summary>
        /// Pause guard: _pausePressHeld marks that start was held as the keyboard closed, and
        /// _pauseReleaseFrame is the last frame of blocking after it is released.
        /// </summary>
        private static bool _pausePressHeld;
        private static int _pauseReleaseFrame;
        /// <summary>
        /// Last field passed to RememberActivatedInput, checked when the EventSystem selection is
        /// not an editable field.
        /// </summary>
        private static UnityEngine.UI.Selectable _recentActivatedInput;

        private void Awake()
        {
            _instance = this;
            // Keeps the overlay alive across scene loads; _instance stays valid until OnDestroy.
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
        }
        private void Update()
        {
            // With no controller, CheckControllerConnection has already closed the keyboard and
            // reset all button state.
            if (!CheckControllerConnection()) return;
            // Gives the game half a second after a damage dismissal before any field can reopen
            // the keyboard.
            if (Time.unscaledTime < _damageCooldown) return;
            if (!Application.isFocused)
            {
                // Losing window focus closes the keyboard and restores navigation at once, with no
                // grace frame.
                if (IsOpen) Hide();
                RestoreNavigation();
                return;
            }

            // Fast path: the target is still open, visible, interactable and writable. The search
            // below is skipped, and the field gets focus again if something took it away.
            if (IsOpen && _target != null && _target.gameObject.activeInHierarchy && _target.IsInteractable() && !KeyboardInput.ReadOnly(_target))
            {
                if (!KeyboardInput.Focused(_target)) KeyboardInput.ActivateInputField(_target);
                HoldNavigation();
                UpdateKeyboard();
                return;
            }

            // Any other state closes the keyboard. Navigation is restored only after the grace
            // frame, so a button released this frame does not move the game's UI.
            if (IsOpen) Hide();
            if (Time.frameCount > _releaseFrame)
                RestoreNavigation();

            // Here the keyboard is closed or its target became unusable, so it looks for a newly
            // focused field.
            Selectable field = FindFocusedInput();
            if (field == null)
            {
                _dismissedTarget = null;
                if (IsOpen) Hide();
                return;
            }
            // After the player closes the modal keyboard (done/cancel/etc), EventSystem can still
            // have the field "selected" while we skip opening — ignore focused fields until the
            // player activates that field again (controller or navigation).
            if (field == _dismissedTarget)
            {
                if (IsOpen) Hide();
                return;
            }
            // Reopens when the focused field changes, not only when the keyboard is closed; a
            // failed overlay build leaves it closed.
            if (!IsOpen || _target != field)
            {
                if (!EnsureOverlay(field)) return;
                _target = field;
                _originalText = KeyboardInput.Text(field);
                // Caret, anchor and focus all go to the end, so there is no selection and typing
                // appends.
                KeyboardInput.SetCaret(field, KeyboardInput.Text(field).Length);
                KeyboardInput.SetAnchor(field, KeyboardInput.Text(field).Length);
                KeyboardInput.SetFocus(field, KeyboardInput.Text(field).Length);
                _selected = 0;
                _navigationColumn = 0.5f;
                // An empty field starts with a one-shot capital, so the first letter typed is
                // upper case.
                _upper = string.IsNullOrEmpty(KeyboardInput.Text(field));
                _capsLock = false;
                _symbols = false;
                RebuildKeys();
                Show();
            }
            // Runs on the opening frame too. Show has sampled the buttons and blocked those
            // already held, so the press that focused the field does not also press a key.
            UpdateKeyboard();
        }
        private void UpdateKeyboard()
        {
            // Sampling comes first so HandleInput sees this frame's new presses; the preview is
            // redrawn last, after any edit.
            SampleKeyboardButtons();
            HandleInput();
            if (IsOpen && _target != null) UpdatePreview();
        }
        private void UpdatePreview()
        {
            if (_target == null) return;
            // Returns early when target, text, caret position and content and input types all
            // match the last drawing.
            if (_target == _drawnTarget && KeyboardInput.Text(_target) == _drawnText && KeyboardInput.Focus(_target) == _drawnCaret && KeyboardInput.Content(_target) == _drawnContent && KeyboardInput.Input(_target) == _drawnInput) return;
            _drawnTarget = _target;
            _drawnText = KeyboardInput.Text(_target);
            _drawnCaret = KeyboardInput.Focus(_target);
            _drawnContent = KeyboardInput.Content(_target);
            _drawnInput = KeyboardInput.Input(_target);
            if (_target == null || _preview == null) return;
            string value = KeyboardInput.Text(_target) ?? string.Empty;
            // The caret is clamped into the text so the Substring and Insert below stay in range.
            int caret = Mathf.Clamp(KeyboardInput.Focus(_target), 0, value.Length);
            // Masking keeps the length, so caret indices still line up with the masked text.
            if (KeyboardInput.Content(_target) == TMP_InputField.ContentType.Password || KeyboardInput.Input(_target) == TMP_InputField.InputType.Password)
                value = new string('*', value.Length);

            if (value.Length == 0)
            {
                // Empty text shows a placeholder with the caret bar in a dimmer colour.
                _preview.text = "|  Enter text...";
                _preview.color = new Color(0.8f, 0.75f, 0.64f, 1f);
                return;
            }

            // Single-line preview: compact window around caret so the caret is never off-screen.
            int start = Mathf.Max(0, caret - 30);
            int end = Mathf.Min(value.Length, start + 40);
            string window = value.Substring(start, end - start).Insert(caret - start, "|");
            _preview.text = (start > 0 ? "…" : "") + window + (end < value.Length ? "…" : "");
            _preview.color = new Color(1f, 0.97f, 0.83f, 1f);
        }
        /// <summary>
        /// Checks the selected object's parents for a TMP_InputField, then for a legacy InputField,
        /// then the remembered field; each must pass IsEditableFocusedInput, which requires it to
        /// be focused.
        /// </summary>
        private static Selectable FindFocusedInput()
        {
            var events = EventSystem.current;
            if (events != null)
            {
                var selected = events.currentSelectedGameObject;
                if (selected != null)
                {
                    var tmp = selected.GetComponentInParent<TMP_InputField>();
                    if (IsEditableFocusedInput(tmp)) return tmp;
                    var legacy = selected.GetComponentInParent<InputField>();
                    if (IsEditableFocusedInput(legacy)) return legacy;
                }
            }
            if (IsEditableFocusedInput(_recentActivatedInput)) return _recentActivatedInput;
            return null;
        }
        /// <summary>
        /// Builds the overlay once. A font failure sets _fontFailed, so no later field tries again.
        /// A missing game font returns false without setting it, so the next frame retries.
        /// </summary>
        private bool EnsureOverlay(Selectable source)
        {
            if (_root != null) return true;
            if (_fontFailed) return false;
            // The title font comes from the field's text component, or else from any TMP_Text that
            // belongs to a valid scene, which skips assets that are loaded but in no scene.
            var sourceText = source is TMP_InputField sourceField ? sourceField.textComponent : null;
            _font = sourceText != null ? sourceText.font : null;
            if (_font == null)
            {
                foreach (var text in Resources.FindObjectsOfTypeAll<TMP_Text>())
                    if (text != null && text.font != null && text.gameObject.scene.IsValid()) { _font = text.font; break; }
            }
            if (_font == null) { ControllerKeyboardPlugin.Warn("Keyboard overlay is waiting for Valheim's UI font."); return false; }
            try
            {
                // The embedded TTF is copied to a temporary file because this CreateFontAsset
                // overload takes a file path: face 0, sampling size 64, padding 8, SDF rendering,
                // 1024 by 1024 atlas.
                using (var stream = typeof(ControllerKeyboardPlugin).Assembly.GetManifestResourceStream("ControllerKeyboard.KeyboardSans.ttf"))
                {
                    if (stream == null) throw new InvalidOperationException("Embedded font is missing");
                    _fontCachePath = Path.GetTempFileName();
                    // GetTempFileName has already created an empty file, so FileMode.Truncate
                    // finds an existing file to open.
                    using (var output = new FileStream(_fontCachePath, FileMode.Truncate, FileAccess.Write, FileShare.None))
                        stream.CopyTo(output);
                }
                _readableFont = TMP_FontAsset.CreateFontAsset(_fontCachePath, 0, 64, 8, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024);
                if (_readableFont == null) throw new InvalidOperationException("Bundled font could not be loaded");
                string required = "";
                // Builds the printable ASCII range, codes 32 to 126. With the three extra glyphs
                // this is every character the keys and preview can show; TryAddCharacters reports
                // any the font lacks.
                for (int i = 32; i < 127; i++) required += (char)i;
                if (!_readableFont.TryAddCharacters(required + "€£…", out string missing, false))
                    throw new InvalidOperationException("Missing keyboard glyphs: " + missing);
                // If 'a' and 'A' share one glyph the font has only one case, so the lower-case
                // labels would look upper-case; such a font is rejected.
                if (_readableFont.characterLookupTable['a'].glyphIndex == _readableFont.characterLookupTable['A'].glyphIndex)
                    throw new InvalidOperationException("Lowercase glyph validation failed");
                // With every needed glyph added, the atlas is fixed so it no longer grows at
                // runtime.
                _readableFont.atlasPopulationMode = AtlasPopulationMode.Static;
            }
            catch (Exception ex)
            {
                // Any failure turns the keyboard off for the rest of the session
                // (PreferModKeyboard then returns false) and deletes the temporary file.
                _fontFailed = true;
                ReleaseFontCache();
                ControllerKeyboardPlugin.Warn("Keyboard not opened: " + ex.Message + ". Check that the system temporary folder is writable.");
                return false;
            }
            BuildOverlay();
            return true;
        }
        private void BuildOverlay()
        {
            // A screen-space canvas with sorting order 32000 draws above canvases with lower
            // orders. It scales from a 1920 by 1080 reference, so every size below is in reference
            // pixels.
            _root = new GameObject("ControllerKeyboardOverlay", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000;
            var scaler = _root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // The shadow is 14 px larger than the panel on every side: the panel spans 42 to 562
            // in y, the shadow 28 to 576.
            var shadow = Box(_root.transform, "Shadow", new Color(0f, 0f, 0f, 0.72f)).GetComponent<RectTransform>();
            shadow.anchorMin = new Vector2(0.5f, 0f); shadow.anchorMax = new Vector2(0.5f, 0f); shadow.pivot = new Vector2(0.5f, 0f);
            shadow.anchoredPosition = new Vector2(0f, 28f); shadow.sizeDelta = new Vector2(1148f, 548f);
            var panel = Box(_root.transform, "Panel", new Color(0.12f, 0.075f, 0.042f, 1f));
            var panelRt = panel.GetComponent<RectTransform>();
            panelRt.anchorMin = new Vector2(0.5f, 0f); panelRt.anchorMax = new Vector2(0.5f, 0f); panelRt.pivot = new Vector2(0.5f, 0f);
            panelRt.anchoredPosition = new Vector2(0f, 42f); panelRt.sizeDelta = new Vector2(1120f, 520f);
            var panelOutline = panel.AddComponent<Outline>();
            panelOutline.effectColor = new Color(0.66f, 0.43f, 0.16f, 1f);
            panelOutline.effectDistance = new Vector2(3f, -3f);
            // Seven plank seams at each eighth of the panel height; like the studs, they ignore
            // raycasts so pointer clicks pass to the keys.
            for (int i = 1; i < 8; i++)
            {
                var seam = Box(panel.transform, "PlankSeam", new Color(0.03f, 0.018f, 0.008f, 0.45f));
                var rt = seam.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.01f, i / 8f); rt.anchorMax = new Vector2(0.99f, i / 8f); rt.sizeDelta = new Vector2(0f, 2f); rt.anchoredPosition = Vector2.zero;
                seam.GetComponent<Image>().raycastTarget = false;
            }
            // Four small squares turned 45 degrees, one in each corner of the panel.
            foreach (var corner in new[] { new Vector2(0.013f, 0.03f), new Vector2(0.987f, 0.03f), new Vector2(0.013f, 0.97f), new Vector2(0.987f, 0.97f) })
            {
                var stud = Box(panel.transform, "BronzeStud", new Color(0.78f, 0.55f, 0.24f, 1f));
                var rt = stud.GetComponent<RectTransform>(); rt.anchorMin = rt.anchorMax = corner; rt.sizeDelta = new Vector2(9f, 9f);
                rt.anchoredPosition = Vector2.zero; rt.localRotation = Quaternion.Euler(0f, 0f, 45f);
                stud.GetComponent<Image>().raycastTarget = false;
            }
            var header = Box(panel.transform, "Header", new Color(0.20f, 0.12f, 0.045f, 1f));
            var headerRt = header.GetComponent<RectTransform>();
            headerRt.anchorMin = new Vector2(0.02f, 0.88f); headerRt.anchorMax = new Vector2(0.98f, 0.98f); headerRt.offsetMin = headerRt.offsetMax = Vector2.zero;
            // Text picks the game font for the object named "Title" and the readable font for
            // every other name.
            var title = Text(header.transform, "Title", 34, TextAlignmentOptions.Center);
            title.text = "THE SCRIBE'S TABLE"; title.color = new Color(1f, 0.78f, 0.29f, 1f); Stretch(title.rectTransform);
            var previewWell = Box(panel.transform, "InputPreview", new Color(0.025f, 0.030f, 0.035f, 1f));
            var previewWellRt = previewWell.GetComponent<RectTransform>();
            previewWellRt.anchorMin = new Vector2(0.05f, 0.755f); previewWellRt.anchorMax = new Vector2(0.95f, 0.875f); previewWellRt.offsetMin = previewWellRt.offsetMax = Vector2.zero;
            var previewWellOutline = previewWell.AddComponent<Outline>();
            previewWellOutline.effectColor = new Color(0.85f, 0.62f, 0.24f, 1f);
            previewWellOutline.effectDistance = new Vector2(2f, -2f);
            // Auto-sizing from 35 down to 24 with no wrapping, plus the windowing in
            // UpdatePreview, keeps long text on one line.
            _preview = Text(panel.transform, "Preview", 35, TextAlignmentOptions.Left);
            var previewRt = _preview.rectTransform;
            previewRt.anchorMin = new Vector2(0.07f, 0.765f);
            previewRt.anchorMax = new Vector2(0.93f, 0.865f);
            previewRt.offsetMin = previewRt.offsetMax = Vector2.zero;
            _preview.textWrappingMode = TextWrappingModes.NoWrap;
            _preview.overflowMode = TextOverflowModes.Ellipsis;
            _preview.enableAutoSizing = true;
            _preview.fontSizeMin = 24f;
            _preview.fontSizeMax = 35f;
            _preview.color = new Color(1f, 0.93f, 0.75f, 1f);
            _hint = Text(panel.transform, "Hint", 18, TextAlignmentOptions.Center);
            var hintRt = _hint.rectTransform; hintRt.anchorMin = new Vector2(0.05f, 0.68f); hintRt.anchorMax = new Vector2(0.95f, 0.74f); hintRt.offsetMin = hintRt.offsetMax = Vector2.zero;
            _hint.color = new Color(0.78f, 0.83f, 0.86f, 1f);
            _hint.text = "Stick: Move    D-pad: Move (console: commands)    A: Choose    X: Backspace    Y: Caps    Start: Done    B: Cancel";
            var keys = new GameObject("Keys", typeof(RectTransform));
            keys.transform.SetParent(panel.transform, false);
            _keyRoot = keys.GetComponent<RectTransform>();
            // Keys are anchored to the top centre of this region; AddKey places them by row and
            // column from there.
            _keyRoot.anchorMin = new Vector2(0.05f, 0.08f); _keyRoot.anchorMax = new Vector2(0.95f, 0.65f); _keyRoot.offsetMin = _keyRoot.offsetMax = Vector2.zero;
            _mode = Text(panel.transform, "CaseMode", 20, TextAlignmentOptions.Center);
            _mode.rectTransform.anchorMin = new Vector2(0.1f, 0.010f); _mode.rectTransform.anchorMax = new Vector2(0.9f, 0.065f); _mode.rectTransform.offsetMin = _mode.rectTransform.offsetMax = Vector2.zero;
            _mode.color = new Color(1f, 0.8f, 0.43f, 1f);
            // Built hidden; Show turns it on.
            _root.SetActive(false);
        }
        private static void Stretch(RectTransform rectTransform)
        {
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
        }
        private static GameObject Box(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = color;
            return go;
        }
        /// <summary>
        /// The object stays inactive while font and material are set and is then activated. Rich
        /// text is off, so typed characters such as '&lt;' show as written.
        /// </summary>
        private TMP_Text Text(Transform parent, string name, int size, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<TextMeshProUGUI>();
            var font = name == "Title" ? _font : _readableFont;
            text.font = font;
            text.fontSharedMaterial = font.material; text.fontStyle = FontStyles.Normal; text.raycastTarget = false;
            text.richText = false; text.fontSize = size; text.alignment = alignment; text.color = Color.white;
            go.SetActive(true);
            return text;
        }
        /// <summary>
        /// Destroys and recreates every key; called after any change of case, caps lock or symbol
        /// page, because labels and layout depend on them. Clears _pressed and the drawn-key cache.
        /// </summary>
        private void RebuildKeys()
        {
            _drawnKeysValid = false;
            foreach (Transform child in _keyRoot) UnityEngine.Object.Destroy(child.gameObject);
            _keys.Clear(); _keyImages.Clear(); _keyPositions.Clear(); _pressed = -1;
            _mode.text = _capsLock ? ChooseSymbolsText("CAPS LOCK ON  |  All letters capital", "Symbols | More symbols / Y: switch symbols", _symbols) : _upper ? ChooseSymbolsText("Caps ON  |  Next letter capital, then lowercase", "Symbols | More symbols / Y: switch symbols", _symbols) : ChooseSymbolsText("abc  |  Lowercase", "Symbols | More symbols / Y: switch symbols", _symbols);
            // Each row is ten characters in columns 0 to 9. Letters are stored upper case; the
            // three symbol rows change with _extraSymbols.
            var rows = _symbols ? new[] { ChooseSymbolsText("1234567890", "!@#$%^&*()", _extraSymbols), ChooseSymbolsText("-_=+[]{}\\|", "-_=+[]{}\\|", _extraSymbols), ChooseSymbolsText(";:'\",.<>/?", "`~€£;:'\"?!", _extraSymbols) } : new[] { "QWERTYUIOP", "ASDFGHJKL'", "ZXCVBNM,.?" };
            for (int row = 0; row < rows.Length; row++)
            {
                string rowText = rows[row];
                for (int i = 0; i < rowText.Length; i++)
                {
                    string baseText = rowText[i].ToString();
                    // Labels show lower case unless _upper or caps lock is on, while the key's
                    // value stays as written; ActivateSelected applies the case when it inserts.
                    string label = _symbols ? baseText : _upper || _capsLock ? baseText : baseText.ToLowerInvariant(); AddKey(label, baseText, row, i);
                }
            }
            // Special keys fill columns 10 and 11 of rows 0 to 2, and row 3 runs Caps 0–2, symbols
            // 2–3, Space 3–10, Cancel 10–12, so the grid is 12 cells wide and 37 keys long.
            AddKey("Backspace", "back", 0, 10, 2); AddKey(_capsLock ? "Lock ON" : "Caps Lock", "lock", 1, 10, 2); AddKey("Done", "done", 2, 10, 2);
            AddKey(_upper ? ChooseSymbolsText("Caps ON", "More symbols", _symbols) : ChooseSymbolsText("Caps", "More symbols", _symbols), "caps", 3, 0, 2); AddKey(_symbols ? "ABC" : "123", "symbols", 3, 2, 1);
            AddKey("Space", "space", 3, 3, 7); AddKey("Cancel", "cancel", 3, 10, 2);
            // Keeps the selection index inside the new key list after a rebuild.
            _selected = Mathf.Clamp(_selected, 0, _keys.Count - 1);
            UpdateSelection();
        }
        /// <summary>
        /// Places a key of the given width in cell units. With 78 px cells, x = -468 + (column +
        /// width/2)·78, which centres the 12-cell grid: column 0 is at -429, and Space (column 3,
        /// width 7) is at 39.
        /// </summary>
        private void AddKey(string label, string value, int row, float column, float width = 1f)
        {
            var spec = new KeySpec(label, value, row, column, width); int index = _keys.Count; _keys.Add(spec);
            var go = Box(_keyRoot, "Key_" + label, new Color(0.20f, 0.14f, 0.085f, 1f));
            var keyOutline = go.AddComponent<Outline>();
            keyOutline.effectColor = new Color(0.56f, 0.37f, 0.16f, 1f);
            keyOutline.effectDistance = new Vector2(1.5f, -1.5f);
            var keyShadow = go.AddComponent<UnityEngine.UI.Shadow>();
            keyShadow.effectColor = new Color(0.025f, 0.015f, 0.008f, 1f);
            keyShadow.effectDistance = new Vector2(0f, -5f);
            var rt = go.GetComponent<RectTransform>(); float cell = 78f;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f); rt.pivot = new Vector2(0.5f, 1f);
            // Subtracting 8 px from the width and using a 62 px height on a 72 px row pitch leaves
            // gaps between keys.
            rt.sizeDelta = new Vector2(cell * width - 8f, 62f);
            rt.anchoredPosition = new Vector2(-6f * cell + (column + width * 0.5f) * cell, -row * 72f);
            _keyPositions.Add(rt.anchoredPosition);
            var button = go.AddComponent<Button>();
            // No navigation, so the EventSystem never moves between keys; only Move changes the
            // selection.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // Every tint state is white because Button tints multiply the Image colour; the
            // colours set in UpdateSelection then show unchanged.
            var colors = button.colors; colors.normalColor = Color.white; colors.highlightedColor = Color.white; colors.pressedColor = Color.white; colors.selectedColor = Color.white; button.colors = colors;
            // A pointer click selects the key, aims the navigation column at its centre, then acts
            // like pressing A; each handler keeps its own index and spec.
            button.onClick.AddListener(() => { _selected = index; _navigationColumn = spec.Column + spec.Width * 0.5f; ActivateSelected(); });
            // Single characters use a fixed size of 40; longer labels auto-size between 17 and 23.
            var text = Text(go.transform, "Label", label.Length > 1 ? 23 : 40, TextAlignmentOptions.Center); text.text = label;
            text.enableAutoSizing = label.Length > 1; text.fontSizeMin = 17f; text.fontSizeMax = 23f; text.textWrappingMode = TextWrappingModes.NoWrap;
            var textRt = text.rectTransform; textRt.anchorMin = Vector2.zero; textRt.anchorMax = Vector2.one; textRt.offsetMin = textRt.offsetMax = Vector2.zero;
            text.color = new Color(0.94f, 0.94f, 0.88f, 1f); _keyImages.Add(go.GetComponent<Image>());
        }
        private void Show()
        {
            // Buttons held at opening go into _keyboardBlocked, so they act only after being
            // released and pressed again; repeat timing starts over.
            SampleKeyboardButtons(); _keyboardBlocked = _keyboardHeld; _keyboardDown = 0; _nextRepeat = 0; _lastDirection = Vector2Int.zero;
            IsOpen = true; _armed = false; _root.SetActive(true); HoldNavigation(); UpdateSelection();
        }
        private void Hide()
        {
            // Called before closing so a start press held at that moment is recorded for the pause
            // guard.
            CaptureClosingPausePress();
            // _releaseFrame set to the next frame keeps BlocksMenu true and navigation held for
            // one more frame.
            IsOpen = false; _releaseFrame = Time.frameCount + 1; _root.SetActive(false); _target = null;
        }
        private void OnDisable()
        {
            // Unlike Hide, restores navigation at once and leaves no grace frame.
            RestoreNavigation(); _releaseFrame = -1; IsOpen = false;
            if (_root != null) _root.SetActive(false);
            _target = null;
        }
        private void OnDestroy()
        {
            RestoreNavigation(); _instance = null; IsOpen = false;
            if (_root != null) UnityEngine.Object.Destroy(_root);
            // The readable font is destroyed only when it is not the font borrowed from the game.
            if (_readableFont != null && _readableFont != _font) UnityEngine.Object.Destroy(_readableFont);
            ReleaseFontCache();
        }
        private void ReleaseFontCache()
        {
            if (!string.IsNullOrEmpty(_fontCachePath))
            {
                // File errors are ignored and the path is cleared either way, so a second call
                // does nothing.
                try { File.Delete(_fontCachePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                _fontCachePath = null;
            }
        }

        private void LateUpdate()
        {
            // Runs every frame, so the release of a start button held as the keyboard closed is
            // noticed even when no caller queries BlockPausePress.
            TickPauseGuard();
            // While open, navigation is turned off again and the highlight redrawn after every
            // Update has run; once closed, restoring waits for the grace frame.
            if (IsOpen) { HoldNavigation(); UpdateSelection(); }
            else if (Time.frameCount > _releaseFrame) RestoreNavigation();
        }
        private void HoldNavigation()
        {
            // Navigation is held only while Capturing; in any other state the stored setting is
            // restored.
            if (!Capturing) { RestoreNavigation(); return; }
            if (_events != EventSystem.current)
            {
                // When EventSystem.current changes, the old system gets its setting back before
                // the new one's is recorded. A GuiInputField target records true, so navigation
                // comes back on after it closes.
                RestoreNavigation(); _events = EventSystem.current; if (_events != null) _navigationBefore = _events.sendNavigationEvents || _target is GuiInputField;
            }
            if (_events != null) _events.sendNavigationEvents = false;
        }
        private void RestoreNavigation()
        {
            // Only the first statement is conditional: _events is always cleared, so later calls
            // do nothing until HoldNavigation records a system again.
            if (_events != null) _events.sendNavigationEvents = _navigationBefore; _events = null;
        }

        private void HandleInput()
        {
            // Right beats left and, below, up beats down; y is -1 for up because row numbers grow
            // downward. D-pad directions are ignored while the console is visible, but the stick
            // still works.
            int x = ReadKeyboardDPad("JoyDPadRight") || ReadStickX(1) ? 1 : ReadKeyboardDPad("JoyDPadLeft") || ReadStickX(-1) ? -1 : 0;
            int y = ReadKeyboardDPad("JoyDPadUp") || ReadStickY(1) ? -1 : ReadKeyboardDPad("JoyDPadDown") || ReadStickY(-1) ? 1 : 0;
            var direction = new Vector2Int(x, y);
            // A new direction moves at once. Holding it waits 0.26 s for the first repeat and then
            // repeats every 0.085 s; for example, a move at t=0 repeats at 0.26, 0.345, 0.43.
            if (direction != Vector2Int.zero && (direction != _lastDirection || Time.unscaledTime >= _nextRepeat))
            {
                Move(direction); _nextRepeat = Time.unscaledTime + (_lastDirection == Vector2Int.zero ? 0.26f : 0.085f);
            }
            _lastDirection = direction;
            // B, start/menu and A are exclusive, checked in that order; X and Y are read only when
            // none of those three was pressed this frame.
            if (ReadButtonDown("JoyButtonB")) Cancel();
            else if (ReadButtonDown("JoyStart") || ReadButtonDown("JoyMenu")) Done();
            else if (ReadButtonDown("JoyButtonA")) ActivateSelected();
            else
            {
                if (ReadButtonDown("JoyButtonX")) Backspace();
                if (ReadButtonDown("JoyButtonY")) ToggleCaps();
            }
        }

        /// <summary>
        /// The stick must pass 0.65 to count. ReadStickY(1) is true when the raw axis is below
        /// -0.65, which HandleInput treats as up.
        /// </summary>
        private static bool ReadStickX(int sign) => sign * ReadStickAxis(ref _leftStickXMethod, "GetJoyLeftStickX") > 0.65f;
        private static bool ReadStickY(int sign) => sign * -ReadStickAxis(ref _leftStickYMethod, "GetJoyLeftStickY") > 0.65f;
        /// <summary>
        /// Finds a public static float method on ZInput with the given name and either no
        /// parameters or one bool parameter, stores it in the cached field, and calls it with false
        /// for the bool form. A failed lookup returns 0 and is tried again on the next call.
        /// </summary>
        private static float ReadStickAxis(ref MethodInfo method, string name)
        {
            try
            {
                if (method == null)
                {
                    foreach (var candidate in typeof(ZInput).GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (candidate.Name != name || candidate.ReturnType != typeof(float)) continue;
                        var parameters = candidate.GetParameters();
                        if (parameters.Length == 0 || (parameters.Length == 1 && parameters[0].ParameterType == typeof(bool))) { method = candidate; break; }
                    }
                }
                if (method == null) return 0f;
                object result = method.GetParameters().Length == 0 ? method.Invoke(null, null) : method.Invoke(null, new object[] { false });
                return result is float value ? value : 0f;
            }
            catch (Exception ex)
            {
                // The warning is logged once for both axes together; each later failure just
                // returns 0.
                if (!_axisLookupLogged)
                {
                    _axisLookupLogged = true;
                    ControllerKeyboardPlugin.Warn("Controller stick input unavailable: " + ex.GetType().Name);
                }
                return 0f;
            }
        }

        /// <summary>
        /// Both read the masks from the latest SampleKeyboardButtons call; ReadButtonDown is true
        /// only on the sample when the press began.
        /// </summary>
        private static bool ReadButton(string button) => _instance != null && (_instance._keyboardHeld & KeyboardButtonMask(button)) != 0;
        private static bool ReadButtonDown(string button) => _instance != null && (_instance._keyboardDown & KeyboardButtonMask(button)) != 0;
        /// <summary>
        /// A vertical move ignores x. Rows wrap between 0 and 3. Sideways, the nearest key strictly
        /// to that side in the same row wins; up or down, the key whose span is nearest
        /// _navigationColumn wins, and earlier keys win ties.
        /// </summary>
        private void Move(Vector2Int direction)
        {
            if (_keys.Count == 0) return;
            if (direction.y != 0) direction.x = 0;
            var current = _keys[_selected];
            int row = current.Row + direction.y; if (row < 0) row = 3; if (row > 3) row = 0;
            int best = _selected; float bestDistance = float.MaxValue;
            for (int i = 0; i < _keys.Count; i++)
            {
                var key = _keys[i];
                if (direction.y != 0 && key.Row != row) continue;
                if (direction.x != 0 && key.Row != current.Row) continue;
                if (direction.x != 0)
                {
                    float delta = key.Column - current.Column;
                    if ((direction.x > 0 && delta <= 0f) || (direction.x < 0 && delta >= 0f)) continue;
                    float score = Mathf.Abs(delta);
                    if (score < bestDistance) { bestDistance = score; best = i; }
                }
                else
                {
                    // Vertical moves leave _navigationColumn unchanged. From E (column 2, aim
                    // 2.5), going down reaches D, then C, then the symbols key (span 2–3, distance
                    // 0, while Caps is 0.5 away), then wraps back to E.
                    float target = Mathf.Clamp(_navigationColumn, key.Column, key.Column + key.Width);
                    float score = Mathf.Abs(_navigationColumn - target);
                    if (score < bestDistance) { bestDistance = score; best = i; }
                }
            }
            // When no key lies further that way, the selection wraps to the other end of the row;
            // from Done (row 2, column 10), right goes to Z at column 0. The exact comparison
            // holds because columns are whole numbers.
            if (best == _selected && direction.x != 0)
            {
                float first = float.MaxValue, last = float.MinValue;
                for (int i = 0; i < _keys.Count; i++) if (_keys[i].Row == current.Row) { first = Mathf.Min(first, _keys[i].Column); last = Mathf.Max(last, _keys[i].Column); }
                float edge = direction.x > 0 ? first : last;
                for (int i = 0; i < _keys.Count; i++) if (_keys[i].Row == current.Row && _keys[i].Column == edge) { best = i; break; }
            }
            _selected = best;
            // Only sideways moves and clicks set the aim column, to the centre of the key chosen.
            if (direction.x != 0) _navigationColumn = _keys[best].Column + _keys[best].Width * 0.5f;
            UpdateSelection();
        }
        /// <summary>
        /// A pressed key is drawn in the press colour, 5 px lower and at 94.5% scale at full
        /// pressure, fading linearly over 0.16 s. With 0.08 s left, pressure is 0.5, so the offset
        /// is -2.5 px and the scale 0.9725.
        /// </summary>
        private void UpdateSelection()
        {
            // The cache is used only once the press animation has finished, because
            // _drawnKeysValid is false while it runs. This redraws every frame for 0.16 s after a
            // press.
            if (_drawnKeysValid && _selected == _drawnSelected && _upper == _drawnUpper && _capsLock == _drawnCapsLock && _pressed == _drawnPressed && _pressedUntil == _drawnPressedUntil) return;
            for (int i = 0; i < _keyImages.Count; i++)
            {
                var image = _keyImages[i];
                float pressure = i == _pressed ? Mathf.Clamp01((_pressedUntil - Time.unscaledTime) / 0.16f) : 0f;
                var value = _keys[i].Value;
                bool active = value == "caps" && _upper || value == "lock" && _capsLock;
                // Done is green, an active Caps or Lock key is lighter, other multi-character
                // values (the special keys) are darker, and single characters use the normal key
                // colour.
                var baseColor = value == "done" ? new Color(0.20f, 0.28f, 0.19f, 1f) : active ? new Color(0.38f, 0.25f, 0.08f, 1f) : value.Length > 1 ? new Color(0.15f, 0.105f, 0.07f, 1f) : new Color(0.20f, 0.14f, 0.085f, 1f);
                image.color = pressure > 0 ? new Color(0.86f, 0.61f, 0.25f, 1f) : i == _selected ? new Color(0.48f, 0.29f, 0.10f, 1f) : baseColor;
                image.rectTransform.anchoredPosition = _keyPositions[i] + new Vector2(0f, -5f * pressure);
                image.rectTransform.localScale = Vector3.one * (1f - 0.055f * pressure);
            }
            _drawnSelected = _selected; _drawnUpper = _upper; _drawnCapsLock = _capsLock; _drawnPressed = _pressed; _drawnPressedUntil = _pressedUntil; _drawnKeysValid = Time.unscaledTime >= _pressedUntil;
        }

        private void ActivateSelected()
        {
            if (_selected < 0 || _selected >= _keys.Count) return;
            // The press is recorded before the action, because RebuildKeys resets _pressed to -1
            // and Done or Cancel close the keyboard.
            _pressed = _selected; _pressedUntil = Time.unscaledTime + 0.16f; var value = _keys[_selected].Value;
            if (value == "caps") ToggleCaps();
            else if (value == "lock") { _capsLock = !_capsLock; _upper = false; RebuildKeys(); }
            else if (value == "symbols") { _symbols = !_symbols; RebuildKeys(); }
            else if (value == "space") Insert(" ");
            else if (value == "back") Backspace();
            else if (value == "done") Done();
            else if (value == "cancel") Cancel();
            else Insert(_symbols ? value : _upper || _capsLock ? value : value.ToLowerInvariant());
            // Restores the press animation after a rebuild, but only if the keyboard is still
            // open.
            if (IsOpen) { _pressed = _selected; _pressedUntil = Time.unscaledTime + 0.16f; }
        }
        private void ToggleCaps()
        {
            // On symbol pages the caps key and Y switch between the two symbol pages instead of
            // changing case.
            if (_symbols) { _extraSymbols = !_extraSymbols; RebuildKeys(); return; }
            _capsLock = false; _upper = !_upper; RebuildKeys();
        }
        private void Insert(string value)
        {
            if (_target == null) return;
            string before = KeyboardInput.Text(_target);
            ReplaceSelection(value);
            // The one-shot capital ends only when a letter actually changed the text, so a press
            // refused by the length limit keeps it.
            if (_upper && !_capsLock && value.Length > 0 && char.IsLetter(value[0]) && KeyboardInput.Text(_target) != before) { _upper = false; RebuildKeys(); }
            UpdatePreview();
        }
        private void Backspace()
        {
            if (_target == null) return;
            // With no selection, removes the character before the caret; at position 0 the range
            // is empty and the text stays as it is.
            int start = Mathf.Min(KeyboardInput.Anchor(_target), KeyboardInput.Focus(_target)), end = Mathf.Max(KeyboardInput.Anchor(_target), KeyboardInput.Focus(_target));
            if (start == end && start > 0) start--;
            ReplaceRange(start, end, string.Empty);
        }
        private void Delete()
        {
            if (_target == null) return;
            int start = Mathf.Min(KeyboardInput.Anchor(_target), KeyboardInput.Focus(_target)), end = Mathf.Max(KeyboardInput.Anchor(_target), KeyboardInput.Focus(_target));
            // Forward delete: with no selection, removes the character after the caret unless the
            // caret is at the end.
            if (start == end && end < KeyboardInput.Text(_target).Length) end++;
            ReplaceRange(start, end, string.Empty);
        }
        private void ReplaceSelection(string value)
        {
            // Anchor and focus may be in either order; taking the minimum and maximum gives the
            // selected range.
            int start = Mathf.Min(KeyboardInput.Anchor(_target), KeyboardInput.Focus(_target)), end = Mathf.Max(KeyboardInput.Anchor(_target), KeyboardInput.Focus(_target));
            ReplaceRange(start, end, value);
        }
        private void ReplaceRange(int start, int end, string value)
        {
            string text = KeyboardInput.Text(_target) ?? string.Empty;
            // Clamping makes start ≤ end ≤ length, so the Substring calls below cannot go out of
            // range.
            start = Mathf.Clamp(start, 0, text.Length); end = Mathf.Clamp(end, start, text.Length);
            if (KeyboardInput.Limit(_target) > 0)
            {
                // A positive Limit caps the total length. With limit 10 and 10 characters, allowed
                // is 0 and an insert is refused, though deletion still works; with 8 characters,
                // inserting "abc" keeps only "ab".
                int allowed = KeyboardInput.Limit(_target) - (text.Length - (end - start));
                if (allowed <= 0 && value.Length > 0) return;
                if (value.Length > allowed) value = value.Substring(0, allowed);
            }
            KeyboardInput.SetText(_target, text.Substring(0, start) + value + text.Substring(end));
            int caret = start + value.Length;
            // Caret, anchor and focus all move to the end of the inserted text, leaving no
            // selection.
            KeyboardInput.SetCaret(_target, caret); KeyboardInput.SetAnchor(_target, caret); KeyboardInput.SetFocus(_target, caret);
            KeyboardInput.ForceLabelUpdate(_target);
        }
        private void Done()
        {
            // The field and its text are captured first because Dismiss clears _target.
            if (_target == null) return; var field = _target; string value = KeyboardInput.Text(field);
            // Whether the TextInput dialog owns this field is decided before Dismiss changes the
            // field's state.
            bool textInput = TextInput.instance != null && TextInput.instance.m_inputField == field && TextInput.IsVisible();
            Dismiss();
            // The TextInput dialog is completed through OnEnter; any other TMP field gets onSubmit
            // with the text captured above.
            if (textInput) TextInput.instance.OnEnter();
            else if (field is TMP_InputField tmp) tmp.onSubmit?.Invoke(value);
        }
        private void Cancel()
        {
            bool textInput = TextInput.instance != null && TextInput.instance.m_inputField == _target && TextInput.IsVisible();
            bool pin = Minimap.instance != null && Minimap.instance.m_nameInput == _target;
            // Writes back the text from opening without firing change notifications.
            if (_target != null) KeyboardInput.SetTextWithoutNotify(_target, _originalText ?? string.Empty);
            Dismiss();
            if (textInput) TextInput.instance.OnCancel();
            // Minimap pins are a separate TMP field not tracked by Valheim's TextInput system.
            if (pin) AccessTools.Method(typeof(Minimap), "HidePinTextInput")?.Invoke(Minimap.instance, new object[] { true });
        }

        internal static void OnLocalPlayerDamaged()
        {
            // Does nothing unless the keyboard is open. If the dismissal throws, OnDisable still
            // hides the overlay and restores navigation.
            if (_instance == null || !IsOpen) return;
            try { _instance.DismissForDamage(); }
            catch (Exception ex)
            {
                _instance.OnDisable();
                ControllerKeyboardPlugin.Warn("Damage-dismiss cleanup: " + ex.Message);
            }
        }
        private void DismissForDamage()
        {
            var field = _target;
            // Which host owns the field (TextInput dialog, minimap pin or chat) is worked out
            // before Dismiss clears _target.
            bool textInput = TextInput.instance != null && TextInput.instance.m_inputField == field;
            bool pin = Minimap.instance != null && Minimap.instance.m_nameInput == field;
            bool chat = Chat.instance != null && Chat.instance.m_input == field;
            _damageCooldown = Time.unscaledTime + 0.5f;
            if (field != null) KeyboardInput.SetTextWithoutNotify(field, _originalText ?? string.Empty);
            Dismiss();
            // No grace frame after damage: navigation comes back at once, and the field is
            // deselected so the EventSystem no longer holds it.
            _releaseFrame = -1;
            RestoreNavigation();
            if (EventSystem.current != null && field != null && EventSystem.current.currentSelectedGameObject == field.gameObject) EventSystem.current.SetSelectedGameObject(null);
            if (textInput) TextInput.instance.OnCancel();
            if (pin)
            {
                AccessTools.Method(typeof(Minimap), "HidePinTextInput")?.Invoke(Minimap.instance, new object[] { true });
                // A pin dialog also returns the map to its small mode.
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            }
            // Chat input is closed by hiding the field's object and the chat window.
            if (chat && field != null) { field.gameObject.SetActive(false); Chat.instance.Hide(); }
            ControllerKeyboardPlugin.Warn("Keyboard dismissed after local player damage; draft not submitted.");
        }

        private void Dismiss()
        {
            // Remembers the field so Update will not reopen it while it stays focused; a
            // GuiInputField has navigation restored as on.
            _dismissedTarget = _target;
            if (_target is GuiInputField) _navigationBefore = true;
            if (_target != null) KeyboardInput.DeactivateInputField(_target);
            Hide();
        }
        private static string Truncate(string value, int max)
        {
            value = value ?? string.Empty;
            // Keeps max-1 characters plus an ellipsis, so the result is exactly max characters
            // long; max must be at least 1 for longer input.
            return value.Length <= max ? value : value.Substring(0, max - 1) + "…";
        }
        private static bool ReadKeyboardDPad(string button)
        {
            // The d-pad is left to the console while it is visible, as the hint text says.
            return !Console.IsVisible() && ReadButton(button);
        }
        internal static bool KeepKeyboardPointerFocus(EventSystem eventSystem, BaseEventData data)
        {
            // True only while Capturing, with the target field selected, for a pointer event whose
            // current raycast hit is the overlay root or lies under it.
            return Capturing && data is PointerEventData pointer
                && eventSystem.currentSelectedGameObject == _instance._target.gameObject
                && pointer.pointerCurrentRaycast.gameObject is GameObject raycast
                && raycast.transform.IsChildOf(_instance._root.transform);
        }

        private static string ChooseSymbolsText(string plain, string symbols, bool useSymbols) => useSymbols ? symbols : plain;
        /// <summary>
        /// Fixed description of one key: Row is 0 to 3, and Column and Width are in cell units.
        /// </summary>
        private sealed class KeySpec
        {
            internal readonly string Label, Value; internal readonly int Row; internal readonly float Column, Width;
            internal KeySpec(string label, string value, int row, float column, float width = 1f) { Label = label; Value = value; Row = row; Column = column; Width = width; }
        }

        private static int KeyboardButtonMask(string name)
        {
            switch (name)
            {
                case "JoyDPadRight": return 1;
                case "JoyDPadLeft": return 2;
                case "JoyDPadUp": return 4;
                case "JoyDPadDown": return 8;
                case "JoyButtonA": return 16;
                case "JoyButtonB": return 32;
                case "JoyButtonX": return 64;
                case "JoyButtonY": return 128;
                // JoyStart and JoyMenu share bit 256, so either name reads the start button;
                // unknown names give 0 and always read as not pressed.
                case "JoyStart": return 256;
                case "JoyMenu": return 256;
            }
            return 0;
        }
        private void SampleKeyboardButtons()
        {
            // Reads Gamepad.current directly when one exists; otherwise each button falls back to
            // ZInput.GetButton.
            var gamepad = Gamepad.current;
            int pressed = 0;
            if (gamepad?.dpad.right.isPressed ?? ZInput.GetButton("JoyDPadRight")) pressed |= 1;
            if (gamepad?.dpad.left.isPressed ?? ZInput.GetButton("JoyDPadLeft")) pressed |= 2;
            if (gamepad?.dpad.up.isPressed ?? ZInput.GetButton("JoyDPadUp")) pressed |= 4;
            if (gamepad?.dpad.down.isPressed ?? ZInput.GetButton("JoyDPadDown")) pressed |= 8;
            if (gamepad?.aButton.isPressed ?? ZInput.GetButton("JoyButtonA")) pressed |= 16;
            if (gamepad?.bButton.isPressed ?? ZInput.GetButton("JoyButtonB")) pressed |= 32;
            if (gamepad?.xButton.isPressed ?? ZInput.GetButton("JoyButtonX")) pressed |= 64;
            if (gamepad?.yButton.isPressed ?? ZInput.GetButton("JoyButtonY")) pressed |= 128;
            if (gamepad?.startButton.isPressed ?? ZInput.GetButton("JoyStart")) pressed |= 256;
            // A key already held when the keyboard opens is serviced only after release.
            _keyboardBlocked &= pressed;
            // Down bits are those pressed now but not on the last sample and not blocked. If A is
            // held at opening, bit 16 stays blocked until a sample sees it released, and the next
            // press counts.
            _keyboardDown = pressed & ~_keyboardHeld & ~_keyboardBlocked;
            _keyboardHeld = pressed;
        }
        private void CaptureClosingPausePress()
        {
            // Records a start press still held at closing, so releasing it does not open the pause
            // menu.
            if ((_keyboardHeld & KeyboardButtonMask("JoyMenu")) != 0) _pausePressHeld = true;
        }
        internal static bool BlockPausePress(string name)
        {
            // Blocks start/menu while the keyboard holds the menu, and while a closing start press
            // is still held. After release it keeps blocking through the next frame: released on
            // frame 200, blocked through 201.
            if (name == "JoyMenu" || name == "JoyStart")
            {
                if (BlocksMenu) return true;
                if (_pausePressHeld)
                {
                    if ((Gamepad.current?.startButton.isPressed ?? false) || ZInput.GetButton("JoyMenu") || ZInput.GetButton("JoyStart")) return true;
                    _pausePressHeld = false;
                    _pauseReleaseFrame = Time.frameCount + 1;
                }
                return Time.frameCount <= _pauseReleaseFrame;
            }
            return false;
        }
        private static void TickPauseGuard() { if (_pausePressHeld) BlockPausePress("JoyMenu"); }

        /// <summary>
        /// Uses Unity's object truth test, so a destroyed instance counts as absent; a font failure
        /// also returns false.
        /// </summary>
        internal static bool PreferModKeyboard()
        {
            return _instance && _instance.isActiveAndEnabled && !_instance._fontFailed;
        }
        /// <summary>
        /// True if any gamepad in Gamepad.all is enabled.
        /// </summary>
        internal static bool HasConnectedController() { foreach (var gamepad in Gamepad.all) if (gamepad.enabled) return true; return false; }
        private bool CheckControllerConnection()
        {
            // On disconnect it closes the keyboard and clears every button mask, pause guard,
            // grace frame and dismissal, so reconnecting starts clean.
            if (!HasConnectedController())
            {
                if (IsOpen) Hide();
                RestoreNavigation();
                _keyboardHeld = _keyboardDown = _keyboardBlocked = 0;
                _pausePressHeld = false;
                _armed = false; _releaseFrame = -1; _pauseReleaseFrame = -1;
                _dismissedTarget = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A field counts only if it is live, visible, interactable, not read-only and currently
        /// focused.
        /// </summary>
        internal static bool IsEditableFocusedInput(UnityEngine.UI.Selectable field) => field != null && field.isActiveAndEnabled && field.gameObject.activeInHierarchy && field.IsInteractable() && !KeyboardInput.ReadOnly(field) && KeyboardInput.Focused(field);
        /// <summary>
        /// Activating the dismissed field again while the keyboard is closed clears the dismissal,
        /// so the next Update can reopen it.
        /// </summary>
        internal static void RememberActivatedInput(UnityEngine.UI.Selectable field) { _recentActivatedInput = field; if (_instance != null && !IsOpen && _instance._dismissedTarget == field) _instance._dismissedTarget = null; }
    }
}
