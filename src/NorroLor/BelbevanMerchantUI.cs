/*
 * Custom Unity UI pieces for a merchant panel. Some are pointer-driven behaviours: a
 * hold-to-repeat button, hover tinting, a hover tip, a slider value tip, a number field whose
 * display changes with focus, and accelerated wheel scrolling. Others are MaskableGraphic
 * subclasses that build their own meshes in OnPopulateMesh: a tiered disc, a rounded rectangle, a
 * sort triangle and strikethrough bars. The behaviours work only through fields the caller
 * assigns, such as the disc that NativeInfoButtonVisual and NativeSliderFeedback recolour and then
 * mark dirty so it rebuilds. Every timer reads unscaled time, so these effects keep running when
 * the game's time scale is zero.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Jotunn.Managers;

namespace NorroLor
{
    // Repeats its action while the left button is held. After a repeat burst the
    // release click does not fire the action a second time.
    internal sealed class NativeRepeatButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        /// <summary>
        /// Gates every hold: a null or non-interactable button never starts a hold or keeps one
        /// going.
        /// </summary>
        internal Button Button;
        /// <summary>
        /// Invoked by Update during a hold and by Click; a null action does nothing.
        /// </summary>
        internal System.Action Action;
        bool _held, _repeated;
        float _next;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || Button == null || !Button.interactable)
                return;
            _held = true;
            _repeated = false;
            // The first repeat fires 0.35 s after the press, and later ones every 0.075 s, about
            // 13 per second.
            _next = Time.unscaledTime + 0.35f;
        }
        public void OnPointerUp(PointerEventData data) { _held = false; }
        public void OnPointerExit(PointerEventData data) { _held = false; }
        /// <summary>
        /// Clearing _repeated here stops a burst interrupted by disabling from swallowing the next
        /// ordinary click.
        /// </summary>
        void OnDisable() { _held = false; _repeated = false; }

        void Update()
        {
            if (!_held)
                return;
            // Polling the mouse ends the hold even when no pointer-up reaches this object, and a
            // button that turns non-interactable mid-hold stops repeating.
            if (!Input.GetMouseButton(0) || Button == null || !Button.interactable)
            {
                _held = false;
                return;
            }
            // At most one invocation per frame: pressed at t=10, the action fires at 10.35,
            // 10.425, 10.5 and so on, each time measured from the frame that fired.
            if (Time.unscaledTime >= _next)
            {
                _repeated = true;
                _next = Time.unscaledTime + 0.075f;
                Action?.Invoke();
            }
        }

        /// <summary>
        /// Resets _repeated in both branches, so only the one click that follows a burst is
        /// absorbed.
        /// </summary>
        internal void Click()
        {
            if (!_repeated)
                Action?.Invoke();
            _repeated = false;
        }
    }

    // An always-on looping pulse between two concrete colours.
    public sealed class NativePulseGraphic : MonoBehaviour
    {
        public Graphic Target;
        public Color BaseColor = Color.white;
        public Color PulseColor = Color.white;
        // Pulses per second.
        public float Speed = 1.6f;

        void Update()
        {
            if (Target == null)
                return;
            // Maps the sine onto 0..1. At Speed 1.6 a cycle lasts 0.625 s: t is 0.5 at time 0,
            // reaches 1 a quarter cycle later and 0 at three quarters.
            float t = (Mathf.Sin(Time.unscaledTime * Speed * Mathf.PI * 2f) + 1f) * 0.5f;
            Target.color = Color.Lerp(BaseColor, PulseColor, t);
        }
    }

    // Switches the disc face, rim and caption between idle and hover colours.
    internal sealed class NativeInfoButtonVisual : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        static readonly Color FaceIdle = new Color(0.31f, 0.25f, 0.17f, 1f);
        static readonly Color FaceHover = new Color(0.96f, 0.71f, 0.30f, 1f);
        static readonly Color TrackColor = new Color(0.16f, 0.14f, 0.12f, 1f);
        static readonly Color RimIdle = new Color(0.76f, 0.61f, 0.29f, 1f);
        static readonly Color RimHover = new Color(0.94f, 0.72f, 0.32f, 1f);
        static readonly Color TextIdle = new Color(0.88f, 0.85f, 0.78f, 1f);
        static readonly Color TextHover = new Color(1f, 1f, 1f, 1f);
        internal NativeTierDiscGraphic Face;
        internal Text Caption;

        void Apply(bool hover)
        {
            if (Face != null)
            {
                Color face = hover ? FaceHover : FaceIdle;
                Face.color = face;
                // The track takes only 16% of the face colour, so it shifts faintly with hover but
                // stays dark.
                Face.Track = Color.Lerp(TrackColor, face, 0.16f);
                Face.Rim = hover ? RimHover : RimIdle;
                // Lightening the inner face and pulling the outer face towards the track gives a
                // radial gradient that is slightly stronger on hover.
                Face.FaceInner = Color.Lerp(face, Color.white, hover ? 0.20f : 0.14f);
                Face.FaceOuter = Color.Lerp(face, TrackColor, hover ? 0.22f : 0.15f);
                // Track, Rim and the face colours are plain fields that Graphic does not watch, so
                // the mesh must be marked dirty for OnPopulateMesh to use them.
                Face.SetVerticesDirty();
            }
            if (Caption != null)
                Caption.color = hover ? TextHover : TextIdle;
        }
        public void OnPointerEnter(PointerEventData eventData) { Apply(true); }
        public void OnPointerExit(PointerEventData eventData) { Apply(false); }
        /// <summary>
        /// Resetting to idle on disable keeps a control hidden mid-hover from coming back still
        /// lit. Start applies idle before the first hover.
        /// </summary>
        void OnDisable() { Apply(false); }
        void Start() { Apply(false); }
    }

    // Shows a tip while the pointer is over this control, placed near its anchor and
    // clamped inside the tip's parent.
    internal sealed class NativeHoverHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal GameObject Tip;
        internal RectTransform Anchor;

        void PositionTip()
        {
            if (Anchor == null || Tip == null)
                return;
            var rect = Tip.GetComponent<RectTransform>();
            var parent = Tip.transform.parent as RectTransform;
            if (parent == null)
                return;
            // The anchor's pivot (its local origin), expressed in the tip parent's local space.
            Vector3 p = parent.InverseTransformPoint(Anchor.TransformPoint(Vector3.zero));
            // Keeps an 8-unit margin on both sides. The Max covers a tip wider than its parent,
            // which then sits at x = 8.
            float x = Mathf.Clamp(p.x, 8f, Mathf.Max(8f, parent.rect.width - rect.rect.width - 8f));
            // Puts the tip 3 units plus its own height above the anchor, clamped to run downward
            // from 0. For a parent 200 tall and a tip 30 tall, the range is -170..0.
            float y = Mathf.Clamp(p.y + 3f + rect.rect.height,
                -(parent.rect.height) + rect.rect.height, 0f);
            rect.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// Repositioning every frame while shown lets the tip follow an anchor that moves or
        /// scrolls.
        /// </summary>
        void LateUpdate()
        {
            if (Tip != null && Tip.activeSelf)
                PositionTip();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Tip == null)
                return;
            PositionTip();
            // Making the tip the last sibling draws it above the other children of its parent.
            Tip.transform.SetAsLastSibling();
            Tip.SetActive(true);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            if (Tip != null)
                Tip.SetActive(false);
        }
        void OnDisable()
        {
            if (Tip != null)
                Tip.SetActive(false);
        }
    }

    // A round disc drawn as concentric rings: face, rim and track stay separate;
    // color is a single interaction tint. Ring directions are computed once.
    internal sealed class NativeTierDiscGraphic : MaskableGraphic
    {
        internal Color Track;
        internal Color Rim;
        internal Color FaceInner;
        internal Color FaceOuter;
        /// <summary>
        /// Segments per ring. Each of the seven rings has 64 vertices.
        /// </summary>
        const int Steps = 64;
        static readonly Vector2[] Directions = CreateDirections();

        static Vector2[] CreateDirections()
        {
            var values = new Vector2[Steps];
            for (int step = 0; step < Steps; step++)
            {
                // Negative angles walk clockwise from +x.
                float angle = -Mathf.PI * 2f * step / Steps;
                values[step] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }
            return values;
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect rect = rectTransform.rect;
            // Uses the largest circle that fits the rect. Below a radius of 3 nothing is drawn.
            float radius = Mathf.Min(rect.width, rect.height) * 0.5f;
            if (radius < 3f) return;

            Vector2 center = rect.center;
            float rimRadius = radius * 0.54f;
            float trackRadius = radius - 1.35f;
            // FaceInner and FaceOuter default to alpha 0, which selects tints derived from color
            // instead.
            Color face = FaceInner.a > 0f ? FaceInner : Color.Lerp(color, Color.white, 0.16f);
            Color faceEdge = FaceOuter.a > 0f ? FaceOuter : Color.Lerp(color, Track, 0.18f);
            // Ring radii from the centre outward. At radius 20, rimRadius is 10.8 and trackRadius
            // 18.65, giving 4.32, 10.45, 11.15, 18.3, 18.9, 19.45 and 20.
            float[] radii =
            {
                rimRadius * 0.40f,
                rimRadius - 0.35f,
                rimRadius + 0.35f,
                trackRadius - 0.35f,
                trackRadius + 0.25f,
                radius - 0.55f,
                radius,
            };
            Color clear = Rim;
            clear.a = 0f;
            // Ring i takes colour i, and the mesh interpolates between rings. Solid face reaches
            // 40% of rimRadius, then blends to the tint just inside the rim circle. A 0.7-wide
            // step leads to faceEdge, a gradient runs to Track, a thin band of Rim follows, and a
            // fade to transparent antialiases the edge.
            Color[] colors =
            {
                face,
                color,
                faceEdge,
                Track,
                Rim,
                Rim,
                clear,
            };
            // Vertex 0 is the centre. Step s of ring r is vertex 1 + r*64 + s, for 449 vertices in
            // all.
            mesh.AddVert(center, face, Vector2.zero);
            for (int ring = 0; ring < radii.Length; ring++)
                for (int step = 0; step < Steps; step++)
                    mesh.AddVert(center + Directions[step] * radii[ring], colors[ring], Vector2.zero);
            for (int step = 0; step < Steps; step++)
            {
                int next = (step + 1) % Steps;
                // Fan from the centre to the innermost ring. The modulo wraps step 63 back to 0 to
                // close the circle.
                mesh.AddTriangle(0, 1 + step, 1 + next);
                for (int ring = 1; ring < radii.Length; ring++)
                {
                    // a and b are the first vertices of the inner and outer ring of the pair. Two
                    // triangles form each quad between them, with the same winding as the fan.
                    int a = 1 + (ring - 1) * Steps;
                    int b = a + Steps;
                    mesh.AddTriangle(a + step, b + step, b + next);
                    mesh.AddTriangle(a + step, b + next, a + next);
                }
            }
        }
    }

    // A rounded rectangle with an optional feathered outer edge.
    internal sealed class NativeRoundedSurface : MaskableGraphic
    {
        /// <summary>
        /// Radius is the corner radius and Feather the width of a fade to transparent at the outer
        /// edge. Both are clamped when the mesh is built.
        /// </summary>
        internal float Radius = 4f, Feather;
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect r = rectTransform.rect;
            if (r.width <= 0f || r.height <= 0f)
                return;
            // Caps the radius at half the shorter side, so Radius 15 on a 40x20 rect becomes 10
            // and the short ends turn fully round. The feather can never exceed the radius.
            float radius = Mathf.Clamp(Radius, 0f, Mathf.Min(r.width, r.height) * 0.5f);
            float feather = Mathf.Clamp(Feather, 0f, radius);
            mesh.AddVert(r.center, color, Vector2.zero);
            // The opaque ring is inset by the feather. Its 28 vertices (4 corners × 7 points),
            // indices 1–28, form a fan around the centre at index 0.
            AddRing(mesh, r, radius, radius - feather, color);
            for (int i = 0; i < 28; i++)
                mesh.AddTriangle(0, 1 + i, 1 + ((i + 1) % 28));

            if (feather <= 0f)
                return;
            Color clear = color;
            clear.a = 0f;
            // A transparent ring at the full radius uses indices 29–56. The strip between the two
            // rings fades from opaque to clear across Feather units.
            AddRing(mesh, r, radius, radius, clear);
            for (int i = 0; i < 28; i++)
            {
                int next = (i + 1) % 28;
                mesh.AddTriangle(1 + i, 29 + i, 29 + next);
                mesh.AddTriangle(1 + i, 29 + next, 1 + next);
            }
        }

        static void AddRing(VertexHelper mesh, Rect rect, float radius, float ringRadius, Color tint)
        {
            // Corners run counter-clockwise: bottom-right, top-right, top-left, bottom-left. Each
            // sweeps 90° in six 15° steps from its own inset centre, and straight edges join the
            // end of one arc to the start of the next.
            for (int corner = 0; corner < 4; corner++)
            {
                float x = corner < 2 ? rect.xMax - radius : rect.xMin + radius;
                float y = corner == 0 || corner == 3 ? rect.yMin + radius : rect.yMax - radius;
                for (int step = 0; step <= 6; step++)
                {
                    float angle = (-90f + corner * 90f + 90f * step / 6f) * Mathf.Deg2Rad;
                    mesh.AddVert(new Vector2(x + Mathf.Cos(angle) * ringRadius, y + Mathf.Sin(angle) * ringRadius), tint, Vector2.zero);
                }
            }
        }
    }

    // One native triangle. Ascending points up; descending points down.
    internal sealed class NativeSortTriangle : MaskableGraphic
    {
        internal bool Ascending;
        /// <summary>
        /// Flipping Ascending also reverses the winding. The default UI material does not cull back
        /// faces, so both orientations draw.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect r = rectTransform.rect;
            // The two vertices share baseY and the single point sits at apexY. With y up,
            // Ascending puts the point at the top.
            float baseY = Ascending ? r.yMin : r.yMax;
            float apexY = Ascending ? r.yMax : r.yMin;
            mesh.AddVert(new Vector2(r.xMin, baseY), color, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMax, baseY), color, Vector2.zero);
            mesh.AddVert(new Vector2(r.center.x, apexY), color, Vector2.zero);
            mesh.AddTriangle(0, 1, 2);
        }
    }

    // Native horizontal strike through a label's laid-out text, one bar per line,
    // instead of spawning another Text segment.
    internal sealed class NativeStrikethrough : MaskableGraphic
    {
        internal Text Label;
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (Label == null || Label.font == null || string.IsNullOrEmpty(Label.text))
                return;

            // Lays the text out with the label's own settings and rect size, so the glyph
            // positions match what the label shows.
            TextGenerator generator = Label.cachedTextGenerator;
            generator.Populate(Label.text, Label.GetGenerationSettings(Label.rectTransform.rect.size));
            IList<UIVertex> verts = generator.verts;
            IList<UILineInfo> lines = generator.lines;
            int count = verts.Count / 4;  // four corners per character quad
            if (count == 0 || lines.Count == 0 || Label.pixelsPerUnit <= 0f)
                return;

            // Generator positions are in pixels. Dividing by pixelsPerUnit converts them to local
            // units, and the pixel-snap offset of the first vertex is then added to every point.
            float scale = 1f / Label.pixelsPerUnit;
            Vector2 first = verts[0].position * scale;
            Vector2 adjust = Label.PixelAdjustPoint(first) - first;
            for (int l = 0; l < lines.Count; l++)
            {
                // Line l covers characters from its startCharIdx up to the next line's start, or
                // to the last quad. Clamping keeps both ends within the quad count.
                int from = Mathf.Clamp(lines[l].startCharIdx, 0, count);
                int to = l + 1 < lines.Count ? Mathf.Clamp(lines[l + 1].startCharIdx, from, count) : count;
                float left = float.PositiveInfinity, right = float.NegativeInfinity;
                float top = float.PositiveInfinity, bottom = float.NegativeInfinity;
                for (int c = from; c < to; c++)
                {
                    float quadLeft = float.PositiveInfinity, quadRight = float.NegativeInfinity;
                    float quadTop = float.PositiveInfinity, quadBottom = float.NegativeInfinity;
                    for (int v = 0; v < 4; v++)
                    {
                        Vector2 p = (Vector2)verts[c * 4 + v].position * scale + adjust;
                        quadLeft = Mathf.Min(quadLeft, p.x);
                        quadRight = Mathf.Max(quadRight, p.x);
                        quadTop = Mathf.Min(quadTop, p.y);
                        quadBottom = Mathf.Max(quadBottom, p.y);
                    }
                    // Skips zero-width or zero-height quads, such as those with no visible glyph,
                    // so they don't stretch the bar.
                    if (quadRight - quadLeft < 0.01f || quadBottom - quadTop < 0.01f)
                        continue;
                    left = Mathf.Min(left, quadLeft);
                    right = Mathf.Max(right, quadRight);
                    top = Mathf.Min(top, quadTop);
                    bottom = Mathf.Max(bottom, quadBottom);
                }
                // A line with no visible glyph gets no bar.
                if (right <= left || bottom <= top)
                    continue;
                // Centres a 1.5-unit-thick bar 53% of the way from the smaller y to the larger.
                // Bounds of -10 and 10 give y = 0.6.
                float y = Mathf.Lerp(top, bottom, 0.53f);
                // Earlier lines have already added vertices, so indices start at the current
                // count.
                int start = mesh.currentVertCount;
                mesh.AddVert(new Vector2(left, y - 0.75f), color, Vector2.zero);
                mesh.AddVert(new Vector2(left, y + 0.75f), color, Vector2.zero);
                mesh.AddVert(new Vector2(right, y + 0.75f), color, Vector2.zero);
                mesh.AddVert(new Vector2(right, y - 0.75f), color, Vector2.zero);
                mesh.AddTriangle(start, start + 1, start + 2);
                mesh.AddTriangle(start, start + 2, start + 3);
            }
        }
    }

    // An InputField's raw number while focused; signed-quantity display otherwise.
    // Focus changes only toggle already-existing renderers, so no UI object is
    // created or destroyed.
    public sealed class NativeSignedInputDisplay : MonoBehaviour
    {
        public InputField Field;
        public Text Display;
        /// <summary>
        /// The text last formatted, so Display is rewritten only when the field's text changes.
        /// </summary>
        string _lastText;
        /// <summary>
        /// Null at first, so the first frame always applies one of the two states.
        /// </summary>
        bool? _editing;
        RectTransform _displayRect;
        Vector2 _basePosition;

        void LateUpdate()
        {
            if (Field == null || Display == null)
                return;
            if (_displayRect == null)
            {
                // The base position is captured once, and every shift is measured from it, so
                // repeated shifts don't build up.
                _displayRect = Display.GetComponent<RectTransform>();
                if (_displayRect != null)
                    _basePosition = _displayRect.anchoredPosition;
            }

            bool editing = Field.isFocused;
            if (_editing != editing)
            {
                _editing = editing;
                Display.enabled = !editing;
                // The field's own text is coloured clear rather than disabled while the formatted
                // Display stands in for it.
                Field.textComponent.color = editing ? Color.white : Color.clear;
            }

            // Formatting runs only out of focus and only on a change. Edits made while focused are
            // picked up on the first frame after focus is lost.
            if (!editing && _lastText != Field.text)
            {
                _lastText = Field.text;
                if (int.TryParse(_lastText, out int n))
                {
                    // Negative numbers move the display 4 units left. -12 is shifted, while 12 and
                    // 0 stay at the base position.
                    Display.text = UI.NativeSignedQuantity(n, true, "0");
                    if (_displayRect != null)
                        _displayRect.anchoredPosition = _basePosition
                            + new Vector2(n < 0 ? -4f : 0f, 0f);
                }
                else
                {
                    // Text that int.TryParse rejects (empty, non-numeric or out of int range) is
                    // shown unchanged at the base position.
                    Display.text = _lastText;
                    if (_displayRect != null)
                        _displayRect.anchoredPosition = _basePosition;
                }
            }
        }
    }

    // Plugin-private slider tooltip. The tip is hidden while idle and follows the
    // handle at the current value while the slider is held.
    internal sealed class NativeSliderFeedback :
        MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IEndDragHandler
    {
        internal Slider Slider;
        internal NativeTierDiscGraphic Face;
        internal RectTransform Tip;
        internal Text Caption;
        /// <summary>
        /// Turns the rounded slider value into the tip's text. Refresh calls it and writes Caption
        /// without null checks, so both must be set before the first press.
        /// </summary>
        internal System.Func<int, string> FormatCaption;
        /// <summary>
        /// Rim colours: Pressed once a drag begins, Idle whenever the hold ends.
        /// </summary>
        internal Color Idle, Pressed;
        bool _held;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left ||
                Slider == null || !Slider.interactable)
            {
                return;
            }
            _held = true;
            // The tip appears on the press itself, before any drag, so a plain click also shows
            // the value.
            Tip.SetAsLastSibling();
            Tip.gameObject.SetActive(true);
            Refresh();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // The rim changes only for a drag that follows a left press on an interactable slider.
            if (_held && eventData.button == PointerEventData.InputButton.Left &&
                Slider != null && Slider.interactable)
            {
                SetRim(Pressed);
            }
        }
        public void OnEndDrag(PointerEventData eventData) { Clear(); }
        public void OnPointerUp(PointerEventData eventData) { Clear(); }
        void OnDisable() { Clear(); }
        /// <summary>
        /// OnDisable only hides the tip. Destroying this component also removes the tip's object.
        /// </summary>
        void OnDestroy()
        {
            if (Tip != null)
                Destroy(Tip.gameObject);
        }

        void LateUpdate()
        {
            if (!_held)
                return;
            // Polling the mouse ends the hold even when neither pointer-up nor end-drag reaches
            // this object.
            if (!Input.GetMouseButton(0) || Slider == null || !Slider.interactable)
            {
                Clear();
                return;
            }
            Refresh();
        }

        void Refresh()
        {
            if (Tip == null || Slider == null || Slider.handleRect == null)
                return;
            // The value is rounded before formatting, so 3.6 shows as 4.
            Caption.text = FormatCaption(Mathf.RoundToInt(Slider.value));
            // The tip is the caption's preferred width plus 12 units. The caption rect is 6 units
            // narrower than the tip.
            Tip.sizeDelta = new Vector2(Mathf.Ceil(Caption.preferredWidth) + 12f, Tip.sizeDelta.y);
            Caption.rectTransform.sizeDelta = new Vector2(Tip.sizeDelta.x - 6f, Tip.sizeDelta.y);

            var parent = Tip.transform.parent as RectTransform;
            // The handle's centre, expressed in the tip parent's local space.
            Vector3 p = parent.InverseTransformPoint(
                Slider.handleRect.TransformPoint(Slider.handleRect.rect.center));
            // Centres the tip over the handle, measured from the parent's left edge, and keeps it
            // inside. A handle 10 units in with a 40-wide tip gives 10 − 20 = −10, clamped to 0.
            float x = Mathf.Clamp(p.x - parent.rect.xMin - Tip.rect.width / 2f,
                0f, parent.rect.width - Tip.rect.width);
            // Height is measured from the parent's top edge, lifting the tip by its own height
            // plus 12 units above the handle's centre.
            Tip.anchoredPosition = new Vector2(x, p.y - parent.rect.yMax + Tip.rect.height + 12f);
        }

        void SetRim(Color color)
        {
            if (Face == null)
                return;
            Face.Rim = color;
            Face.SetVerticesDirty();
        }

        /// <summary>
        /// The shared exit for pointer-up, end-drag, disable and a lost button. It resets the hold,
        /// restores the Idle rim and hides the tip, and a repeat call changes nothing.
        /// </summary>
        void Clear()
        {
            _held = false;
            SetRim(Idle);
            if (Tip != null)
                Tip.gameObject.SetActive(false);
        }
    }

    // Step-granular wheel scrolling. Consecutive wheel bursts build acceleration; a
    // pause resets to the base speed. The offset eases exponentially towards the
    // target and snaps to a step or row boundary once the wheel settles.
    internal sealed class NativeListScroll : ScrollRect
    {
        internal const float RowHeight = 26f;
        /// <summary>
        /// Wheel events in the same direction within 0.2 s of each other form one burst.
        /// </summary>
        const float BurstWindow = 0.2f;
        /// <summary>
        /// Snapping starts 0.18 s after the last wheel event.
        /// </summary>
        const float SettleDelay = 0.18f;
        float _direction;
        float _target;
        /// <summary>
        /// The offset and range this class last applied. A later mismatch means something else
        /// moved or resized the content, and the wheel animation is dropped.
        /// </summary>
        float _lastApplied;
        /// <summary>
        /// Starts 10 s in the past, so the first wheel event never counts as continuing a burst.
        /// </summary>
        float _lastRange, _lastWheel = -10f;
        float _speed = 1f;
        bool _wheelActive;

        internal float WheelStep { get; set; } = RowHeight;
        internal float MaximumSpeed { get; set; } = 6f;

        // Snap to child-row boundaries instead of whole wheel steps.
        internal bool SnapToChildRows { get; set; }

        /// <summary>
        /// Without child snapping, rounds to the nearest WheelStep multiple: goal 70 with step 26
        /// gives 3 steps, or 78. With it, the nearest of 0, the range end and each active child's
        /// boundary wins.
        /// </summary>
        float SnapOffset(float goal, float range)
        {
            if (!SnapToChildRows)
                return Mathf.Clamp(Mathf.Round(goal / WheelStep) * WheelStep, 0f, range);
            float best = 0f, bestDistance = Mathf.Abs(goal);
            if (Mathf.Abs(range - goal) < bestDistance)
            {
                best = range;
                bestDistance = Mathf.Abs(range - goal);
            }
            for (int i = 0; i < content.childCount; i++)
            {
                var child = content.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeSelf)
                    continue;
                // A child at anchoredPosition.y −104 yields a boundary of 100, clamped to the
                // scroll range.
                float boundary = Mathf.Clamp(-child.anchoredPosition.y - 4f, 0f, range);
                float d = Mathf.Abs(goal - boundary);
                if (d < bestDistance)
                {
                    best = boundary;
                    bestDistance = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Scrollable distance: the content height beyond the viewport, or 0 when everything fits.
        /// </summary>
        float Range
        {
            get
            {
                return content == null || viewport == null
                    ? 0f
                    : Mathf.Max(0f, content.rect.height - viewport.rect.height);
            }
        }

        /// <summary>
        /// Offset 0 is the top, since ScrollRect's normalized position 1 is the top. At 0.25 with a
        /// range of 400, the offset is 300.
        /// </summary>
        float Offset(float range) { return (1f - verticalNormalizedPosition) * range; }

        internal void CancelWheel()
        {
            _wheelActive = false;
            _lastWheel = -10f;
            _speed = 1f;
            StopMovement();
        }

        /// <summary>
        /// A drag takes over from any wheel animation in progress.
        /// </summary>
        public override void OnBeginDrag(PointerEventData eventData)
        {
            CancelWheel();
            base.OnBeginDrag(eventData);
        }

        public override void OnScroll(PointerEventData eventData)
        {
            if (!IsActive() || content == null || viewport == null)
                return;

            float y = eventData.scrollDelta.y;
            float range = Range;
            if (range <= 0f || Mathf.Approximately(y, 0f))
                return;

            float now = Time.unscaledTime;
            float direction = Mathf.Sign(y);
            float offset = Offset(range);
            // If the range or position differs from what this class last set, the stale target is
            // discarded before the event is handled.
            if (_wheelActive && (Mathf.Abs(range - _lastRange) > 0.1f || Mathf.Abs(offset - _lastApplied) > 0.25f))
                CancelWheel();

            bool continuing = now - _lastWheel <= BurstWindow && direction == _direction;
            // Lists allowed above speed 6 ramp by 2.5 per event, and the rest by 0.85.
            float rampRate = MaximumSpeed > 6f ? 2.5f : 0.85f;
            // With MaximumSpeed 6, speed climbs 1, 1.85, 2.7, 3.55, 4.4, 5.25, then 6. A pause or
            // a reversal drops it back to 1.
            _speed = continuing ? Mathf.Min(MaximumSpeed, _speed + rampRate) : 1f;
            // A new burst starts from the real offset. A continuing one stacks on the pending
            // target, so fast wheeling can run ahead of the animation.
            if (!_wheelActive || !continuing)
                _target = offset;
            // Moves by WheelStep × speed × |delta|, each capped at MaximumSpeed. A positive delta
            // lowers the offset, scrolling up. Step 26, speed 2.7 and delta 1 move 70.2 units.
            _target = Mathf.Clamp(
                _target - direction * WheelStep * Mathf.Min(MaximumSpeed, _speed * Mathf.Clamp(Mathf.Abs(y), 1f, MaximumSpeed)),
                0f, range);
            _lastRange = range;
            _lastApplied = offset;
            _lastWheel = now;
            _direction = direction;
            _wheelActive = true;

            // Kills ScrollRect's inertia and consumes the event, replacing the base scroll
            // handling.
            StopMovement();
            eventData.Use();
        }

        protected override void LateUpdate()
        {
            // ScrollRect's own update runs first, and the easing below then overrides its
            // position.
            base.LateUpdate();

            if (!_wheelActive || !IsActive())
                return;
            float range = Range;
            if (range <= 0f)
            {
                CancelWheel();
                return;
            }
            float offset = Offset(range);
            if (Mathf.Abs(range - _lastRange) > 0.1f || Mathf.Abs(offset - _lastApplied) > 0.25f)
            {
                CancelWheel();
                return;
            }

            bool settled = Time.unscaledTime - _lastWheel >= SettleDelay;
            float goal = _target;
            // Snapping waits for the wheel to settle and skips targets already at 0 or the range
            // end, so the two ends stay exact.
            if (settled && goal > 0f && goal < range)
                goal = SnapOffset(goal, range);
            // Frame-rate independent easing: at 60 fps each frame covers 1 − e^(−22/60), about 31%
            // of the remaining distance.
            float next = Mathf.Lerp(offset, goal, 1f - Mathf.Exp(-22f * Time.unscaledDeltaTime));
            // Jumps straight to the goal within 0.1 units, so the animation can finish.
            if (Mathf.Abs(next - goal) < 0.1f)
                next = goal;
            verticalNormalizedPosition = 1f - next / range;
            // Reads back the offset ScrollRect actually holds, so the next frame's change check
            // compares against what was stored.
            _lastApplied = Offset(range);
            // The animation stops only when settled and on the goal. Before settling it stays
            // active, so further wheel events continue the burst.
            if (settled && next == goal)
                _wheelActive = false;
        }
    }
}
