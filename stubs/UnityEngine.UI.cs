// Stand-in for Unity's UI packages (UnityEngine.UI, UnityEngine.EventSystems): selection, submit and pointer
// clicks, buttons, the graphics the overlay builds, and the legacy InputField, with only the members the plugin
// and the host example call. Nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public interface ISelectHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler { void OnSubmit(BaseEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseEventData
    {
        public EventSystem currentInputModule { get; }
        public BaseEventData(EventSystem eventSystem) => currentInputModule = eventSystem;
    }
    public struct RaycastResult { public GameObject gameObject; }
    public class PointerEventData : BaseEventData
    {
        public RaycastResult pointerCurrentRaycast;
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject firstSelectedGameObject;
        public bool sendNavigationEvents = true;
        public GameObject currentSelectedGameObject { get; private set; }
        void Awake() => current = this;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer = null)
        {
            if (selected == currentSelectedGameObject) return;
            var old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            var data = pointer ?? new BaseEventData(this);
            if (old) foreach (var handler in old.GetComponents<IDeselectHandler>()) handler.OnDeselect(data);
            if (selected) foreach (var handler in selected.GetComponents<ISelectHandler>()) handler.OnSelect(data);
        }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
    }
    public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor, selectedColor; }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public bool interactable = true;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public ColorBlock colors;
        protected bool hasSelection { get; private set; }
        /// <summary>
        /// Only the flag counts here; Unity's Selectable also needs every enclosing CanvasGroup to
        /// allow interaction.
        /// </summary>
        public bool IsInteractable() => interactable;
        public void Select() { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
        public virtual void OnSelect(BaseEventData eventData) => hasSelection = true;
        public virtual void OnDeselect(BaseEventData eventData) => hasSelection = false;
    }

    public class Button : Selectable, ISubmitHandler, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>
        /// Unity's Button clicks only when active and, for a pointer, only with the left button;
        /// this one needs just interactable.
        /// </summary>
        public void OnSubmit(BaseEventData eventData) { if (IsInteractable()) onClick.Invoke(); }
        public void OnPointerClick(PointerEventData eventData) { if (IsInteractable()) onClick.Invoke(); }
    }

    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class Image : Graphic { }
    public class Text : Graphic { public string text; }
    public class Shadow : UIBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }
    public class Outline : Shadow { }
    public class GraphicRaycaster : UIBehaviour { }
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
    }

    /// <summary>
    /// Stand-in only, no engine class: the editing state that InputField and TMP_InputField share. Focus
    /// comes from activation, selection or a submit event, and leaves on deactivation or deselection.
    /// </summary>
    public abstract class InputFieldCore : Selectable, ISubmitHandler
    {
        string m_text = string.Empty;
        int m_anchor, m_focus;
        public bool readOnly;
        public int characterLimit;
        public bool isFocused { get; private set; }
        public string text
        {
            get => m_text;
            set { m_text = value ?? string.Empty; m_anchor = Math.Min(m_anchor, m_text.Length); m_focus = Math.Min(m_focus, m_text.Length); }
        }
        public void SetTextWithoutNotify(string value) => text = value;
        protected int anchor { get => m_anchor; set => m_anchor = Mathf.Clamp(value, 0, m_text.Length); }
        protected int focus { get => m_focus; set => m_focus = Mathf.Clamp(value, 0, m_text.Length); }
        public int caretPosition { get => focus; set => anchor = focus = value; }
        /// <summary>
        /// Focus comes at once here; Unity's input fields only set a flag and take focus on their
        /// next update.
        /// </summary>
        public virtual void ActivateInputField() { if (IsInteractable()) isFocused = true; }
        public void DeactivateInputField(bool clearSelection = false) { isFocused = false; if (clearSelection) m_anchor = m_focus; }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { base.OnDeselect(eventData); DeactivateInputField(); }
        public virtual void OnSubmit(BaseEventData eventData) { if (!isFocused) ActivateInputField(); }
        protected string Label(bool password) => password ? new string('*', m_text.Length) : m_text;
    }

    public class InputField : InputFieldCore
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public ContentType contentType;
        public InputType inputType;
        public Text textComponent;
        public int selectionAnchorPosition { get => anchor; set => anchor = value; }
        public int selectionFocusPosition { get => focus; set => focus = value; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void ActivateInputField() => base.ActivateInputField();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnSelect(BaseEventData eventData) => base.OnSelect(eventData);
        public void ForceLabelUpdate() { if (textComponent) textComponent.text = Label(contentType == ContentType.Password || inputType == InputType.Password); }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// The UI input module: while navigation is on, the pad's A submits to the selected object; a pointer
    /// click clears a selection it does not land on, then clicks.
    /// </summary>
    public class InputSystemUIInputModule : UIBehaviour
    {
        void Update()
        {
            var events = GetComponent<EventSystem>();
            // The pad's A is read directly here; Unity's module reads its submit action and also
            // moves the selection with navigation input, which this stub does not do.
            if (!events.sendNavigationEvents || !(Gamepad.current?.aButton.wasPressedThisFrame ?? false) || !events.currentSelectedGameObject) return;
            foreach (var handler in events.currentSelectedGameObject.GetComponents<ISubmitHandler>()) handler.OnSubmit(new BaseEventData(events));
        }

        public void PointerClick(GameObject target)
        {
            var events = GetComponent<EventSystem>();
            var data = new PointerEventData(events) { pointerCurrentRaycast = new RaycastResult { gameObject = target } };
            var selectable = target.GetComponentInParent<Selectable>();
            // In Unity, a Selectable with navigation on selects itself on pointer down; here the
            // clicked button does not become selected.
            if (!selectable || selectable.gameObject != events.currentSelectedGameObject) events.SetSelectedGameObject(null, data);
            target.GetComponentInParent<IPointerClickHandler>()?.OnPointerClick(data);
        }
    }
}
