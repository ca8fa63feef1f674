// Plain stand-in for the Unity engine (UnityEngine), which these machines lack: only the members
// that the plug-in, the example and the tests call. There is no scene, GPU or frame loop: pixels
// live in memory, Awake runs on AddComponent and Instantiate, OnDestroy on Destroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;

        public virtual string name { get; set; }

        public int GetInstanceID()
        {
            return _id;
        }

        // Copy of all fields under a new instance id.
        internal Object Copy()
        {
            Object o = (Object)MemberwiseClone();
            o._id = ++_nextId;
            return o;
        }

        /// <summary>Copies the GameObject and each of its components' fields, then runs Awake.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            foreach (Component c in original.Components)
            {
                // MemberwiseClone makes a shallow copy, so arrays, lists and referenced objects
                // stay shared with the original. Unity serializes and duplicates such fields, and
                // it points references to the original's own components at the copy's components.
                Component k = (Component)c.Copy();
                k.gameObject = copy;
                copy.Components.Add(k);
            }
            foreach (MonoBehaviour b in copy.Components.OfType<MonoBehaviour>())
                b.Call("Awake");
            return copy;
        }

        /// <summary>
        /// Only OnDestroy runs here, and the object and its components stay usable. Unity removes
        /// them, and afterwards they compare equal to null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (MonoBehaviour b in go.Components.OfType<MonoBehaviour>())
                    b.Call("OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            Components.Add(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        // The stand-in has no hierarchy: a GameObject's own components are all it holds.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Components.OfType<T>().ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        // Unity calls these messages by name, whatever their access.
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, null);
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        /// <summary>Hands out a copy, as Unity does; assign the array back to change it.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Texture mainTexture { get; set; }

        internal Material(string name)
        {
            this.name = name;
        }

        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
            _floats = new Dictionary<string, float>(source._floats);
            _colors = new Dictionary<string, Color>(source._colors);
            _keywords = new HashSet<string>(source._keywords);
        }

        public bool HasProperty(string property)
        {
            // This is true here only for properties set on this material. Unity answers for every
            // property that the material's shader declares.
            return _floats.ContainsKey(property) || _colors.ContainsKey(property);
        }

        public float GetFloat(string property)
        {
            return _floats.TryGetValue(property, out float f) ? f : 0f;
        }

        public void SetFloat(string property, float value)
        {
            _floats[property] = value;
        }

        public Color GetColor(string property)
        {
            return _colors.TryGetValue(property, out Color c) ? c : Color.black;
        }

        public void SetColor(string property, Color value)
        {
            _colors[property] = value;
        }

        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Bilinear }

    public class Texture : Object
    {
        // Row 0 is the bottom row, as in Unity.
        internal Color32[] Pixels = new Color32[0];

        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mipChain are ignored: pixels are Color32 and there are no mip levels,
            // unlike in Unity.
            Resize(width, height);
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])Pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, Pixels, Pixels.Length);
        }

        // Uploads to the GPU in Unity; the stand-in has none, its pixels are already current.
        public void Apply(bool updateMipmaps)
        {
        }

        /// <summary>Copies a block of the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    Pixels[(destY + y) * width + destX + x] = rt.Pixels[((int)source.y + y) * rt.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Depth, format and read/write mode are ignored, and every call makes a new texture. Unity
        /// reuses released textures from a pool, which ReleaseTemporary (empty here) feeds.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            RenderTexture rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled to its size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unity's Blit also makes dest the active render target. Here RenderTexture.active is
            // left as it was, so a caller must set it before ReadPixels.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] = source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (or other stb_image format) into the texture, resizing it; false when it does not decode.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Resize(img.Width, img.Height);
            // Image rows run top-down, Unity's bottom-up.
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.Pixels[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The pivot is dropped here. Unity keeps it on the sprite.
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
        public float maxColorComponent => Math.Max(r, Math.Max(g, b));

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
        {
            float max = rgb.maxColorComponent;
            float delta = max - Math.Min(rgb.r, Math.Min(rgb.g, rgb.b));
            V = max;
            S = max > 0f ? delta / max : 0f;
            if (delta <= 0f)
                H = 0f;
            else if (max == rgb.r)
                H = ((rgb.g - rgb.b) / delta + 6f) % 6f / 6f;
            else if (max == rgb.g)
                H = ((rgb.b - rgb.r) / delta + 2f) / 6f;
            else
                H = ((rgb.r - rgb.g) / delta + 4f) / 6f;
        }

        public static implicit operator Color(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        private static byte ToByte(float f)
        {
            return (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class ColorUtility
    {
        /// <summary>Parses #RGB, #RRGGBB and #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            // Unity also accepts #RGBA and colour names such as red. Those give false here.
            color = Color.black;
            string hex = htmlString.StartsWith("#") ? htmlString.Substring(1) : null;
            if (hex == null || !hex.All(Uri.IsHexDigit))
                return false;
            if (hex.Length == 3)
                hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            if (hex.Length != 6 && hex.Length != 8)
                return false;
            byte Part(int i) => Convert.ToByte(hex.Substring(i * 2, 2), 16);
            color = new Color32(Part(0), Part(1), Part(2), hex.Length == 8 ? Part(3) : (byte)255);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : (value > max ? max : value);
        }
    }
}
