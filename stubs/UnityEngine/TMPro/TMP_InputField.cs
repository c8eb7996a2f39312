// Stand-in for TextMesh Pro: the text input field (not the package itself; see README).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// An input field's text, caret and events. Keys are not read: the host or a test sets text,
    /// and raises onSubmit as a press of Enter would.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Name = 5,
            EmailAddress = 6,
            Password = 7,
            Pin = 8,
            Custom = 9
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField]
        private string m_Text = string.Empty;

        [SerializeField]
        private int m_CharacterLimit;

        [SerializeField]
        private TMP_Text m_TextComponent;

        [SerializeField]
        private Graphic m_Placeholder;

        [SerializeField]
        private RectTransform m_TextViewport;

        [SerializeField]
        private TMP_FontAsset m_GlobalFontAsset;

        [SerializeField]
        private float m_GlobalPointSize = 14f;

        [SerializeField]
        private ContentType m_ContentType;

        [SerializeField]
        private Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);

        [SerializeField]
        private bool m_CustomCaretColor;

        [SerializeField]
        private Color m_SelectionColor = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);

        [SerializeField]
        private SubmitEvent m_OnSubmit = new SubmitEvent();

        [SerializeField]
        private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        [NonSerialized]
        private int anchor;

        [NonSerialized]
        private int focus;

        /// <summary>
        /// Nothing in this stub ever calls the validator, because no keys are read; in TextMesh Pro
        /// it is invoked for each character the user types.
        /// </summary>
        public OnValidateInput onValidateInput { get; set; }

        public SubmitEvent onSubmit
        {
            get { return m_OnSubmit; }
            set { m_OnSubmit = value; }
        }

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>Cut to characterLimit; listeners hear a real change.</summary>
        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit)
                {
                    SetText(m_Text, true);
                }
            }
        }

        public TMP_Text textComponent
        {
            get { return m_TextComponent; }
            set
            {
                m_TextComponent = value;
                ShowText();
            }
        }

        public Graphic placeholder
        {
            get { return m_Placeholder; }
            set
            {
                m_Placeholder = value;
                ShowText();
            }
        }

        public RectTransform textViewport
        {
            get { return m_TextViewport; }
            set { m_TextViewport = value; }
        }

        /// <summary>The font of the text and placeholder components.</summary>
        public TMP_FontAsset fontAsset
        {
            get { return m_GlobalFontAsset; }
            set
            {
                m_GlobalFontAsset = value;
                if (m_TextComponent != null)
                {
                    m_TextComponent.font = value;
                }

                if (m_Placeholder is TMP_Text placeholderText)
                {
                    placeholderText.font = value;
                }
            }
        }

        /// <summary>The font size of the text and placeholder components.</summary>
        public float pointSize
        {
            get { return m_GlobalPointSize; }
            set
            {
                m_GlobalPointSize = value;
                if (m_TextComponent != null)
                {
                    m_TextComponent.fontSize = value;
                }

                if (m_Placeholder is TMP_Text placeholderText)
                {
                    placeholderText.fontSize = value;
                }
            }
        }

        public ContentType contentType
        {
            get { return m_ContentType; }
            // This only stores the value: unlike TextMesh Pro, setting it changes no character
            // validation, keyboard or line type, and text set afterwards is not checked against
            // it.
            set { m_ContentType = value; }
        }

        public Color caretColor
        {
            get { return m_CaretColor; }
            set { m_CaretColor = value; }
        }

        public bool customCaretColor
        {
            get { return m_CustomCaretColor; }
            set { m_CustomCaretColor = value; }
        }

        public Color selectionColor
        {
            get { return m_SelectionColor; }
            set { m_SelectionColor = value; }
        }

        /// <summary>Setting the caret clears the selection.</summary>
        public int caretPosition
        {
            get { return focus; }
            set
            {
                anchor = ClampPosition(value);
                focus = anchor;
            }
        }

        public int selectionAnchorPosition
        {
            get { return anchor; }
            set { anchor = ClampPosition(value); }
        }

        public int selectionFocusPosition
        {
            get { return focus; }
            set { focus = ClampPosition(value); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        /// <summary>Takes the keyboard focus: the field is selected with its whole text.</summary>
        public void ActivateInputField()
        {
            // The selection and the whole-text range take effect at once here, whereas TextMesh
            // Pro defers activation of the field to its next update.
            Select();
            anchor = 0;
            focus = m_Text.Length;
        }

        private void SetText(string value, bool notify)
        {
            value = value ?? string.Empty;
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit)
            {
                value = value.Substring(0, m_CharacterLimit);
            }

            if (value == m_Text)
            {
                return;
            }

            m_Text = value;
            anchor = ClampPosition(anchor);
            focus = ClampPosition(focus);
            ShowText();
            if (notify)
            {
                m_OnValueChanged.Invoke(m_Text);
            }
        }

        // The text component shows the text; the placeholder shows while it is empty.
        private void ShowText()
        {
            if (m_TextComponent != null)
            {
                m_TextComponent.text = m_Text;
            }

            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = m_Text.Length == 0;
            }
        }

        private int ClampPosition(int position)
        {
            return Mathf.Clamp(position, 0, m_Text.Length);
        }
    }
}
