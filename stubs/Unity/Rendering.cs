// Stand-in for Unity's rendering types (Mesh, Material, Shader, textures, sprites, renderers,
// lights), which can't be had here. They are plain holders of what is set on them: nothing is
// drawn. As in Unity, MeshFilter.mesh and Renderer.material hand out this object's own copy on
// first use, and ImageConversion.LoadImage reads a PNG's size from its header.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        internal readonly HashSet<string> m_properties;

        static Shader()
        {
            new Shader("Standard", "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor");
        }

        // Shaders are built into the player; the game's own ones are made by the game's stand-in.
        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            m_properties = new HashSet<string>(properties);
            s_shaders[name] = this;
        }

        public static Shader Find(string name)
        {
            return s_shaders.TryGetValue(name, out Shader s) ? s : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors;
        private readonly Dictionary<string, float> m_floats;
        private readonly Dictionary<string, Texture> m_textures;
        private readonly HashSet<string> m_keywords;

        public Shader shader;
        public Vector2 mainTextureOffset;

        public Material(Shader shader)
        {
            this.shader = shader;
            m_colors = new Dictionary<string, Color>();
            m_floats = new Dictionary<string, float>();
            m_textures = new Dictionary<string, Texture>();
            m_keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTextureOffset = source.mainTextureOffset;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public bool HasProperty(string name) { return shader != null && shader.m_properties.Contains(name); }
        public void SetColor(string name, Color value) { m_colors[name] = value; }
        public Color GetColor(string name) { return m_colors.TryGetValue(name, out Color c) ? c : default(Color); }
        public void SetFloat(string name, float value) { m_floats[name] = value; }
        public float GetFloat(string name) { return m_floats.TryGetValue(name, out float f) ? f : 0f; }
        public void SetTexture(string name, Texture value) { m_textures[name] = value; }
        public Texture GetTexture(string name) { return m_textures.TryGetValue(name, out Texture t) ? t : null; }
        public void EnableKeyword(string keyword) { m_keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_keywords.Contains(keyword); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored and pixels are always held as Color; in
        /// Unity they set the texture's storage format and whether mip levels are made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinitialize(width, height);
        }

        internal void Reinitialize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            m_pixels = new Color[newWidth * newHeight];
        }

        public void SetPixel(int x, int y, Color color) { m_pixels[y * width + x] = color; }
        /// <summary>
        /// Here an x or y outside the texture reads the wrong pixel or throws; Unity clamps or
        /// repeats such coordinates by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) { return m_pixels[y * width + x]; }

        // Apply uploads the pixels to the GPU; the stand-in has none, so the pixels stay here.
        public void Apply() { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] s_pngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Sizes the texture from the PNG header (its IHDR chunk); other bytes are refused. The
        // pixels are not decoded: nothing here draws them.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < s_pngSignature.Length; i++)
            {
                if (data[i] != s_pngSignature[i]) return false;
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            // Unity also takes JPG data and decodes the image into the texture's pixels; here
            // every pixel is reset to default(Color), which is what GetPixel reads after a load.
            tex.Reinitialize(ReadBigEndian(data, 16), ReadBigEndian(data, 20));
            return true;
        }

        private static int ReadBigEndian(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// The pivot is stored exactly as passed; Unity's Create takes it as a fraction of the rect
        /// and its pivot property reports it in pixels, so (0.5, 0.5) on a 64-pixel square reads
        /// back as (32, 32) there.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture.name };
        }
    }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private Vector2[] m_uv2 = new Vector2[0];
        private Color32[] m_colors32 = new Color32[0];
        private int[] m_triangles = new int[0];
        private Vector4[] m_tangents = new Vector4[0];

        public Mesh() { }

        internal Mesh(Mesh source)
        {
            name = source.name;
            m_vertices = source.m_vertices;
            m_normals = source.m_normals;
            m_uv = source.m_uv;
            m_uv2 = source.m_uv2;
            m_colors32 = source.m_colors32;
            m_triangles = source.m_triangles;
            m_tangents = source.m_tangents;
            boundsMin = source.boundsMin;
            boundsMax = source.boundsMax;
        }

        // As in Unity, the arrays are copied in and out, so editing a returned array changes
        // nothing until it is assigned back. A stored array is only ever replaced, never edited.
        public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } set { m_vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])m_normals.Clone(); } set { m_normals = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])m_uv.Clone(); } set { m_uv = (Vector2[])value.Clone(); } }
        public Vector2[] uv2 { get { return (Vector2[])m_uv2.Clone(); } set { m_uv2 = (Vector2[])value.Clone(); } }
        public Color32[] colors32 { get { return (Color32[])m_colors32.Clone(); } set { m_colors32 = (Color32[])value.Clone(); } }
        public int[] triangles { get { return (int[])m_triangles.Clone(); } set { m_triangles = (int[])value.Clone(); } }
        /// <summary>
        /// There is no setter here, unlike Unity's Mesh.tangents, so only RecalculateTangents fills
        /// this array.
        /// </summary>
        public Vector4[] tangents { get { return (Vector4[])m_tangents.Clone(); } }
        public Vector3 boundsMin { get; private set; }
        public Vector3 boundsMax { get; private set; }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) return;
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            boundsMin = min;
            boundsMax = max;
        }

        // Each vertex's tangent follows the U direction of its triangles, made square to the
        // normal.
        public void RecalculateTangents()
        {
            Vector3[] sums = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                float du1 = m_uv[b].x - m_uv[a].x, dv1 = m_uv[b].y - m_uv[a].y;
                float du2 = m_uv[c].x - m_uv[a].x, dv2 = m_uv[c].y - m_uv[a].y;
                float det = du1 * dv2 - du2 * dv1;
                if (Math.Abs(det) < 1e-8f) continue;
                Vector3 tangent = (e1 * dv2 - e2 * dv1) * (1f / det);
                sums[a] = sums[a] + tangent;
                sums[b] = sums[b] + tangent;
                sums[c] = sums[c] + tangent;
            }
            m_tangents = new Vector4[m_vertices.Length];
            for (int i = 0; i < sums.Length; i++)
            {
                Vector3 n = i < m_normals.Length ? m_normals[i] : Vector3.zero;
                Vector3 t = (sums[i] - n * Vector3.Dot(n, sums[i])).normalized;
                // The w component is always 1 here; Unity's RecalculateTangents sets it to 1 or -1
                // for the handedness of the UV mapping.
                m_tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
        }
    }

    public class MeshFilter : Component
    {
        private Mesh m_mesh;
        private bool m_ownCopy;

        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; m_ownCopy = false; } }

        /// <summary>
        /// Unity's MeshFilter.mesh can also be assigned; here only sharedMesh can.
        /// </summary>
        public Mesh mesh
        {
            get
            {
                if (!m_ownCopy && m_mesh != null)
                {
                    m_mesh = new Mesh(m_mesh);
                    m_ownCopy = true;
                }
                return m_mesh;
            }
        }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private bool m_ownCopies;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { m_materials = new Material[] { value }; m_ownCopies = false; }
        }

        public Material material
        {
            get { OwnCopies(); return sharedMaterial; }
        }

        public Material[] materials
        {
            get { OwnCopies(); return (Material[])m_materials.Clone(); }
            set { m_materials = (Material[])value.Clone(); m_ownCopies = true; }
        }

        private void OwnCopies()
        {
            if (m_ownCopies) return;
            m_materials = Array.ConvertAll(m_materials, m => m == null ? null : new Material(m));
            m_ownCopies = true;
        }
    }

    public class MeshRenderer : Renderer
    {
    }
}
