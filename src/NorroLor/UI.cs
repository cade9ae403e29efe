/*
 * Builds the mod's Unity uGUI widgets in code, placing every element by a top-left pixel Rect
 * through SetRect and styling it with the game's own sprites, fonts and tooltip prefab when they
 * can be found, or with plain coloured fills when they cannot. Most builders start from
 * AddContainer, which makes a RectTransform child on the parent's layer, and then add Images, Text
 * or components to it. Jotunn's GUIManager supplies the base buttons, text, input fields and
 * scrollbar styling. The stateful widgets are returned as small holders (progress bar, quantity
 * stepper, contribution slider) whose Set methods redraw the visuals from clamped values. The
 * heading font and the recoloured progress sprites are found or built lazily, cached in static
 * fields and never cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;
using Jotunn.Utils;

namespace NorroLor
{
    /// <summary>
    /// Every Rect passed to these helpers is measured from the parent's top-left corner, with y
    /// growing downward; SetRect does the conversion to anchored positions.
    /// </summary>
    internal static class UI
    {
        // Cached game font resolved lazily on first call to NativeHeadingFont().
        private static Font _cachedNativeHeadingFont;
        /// <summary>
        /// Set to true before the font search runs, so a failed search is never repeated and every
        /// later call falls straight back to AveriaSerifBold.
        /// </summary>
        private static bool _nativeHeadingResolved;

        /// <summary>
        /// Used as the width of the stepper buttons in stock mode and as the height of the fallback
        /// hover tooltip.
        /// </summary>
        internal const float NativeIndicatorSize = 24f;
        /// <summary>
        /// Diameter of the slider handle disc; the slider tooltip uses it as its height as well.
        /// </summary>
        internal const float NativeTierIndicatorSize = 21f;
        /// <summary>
        /// Thickness of the fallback gold edges and dividers; AddOutlinedPanel subtracts 3, which
        /// is twice this, from the height of the side edges.
        /// </summary>
        internal const float NativeBorderWidth = 1.5f;
        /// <summary>
        /// Alpha of the flat amber fill that NativeProgress uses when the frame artwork cannot be
        /// recoloured.
        /// </summary>
        private const float NativeProgressOpacity = 0.4f;
        /// <summary>
        /// Blend factor that pulls the heading colour toward the dark track colour for muted tier
        /// discs.
        /// </summary>
        internal const float NativeMutedTierBlend = 0.22f;

        internal static IEnumerable<Graphic> ButtonCaptions(Button button)
        {
            // The true argument also collects captions on inactive children, and both legacy Text
            // and TextMeshPro labels count. The result is a lazy query, evaluated again each time
            // it is enumerated.
            return button.GetComponentsInChildren<Graphic>(true)
                .Where(graphic => graphic is Text || graphic is TMP_Text);
        }

        internal static void SetNativeButtonState(Button button, bool enabled, ButtonKind kind = ButtonKind.Normal, bool force = false)
        {
            // Without force, nothing changes when interactable already equals enabled, so the
            // caption colour is refreshed only when the state flips; CreateButton forces it so
            // that a newly made button gets the colour for its kind.
            if (button == null || !force && button.interactable == enabled) return;
            button.interactable = enabled;
            // A disabled button is always grey whatever its kind; an enabled Increase button is
            // green, an enabled Decrease button is red, and any other enabled button uses the
            // normal caption colour.
            Color color = !enabled
                ? NativeDisabledText
                : kind == ButtonKind.Increase ? NativePositiveColor : kind == ButtonKind.Decrease ? NativeNegativeColor : NativeButtonText;
            foreach (Graphic caption in ButtonCaptions(button)) caption.color = color;
        }

        internal static Button CreateButton(
            Transform parent,
            Rect rect,
            string caption,
            Action handler,
            bool enabled = true,
            bool repeat = false,
            ButtonKind kind = ButtonKind.Normal)
        {
            // Jotunn creates the button centre-anchored at the requested size, and SetRect then
            // re-anchors it to the top-left layout used everywhere here. A null caption becomes an
            // empty string.
            var gameObject = GUIManager.Instance.CreateButton(caption ?? "", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, rect.width, rect.height);
            SetRect(gameObject, rect);
            var button = gameObject.GetComponent<Button>();
            SetNativeButtonState(button, enabled, kind, true);
            // Only stepper buttons (Increase or Decrease) get the trimmed frame; Normal buttons
            // keep the sprite as Jotunn created it.
            if (kind != ButtonKind.Normal) NativeTrimStepperBorder(button, rect);
            // With a null handler the button gets no listener at all; the info button, the
            // progress frame and preview steppers rely on this.
            if (handler != null)
            {
                if (repeat)
                {
                    // For repeat buttons the click goes through the NativeRepeatButton component,
                    // which is given both the button and the handler.
                    var repeater = gameObject.AddComponent<NativeRepeatButton>();
                    repeater.Button = button;
                    repeater.Action = handler;
                    button.onClick.AddListener(repeater.Click);
                }
                else button.onClick.AddListener(() => handler());
            }
            return button;
        }

        private static void NativeTrimStepperBorder(Button button, Rect rect)
        {
            // Leaves the button untouched when its target graphic is not an Image or has no
            // sprite, since there is no artwork to copy.
            if (!(button.targetGraphic is Image source) || source.sprite == null) return;
            // The copied frame is drawn 5 px larger on every side and clipped back to the button
            // size, so the outer 5 px of the sliced artwork fall outside the visible area. A 24×28
            // button, for example, gets a 34×38 copy at (-5,-5), of which only the central 24×28
            // shows.
            const float inset = 5f;
            var clip = AddContainer(button.transform, new Rect(0f, 0f, rect.width, rect.height), false);
            // Moving the clip to the first sibling keeps the copied frame behind the button's
            // caption.
            clip.transform.SetAsFirstSibling();
            clip.AddComponent<RectMask2D>();
            var border = AddContainer(clip.transform, new Rect(-inset, -inset, rect.width + 2f * inset, rect.height + 2f * inset), false)
                .AddComponent<Image>();
            border.sprite = source.sprite;
            border.type = source.type;
            border.material = source.material;
            border.color = source.color;
            border.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            // Copying the canvas renderer colour carries over the current transition tint, so the
            // copy starts out in the same visual state as the original.
            border.canvasRenderer.SetColor(source.canvasRenderer.GetColor());
            // The original image is hidden and the copy becomes the target graphic, so the
            // button's colour transitions now tint the visible copy.
            source.enabled = false;
            button.targetGraphic = border;
        }

        // Round info control: a muted tier disc with an italic `i` caption.
        internal static Button NativeInfoButton(Transform parent, Rect rect)
        {
            // Built as a captionless button with no handler; callers add listeners to the returned
            // button. A null result from CreateButton is passed through unchanged.
            var button = CreateButton(parent, rect, "", null);
            if (button == null) return null;
            var source = button.targetGraphic;
            // The stock button image is hidden so that the disc below is the only visible face.
            if (source != null) source.enabled = false;
            // With no transition the button does not tint the disc on its own, and with navigation
            // off the disc cannot be selected by keyboard or gamepad.
            button.transition = Selectable.Transition.None;
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;

            // The disc covers the whole button. Its track and face colours are then overridden
            // with lighter or darker blends of the muted tier colour.
            var face = NativeTierDisc(button.transform, new Rect(0, 0, rect.width, rect.height), NativeInactiveTierColor);
            face.Track = Color.Lerp(NativeProgressTrack, NativeInactiveTierColor, NativeMutedTierBlend);
            face.FaceInner = Color.Lerp(NativeInactiveTierColor, Color.white, 0.14f);
            face.FaceOuter = Color.Lerp(NativeInactiveTierColor, NativeProgressTrack, 0.15f);
            // The disc has to be a raycast target because the original graphic is disabled;
            // otherwise the button would receive no pointer events.
            face.raycastTarget = true;
            button.targetGraphic = face;
            var caption = AddText(button.transform, new Rect(0, 0, rect.width, rect.height),
                "i", 15, false, NativeButtonText, TextAnchor.MiddleCenter);
            // The caption does not catch raycasts, so hovering or clicking the letter still
            // reaches the disc beneath it.
            caption.fontStyle = FontStyle.Italic;
            caption.raycastTarget = false;
            // Hover feedback for the face and caption.
            var visual = button.gameObject.AddComponent<NativeInfoButtonVisual>();
            visual.Face = face;
            visual.Caption = caption;
            return button;
        }

        // Looks up a game-owned sprite by name and caches it once found.
        internal static Sprite NativeSprite(string name, ref Sprite cached)
        {
            // Scans every loaded Sprite, including ones not in any scene, for an exact name match.
            // The result is stored through the ref parameter, so each caller keeps its own cache
            // field; while nothing is found, every call repeats the full scan.
            if (cached == null)
                cached = Resources.FindObjectsOfTypeAll<Sprite>()
                    .FirstOrDefault(sprite => sprite != null && sprite.name == name);
            return cached;
        }

        // Attaches the game's own tooltip to the button, or a fallback hover
        // panel when that tooltip is unavailable.
        internal static void NativeHoverLabel(Button button, Rect rect, string caption)
        {
            // Returns straight away for a null button or when the game tooltip could be attached;
            // only otherwise is the fallback panel built.
            if (button == null || TryNativeTooltip(button.gameObject, caption)) return;

            // The fallback is centred over the control and clamped inside the parent's width.
            // Example: rect.x 10 and width 24 give 10 + (24 − 120) / 2 = −38, which is clamped to
            // 0; a 300-px-wide parent allows x up to 180.
            const float width = 120f;
            var parent = (RectTransform)button.transform.parent;
            // Flip below when the control is too close to the panel's top edge.
            NativeFallbackTooltip(button.gameObject, button.transform.parent,
                new Rect(Mathf.Clamp(rect.x + (rect.width - width) / 2f, 0, Mathf.Max(0, parent.rect.width - width)),
                    rect.y + (rect.y < 50f ? rect.height + 3f : -27f), width, NativeIndicatorSize), caption);
        }

        // Gives `target` the native game `UITooltip` component wired to the same
        // prefab the crafting panel uses (`InventoryGui.instance.m_craftButton`).
        // Returns false when the instance or its prefab is not available.
        internal static bool TryNativeTooltip(GameObject target, string caption)
        {
            // Needs a live InventoryGui whose craft button carries a UITooltip with a prefab; if
            // any link in that chain is missing, the caller uses its own fallback.
            if (target == null || InventoryGui.instance == null) return false;
            var button = InventoryGui.instance.m_craftButton;
            var template = button == null ? null : button.GetComponent<UITooltip>();
            if (template == null || template.m_tooltipPrefab == null) return false;

            // An existing UITooltip on the target is reused, so a second call updates the caption
            // instead of adding another component.
            var tooltip = target.GetComponent<UITooltip>();
            if (tooltip == null) tooltip = target.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = template.m_tooltipPrefab;
            // Set receives an empty first string and the caption as the second; a null caption
            // becomes empty.
            tooltip.Set("", caption ?? "", null, Vector2.zero);
            tooltip.enabled = true;
            return true;
        }

        // Hover panel used when the game tooltip prefab is unavailable.
        internal static void NativeFallbackTooltip(GameObject target, Transform panel, Rect rect, string caption, RectTransform anchor = null)
        {
            // The tip is a row-coloured container recoloured to the tooltip shade and parented to
            // the given panel instead of the target, so it can be drawn outside the target's
            // bounds.
            var tip = AddContainer(panel, rect, true);
            tip.GetComponent<Image>().color = NativeTooltipColor;
            // The text is inset 3 px on each side. Rich text is turned off so the caption shows
            // literally, including any angle brackets.
            AddText(tip.transform, new Rect(3, 0, rect.width - 6, rect.height), caption, 14, false, Color.white, TextAnchor.MiddleCenter)
                .supportRichText = false;
            // The tip starts hidden. The NativeHoverHint added to the target is given the tip and
            // the optional anchor.
            tip.SetActive(false);
            var hint = target.AddComponent<NativeHoverHint>();
            hint.Tip = tip;
            hint.Anchor = anchor;
        }

        /// <summary>
        /// Read from the legacy Input manager at the moment a step happens, so holding either Shift
        /// key during a click counts.
        /// </summary>
        private static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        private static NativeRoundedSurface NativeRounded(Transform parent, Rect rect, Color color)
        {
            // A rounded surface that never catches raycasts; it is used for the slider's outer
            // rail.
            var surface = AddContainer(parent, rect, false).AddComponent<NativeRoundedSurface>();
            surface.color = color;
            surface.raycastTarget = false;
            return surface;
        }

        internal static Color NativeActiveTierColor => NativeHeadingColor;

        /// <summary>
        /// Mixes the heading colour 22% toward the track colour, then takes 35% of that mix over
        /// the track colour. The result is 0.727 × track + 0.273 × heading, a dark disc with an
        /// orange cast.
        /// </summary>
        internal static Color NativeInactiveTierColor => Color.Lerp(
            NativeProgressTrack,
            Color.Lerp(NativeHeadingColor, NativeProgressTrack, NativeMutedTierBlend), 0.35f);

        internal static NativeTierDiscGraphic NativeTierDisc(
            Transform parent, Rect rect, Color color, bool goldRim = true)
        {
            // FaceInner is lightened 16% toward white and FaceOuter darkened 18% toward the track,
            // both from the base colour. Without goldRim the rim matches the track, as on the
            // slider handle.
            var disc = AddContainer(parent, rect, false).AddComponent<NativeTierDiscGraphic>();
            disc.color = color;
            disc.Track = NativeProgressTrack;
            disc.Rim = goldRim ? NativeGoldBorder : NativeProgressTrack;
            disc.FaceInner = Color.Lerp(color, Color.white, 0.16f);
            disc.FaceOuter = Color.Lerp(color, NativeProgressTrack, 0.18f);
            disc.raycastTarget = false;
            return disc;
        }

        // Keeps a native vanilla tooltip prefab when one is available. The
        // trigger fallback below remains only for environments where the
        // game's instantiated prefab cannot be reached.
        internal static void NativeMarkerTooltip(GameObject marker, Text tooltip, Func<string> text)
        {
            // In the native path text() is called only once, so the tooltip keeps the caption from
            // creation time. In the fallback path text() is called again on every pointer enter,
            // so the shared label always shows the current text.
            if (TryNativeTooltip(marker, text())) return;
            var trigger = marker.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            // The fallback writes into one shared label and clears it on exit. The label is
            // null-checked when each event fires, so a destroyed label is skipped.
            enter.callback.AddListener(_ => { if (tooltip != null) tooltip.text = text(); });
            trigger.triggers.Add(enter);
            var exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(_ => { if (tooltip != null) tooltip.text = ""; });
            trigger.triggers.Add(exit);
        }

        /// <summary>
        /// Recoloured sprites, keyed by the source sprite, with one cache for each tint. A failed
        /// recolour stores null, so it is not attempted again and returns null straight from the
        /// cache.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite> NativeAmberProgressSprites = new Dictionary<Sprite, Sprite>();
        private static readonly Dictionary<Sprite, Sprite> NativeNeutralProgressSprites = new Dictionary<Sprite, Sprite>();
        private static readonly ManualLogSource UiLog = BepInEx.Logging.Logger.CreateLogSource("NorroLor");

        /// <summary>
        /// Dark brown at 44% alpha. The panel and dim-row colours reuse its RGB with 56% and 20%
        /// alpha.
        /// </summary>
        internal static readonly Color NativeRowColor = new Color(0.1f, 0.08f, 0.055f, 0.44f);
        private static readonly Color NativePanelColor = NativeWithAlpha(NativeRowColor, 0.56f);
        internal static readonly Color NativeDimRowColor = NativeWithAlpha(NativeRowColor, 0.2f);
        private static readonly Color NativeGoldBorder = new Color(0.94f, 0.72f, 0.32f, 1f);
        internal static readonly Color NativeNegativeColor = new Color(1f, 0.5f, 0.42f);
        private static readonly Color NativePositiveColor = new Color(0.74f, 0.88f, 0.64f);
        internal static readonly Color NativeProgressColor = new Color(0.9f, 0.64f, 0.23f, 1f);
        internal static readonly Color NativeProgressTrack = new Color(0.16f, 0.14f, 0.12f, 1f);
        internal static readonly Color NativeDisabledText = new Color(0.53f, 0.51f, 0.48f);
        private static readonly Color NativeButtonText = new Color(0.88f, 0.85f, 0.78f);
        internal static readonly Color NativeResetTint = new Color(0.88f, 0.82f, 0.72f, 0.82f);
        private static readonly Color NativeTooltipColor = new Color(0.12f, 0.09f, 0.06f, 0.97f);
        internal static readonly Color NativeSecondaryText = new Color(0.8f, 0.76f, 0.7f);
        internal static readonly Color NativeOldValueColor = new Color(0.72f, 0.69f, 0.63f);
        internal static readonly Color NativeDimIcon = new Color(0.57f, 0.57f, 0.57f, 0.8f);
        private static readonly Color NativeScrollBackground = new Color(0.07f, 0.055f, 0.045f, 0.3f);
        internal static readonly Color NativeGridLine = new Color(0.57f, 0.47f, 0.37f, 0.18f);
        internal static readonly Color NativeRavenTint = new Color(0.34f, 0.36f, 0.39f, 1f);
        internal static readonly Color NativeModalShade = new Color(0f, 0f, 0f, 0.9f);
        internal static readonly Color NativeHitArea = new Color(0f, 0f, 0f, 0.01f);
        private static readonly Color NativeSliderWithdrawal = new Color(0.68f, 0.36f, 0.24f, 1f);
        private static readonly Color NativeSliderAddition = new Color(0.47f, 0.52f, 0.34f, 1f);
        private static readonly Color NativeSliderAvailable = new Color(0.36f, 0.23f, 0.085f, 1f);
        private static readonly Color NativeSliderUnavailable = new Color(0.12f, 0.105f, 0.09f, 1f);
        private static readonly Color NativeScrollbarTrack = new Color(0.12f, 0.08f, 0.045f, 0.72f);

        private static Sprite NativeAmberProgressSprite(Sprite source, bool neutral = false)
        {
            // Caching happens per source sprite, but the amber and neutral variants go to separate
            // dictionaries and get different texture names.
            if (source == null) return null;
            var cache = neutral ? NativeNeutralProgressSprites : NativeAmberProgressSprites;
            if (cache.TryGetValue(source, out var recoloured)) return recoloured;
            // The neutral variant multiplies by white and so produces a grey ramp; the slider
            // segments then tint it through Image.color.
            var progressColor = neutral ? Color.white : NativeProgressColor;
            var sprite = RecolourSprite(source, neutral ? "Economy_NeutralProgress" : "Economy_AmberProgress", pixels =>
            {
                for (var index = 0; index < pixels.Length; index++)
                {
                    var pixel = pixels[index];
                    // Brightness is 0.36 + 1.5 × grey, clamped to 0..1. Grey 0 gives 0.36, grey
                    // 0.2 gives 0.66, and anything from about 0.427 upward saturates at 1. At 0.66
                    // the amber result is (0.594, 0.422, 0.152), and the original alpha is kept.
                    var brightness = Mathf.Clamp01(.36f + 1.5f * pixel.grayscale);
                    pixels[index] = new Color(progressColor.r * brightness, progressColor.g * brightness, progressColor.b * brightness, pixel.a);
                }

                return true;
            }, "Could not recolour native progress artwork; using amber overlay: {0}", true);
            cache[source] = sprite;
            return sprite;
        }

        // Copies a sprite's texture region through a render texture, recolours
        // the pixels on the CPU and wraps them in a new sprite. Returns null on failure.
        internal static Sprite RecolourSprite(
            Sprite source,
            string name,
            Func<Color[], bool> recolour,
            string fallback,
            bool preserveBorder = false)
        {
            RenderTexture texture = null;
            // The previously active render texture is saved here and restored in the finally
            // block, because ReadPixels reads from whichever render texture is active.
            var previous = RenderTexture.active;
            Texture2D readback = null;
            try
            {
                // A rotated atlas entry cannot be copied as a plain rectangle.
                if (source.packed && source.packingRotation != SpritePackingRotation.None) return null;
                // The source and the copy are Unity objects, but the steps that follow only read
                // the source and work on fresh textures, so the source sprite is never modified.
                var sourceRect = source.textureRect;
                var width = Mathf.RoundToInt(sourceRect.width);
                var height = Mathf.RoundToInt(sourceRect.height);
                // A region that rounds to zero width or height gives null before any texture is
                // allocated.
                if (width < 1 || height < 1) return null;

                var atlas = source.texture;
                texture = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                // Blit scales and offsets the UVs so that only the sprite's region of the atlas
                // fills the temporary texture. A 64×32 sprite at (128,0) in a 512×256 atlas, for
                // example, uses scale (0.125, 0.125) and offset (0.25, 0).
                Graphics.Blit(atlas, texture, new Vector2(sourceRect.width / atlas.width, sourceRect.height / atlas.height),
                              new Vector2(sourceRect.x / atlas.width, sourceRect.y / atlas.height));
                RenderTexture.active = texture;
                readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply(false);
                var pixels = readback.GetPixels();
                // The callback edits the array in place; a false return abandons the work, and the
                // finally block destroys the readback texture.
                if (!recolour(pixels)) return null;
                readback.SetPixels(pixels);
                if (preserveBorder)
                {
                    // Keep the source filtering and clamp the edges for sliced drawing.
                    readback.filterMode = atlas.filterMode;
                    readback.wrapMode = TextureWrapMode.Clamp;
                }
                // The second argument makes the texture non-readable after upload, which frees its
                // CPU-side pixel copy; the pixels have already been edited by this point.
                readback.Apply(false, true);
                readback.name = name;
                // The pivot is centred and the mesh is a full rectangle. The border is copied only
                // when preserveBorder is set; otherwise it is zero, so the sprite draws unsliced.
                var sprite = Sprite.Create(readback, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f),
                                           source.pixelsPerUnit, 0, SpriteMeshType.FullRect,
                                           preserveBorder ? source.border : Vector4.zero);
                sprite.name = name;
                // Clearing the local hands ownership of the texture to the new sprite, so the
                // finally block does not destroy it.
                readback = null;
                return sprite;
            }
            catch (Exception exception)
            {
                // The caller's fallback message is a format string whose {0} receives the
                // exception message; after logging, the method returns null like every other
                // failure.
                UiLog.LogWarning(string.Format(fallback, exception.Message));
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                // The temporary render texture is always released, whether the method returns a
                // sprite, returns null or throws.
                if (texture != null) RenderTexture.ReleaseTemporary(texture);
                if (readback != null) UnityEngine.Object.Destroy(readback);
            }
        }

        // Non-interactive progress bar drawn inside a native button frame.
        internal static NativeProgressBar NativeProgress(Transform parent, Rect rect, float ratio, string caption)
        {
            // The captionless button only supplies the frame artwork.
            var button = CreateButton(parent, rect, "", null);
            // The frame's image, if there is one, is what NativeAmberProgressSprite recolours into
            // the fill artwork.
            var trackGraphic = button != null ? button.targetGraphic as Image : null;
            if (button != null)
            {
                button.transition = Selectable.Transition.None;
                button.interactable = false;
                // Turning off raycasts on the frame and all its children makes the whole bar
                // transparent to the pointer.
                foreach (var graphic in button.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
                // Keep the frame neutral so it does not tint the fill.
                if (button.targetGraphic != null) button.targetGraphic.canvasRenderer.SetColor(Color.white);
            }
            const float inset = 6f;
            // The fill area is the frame inset by 6 px on every side. A 200×30 rect, for example,
            // gives a 188×18 clip at (x+6, y+6).
            float width = rect.width - 2f * inset, height = rect.height - 2f * inset;
            // The clip itself is the moving part: Set changes its width, and the RectMask2D
            // reveals more or less of the fill beneath it. It is added after the button, so it is
            // drawn above the frame.
            var clip = AddContainer(parent, new Rect(rect.x + inset, rect.y + inset, width, height), false);
            clip.AddComponent<RectMask2D>();
            var sourceSprite = trackGraphic != null ? NativeAmberProgressSprite(trackGraphic.overrideSprite ?? trackGraphic.sprite) : null;
            if (sourceSprite != null)
            {
                // The recoloured artwork is placed at (-6,-6) with the full rect size, so it lines
                // up exactly with the frame behind it whatever width the clip has.
                var image = AddContainer(clip.transform, new Rect(-inset, -inset, rect.width, rect.height), false).AddComponent<Image>();
                image.sprite = sourceSprite;
                image.type = trackGraphic.type;
                image.fillCenter = trackGraphic.fillCenter;
                image.preserveAspect = trackGraphic.preserveAspect;
                image.pixelsPerUnitMultiplier = trackGraphic.pixelsPerUnitMultiplier;
                image.color = Color.white;
                image.raycastTarget = false;
            }
            else
            {
                // Fallback used when no frame sprite is available or recolouring fails: a flat
                // amber fill at 40% alpha.
                AddFill(clip.transform, new Rect(0, 0, width, height), NativeWithAlpha(NativeProgressColor, NativeProgressOpacity));
            }
            // Width is the full clip width that ratio 1 maps to. The caption covers the whole rect
            // and is added last, so it is drawn over the fill.
            var bar = new NativeProgressBar
            {
                Width = width,
                Fill = clip.transform.GetComponent<RectTransform>(),
                Caption = AddText(parent, rect,
                    "", 17, false, Color.white, TextAnchor.MiddleCenter)
            };
            bar.Set(ratio, caption);
            return bar;
        }

        internal static void SetRect(GameObject element, Rect rect)
        {
            // The element must already have a RectTransform; every builder here creates one.
            var transform = element.GetComponent<RectTransform>();
            var topLeft = new Vector2(0f, 1f);
            transform.anchorMax = topLeft;
            transform.anchorMin = topLeft;
            transform.pivot = new Vector2(0f, 1f);
            // The pivot and anchors are pinned to the parent's top-left corner, so y is negated
            // for uGUI's upward axis. Rect(10,20,100,30) becomes anchoredPosition (10,−20) and
            // size 100×30, whatever size the parent has.
            transform.anchoredPosition = new Vector2(rect.x, -rect.y);
            transform.sizeDelta = new Vector2(rect.width, rect.height);
        }

        /// <summary>
        /// Holds the clip that serves as the fill, together with the caption and the clip's full
        /// width.
        /// </summary>
        internal sealed class NativeProgressBar
        {
            internal RectTransform Fill;
            internal Text Caption;
            internal float Width;

            internal void Set(float ratio, string caption)
            {
                // The ratio is clamped to 0..1 and only the width changes, with the height kept.
                // Example: Width 188 and ratio 0.5 give a 94-px fill; ratio 1.3 gives 188.
                if (Fill != null) Fill.sizeDelta = new Vector2(Width * Mathf.Clamp01(ratio), Fill.sizeDelta.y);
                if (Caption != null) Caption.text = caption;
            }
        }

        // Number field with minus/plus buttons; Shift makes a step jump to the limit.
        internal sealed class NativeQuantityStepper
        {
            /// <summary>
            /// Each field is set by CreateStepper; Stock exists only in stock mode and stays null
            /// otherwise.
            /// </summary>
            internal GameObject Root;
            internal InputField Field;
            internal Text Stock;
            internal Button Minus;
            internal Button Plus;
            private int _minimum;
            private int _maximum;
            private int _value;
            private bool _enabled;
            internal Action<int> Changed;

            // Shows a value within the current bounds without firing Changed.
            internal int Value
            {
                // Setting the value re-runs Set with the stored bounds and enabled flag and forces
                // the field text. Changed is not raised.
                get { return _value; }
                set { Set(value, _minimum, _maximum, _enabled, true); }
            }

            internal void Set(int value, int minimum, int maximum, bool enabled, bool forceText = false)
            {
                _minimum = minimum;
                // A maximum below the minimum is raised to it, and the value is clamped into the
                // range.
                _maximum = Math.Max(minimum, maximum);
                _value = Mathf.Clamp(value, _minimum, _maximum);
                // A range of zero width (minimum equal to maximum) always leaves the stepper
                // disabled, whatever the caller asked for.
                _enabled = enabled && _maximum > _minimum;
                // The typed text is replaced when forced, when the field is not focused, when the
                // stepper is disabled or when the typed number lies outside the range; otherwise
                // the user's partial entry stays. With range 0..50, typing "7" is kept while "75"
                // becomes "50".
                var outOfRange = int.TryParse(Field.text, out var typed) && (typed < _minimum || typed > _maximum);
                if (forceText || !Field.isFocused || outOfRange || !_enabled)
                    Field.SetTextWithoutNotify(_value.ToString());
                Field.interactable = _enabled;
                // The stock label always shows the maximum with culture-specific thousands
                // separators.
                if (Stock != null) Stock.text = _maximum.ToString("N0");
                // Each button is enabled only when a step in its direction can change the value,
                // so Minus goes grey at the minimum and Plus goes grey at the maximum.
                SetNativeButtonState(Minus, _enabled && _value > _minimum, ButtonKind.Decrease);
                SetNativeButtonState(Plus, _enabled && _value < _maximum, ButtonKind.Increase);
            }

            /// <summary>
            /// Ignored while disabled. Passing enabled as true is consistent, because _enabled
            /// being true already means the range is non-empty. Changed fires with the clamped
            /// value even when it has not changed.
            /// </summary>
            internal void Select(int value, bool forceText)
            {
                if (!_enabled) return;
                Set(value, _minimum, _maximum, true, forceText);
                Changed?.Invoke(_value);
            }

            internal void Edit(string raw, bool finished)
            {
                // Text that is not a number, such as an empty field or a lone "-", counts as 0 and
                // is then clamped. Mid-edit the odd text stays visible, because it does not parse
                // as out of range; finishing the edit forces the clamped value back into the
                // field.
                Select(int.TryParse(raw, out var value) ? value : 0, finished);
            }

            internal void Step(int direction)
            {
                // With Shift held, a step jumps to the bound in that direction; otherwise it moves
                // by one. At value 5 with maximum 10, Shift and plus give 10, and plus alone gives
                // 6.
                var limit = direction < 0 ? _minimum : _maximum;
                Select(ShiftHeld ? limit : _value + direction, true);
            }
        }

        /// <summary>
        /// One band of the slider track: a clip rectangle plus the artwork inside it. Textured is
        /// true when the artwork is sliced track art rather than a plain image.
        /// </summary>
        internal sealed class NativeSliderSegment
        {
            internal RectTransform Clip;
            internal Image Artwork;
            internal float Height;
            internal bool Textured;

            internal void Set(float start, float width, Color tint)
            {
                // The clip covers the band from start with the given width. It is hidden when the
                // width is zero or the tint is fully transparent.
                SetRect(Clip.gameObject, new Rect(start, 0f, width, Height));
                Clip.gameObject.SetActive(width > 0f && tint.a > 0f);
                if (Textured)
                {
                    // Shift the artwork so the clip reveals the matching strip
                    // of the track without changing its scaled thickness.
                    var position = Artwork.rectTransform.anchoredPosition;
                    // The artwork was created at x = −6 inside the clip, so moving it left by
                    // start keeps it fixed relative to the track. Example: start 40 puts the clip
                    // at 40 and the artwork at −46, which is still −6 in track space.
                    position.x = -6f - start;
                    Artwork.rectTransform.anchoredPosition = position;
                }
                else SetRect(Artwork.gameObject, new Rect(0, 0, width, Height));
                Artwork.color = tint;
            }
        }

        /// <summary>
        /// Holds the slider, its base and change bands, and the values Set needs. Minimum must be
        /// below Maximum, which NativeBoundedSlider guarantees by raising the maximum to at least
        /// min + 1.
        /// </summary>
        internal sealed class NativeContributionSlider
        {
            internal Slider Slider;
            internal NativeSliderSegment Base;
            internal NativeSliderSegment Change;
            internal int Minimum, Maximum, Cap;
            internal float TrackWidth, TravelInset;

            /// <summary>
            /// Maps a value from Minimum..Maximum linearly onto TravelInset..TrackWidth −
            /// TravelInset. Example: track 196, inset 1, range −50..50, value 0 gives 1 + 194 × 0.5
            /// = 98.
            /// </summary>
            internal float Position(int value)
            {
                // Keeps the handle slightly inside the track ends.
                return TravelInset + (TrackWidth - 2f * TravelInset) *
                    Mathf.Clamp01((value - (float)Minimum) / (Maximum - (float)Minimum));
            }

            /// <summary>
            /// Unlike Position, this sends values at or beyond the ends to exactly 0 or TrackWidth,
            /// so a full or empty fill leaves no gap at the edges.
            /// </summary>
            private float FillPosition(int value)
            {
                // At either extreme the fill reaches the track edge.
                if (value <= Minimum) return 0f;
                if (value >= Maximum) return TrackWidth;
                return Position(value);
            }

            internal void Set(int amount)
            {
                // Amounts are limited to Minimum..Cap, so nothing above the cap can be shown or
                // selected. The slider value is updated without raising its change event.
                var clamped = Mathf.Clamp(amount, Minimum, Cap);
                Slider.SetValueWithoutNotify(clamped);
                // The base band runs from the track start to the zero point. With Minimum 0 it has
                // zero width and is hidden.
                var baseFill = FillPosition(0);
                Base.Set(0f, baseFill, NativeProgressColor);
                var fill = FillPosition(clamped);
                // The change band spans the distance between the zero point and the amount, on
                // whichever side the amount lies. In the −50..50 example, amount 20 ends at 136.8,
                // giving a band from 98 to 136.8 in the addition colour.
                var start = Mathf.Min(baseFill, fill);
                var width = Mathf.Max(baseFill, fill) - start;
                // Negative amounts show a withdrawal band, positive ones an addition band.
                var tint = Math.Sign(clamped) == -1 ? NativeSliderWithdrawal
                         : Math.Sign(clamped) == 1 ? NativeSliderAddition : Color.clear;
                Change.Set(start, width, tint);
            }
        }

        /// <summary>
        /// Kind only affects the caption colours and whether CreateButton trims the frame.
        /// </summary>
        internal enum ButtonKind
        {
            Normal = 0,
            Increase = 1,
            Decrease = 2
        }

        /// <summary>
        /// Comes from Jotunn's GUIManager, so it needs that manager to exist whenever a colour
        /// derived from it is read.
        /// </summary>
        internal static Color NativeHeadingColor => GUIManager.Instance.ValheimOrange;

        /// <summary>
        /// Color is a struct, so the caller's value is copied and left unchanged.
        /// </summary>
        internal static Color NativeWithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        /// <summary>
        /// Uses the game's separator sprite stretched as a Simple image across the width. Without
        /// the sprite it draws a gold line of the border width instead.
        /// </summary>
        internal static void AddDivider(Transform parent, float x, float y, float width)
        {
            var sprite = GUIManager.Instance.GetSprite("panel_separator");
            if (sprite == null)
            {
                AddFill(parent, new Rect(x, y, width, NativeBorderWidth), NativeGoldBorder);
                return;
            }
            var image = AddContainer(parent, new Rect(x, y, width, NativeBorderWidth), false).AddComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.color = Color.white;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Formats the magnitude, so the sign is drawn separately. Unsigned output, or a value of
        /// zero or more, is returned as plain text.
        /// </summary>
        internal static string NativeSignedQuantity(long value, bool signed = true, string format = "N0")
        {
            var text = Math.Abs(value).ToString(format);
            if (!signed || value >= 0) return text;
            // A rich-text minus sign belongs to the number, not the surrounding
            // caption, and is drawn in the negative colour.
            return $"<color=#{ColorUtility.ToHtmlStringRGB(NativeNegativeColor)}>−</color> {text}";
        }

        // A plain container is a geometry parent with an optional row background.
        internal static GameObject AddContainer(Transform parent, Rect rect, bool background = true)
        {
            // Each container is named UI_Group, and parenting with worldPositionStays false keeps
            // the local layout from SetRect.
            var gameObject = new GameObject("UI_Group", typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            // Taking the parent's layer keeps the new element on the same rendering and culling
            // layer as the rest of the panel.
            gameObject.layer = parent.gameObject.layer;
            SetRect(gameObject, rect);
            // Optional background uses the translucent row colour.
            if (background)
            {
                var image = gameObject.AddComponent<Image>();
                image.color = NativeRowColor;
                image.raycastTarget = false;
            }
            return gameObject;
        }

        internal static GameObject AddMainPanel(Transform parent, Rect rect)
        {
            // A row container whose background alpha is raised from 44% to 56%.
            var panel = AddContainer(parent, rect);
            panel.GetComponent<Image>().color = NativePanelColor;
            return panel;
        }

        // Outlined panel: the sliced native border sprite when available,
        // otherwise thin gold edges of the border width.
        internal static GameObject AddOutlinedPanel(Transform parent, Rect rect)
        {
            var panel = AddContainer(parent, rect, false);
            var border = GUIManager.Instance.GetSprite("panel_border_128");
            // The native sprite is used only when it has slicing borders; without them a sliced
            // image could not draw a hollow frame.
            if (border != null && border.border.sqrMagnitude > 0)
            {
                var image = panel.AddComponent<Image>();
                image.sprite = border;
                image.type = Image.Type.Sliced;
                image.fillCenter = false;      // draw only the border, never the centre
                image.color = Color.white;
                image.raycastTarget = false;
                // Paint the border a second, partly transparent time to strengthen it.
                var overpaint = AddContainer(panel.transform, new Rect(0, 0, rect.width, rect.height), false)
                    .AddComponent<Image>();
                overpaint.sprite = border;
                overpaint.type = Image.Type.Sliced;
                overpaint.fillCenter = false;
                overpaint.color = NativeWithAlpha(Color.white, 0.65f);
                overpaint.raycastTarget = false;
                return panel;
            }
            // The fallback draws four edges: top, bottom, then left and right, which start at y
            // 1.5 and are height − 3 tall so they fit between the top and bottom edges.
            var gold = NativeGoldBorder;
            AddFill(panel.transform, new Rect(0, 0, rect.width, NativeBorderWidth), gold);
            AddFill(panel.transform, new Rect(0, rect.height - NativeBorderWidth, rect.width, NativeBorderWidth), gold);
            AddFill(panel.transform, new Rect(0, NativeBorderWidth, NativeBorderWidth, rect.height - 3f), gold);
            AddFill(panel.transform, new Rect(rect.width - NativeBorderWidth, NativeBorderWidth, NativeBorderWidth, rect.height - 3f), gold);
            return panel;
        }

        /// <summary>
        /// Finds the first loaded font whose name contains Norsebold in any letter case, searching
        /// only once for the whole session.
        /// </summary>
        private static Font NativeHeadingFont()
        {
            if (!_nativeHeadingResolved)
            {
                _nativeHeadingResolved = true;
                foreach (var loaded in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (loaded != null && loaded.name.IndexOf("Norsebold", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _cachedNativeHeadingFont = loaded;
                        break;
                    }
                }
            }
            return _cachedNativeHeadingFont != null ? _cachedNativeHeadingFont : GUIManager.Instance.AveriaSerifBold;
        }

        internal static Text AddText(
            Transform parent,
            Rect rect,
            string value,
            int size = 16,
            bool heading = false,
            Color? tint = null,
            TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            var manager = GUIManager.Instance;
            // The text is created centre-anchored at the rect size, with a black outline and no
            // content size fitter, and is then re-anchored by SetRect.
            var gameObject = manager.CreateText(
                value ?? "",
                parent,
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                // Headings use the game's Norsebold face when it is loaded.
                heading ? NativeHeadingFont() : manager.AveriaSerif,
                size,
                tint ?? Color.white,
                true,
                Color.black,
                rect.width,
                rect.height,
                false);
            SetRect(gameObject, rect);
            var text = gameObject.GetComponent<Text>();
            ConfigureTextLayout(text, size, alignment);
            return text;
        }

        /// <summary>
        /// Text wraps horizontally and is cut off vertically, and best fit shrinks it to at most 2
        /// pt below the requested size, never under 12. Size 17 allows 15 to 17, and size 13 allows
        /// 12 to 13.
        /// </summary>
        private static void ConfigureTextLayout(Text text, int size, TextAnchor alignment)
        {
            text.alignment = alignment;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = Mathf.Max(12, size - 2);
            text.resizeTextMaxSize = size;
            // Text never catches raycasts, so labels placed over buttons or sliders do not block
            // them.
            text.raycastTarget = false;
        }

        internal static Image AddIcon(Transform parent, Rect rect, string prefabName)
        {
            // Returns null when the object database is not ready, the name is empty, the prefab is
            // missing, it has no ItemDrop or the item has no icon; callers must handle a missing
            // icon.
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefabName)) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            var sprite = drop?.m_itemData?.GetIcon();
            return sprite == null ? null : AddSprite(parent, rect, sprite);
        }

        /// <summary>
        /// A non-raycast image inside its own container; the sprite, fill and icon helpers build on
        /// it.
        /// </summary>
        private static Image AddImage(Transform parent, Rect rect, Color color)
        {
            var image = AddContainer(parent, rect, false).AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        internal static Image AddSprite(Transform parent, Rect rect, Sprite sprite)
        {
            var image = AddImage(parent, rect, Color.white);
            image.sprite = sprite;
            // Preserving the aspect ratio keeps item icons undistorted inside rects that are not
            // square.
            image.preserveAspect = true;
            return image;
        }

        internal static RectTransform AddFill(Transform parent, Rect rect, Color color)
        {
            // Returns the RectTransform so callers can resize the fill later.
            return AddImage(parent, rect, color).rectTransform;
        }

        internal static void NativeStrikeText(Text label)
        {
            // The holder is a child of the label, stretched to the label's bounds with zero
            // offsets and given the label's pivot, so it follows the label's size.
            var holder = AddContainer(label.transform, new Rect(0, 0, 0, 0), false);
            var rect = holder.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.pivot = label.rectTransform.pivot;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var strike = holder.AddComponent<NativeStrikethrough>();
            // The strike colour is copied once here; a later change to the label's colour is not
            // carried over by this method.
            strike.Label = label; strike.color = label.color; strike.raycastTarget = false;
            strike.SetVerticesDirty();
        }

        internal static InputField AddInput(
            Transform parent,
            Rect rect,
            Rect textRect,
            string value,
            int size,
            TextAnchor alignment,
            InputField.ContentType contentType,
            bool heading = false,
            string placeholderText = "")
        {
            // Jotunn builds the field top-left anchored; rect sizes the field, while textRect
            // positions the text inside it.
            var gameObject = GUIManager.Instance.CreateInputField(
                parent,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                Vector2.zero,
                contentType,
                placeholderText,
                size,
                rect.width,
                rect.height);
            SetRect(gameObject, rect);
            // Every child, including the text and the placeholder, is moved to the parent's layer.
            foreach (var child in gameObject.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = parent.gameObject.layer;
            var input = gameObject.GetComponent<InputField>();
            ConfigureNativeInputText(input.textComponent, textRect, size, heading, alignment, Color.white);
            // The placeholder is restyled only when it is a legacy Text; it is grey, and italic
            // for heading fields.
            if (input.placeholder is Text placeholder)
            {
                ConfigureNativeInputText(placeholder, textRect, size, heading, alignment, NativeDisabledText);
                placeholder.text = placeholderText;
                if (heading) placeholder.fontStyle = FontStyle.Italic;
            }
            // The value is assigned last. Callers such as CreateStepper attach their listeners
            // afterwards, so this first assignment reaches none of them.
            input.text = value ?? "";
            return input;
        }

        private static void ConfigureNativeInputText(
            Text text, Rect rect, int size, bool heading, TextAnchor alignment, Color color)
        {
            SetRect(text.gameObject, rect);
            text.font = heading ? NativeHeadingFont() : GUIManager.Instance.AveriaSerif;
            text.fontSize = size;
            ConfigureTextLayout(text, size, alignment);
            text.color = color;
            // Rich text is off, so typed angle brackets stay literal text.
            text.supportRichText = false;
        }

        internal static NativeQuantityStepper CreateStepper(
            Transform parent, Rect rect, bool showStock, int amount,
            int minimum, int maximum, bool enabled, Action<int> changed, bool preview)
        {
            // Stock mode uses 24-px buttons with 6-px gaps and a 2-px smaller field; the plain
            // mode uses 28-px buttons with 8-px gaps. A 120-px stock stepper gets a 58-px field at
            // x 30, and a 160-px plain one gets an 88-px field at x 36.
            var buttonWidth = showStock ? NativeIndicatorSize : 28f;
            var gap = showStock ? 6f : 8f;
            var fieldWidth = rect.width - 2f * (buttonWidth + gap) - (showStock ? 2f : 0f);
            var container = AddContainer(parent, rect, false);
            var input = AddInput(
                container.transform, new Rect(buttonWidth + gap, 0, fieldWidth, 28),
                showStock ? new Rect(2, 0, 27, 28) : new Rect(2, 0, fieldWidth - 4, 28), amount.ToString(), showStock ? 16 : 17,
                showStock ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter, InputField.ContentType.IntegerNumber);
            var valueObject = input.gameObject;
            // Stock mode allows 5 characters, since the field shares its width with the "/" and
            // stock label; the plain mode allows 9.
            input.characterLimit = showStock ? 5 : 9;
            var stepper = new NativeQuantityStepper { Root = container, Field = input, Changed = changed };
            if (showStock)
            {
                // In stock mode the number sits right-aligned in the first 27 px, followed by "/"
                // at 29 to 37 and the maximum from 38 onward.
                AddText(valueObject.transform, new Rect(29, 0, 8, 28), "/", 14, false, Color.white, TextAnchor.MiddleCenter);
                stepper.Stock = AddText(valueObject.transform, new Rect(38, 0, fieldWidth - 40, 28),
                    maximum.ToString("N0"), 16, false, null, TextAnchor.MiddleLeft);
            }
            else
            {
                // In the plain mode a rich-text label is laid over the field and handed, with the
                // field, to NativeSignedInputDisplay.
                var text = AddText(valueObject.transform, new Rect(2, 0, fieldWidth - 4, 28),
                    "", 17, false, Color.white, TextAnchor.MiddleCenter);
                text.supportRichText = true;
                var display = input.gameObject.AddComponent<NativeSignedInputDisplay>();
                display.Field = input;
                display.Display = text;
            }
            // The lambdas capture the stepper before Minus and Plus are assigned, which is fine
            // because they run only on later clicks. Preview steppers get no handler, so they have
            // no listener and no repeater.
            stepper.Minus = CreateButton(container.transform, new Rect(0, 0, buttonWidth, 28), "−",
                preview ? null : (Action)(() => stepper.Step(-1)), true, true, ButtonKind.Decrease);
            stepper.Plus = CreateButton(container.transform, new Rect(rect.width - buttonWidth, 0, buttonWidth, 28), "+",
                preview ? null : (Action)(() => stepper.Step(1)), true, true, ButtonKind.Increase);
            if (!preview)
            {
                // Every keystroke calls Edit without forcing the text, and ending the edit forces
                // the field to show the clamped value.
                input.onValueChanged.AddListener(raw => stepper.Edit(raw, false));
                input.onEndEdit.AddListener(raw => stepper.Edit(raw, true));
            }
            // The final Set fixes the real enabled state and button colours, and forces the
            // initial text.
            stepper.Set(amount, minimum, maximum, enabled, true);
            return stepper;
        }

        private static NativeSliderSegment NativeShadedSliderSegment(
            Transform parent, float trackWidth, float trackHeight, Image source, Sprite shade)
        {
            var clip = AddContainer(parent, new Rect(0f, 0f, trackWidth, trackHeight), false).transform;
            // Textured mode needs both the source image and the shaded sprite; otherwise the
            // segment is a plain white image that Set tints.
            var textured = source != null && shade != null;
            Image image;
            if (textured)
            {
                clip.gameObject.AddComponent<RectMask2D>();
                // The 43-px artwork is offset 6 px left and 6 × scale up and scaled vertically by
                // trackHeight / 31 around its top-left pivot. For the 10-px inner track the scale
                // is about 0.323, so the artwork spans roughly −1.9 to 11.9 and the clip shows
                // only 0 to 10.
                var scale = trackHeight / 31f;
                image = AddContainer(clip, new Rect(-6f, -6f * scale, trackWidth + 12f, 43f), false).AddComponent<Image>();
                image.sprite = shade;
                image.type = source.type;
                image.fillCenter = source.fillCenter;
                image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
                image.preserveAspect = false;
                // Only the height is scaled, so the width stays in track pixels and
                // NativeSliderSegment.Set can offset it by start directly.
                image.rectTransform.localScale = new Vector3(1f, scale, 1f);
            }
            else
            {
                image = AddImage(clip, new Rect(0f, 0f, trackWidth, trackHeight), Color.white);
            }
            image.raycastTarget = false;
            return new NativeSliderSegment
            {
                Clip = clip.GetComponent<RectTransform>(), Artwork = image, Height = trackHeight, Textured = textured
            };
        }

        // Contribution slider on a rounded track: the part up to the cap is
        // highlighted, a separate band shows the change from zero, and a tier
        // disc serves as the handle. A hover tooltip shows the formatted value.
        internal static NativeContributionSlider NativeBoundedSlider(
            Transform parent, Rect rect, int min, int maximum, int cap,
            int amount, bool complete, Func<int, string> caption, Transform tooltipParent, Image artwork, bool preview)
        {
            // The nearly transparent image gives the slider an area that catches pointer events.
            var root = AddContainer(parent, rect, false);
            // A nearly transparent image gives the slider a raycast target.
            var hitArea = root.AddComponent<Image>();
            hitArea.color = NativeHitArea;
            var slider = root.AddComponent<Slider>();
            slider.transition = Selectable.Transition.None;
            slider.direction = Slider.Direction.LeftToRight;
            slider.wholeNumbers = true;
            slider.minValue = min;
            // Keep a non-empty range.
            var sliderMaximum = Math.Max(maximum, min + 1);
            slider.maxValue = sliderMaximum;
            // Dragging is allowed only outside preview and when the cap leaves room above the
            // minimum.
            slider.interactable = !preview && cap > min;
            // Keyboard/gamepad navigation is not used.
            var navigation = slider.navigation;
            navigation.mode = Navigation.Mode.None;
            slider.navigation = navigation;
            const float thresholdTrackHeight = 14f;
            const float innerTrackHeight = thresholdTrackHeight - 4f;
            // The 14-px rail is centred vertically; the inner slot is inset 2 px on each side, so
            // it is 10 px tall and 4 px narrower than the rect.
            var railTop = (rect.height - thresholdTrackHeight) / 2f;
            NativeRounded(root.transform, new Rect(0, railTop, rect.width, thresholdTrackHeight), NativeProgressTrack);
            // The inner track is a rounded mask that clips all fill segments.
            var railSlot = AddContainer(root.transform, new Rect(2, railTop + 2,
                rect.width - 4, innerTrackHeight), false).transform;
            var railShape = railSlot.gameObject.AddComponent<NativeRoundedSurface>();
            railShape.Radius = 2f;
            railShape.color = NativeSliderUnavailable;
            railShape.raycastTarget = false;
            // A stencil Mask is used instead of RectMask2D so that the segments are clipped to the
            // rounded shape and not just to a rectangle.
            railSlot.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            var control = new NativeContributionSlider
            {
                Slider = slider,
                Minimum = min,
                Maximum = sliderMaximum,
                Cap = cap,
                TrackWidth = rect.width - 4f,
                TravelInset = 1f
            };
            // The cap position is the far end when the cap reaches the maximum. Example: range
            // 0..100, cap 40 and track 196 give 1 + 194 × 0.4 = 78.6.
            var capX = cap >= maximum ? control.TrackWidth : control.Position(cap);
            var progressSprite = artwork != null
                ? NativeAmberProgressSprite(artwork.overrideSprite ?? artwork.sprite, true) : null;
            if (progressSprite != null)
            {
                // Segments are added in drawing order: the unavailable base art, the available
                // part, the zero baseline, then the change band, with each later sibling drawn
                // over the earlier ones.
                var whole = NativeShadedSliderSegment(railSlot, control.TrackWidth, innerTrackHeight, artwork, progressSprite);
                whole.Set(0f, control.TrackWidth, NativeSliderUnavailable);
            }
            // The reachable part of the track, or the whole track when complete.
            if (cap > min || complete)
            {
                var available = NativeShadedSliderSegment(railSlot, control.TrackWidth, innerTrackHeight, artwork, progressSprite);
                // A complete slider whose cap does not exceed its minimum still shows the whole
                // track as available.
                available.Set(0f, cap > min ? capX : control.TrackWidth, NativeSliderAvailable);
            }
            control.Base = NativeShadedSliderSegment(railSlot, control.TrackWidth, innerTrackHeight, artwork, progressSprite);
            control.Change = NativeShadedSliderSegment(railSlot, control.TrackWidth, innerTrackHeight, artwork, progressSprite);
            // When the cap sits below the maximum a seam marker shows where it lies.
            if (cap < maximum) AddFill(railSlot, new Rect(capX - 1, 0, 2, innerTrackHeight), NativeOldValueColor);
            const float handleSize = NativeTierIndicatorSize;
            var handleTop = (rect.height - handleSize) / 2f;
            // The handle rail is inset 3 px on each side. The slider moves the handle's anchors
            // along this rail, so the handle's centre follows the value.
            var handleRail = AddContainer(root.transform, new Rect(3f, handleTop, rect.width - 6f, handleSize), false);
            var handleArea = AddContainer(handleRail.transform, new Rect(0f, 0f, handleSize, handleSize), false);
            var handle = handleArea.GetComponent<RectTransform>();
            handle.anchorMin = Vector2.zero;
            // The handle is anchored to the rail's left edge, stretches vertically and is 21 px
            // wide; the pivot is centred so the disc sits centred on the value.
            handle.anchorMax = new Vector2(0f, 1f);
            handle.pivot = new Vector2(0.5f, 0.5f);
            handle.sizeDelta = new Vector2(handleSize, 0f);
            handle.anchoredPosition = Vector2.zero;
            var face = NativeTierDisc(handle, new Rect(0, 0, handleSize, handleSize), NativeActiveTierColor, false);
            slider.handleRect = handle;
            slider.targetGraphic = hitArea;
            // Draws the bands for the starting amount, which is clamped to the cap.
            control.Set(amount);
            // The tooltip and feedback component are created only for interactive sliders that
            // have a parent for the tooltip.
            if (!preview && cap > min && tooltipParent != null)
            {
                var tipObject = AddContainer(tooltipParent, new Rect(0, 0, 128, handleSize), false);
                // Rounded tooltip body.
                var tipBody = tipObject.AddComponent<NativeRoundedSurface>();
                tipBody.Radius = 5f; tipBody.Feather = .75f; tipBody.color = NativeTooltipColor; tipBody.raycastTarget = false;
                var tipLabel = AddText(tipObject.transform, new Rect(3, 0, 122, handleSize), "", 16, false, Color.white, TextAnchor.MiddleCenter);
                // The tooltip label keeps a fixed 16-pt size and may overflow horizontally, so
                // long captions are not shrunk.
                tipLabel.resizeTextForBestFit = false;
                tipLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
                tipObject.SetActive(false);
                var feedback = root.AddComponent<NativeSliderFeedback>();
                feedback.Slider = slider;
                feedback.Face = face;
                feedback.Tip = tipObject.GetComponent<RectTransform>();
                feedback.Caption = tipLabel;
                feedback.FormatCaption = caption;
                feedback.Idle = NativeProgressTrack;
                feedback.Pressed = NativeGoldBorder;
            }
            return control;
        }

        /// <summary>
        /// Builds a vertical scroll view. Content sizing and row snapping are left to the
        /// NativeListScroll settings passed in.
        /// </summary>
        internal static NativeListScroll CreateScroll(
            Transform parent, Rect rect, float contentHeight, bool backgroundVisible,
            float wheelStep, float maximumSpeed, bool snapToChildRows)
        {
            var scroll = AddContainer(parent, rect, false);
            var background = scroll.AddComponent<Image>();
            // With the background hidden the image is clear but still a raycast target, so wheel
            // and drag events also land on empty parts of the view.
            background.color = backgroundVisible ? NativeScrollBackground : Color.clear;
            background.raycastTarget = true;
            scroll.AddComponent<RectMask2D>();
            var control = scroll.AddComponent<NativeListScroll>();
            control.WheelStep = wheelStep;
            control.SnapToChildRows = snapToChildRows;
            control.MaximumSpeed = maximumSpeed;
            control.horizontal = false;
            control.vertical = true;
            // Scrolling is clamped at the ends, has no inertia and moves 85 units per wheel notch
            // in ScrollRect's own handling.
            control.movementType = ScrollRect.MovementType.Clamped;
            control.scrollSensitivity = 85f;
            control.inertia = false;
            // The content is 8 px narrower than the view, leaving room for the 9-px scrollbar, and
            // is never shorter than the view.
            var content = AddContainer(scroll.transform, new Rect(0, 0, rect.width - 8, Mathf.Max(rect.height, contentHeight)), false);
            control.content = content.GetComponent<RectTransform>();
            control.viewport = scroll.GetComponent<RectTransform>();
            // Thin vertical scrollbar along the right edge.
            var scrollbar = AddContainer(scroll.transform, new Rect(rect.width - 9f, 0, 9f, rect.height), false);
            var trackImage = scrollbar.AddComponent<Image>();
            var handle = AddContainer(scrollbar.transform, new Rect(0, 0, 9f, rect.height), false);
            var handleRect = handle.GetComponent<RectTransform>();
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            // The thumb stretches across the whole scrollbar; the Scrollbar then sizes and moves
            // it along the track.
            handleRect.offsetMin = handleRect.offsetMax = Vector2.zero;
            var handleImage = handle.AddComponent<Image>();
            var vertical = scrollbar.AddComponent<Scrollbar>();
            vertical.handleRect = handleRect;
            vertical.targetGraphic = handleImage;
            vertical.direction = Scrollbar.Direction.BottomToTop;
            // Apply the native style, then replace its track art with a plain
            // translucent track behind the thumb.
            GUIManager.Instance.ApplyScrollbarStyle(vertical);
            // SetRect runs again after styling so the bar still sits in its 9-px strip on the
            // right edge.
            SetRect(scrollbar, new Rect(rect.width - 9f, 0, 9f, rect.height));
            trackImage.sprite = null;
            trackImage.type = Image.Type.Simple;
            trackImage.color = NativeScrollbarTrack;
            handleImage.type = Image.Type.Sliced;
            control.verticalScrollbar = vertical;
            // AutoHide hides the scrollbar whenever the content fits inside the view.
            control.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return control;
        }
    }
}
