// Stand-in for UnityEngine's materials, textures, sprites, renderers, particles and lights: they hold values, draw nothing; not Unity.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off }
    public enum RenderQueue { Transparent = 3000 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }
    public enum LightType { Point }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        // Any name is "found": the same Shader object per name.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unity's Shader.Find returns null for a name it has no shader for, while this stub
            // makes a new Shader for any name that is not null.
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = ""; }

        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        // No shader source to check against, so every property name is accepted.
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetInt(string name, int value) => floats[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored and no mip levels are kept, whereas Unity allocates a mip chain when
        /// it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Resize(width, height); }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; }
                return white;
            }
        }

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs " + pixels.Length + " colors");
            Array.Copy(colors, pixels, pixels.Length);
        }

        // Pixels are kept as set; there is no GPU copy to upload.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // pivot is given as a fraction of rect and kept in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public static class ImageConversion
    {
        static readonly byte[] pngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Only a PNG's size is read (from its IHDR chunk); the texture takes that size, blank.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // JPEG data, which Unity also decodes, returns false here. markNonReadable is ignored,
            // whereas Unity makes the texture unreadable when it is true.
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != pngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = BigEndian(data, 16), h = BigEndian(data, 20);
            if (w <= 0 || h <= 0) return false;
            // Unity would also fill the pixels from the image, but here they are left blank after
            // the resize.
            tex.Resize(w, h);
            return true;
        }

        static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public class Mesh : Object { }

    public class Renderer : Component
    {
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] Vector3 m_BoundsCenter, m_BoundsSize;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        // Materials this renderer made (or was handed through material/materials): not copied again.
        readonly List<Material> owned = new List<Material>();

        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { var a = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1]; a[0] = value; m_Materials = a; }
        }

        // First read gives this renderer its own copy of the shared material.
        public Material material
        {
            get { var m = Own(sharedMaterial); if (m != null) sharedMaterial = m; return m; }
            set { owned.Add(value); sharedMaterial = value; }
        }

        public Material[] materials
        {
            get { var a = (Material[])m_Materials.Clone(); for (int i = 0; i < a.Length; i++) a[i] = Own(a[i]); m_Materials = a; return (Material[])a.Clone(); }
            set { sharedMaterials = value; if (value != null) owned.AddRange(value); }
        }

        Material Own(Material m)
        {
            if (m == null || owned.Contains(m)) return m;
            m = new Material(m) { name = m.name + " (Instance)" };
            owned.Add(m);
            return m;
        }

        public Bounds localBounds { get => new Bounds(m_BoundsCenter, m_BoundsSize); set { m_BoundsCenter = value.center; m_BoundsSize = value.size; } }

        // World bounds: the local box moved by the transform and sized by its lossy scale (rotation ignored).
        public Bounds bounds
        {
            get
            {
                // Unity's world bounds enclose the rotated box, so for a rotated transform this
                // box can be smaller than Unity's.
                var s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(m_BoundsCenter),
                    new Vector3(m_BoundsSize.x * Math.Abs(s.x), m_BoundsSize.y * Math.Abs(s.y), m_BoundsSize.z * Math.Abs(s.z)));
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class ParticleSystemRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = new Vector3[2];
        bool ownPositions; // a copy's array may be shared with its original until first written
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true;

        public int positionCount
        {
            get => m_Positions.Length;
            set { var a = new Vector3[Math.Max(0, value)]; Array.Copy(m_Positions, a, Math.Min(a.Length, m_Positions.Length)); m_Positions = a; ownPositions = true; }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (!ownPositions) { m_Positions = (Vector3[])m_Positions.Clone(); ownPositions = true; }
            m_Positions[index] = position;
        }

    }

    public class ParticleSystem : Component
    {
        [SerializeField] float m_StartSize = 1f, m_StartSpeed = 1f;
        [SerializeField] Color m_StartColor = Color.white;
        [SerializeField] bool m_ColorOverLifetime;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        // No particles are simulated, so there are none to stop or clear.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public void Clear(bool withChildren) { }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) => this.ps = ps;
            public float startSizeMultiplier { get => ps.m_StartSize; set => ps.m_StartSize = value; }
            public float startSpeedMultiplier { get => ps.m_StartSpeed; set => ps.m_StartSpeed = value; }
            public MinMaxGradient startColor { get => ps.m_StartColor; set => ps.m_StartColor = value.color; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) => this.ps = ps;
            public bool enabled { get => ps.m_ColorOverLifetime; set => ps.m_ColorOverLifetime = value; }
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) => this.color = color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
    }
}
