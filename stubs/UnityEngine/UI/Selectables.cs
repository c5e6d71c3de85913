// Stand-in for Unity's UI package (uGUI): selectables hold their state; their events are UnityEvents
// that anyone (the host, a test, the page bridge) can invoke. Setting a value raises its event, as in Unity.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public partial class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public SpriteState spriteState { get; set; }
        public Image image
        {
            get => targetGraphic as Image;
            set => targetGraphic = value;
        }
        /// <summary>
        /// Only the object's own flag counts here, while Unity's Selectable also returns false when
        /// a parent CanvasGroup is not interactable.
        /// </summary>
        public virtual bool IsInteractable() => interactable;
        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public partial class Button : Selectable
    {
        [System.Serializable] public class ButtonClickedEvent : UnityEvent { }

        /// <summary>
        /// The event fires only when something invokes it, because this Button has no pointer-click
        /// or submit handler, while Unity's Button invokes onClick from both.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public partial class Slider : Selectable
    {
        [System.Serializable] public class SliderEvent : UnityEvent<float> { }

        private float m_Value;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float maxValue { get; set; } = 1f;

        public float value
        {
            get => m_Value;
            set
            {
                // The lower bound is fixed at 0 here, while Unity's Slider clamps to its minValue
                // and rounds the value when wholeNumbers is set.
                float v = Mathf.Clamp(value, 0f, maxValue);
                if (m_Value == v) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public partial class InputField : Selectable
    {
        [System.Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [System.Serializable] public class SubmitEvent : UnityEvent<string> { }

        private string m_Text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public int characterLimit { get; set; }
        public bool isFocused { get; private set; }
        public Text textComponent { get; set; }

        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (m_Text == v) return;
                m_Text = v;
                if (textComponent != null) textComponent.text = v;   // the field's label shows its text
                onValueChanged.Invoke(v);
            }
        }

        public void ActivateInputField() => isFocused = true;

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }
    }

    public partial class Dropdown : Selectable
    {
        [System.Serializable] public class DropdownEvent : UnityEvent<int> { }

        [System.Serializable]
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        private int m_Value;
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public List<OptionData> options { get; set; } = new List<OptionData>();

        public int value
        {
            get => m_Value;
            set
            {
                int v = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (m_Value == v) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(int input)
        {
            m_Value = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
        }

        public void RefreshShownValue() { }   // no caption here shows the value
    }
}
