// Stand-in for TextMesh Pro: the dropdown (not the package itself; see README).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// A dropdown's option texts, value and caption. The list does not open: the host or a test sets
    /// value as a pick from the list would.
    /// </summary>
    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField]
        private TMP_Text m_CaptionText;

        [SerializeField]
        private TMP_Text m_ItemText;

        [SerializeField]
        private int m_Value;

        [SerializeField]
        private List<string> m_Options = new List<string>();

        [SerializeField]
        private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public TMP_Text captionText
        {
            get { return m_CaptionText; }
            set
            {
                m_CaptionText = value;
                RefreshShownValue();
            }
        }

        public TMP_Text itemText
        {
            get { return m_ItemText; }
            set { m_ItemText = value; }
        }

        public DropdownEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>Clamped to the options; listeners hear a real change.</summary>
        public int value
        {
            get { return m_Value; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(int input)
        {
            Set(input, false);
        }

        public void AddOptions(List<string> options)
        {
            m_Options.AddRange(options);

            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        /// <summary>Writes the chosen option's text into the caption.</summary>
        public void RefreshShownValue()
        {
            if (m_CaptionText != null)
            {
                m_CaptionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value] ?? string.Empty : string.Empty;
            }
        }

        private void Set(int input, bool notify)
        {
            int clamped = Mathf.Clamp(input, 0, Math.Max(0, m_Options.Count - 1));
            if (clamped == m_Value)
            {
                return;
            }

            m_Value = clamped;
            RefreshShownValue();
            if (notify)
            {
                m_OnValueChanged.Invoke(m_Value);
            }
        }
    }
}
