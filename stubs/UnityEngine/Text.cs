// Stand-in for Unity's text layout: TextAnchor, wrap modes, TextGenerator and its settings, estimated from length and font size.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        LowerLeft, LowerCenter, LowerRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    public struct UILineInfo
    {
        public int startCharIdx;
        public int height;
        public float topY;
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool richText;
        public float lineSpacing;
        public float scaleFactor;
    }

    public class TextGenerator
    {
        public IList<UIVertex> verts { get; private set; } = new List<UIVertex>();
        public IList<UILineInfo> lines { get; private set; } = new List<UILineInfo>();

        internal static float CharWidth(int fontSize) { return fontSize * 0.5f; }
        internal static float LineHeight(int fontSize, float spacing) { return fontSize * 1.15f * (spacing <= 0f ? 1f : spacing); }
        internal static string Plain(string text, bool rich) { return rich ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? ""; }

        internal static List<(int start, int length)> Lines(string text, int fontSize, float width, bool wrap)
        {
            var result = new List<(int, int)>();
            float cw = CharWidth(fontSize);
            int perLine = wrap && width > 0f && cw > 0f ? Math.Max(1, (int)(width / cw)) : int.MaxValue;
            int start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == '\n')
                {
                    int s = start;
                    while (i - s > perLine)
                    {
                        int cut = text.LastIndexOf(' ', s + perLine, perLine);
                        int end = cut > s ? cut + 1 : s + perLine;
                        result.Add((s, end - s));
                        s = end;
                    }
                    result.Add((s, i - s));
                    start = i + 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Each glyph box is estimated at half the font size wide, ignoring the font and font
        /// style, while Unity measures real glyphs.
        /// </summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            var v = new List<UIVertex>();
            var l = new List<UILineInfo>();
            str = str ?? "";
            float cw = CharWidth(settings.fontSize), lh = LineHeight(settings.fontSize, settings.lineSpacing);
            Vector2 size = settings.generationExtents;
            float left = -settings.pivot.x * size.x, top = (1f - settings.pivot.y) * size.y;
            int column = (int)settings.textAnchor % 3;
            var lineList = Lines(str, settings.fontSize, size.x, settings.horizontalOverflow == HorizontalWrapMode.Wrap);
            int next = 0;
            // Every line is emitted even past the extents, so VerticalWrapMode.Truncate has no
            // effect here, unlike Unity.
            for (int n = 0; n < lineList.Count; n++)
            {
                (int start, int length) = lineList[n];
                float y = top - n * lh;
                float x = left + (size.x - length * cw) * column / 2f;
                l.Add(new UILineInfo { startCharIdx = start, height = (int)lh, topY = y });
                for (; next < start; next++) AddQuad(v, x, y, 0f, 0f);
                for (int c = 0; c < length; c++, next++)
                {
                    bool blank = char.IsWhiteSpace(str[start + c]);
                    AddQuad(v, x + c * cw, y, blank ? 0f : cw, blank ? 0f : settings.fontSize);
                }
            }
            verts = v;
            lines = l;
            return true;
        }

        private static void AddQuad(List<UIVertex> v, float x, float top, float w, float h)
        {
            v.Add(new UIVertex { position = new Vector3(x, top), color = Color.white });
            v.Add(new UIVertex { position = new Vector3(x + w, top), color = Color.white });
            v.Add(new UIVertex { position = new Vector3(x + w, top - h), color = Color.white });
            v.Add(new UIVertex { position = new Vector3(x, top - h), color = Color.white });
        }
    }
}
