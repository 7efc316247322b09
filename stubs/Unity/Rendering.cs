// Stand-in for Unity's rendering types: plain property bags that keep what the plugin sets; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }

    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        // The stand-in game runs as a client with a graphics device; a host or test may set Null for a dedicated server.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    // State lives in [SerializeField] fields so that Object.Instantiate copies it, as it would in Unity.
    public abstract class Renderer : Component
    {
        [SerializeField] private bool m_rendererEnabled = true;
        [SerializeField] private Material[] m_materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_shadowCastingMode = ShadowCastingMode.On;
        [SerializeField] private bool m_receiveShadows = true;

        public bool enabled
        {
            get => m_rendererEnabled;
            set => m_rendererEnabled = value;
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                m_materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public ShadowCastingMode shadowCastingMode
        {
            get => m_shadowCastingMode;
            set => m_shadowCastingMode = value;
        }

        public bool receiveShadows
        {
            get => m_receiveShadows;
            set => m_receiveShadows = value;
        }

        // World-space box around the vertices of this object's MeshFilter mesh; a point at the
        // transform's position when there is no mesh to measure.
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                Vector3[] vertices = mesh != null ? mesh.m_vertices : null;
                if (vertices == null || vertices.Length == 0)
                    return new Bounds(t != null ? t.position : default(Vector3), default(Vector3));
                var box = new Bounds(t.TransformPoint(vertices[0]), default(Vector3));
                for (int i = 1; i < vertices.Length; i++) box.Encapsulate(t.TransformPoint(vertices[i]));
                return box;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_mesh;

        public Mesh sharedMesh
        {
            get => m_mesh;
            set => m_mesh = value;
        }

    }

    public class Mesh : Object
    {
        internal Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        private Bounds m_bounds;

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set => m_vertices = (Vector3[])(value ?? throw new ArgumentNullException(nameof(value))).Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_normals.Clone();
            set => m_normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        // All sub-meshes' triangles, in order; setting it leaves a single sub-mesh. Like Unity, setting
        // triangles also recalculates the bounds.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] part in m_subMeshes) all.AddRange(part);
                return all.ToArray();
            }
            set
            {
                CheckTriangles(value);
                m_subMeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "subMeshCount can't be negative.");
                while (m_subMeshes.Count > value) m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
                while (m_subMeshes.Count < value) m_subMeshes.Add(new int[0]);
            }
        }

        public Bounds bounds
        {
            get => m_bounds;
            set => m_bounds = value;
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            CheckSubMesh(submesh);
            CheckTriangles(triangles);
            m_subMeshes[submesh] = (int[])triangles.Clone();
            RecalculateBounds();
        }

        // Each vertex gets the normalised sum of the (area-weighted) normals of the triangles that use it.
        // Unity winds front faces clockwise, for which Cross(b - a, c - a) points out of the face.
        public void RecalculateNormals()
        {
            int count = m_vertices.Length;
            var sums = new double[count * 3];
            foreach (int[] part in m_subMeshes)
            {
                for (int i = 0; i + 2 < part.Length; i += 3)
                {
                    int a = part[i], b = part[i + 1], c = part[i + 2];
                    if ((uint)a >= (uint)count || (uint)b >= (uint)count || (uint)c >= (uint)count) continue;
                    Vector3 pa = m_vertices[a], pb = m_vertices[b], pc = m_vertices[c];
                    double ux = pb.x - pa.x, uy = pb.y - pa.y, uz = pb.z - pa.z;
                    double vx = pc.x - pa.x, vy = pc.y - pa.y, vz = pc.z - pa.z;
                    double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                    foreach (int index in new[] { a, b, c })
                    {
                        sums[index * 3] += nx;
                        sums[index * 3 + 1] += ny;
                        sums[index * 3 + 2] += nz;
                    }
                }
            }

            var result = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                double x = sums[i * 3], y = sums[i * 3 + 1], z = sums[i * 3 + 2];
                double length = Math.Sqrt(x * x + y * y + z * z);
                result[i] = length > 1e-12 ? new Vector3((float)(x / length), (float)(y / length), (float)(z / length)) : default(Vector3);
            }
            m_normals = result;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = default(Bounds);
                return;
            }
            var box = new Bounds(m_vertices[0], default(Vector3));
            for (int i = 1; i < m_vertices.Length; i++) box.Encapsulate(m_vertices[i]);
            m_bounds = box;
        }

        private void CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Count)
                throw new ArgumentOutOfRangeException(nameof(submesh), "Sub-mesh index " + submesh + " is out of range (subMeshCount is " + m_subMeshes.Count + ").");
        }

        private static void CheckTriangles(int[] triangles)
        {
            if (triangles == null) throw new ArgumentNullException(nameof(triangles));
            // Only null and a count that is not a multiple of 3 are rejected; Unity also refuses
            // triangle lists whose indices point past the vertex array.
            if (triangles.Length % 3 != 0) throw new ArgumentException("The number of triangle indices must be a multiple of 3.", nameof(triangles));
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, string[]> KnownProperties = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_BumpMap", "_Glossiness", "_Metallic", "_EmissionColor", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" },
            ["Sprites/Default"] = new[] { "_Color", "_MainTex" },
            ["Legacy Shaders/Particles/Additive"] = new[] { "_TintColor", "_MainTex" },
            ["Particles/Standard Unlit"] = new[] { "_Color", "_MainTex", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Unlit/Color"] = new[] { "_Color" }
        };

        private static readonly Dictionary<string, Shader> Cache = new Dictionary<string, Shader>();
        private readonly HashSet<string> m_properties;

        private Shader(string shaderName, string[] properties)
        {
            name = shaderName;
            m_properties = new HashSet<string>(properties);
        }

        // The known shaders are always "installed"; any other name is not found.
        public static Shader Find(string name)
        {
            if (name == null || !KnownProperties.TryGetValue(name, out string[] properties)) return null;
            lock (Cache)
            {
                if (!Cache.TryGetValue(name, out Shader shader) || shader == null)
                    Cache[name] = shader = new Shader(name, properties);
                return shader;
            }
        }

        internal bool Declares(string property) => property != null && m_properties.Contains(property);
    }

    public class Material : Object
    {
        private Shader m_shader;
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        private readonly Dictionary<string, string> m_tags = new Dictionary<string, string>();

        public Material(Shader shader)
        {
            m_shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            m_shader = source.m_shader;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_tags = new Dictionary<string, string>(source.m_tags);
        }

        public Shader shader
        {
            get => m_shader;
            set => m_shader = value;
        }

        /// <summary>
        /// An unset colour reads as default(Color), all zero; in Unity a new material starts with
        /// its shader's default values, such as white for the Standard shader's _Color.
        /// </summary>
        public Color color
        {
            get => m_colors.TryGetValue(Key("_Color"), out Color value) ? value : default(Color);
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => m_textures.TryGetValue(Key("_MainTex"), out Texture value) ? value : null;
            set => SetTexture("_MainTex", value);
        }

        public int renderQueue { get; set; } = (int)RenderQueue.Geometry;

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        /// <summary>
        /// Any name already set on this material through SetColor, SetFloat or SetTexture also
        /// counts here, unlike Unity, where the answer depends only on the shader.
        /// </summary>
        public bool HasProperty(string name)
        {
            if (name == null) return false;
            return (m_shader != null && m_shader.Declares(name))
                || m_colors.ContainsKey(name) || m_floats.ContainsKey(name) || m_textures.ContainsKey(name);
        }

        public void SetColor(string name, Color value) => m_colors[Key(name)] = value;

        public void SetFloat(string name, float value) => m_floats[Key(name)] = value;

        // Unity keeps integer properties as floats too.
        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetTexture(string name, Texture value) => m_textures[Key(name)] = value;

        public void EnableKeyword(string keyword) => m_keywords.Add(Key(keyword));

        public void DisableKeyword(string keyword) => m_keywords.Remove(Key(keyword));

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) m_tags.Remove(Key(tag));
            else m_tags[Key(tag)] = val;
        }

        private static string Key(string name) => name ?? throw new ArgumentNullException(nameof(name));
    }

    public class Texture : Object
    {
        protected Texture()
        {
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color[] m_pixels;
        internal bool m_readable = true;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// The format, mip-chain and linear arguments are ignored and no pixels are stored; Unity
        /// keeps the format and builds mip levels when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), "A texture needs a positive width.");
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height), "A texture needs a positive height.");
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    var white = new Texture2D(4, 4) { name = "UnityWhite" };
                    var pixels = new Color[16];
                    for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(1f, 1f, 1f, 1f);
                    white.SetPixels(pixels);
                    s_white = white;
                }
                return s_white;
            }
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            CheckReadable();
            if (colors.Length != width * height)
                throw new ArgumentException("SetPixels needs exactly width * height (" + (width * height) + ") colours, got " + colors.Length + ".", nameof(colors));
            m_pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored; the call only checks that the texture
        /// is readable and may clear that flag.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) m_readable = false;
        }

        // A new image replaces the old contents; its pixels are not decoded here.
        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            m_pixels = null;
        }

        private void CheckReadable()
        {
            if (!m_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Reads a PNG's size from its IHDR chunk (which must come first) into the texture. Pixels aren't decoded.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG data whose IHDR chunk comes first is accepted; Unity's LoadImage also loads
            // JPG data.
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            // Signature (8) + IHDR length (4) + type (4) + 13 bytes of data + CRC (4).
            if (data == null || data.Length < 33) return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return false;
            if (ReadBigEndian(data, 8) != 13) return false;
            if (data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R') return false;
            uint width = ReadBigEndian(data, 16), height = ReadBigEndian(data, 20);
            if (width == 0 || height == 0 || width > int.MaxValue || height > int.MaxValue) return false;
            tex.Resize((int)width, (int)height);
            tex.m_readable = !markNonReadable;
            return true;
        }

        private static uint ReadBigEndian(byte[] data, int offset)
            => ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
    }

    public class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        // In pixels from the rect's lower-left corner, as in Unity.
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
            };
        }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_positions = new Vector3[0];
        [SerializeField] private bool m_useWorldSpace = true;
        [SerializeField] private bool m_loop;
        [SerializeField] private float m_startWidth = 1f;
        [SerializeField] private float m_endWidth = 1f;
        [SerializeField] private float m_widthMultiplier = 1f;
        [SerializeField] private Color m_startColor = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private Color m_endColor = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private int m_numCapVertices;
        [SerializeField] private int m_numCornerVertices;

        public bool useWorldSpace { get => m_useWorldSpace; set => m_useWorldSpace = value; }
        public bool loop { get => m_loop; set => m_loop = value; }
        public float startWidth { get => m_startWidth; set => m_startWidth = value; }
        public float endWidth { get => m_endWidth; set => m_endWidth = value; }
        public float widthMultiplier { get => m_widthMultiplier; set => m_widthMultiplier = value; }
        public Color startColor { get => m_startColor; set => m_startColor = value; }
        public Color endColor { get => m_endColor; set => m_endColor = value; }
        public int numCapVertices { get => m_numCapVertices; set => m_numCapVertices = value; }
        public int numCornerVertices { get => m_numCornerVertices; set => m_numCornerVertices = value; }

        // Resizing keeps the points that still fit; new points start at the origin.
        public int positionCount
        {
            get => m_positions.Length;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "positionCount can't be negative.");
                Array.Resize(ref m_positions, value);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            CheckIndex(index);
            m_positions[index] = position;
        }

        // Fills as many of the current positionCount points as the array provides.
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
        }

        private void CheckIndex(int index)
        {
            if (index < 0 || index >= m_positions.Length)
                throw new ArgumentOutOfRangeException(nameof(index), "Position index " + index + " is out of range (positionCount is " + m_positions.Length + ").");
        }
    }

    public class TrailRenderer : Renderer
    {
        [SerializeField] private float m_time = 5f;
        [SerializeField] private float m_startWidth = 1f;
        [SerializeField] private float m_endWidth = 1f;
        [SerializeField] private float m_minVertexDistance = 0.1f;
        [SerializeField] private Color m_startColor = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private Color m_endColor = new Color(1f, 1f, 1f, 1f);

        public float time { get => m_time; set => m_time = value; }
        public float startWidth { get => m_startWidth; set => m_startWidth = value; }
        public float endWidth { get => m_endWidth; set => m_endWidth = value; }
        public float minVertexDistance { get => m_minVertexDistance; set => m_minVertexDistance = value; }
        public Color startColor { get => m_startColor; set => m_startColor = value; }
        public Color endColor { get => m_endColor; set => m_endColor = value; }
    }
}
