// Stand-in for TextMeshPro: its uGUI text and input field types.
using System;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_text = "";

        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public FontStyles fontStyle { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>
    /// Holds no text, events or focus state, unlike TextMeshPro's input field.
    /// </summary>
    public class TMP_InputField : Selectable
    {
    }
}
