// Stand-in for uGUI (UnityEngine.UI): graphics, text, images, selectables, scrolling, input fields, masks.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<UIVertex> m_verts = new List<UIVertex>();
        private readonly List<int> m_indices = new List<int>();

        public int currentVertCount => m_verts.Count;

        public void Clear()
        {
            m_verts.Clear();
            m_indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { m_verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 }); }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_indices.Add(idx0);
            m_indices.Add(idx1);
            m_indices.Add(idx2);
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        [NonSerialized] private static readonly HashSet<Graphic> s_dirty = new HashSet<Graphic>();
        [NonSerialized] private static readonly HashSet<Graphic> s_enabled = new HashSet<Graphic>();
        [NonSerialized] private VertexHelper m_mesh;
        [NonSerialized] private Rect m_lastRect;
        private Color m_Color = Color.white;

        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        public virtual void SetVerticesDirty() { s_dirty.Add(this); }
        /// <summary>
        /// Returns the point unchanged in every case, while Unity snaps it to the pixel grid on a
        /// pixel-perfect canvas.
        /// </summary>
        public Vector2 PixelAdjustPoint(Vector2 point) { return point; }

        protected virtual void OnEnable()
        {
            s_enabled.Add(this);
            SetVerticesDirty();
        }

        protected virtual void OnDisable() { s_enabled.Remove(this); }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector4.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector4.zero);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal static void RebuildDirty()
        {
            foreach (Graphic g in s_enabled)
            {
                if (g != null && g.rectTransform != null && g.rectTransform.rect != g.m_lastRect) s_dirty.Add(g);
            }
            s_enabled.RemoveWhere(g => g == null);
            var batch = new List<Graphic>(s_dirty);
            s_dirty.Clear();
            foreach (Graphic g in batch)
            {
                if (g == null) continue;
                if (!g.IsActive()) { s_dirty.Add(g); continue; }
                g.m_mesh = g.m_mesh ?? new VertexHelper();
                g.m_lastRect = g.rectTransform.rect;
                try
                {
                    g.OnPopulateMesh(g.m_mesh);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// Images draw the plain tinted rectangle from Graphic whatever their sprite, type or fill,
    /// while Unity draws the sprite.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        private Sprite m_Sprite;

        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetVerticesDirty(); } }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        /// <summary>
        /// Sizes come straight from the sprite rect in pixels, while Unity divides them by the
        /// image's pixels-per-unit ratio.
        /// </summary>
        public float preferredWidth => (overrideSprite ?? sprite)?.rect.width ?? 0f;
        public float preferredHeight => (overrideSprite ?? sprite)?.rect.height ?? 0f;
    }

    public class Text : MaskableGraphic
    {
        private string m_Text = "";
        private int m_FontSize = 14;
        [NonSerialized] private TextGenerator m_Generator;

        public virtual string text { get => m_Text; set { value = value ?? ""; if (m_Text == value) return; m_Text = value; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get => m_FontSize; set { m_FontSize = value; SetVerticesDirty(); } }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
        /// <summary>
        /// Best fit and its min and max sizes are stored only, and the text is never resized to fit
        /// as in Unity.
        /// </summary>
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        /// <summary>
        /// Fixed at 1 here, while Unity derives it from the canvas scale factor and font size.
        /// </summary>
        public float pixelsPerUnit => 1f;
        public TextGenerator cachedTextGenerator => m_Generator ?? (m_Generator = new TextGenerator());

        public virtual float preferredWidth
        {
            get
            {
                float widest = 0f;
                string plain = TextGenerator.Plain(m_Text, supportRichText);
                foreach (var (_, length) in TextGenerator.Lines(plain, fontSize, 0f, false)) widest = Math.Max(widest, length * TextGenerator.CharWidth(fontSize));
                return widest;
            }
        }

        public virtual float preferredHeight
        {
            get
            {
                string plain = TextGenerator.Plain(m_Text, supportRichText);
                float width = rectTransform.rect.width;
                int count = TextGenerator.Lines(plain, fontSize, width, horizontalOverflow == HorizontalWrapMode.Wrap).Count;
                return count * TextGenerator.LineHeight(fontSize, lineSpacing);
            }
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                font = font, fontSize = fontSize, fontStyle = fontStyle, textAnchor = alignment, horizontalOverflow = horizontalOverflow,
                verticalOverflow = verticalOverflow, generationExtents = extents, pivot = rectTransform.pivot, richText = supportRichText,
                lineSpacing = lineSpacing, scaleFactor = 1f
            };
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            cachedTextGenerator.Populate(m_Text, GetGenerationSettings(rectTransform.rect.size));
            IList<UIVertex> verts = cachedTextGenerator.verts;
            for (int i = 0; i + 3 < verts.Count; i += 4)
            {
                int start = vh.currentVertCount;
                for (int k = 0; k < 4; k++) vh.AddVert(verts[i + k].position, color, Vector4.zero);
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start + 2, start + 3, start);
            }
        }
    }

    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;

        /// <summary>
        /// Checks only this component's flag, while Unity also requires every parent CanvasGroup to
        /// allow interaction.
        /// </summary>
        public virtual bool IsInteractable() { return interactable; }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public enum ToggleTransition
        {
            None,
            Fade
        }

        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool m_IsOn;

        public Graphic graphic { get; set; }
        public ToggleTransition toggleTransition { get; set; } = ToggleTransition.Fade;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => m_IsOn; set => Set(value, true); }

        public void SetIsOnWithoutNotify(bool value) { Set(value, false); }

        private void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            // The graphic is switched at once through its renderer color, even with the Fade
            // transition, while Unity fades the graphic's alpha.
            graphic?.canvasRenderer.SetColor(value ? Color.white : Color.clear);
            if (notify) onValueChanged.Invoke(value);
        }
    }

    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float m_Value;
        private float m_MinValue;
        private float m_MaxValue = 1f;

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public bool wholeNumbers { get; set; }
        /// <summary>
        /// Changing the range reclamps the value without raising onValueChanged, while Unity's
        /// range setters can raise it when the value moves.
        /// </summary>
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, false); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, false); } }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float value { get => m_Value; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) { Set(input, false); }

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Math.Min(m_MinValue, m_MaxValue), Math.Max(m_MinValue, m_MaxValue));
            if (wholeNumbers) v = Mathf.Round(v);
            bool changed = m_Value != v;
            m_Value = v;
            float n = m_MaxValue == m_MinValue ? 0f : Mathf.Clamp01((m_Value - m_MinValue) / (m_MaxValue - m_MinValue));
            bool vertical = direction == Direction.BottomToTop || direction == Direction.TopToBottom;
            if (direction == Direction.RightToLeft || direction == Direction.TopToBottom) n = 1f - n;
            if (handleRect != null)
            {
                handleRect.anchorMin = vertical ? new Vector2(0f, n) : new Vector2(n, 0f);
                handleRect.anchorMax = vertical ? new Vector2(1f, n) : new Vector2(n, 1f);
            }
            if (changed && notify) onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float m_Value;

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float value { get => m_Value; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) { Set(input, false); }

        /// <summary>
        /// Only the clamped value is stored, and handleRect and direction never move the handle as
        /// they do in Unity.
        /// </summary>
        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp01(input);
            if (m_Value == v) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        private Scrollbar m_VerticalScrollbar;
        [NonSerialized] private float m_LastNormalized = -1f;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public bool inertia { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set
            {
                m_VerticalScrollbar?.onValueChanged.RemoveListener(SetVertical);
                m_VerticalScrollbar = value;
                m_VerticalScrollbar?.onValueChanged.AddListener(SetVertical);
            }
        }

        private RectTransform View => viewport != null ? viewport : transform as RectTransform;
        private float Range => content == null ? 0f : Mathf.Max(0f, content.rect.height - View.rect.height);

        public float verticalNormalizedPosition
        {
            get { float range = Range; return range <= 0f ? 1f : Mathf.Clamp01(1f - content.anchoredPosition.y / range); }
            set => SetVertical(value);
        }

        private void SetVertical(float value)
        {
            if (content == null) return;
            Vector2 p = content.anchoredPosition;
            p.y = (1f - value) * Range;
            content.anchoredPosition = p;
        }

        public void StopMovement() { }

        public virtual void OnBeginDrag(PointerEventData eventData) { StopMovement(); }

        /// <summary>
        /// The pointer delta is added as is and only the vertical axis moves, while Unity converts
        /// the pointer into viewport space and honours horizontal.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || content == null || !vertical) return;
            Vector2 p = content.anchoredPosition;
            p.y += eventData.delta.y;
            content.anchoredPosition = p;
            Clamp();
        }

        public virtual void OnEndDrag(PointerEventData eventData) { }

        public virtual void OnScroll(PointerEventData eventData)
        {
            if (!IsActive() || content == null || !vertical) return;
            Vector2 p = content.anchoredPosition;
            p.y -= eventData.scrollDelta.y * scrollSensitivity;
            content.anchoredPosition = p;
            Clamp();
        }

        /// <summary>
        /// Elastic is clamped exactly like Clamped, with no overshoot, spring back or inertia,
        /// unlike Unity.
        /// </summary>
        private void Clamp()
        {
            if (content == null || movementType == MovementType.Unrestricted) return;
            Vector2 p = content.anchoredPosition;
            p.y = Mathf.Clamp(p.y, 0f, Range);
            content.anchoredPosition = p;
        }

        protected virtual void LateUpdate()
        {
            if (content == null) return;
            Clamp();
            float n = verticalNormalizedPosition;
            if (m_VerticalScrollbar != null)
            {
                m_VerticalScrollbar.SetValueWithoutNotify(n);
                if (verticalScrollbarVisibility != ScrollbarVisibility.Permanent) m_VerticalScrollbar.gameObject.SetActive(Range > 0f);
            }
            if (n != m_LastNormalized)
            {
                m_LastNormalized = n;
                onValueChanged.Invoke(new Vector2(0f, n));
            }
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string m_Text = "";
        [NonSerialized] private bool m_Focused;

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused => m_Focused;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public string text { get => m_Text; set => Set(value, true); }

        public void SetTextWithoutNotify(string input) { Set(input, false); }

        public void ActivateInputField()
        {
            if (IsActive() && IsInteractable()) m_Focused = true;
        }

        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            onEndEdit.Invoke(m_Text);
        }

        private void Set(string input, bool notify)
        {
            input = input ?? "";
            // Only IntegerNumber filters input, while Unity also validates the other content types
            // such as DecimalNumber and Alphanumeric.
            if (contentType == ContentType.IntegerNumber)
            {
                var chars = new List<char>();
                foreach (char c in input)
                {
                    if (char.IsDigit(c) || (c == '-' && chars.Count == 0)) chars.Add(c);
                }
                input = new string(chars.ToArray());
            }
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (m_Text == input) { UpdateLabel(); return; }
            m_Text = input;
            UpdateLabel();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            if (textComponent != null) textComponent.text = m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }

        protected virtual void OnDisable() { m_Focused = false; }
    }

    /// <summary>
    /// Mask, RectMask2D and Outline do nothing here, so no children are clipped and no outline is
    /// drawn, unlike Unity.
    /// </summary>
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
    }
}
