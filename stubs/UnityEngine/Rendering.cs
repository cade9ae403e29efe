// Stand-in for Unity's renderer side: blank textures, sprites, fonts, meshes, LODs, cameras, canvases, animators, colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }

    public enum SpritePackingRotation
    {
        None = 0,
        Any = 15
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[Math.Max(0, width * height)];
        }

        public Color[] GetPixels() { return (Color[])m_pixels.Clone(); }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be width * height.");
            m_pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// ReadPixels only sets the covered pixels to Color.clear, while Unity copies them from the
        /// active render target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx >= 0 && ty >= 0 && tx < width && ty < height) m_pixels[ty * width + tx] = Color.clear;
                }
            }
        }

        /// <summary>
        /// Both Apply overloads do nothing, while Unity uploads pixel changes to the GPU and can
        /// drop the readable copy.
        /// </summary>
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture { width = width, height = height };
        }

        public static void ReleaseTemporary(RenderTexture temp) { Engine.DestroyNow(temp); }
    }

    public static class Graphics
    {
        /// <summary>
        /// Blit copies nothing here, while Unity draws source into dest with the given scale and
        /// offset.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Returns the same fixed bytes for every texture, with only its width and height written
        /// in, and ignores the pixels and quality, unlike Unity's real JPEG encoding.
        /// </summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            return new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 0x4A, 0x46, 0x49, 0x46, 0, 1, 1, 0, 0, 1, 0, 1, 0, 0,
                0xFF, 0xFE, 0, 6, (byte)(tex.width >> 8), (byte)tex.width, (byte)(tex.height >> 8), (byte)tex.height, 0xFF, 0xD9 };
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public bool packed => false;
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public class Material : Object
    {
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class AudioClip : Object
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum LODFadeMode
    {
        None,
        CrossFade,
        SpeedTree
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
            fadeTransitionWidth = 0f;
        }
    }

    public class LODGroup : Component
    {
        public LOD[] m_lods = Array.Empty<LOD>();

        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public LOD[] GetLODs() { return (LOD[])m_lods.Clone(); }
        public void SetLODs(LOD[] lods) { m_lods = (LOD[])lods.Clone(); }
        public void RecalculateBounds() { }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first active, enabled camera of any tag, while Unity's Camera.main looks for
        /// the MainCamera tag.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Resources.FindObjectsOfTypeAll<Camera>())
                {
                    if (c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            // Uses a fixed 60 degree vertical view with perspective projection, not the camera's
            // own settings as in Unity.
            float f = Screen.height / 2f / MathF.Tan(30f * Mathf.Deg2Rad);
            float z = Mathf.Abs(local.z) < 1E-05f ? 1E-05f : local.z;
            return new Vector3(Screen.width / 2f + local.x / z * f, Screen.height / 2f + local.y / z * f, local.z);
        }
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms,
        CullCompletely
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public struct AnimatorStateInfo
    {
        internal string m_tag;

        public bool IsTag(string tag) { return m_tag == tag; }
    }

    public class Animator : Behaviour
    {
        public string stateTag = "visible";
        public string lastTrigger;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo { m_tag = stateTag }; }
        /// <summary>
        /// Always false, and the state info only reports stateTag, so no controller is evaluated as
        /// in Unity.
        /// </summary>
        public bool IsInTransition(int layerIndex) { return false; }
        public void SetTrigger(string name) { lastTrigger = name; }
    }

    public class Rigidbody : Component
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class Canvas : Behaviour
    {
        public static event Action willRenderCanvases;

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        public static void ForceUpdateCanvases()
        {
            UI.LayoutRebuilder.RebuildAll();
            UI.Graphic.RebuildDirty();
            willRenderCanvases?.Invoke();
        }
    }

    public class CanvasRenderer : Component
    {
        private Color m_color = Color.white;

        public Color GetColor() { return m_color; }
        public void SetColor(Color color) { m_color = color; }
    }
}
