// Stand-in for Jotunn's GUIManager: the custom GUI layer, the game's fonts and sprites, and ready-made UI elements.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
        private Font _averiaSerif, _averiaSerifBold;

        public static GUIManager Instance { get; } = new GUIManager();
        public static GameObject CustomGUIFront { get; private set; }
        public static event Action OnCustomGUIAvailable;

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        /// <summary>
        /// Each font here is a new, empty Font that only carries the name, while Jotunn returns the
        /// game's own loaded font asset.
        /// </summary>
        public Font AveriaSerif => _averiaSerif ? _averiaSerif : _averiaSerif = new Font { name = "AveriaSerifLibre-Regular" };
        public Font AveriaSerifBold => _averiaSerifBold ? _averiaSerifBold : _averiaSerifBold = new Font { name = "AveriaSerifLibre-Bold" };

        // A dedicated server has no GUI.
        public static bool IsHeadless() => Game.m_dedicated;

        // The start calls this once its GUI is up: a fresh screen-sized front canvas, then the event.
        public static void RaiseCustomGUIAvailable()
        {
            if (IsHeadless())
            {
                return;
            }
            if (CustomGUIFront != null)
            {
                UnityEngine.Object.DestroyImmediate(CustomGUIFront);
            }
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            Canvas canvas = CustomGUIFront.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var rect = CustomGUIFront.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            OnCustomGUIAvailable?.Invoke();
        }

        // A sprite that the game has loaded under that name, else a blank placeholder of that name.
        public Sprite GetSprite(string spriteName)
        {
            if (string.IsNullOrEmpty(spriteName))
            {
                return null;
            }
            if (_sprites.TryGetValue(spriteName, out Sprite cached) && cached)
            {
                return cached;
            }
            Sprite sprite = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == spriteName);
            // An unknown name yields a blank 4×4 sprite here, and that sprite is cached, while
            // Jotunn's GetSprite returns null for a sprite it cannot find.
            if (!sprite)
            {
                var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                sprite = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, Vector4.zero);
                sprite.name = spriteName;
            }
            return _sprites[spriteName] = sprite;
        }

        public void ApplyScrollbarStyle(Scrollbar scrollbar)
        {
            Image track = scrollbar.GetComponent<Image>();
            if (track)
            {
                track.sprite = GetSprite("text_field");
                track.type = Image.Type.Sliced;
            }
            if (scrollbar.targetGraphic is Image handle)
            {
                handle.sprite = GetSprite("scrollbar_handle");
                handle.type = Image.Type.Sliced;
                handle.color = ValheimOrange;
            }
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0, float height = 0, bool draggable = true)
        {
            // draggable is ignored here, whereas Jotunn adds a drag handler when it is true so the
            // panel can be moved with the mouse.
            GameObject panel = Element("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            Image image = panel.AddComponent<Image>();
            image.sprite = GetSprite("woodpanel_trophys");
            image.type = Image.Type.Sliced;
            image.color = Color.white;
            return panel;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0, float height = 0)
        {
            GameObject go = Element("Button", parent, anchorMin, anchorMax, position, width, height);
            Image image = go.AddComponent<Image>();
            image.sprite = GetSprite("button");
            image.type = Image.Type.Sliced;
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            Text caption = Label("Text", go.transform, text, AveriaSerifBold, 16, Color.white, Vector2.zero, Vector2.zero);
            caption.alignment = TextAnchor.MiddleCenter;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = null, int fontSize = 16, float width = 0, float height = 0)
        {
            GameObject go = Element("InputField", parent, anchorMin, anchorMax, position, width, height);
            Image image = go.AddComponent<Image>();
            image.sprite = GetSprite("text_field");
            image.type = Image.Type.Sliced;
            Text placeholder = Label("Placeholder", go.transform, placeholderText ?? "", AveriaSerif, fontSize, new Color(0.6f, 0.6f, 0.6f, 1f), new Vector2(10, 6), new Vector2(-10, -7));
            placeholder.fontStyle = FontStyle.Italic;
            Text text = Label("Text", go.transform, "", AveriaSerif, fontSize, Color.white, new Vector2(10, 6), new Vector2(-10, -7));
            text.supportRichText = false;
            InputField input = go.AddComponent<InputField>();
            input.targetGraphic = image;
            input.textComponent = text;
            input.placeholder = placeholder;
            input.contentType = contentType;
            return go;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Element("Text", parent, anchorMin, anchorMax, position, width, height);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            if (outline)
            {
                go.AddComponent<Outline>().effectColor = outlineColor;
            }
            if (addContentSizeFitter)
            {
                // Here the size is set once to the text's preferred size, while Jotunn adds a
                // ContentSizeFitter that keeps resizing the element as the text changes.
                go.GetComponent<RectTransform>().sizeDelta = new Vector2(label.preferredWidth, label.preferredHeight);
            }
            return go;
        }

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        // A child text stretched over its parent, inset by the offsets.
        private static Text Label(string name, Transform parent, string value, Font font, int fontSize, Color color, Vector2 offsetMin, Vector2 offsetMax)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            Text text = go.AddComponent<Text>();
            text.text = value;
            text.font = font;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = TextAnchor.MiddleLeft;
            return text;
        }
    }
}
