// Stand-in for Unity's asset types: Texture/Texture2D (PNG size from IHDR), Sprite, Shader, Material, Mesh, AudioClip, Resources.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal int m_w, m_h;
        public virtual int width => m_w;
        public virtual int height => m_h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        void Resize(int w, int h) { m_w = w; m_h = h; m_pixels = new Color[w * h]; }
        internal override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); t.m_pixels = (Color[])m_pixels.Clone(); return t; }

        static Texture2D s_white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!s_white) { s_white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(s_white.m_pixels, Color.white); }
                return s_white;
            }
        }

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < m_w && y < m_h) m_pixels[y * m_w + x] = c; }
        /// <summary>
        /// Both Apply overloads do nothing in this stub; in Unity, Apply uploads changed pixels to
        /// the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool compressed { get; private set; }
        public void Compress(bool highQuality) => compressed = true;

        // PNG: 8-byte signature, then the IHDR chunk with big-endian width and height.
        internal bool LoadPng(byte[] data)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig) || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            Resize(w, h);
            return true;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Only a PNG header is read here, and it only sets the size, so every pixel stays default
        /// (0,0,0,0); Unity decodes the full PNG or JPG image into the texture.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadPng(data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }


    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// An unknown name still gives a new Shader in this stub, unlike Unity, which returns null
        /// when no shader has that name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out var s) || !s) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; m_props = new Dictionary<string, object>(source.m_props); }
        internal override Object CloneAsset() => new Material(this);
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string name, Color c) => m_props[name] = c;
        public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        internal static Mesh Primitive(PrimitiveType t)
        {
            var size = t == PrimitiveType.Plane ? new Vector3(10, 0, 10) : t == PrimitiveType.Quad ? new Vector3(1, 1, 0)
                : t == PrimitiveType.Capsule || t == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
            return new Mesh { name = t.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }
    }

    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        float[] m_data = new float[0];
        public float length { get; private set; }
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (m_data.Length < offsetSamples + data.Length) Array.Resize(ref m_data, offsetSamples + data.Length);
            data.CopyTo(m_data, offsetSamples);
            return true;
        }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency, m_data = new float[lengthSamples * channels], loadState = AudioDataLoadState.Loaded };
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        // Stand-in hook: the game stand-in registers what Load returns for a path.
        public static void Register(string path, Object asset) => s_assets[path] = asset;
        public static Object Load(string path) => s_assets.TryGetValue(path, out var o) && o ? o : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_all.OfType<T>().Where(o => o).ToArray();
    }
}
