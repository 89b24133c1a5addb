// Stand-in for TextMeshPro (TMPro): text components keep their text and style; link tags are
// parsed into textInfo.linkInfo. There is no glyph layout: for hit testing, a text's characters
// stand one unit apart along x from its transform's position, so a point picks a character.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Strikethrough = 64 }

    public enum TextAlignmentOptions { MidlineLeft }

    public struct TMP_LinkInfo
    {
        internal string m_Id;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;

        public string GetLinkID() => m_Id;
    }

    public class TMP_TextInfo
    {
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    public abstract class TMP_Text : Graphic
    {
        /// <summary>
        /// Any angle-bracketed word is treated as a tag here and is dropped from the parsed text,
        /// while TextMeshPro shows tags it does not recognize as plain text.
        /// </summary>
        private static readonly Regex TagRegex = new Regex("<(/?)([a-zA-Z]+)(?:=\"?([^\">]*)\"?)?[^>]*>");

        [SerializeField] private string m_Text = string.Empty;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public float fontSize = 36f;
        public bool enableWordWrapping = true;

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }

        /// <summary>The text with its rich-text tags removed.</summary>
        public string GetParsedText() => TagRegex.Replace(m_Text, string.Empty);

        public TMP_TextInfo textInfo
        {
            get
            {
                var links = new List<TMP_LinkInfo>();
                int visible = 0;
                int last = 0;
                string openId = null;
                int openStart = 0;
                foreach (Match m in TagRegex.Matches(m_Text))
                {
                    visible += m.Index - last;
                    last = m.Index + m.Length;
                    if (!string.Equals(m.Groups[2].Value, "link", StringComparison.OrdinalIgnoreCase)) continue;
                    if (m.Groups[1].Value.Length == 0)
                    {
                        openId = m.Groups[3].Value;
                        openStart = visible;
                    }
                    else if (openId != null)
                    {
                        links.Add(new TMP_LinkInfo { m_Id = openId, linkTextfirstCharacterIndex = openStart, linkTextLength = visible - openStart });
                        openId = null;
                    }
                }
                return new TMP_TextInfo { linkInfo = links.ToArray() };
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public static class TMP_TextUtilities
    {
        /// <summary>Index of the link under the point, or -1 (see the layout note at the top).</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            // The camera and the point's y are ignored, whereas TextMeshPro tests the point
            // against the rendered character rectangles.
            int character = (int)Math.Floor(position.x - text.transform.position.x);
            TMP_LinkInfo[] links = text.textInfo.linkInfo;
            for (int i = 0; i < links.Length; i++)
            {
                if (character >= links[i].linkTextfirstCharacterIndex &&
                    character < links[i].linkTextfirstCharacterIndex + links[i].linkTextLength)
                {
                    return i;
                }
            }
            return -1;
        }
    }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = string.Empty;
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        public string text
        {
            get => m_Text;
            set
            {
                string newText = value ?? string.Empty;
                if (m_Text == newText) return;
                m_Text = newText;
                onValueChanged.Invoke(newText);
            }
        }

        public void SetTextWithoutNotify(string input) => m_Text = input ?? string.Empty;
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private int m_Value;
        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();

        public int value
        {
            get => m_Value;
            set
            {
                int clamped = options.Count == 0 ? 0 : Math.Clamp(value, 0, options.Count - 1);
                if (m_Value == clamped) return;
                m_Value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
        }

        public void AddOptions(List<string> newOptions)
        {
            foreach (string option in newOptions) options.Add(new OptionData(option));
        }

        /// <summary>
        /// This does nothing here, while TMP_Dropdown updates its caption text and image from the
        /// selected option.
        /// </summary>
        public void RefreshShownValue() { }
    }
}
