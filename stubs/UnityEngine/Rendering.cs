// Stand-in for Unity's rendering classes (UnityEngine): cameras, textures, materials, meshes and renderers keep
// their state and draw nothing; GL keeps the last batch it was given; MeshCollider raycasts its mesh's triangles.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, PVRTC_RGBA2 = 31, PVRTC_RGBA4 = 33 }
    public enum RenderTextureFormat { Default = 7 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3 }

    public class Camera : Behaviour
    {
        public static Camera current { get; private set; }
        public static Camera main
        {
            get
            {
                foreach (var go in PlayerLoop.SceneObjects())
                {
                    var cam = go.GetComponent<Camera>();
                    if (go.IsRunning && go.tag == "MainCamera" && cam != null && cam.enabled) return cam;
                }
                return null;
            }
        }

        public Rect rect = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture;
        public int cullingMask = -1;
        public bool orthographic;
        public float orthographicSize = 5;
        public float fieldOfView = 60;
        public Color backgroundColor = Color.black;
        public int renderCount;

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        /// <summary>
        /// This draws nothing, unlike Unity: it only adds one to renderCount. current is this
        /// camera only while the method runs.
        /// </summary>
        public void Render()
        {
            current = this;
            renderCount++;
            current = null;
        }

        // A plain perspective (or orthographic) projection of a world point into pixels, z being the depth.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var px = pixelRect;
            float aspect = px.width / px.height;
            float halfH = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * v.z;
            return new Vector3(px.x + (v.x / (halfH * aspect) + 1) * 0.5f * px.width, px.y + (v.y / halfH + 1) * 0.5f * px.height, v.z);
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format = TextureFormat.RGBA32;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap) : this(width, height) { this.format = format; }

        // Reads the image's size from its PNG or JPEG header; the pixels are not kept.
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
                return true;
            }
            for (int i = 2; data[0] == 0xFF && data[1] == 0xD8 && i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) return false;
                int marker = data[i + 1], length = (data[i + 2] << 8) | data[i + 3];
                if (marker == 0xC0 || marker == 0xC2)
                {
                    height = (data[i + 5] << 8) | data[i + 6];
                    width = (data[i + 7] << 8) | data[i + 8];
                    return true;
                }
                i += 2 + length;
            }
            return false;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// Any name gives a Shader here, made on first use and reused for that name; Unity returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (!s_Shaders.TryGetValue(name, out s)) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();
        public Shader shader;

        Material() : this(Shader.Find("Standard")) { }
        public Material(Shader shader)
        {
            this.shader = shader;
            m_Properties["_Color"] = Color.white;
            m_Properties["_MainTex"] = null;
        }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.m_Properties) m_Properties[p.Key] = p.Value;
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return (Texture)m_Properties["_MainTex"]; } set { m_Properties["_MainTex"] = value; } }
        public Vector2 mainTextureOffset { get { return Get("_MainTex_Offset", Vector2.zero); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return Get("_MainTex_Scale", new Vector2(1, 1)); } set { SetTextureScale("_MainTex", value); } }

        public bool HasProperty(string name) { return m_Properties.ContainsKey(name); }
        public Color GetColor(string name) { return Get(name, Color.black); }
        public void SetColor(string name, Color value) { m_Properties[name] = value; }
        public void SetTextureOffset(string name, Vector2 value) { m_Properties[name + "_Offset"] = value; }
        public void SetTextureScale(string name, Vector2 value) { m_Properties[name + "_Scale"] = value; }
        /// <summary>
        /// Here this only records the material for GL.End to read its mainTexture, ignores the pass
        /// number and always returns true; Unity activates the pass for drawing.
        /// </summary>
        public bool SetPass(int pass) { GL.s_Material = this; return true; }
        T Get<T>(string name, T fallback) { object v; return m_Properties.TryGetValue(name, out v) && v is T t ? t : fallback; }
    }

    public static class GL
    {
        public const int QUADS = 7;
        internal static Material s_Material;
        static List<Vector3> s_Vertices = new List<Vector3>();
        static List<UnityEngine.Color> s_Colors = new List<UnityEngine.Color>();
        static List<Vector3> s_TexCoords = new List<Vector3>();
        static UnityEngine.Color s_Color = UnityEngine.Color.white;
        static Vector3 s_TexCoord;

        // What the last Begin/End batch drew: its vertices (0..1 screen space after LoadOrtho), colours, texture coordinates and texture.
        public static Vector3[] LastBatchVertices { get; private set; } = new Vector3[0];
        public static UnityEngine.Color[] LastBatchColors { get; private set; } = new UnityEngine.Color[0];
        public static Vector3[] LastBatchTexCoords { get; private set; } = new Vector3[0];
        public static Texture LastBatchTexture { get; private set; }

        /// <summary>
        /// These do nothing here, unlike Unity, which saves, restores and sets the matrices, so
        /// vertices are recorded exactly as passed.
        /// </summary>
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        /// <summary>
        /// The mode is ignored here, unlike Unity, where it picks the primitive kind; each Begin
        /// only empties the batch being built.
        /// </summary>
        public static void Begin(int mode) { s_Vertices.Clear(); s_Colors.Clear(); s_TexCoords.Clear(); }
        public static void Color(Color c) { s_Color = c; }
        public static void TexCoord(Vector3 v) { s_TexCoord = v; }
        public static void Vertex(Vector3 v) { s_Vertices.Add(v); s_Colors.Add(s_Color); s_TexCoords.Add(s_TexCoord); }
        public static void End()
        {
            LastBatchVertices = s_Vertices.ToArray();
            LastBatchColors = s_Colors.ToArray();
            LastBatchTexCoords = s_TexCoords.ToArray();
            LastBatchTexture = s_Material != null ? s_Material.mainTexture : null;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { if (sharedMaterials.Length > 0) sharedMaterials[0] = value; else sharedMaterials = new[] { value }; }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Mesh : Object
    {
        /// <summary>
        /// These arrays are plain fields, so reading one gives the mesh's own array rather than the
        /// copy Unity returns, and writing into it changes the mesh.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0];
        public Vector2[] uv2 = new Vector2[0];
        public Color[] colors = new Color[0];
        int[][] m_SubMeshes = { new int[0] };

        public int vertexCount { get { return vertices.Length; } }
        public int subMeshCount
        {
            get { return m_SubMeshes.Length; }
            set { Array.Resize(ref m_SubMeshes, value); for (int i = 0; i < value; i++) if (m_SubMeshes[i] == null) m_SubMeshes[i] = new int[0]; }
        }
        public int[] triangles { get { return GetTriangles(0); } set { SetTriangles(value, 0); } }
        public int[] GetTriangles(int submesh) { return m_SubMeshes[submesh]; }
        /// <summary>
        /// Indices are stored as given, with no check against vertexCount, where Unity refuses
        /// triangles that point past the vertices. GetTriangles returns this same array, where
        /// Unity gives a copy.
        /// </summary>
        public void SetTriangles(int[] tris, int submesh) { m_SubMeshes[submesh] = tris; }
        /// <summary>
        /// The topology is ignored: quad or line indices are kept unchanged, and GetTriangles and
        /// Raycast read them as triangles.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { m_SubMeshes[submesh] = indices; }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            foreach (var tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var f = Vector3.Cross(vertices[tris[i + 1]] - vertices[tris[i]], vertices[tris[i + 2]] - vertices[tris[i]]);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public class Collider : Component { public bool enabled = true; }

    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        public Mesh sharedMesh
        {
            get { if (m_Mesh == null && GetComponent<MeshFilter>() != null) m_Mesh = GetComponent<MeshFilter>().sharedMesh; return m_Mesh; }
            set { m_Mesh = value; }
        }

        // Nearest hit of the ray on the mesh's triangles in world space, within maxDistance (both faces count).
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            var mesh = sharedMesh;
            if (!enabled || mesh == null) return false;
            var w = new Vector3[mesh.vertices.Length];
            for (int i = 0; i < w.Length; i++) w[i] = transform.TransformPoint(mesh.vertices[i]);
            bool hit = false;
            float best = maxDistance;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                var tris = mesh.GetTriangles(s);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = w[tris[i]], e1 = w[tris[i + 1]] - a, e2 = w[tris[i + 2]] - a;
                    var p = Vector3.Cross(ray.direction, e2);
                    float det = Vector3.Dot(e1, p);
                    if (Mathf.Abs(det) < 1e-8f) continue;
                    var t0 = ray.origin - a;
                    float u = Vector3.Dot(t0, p) / det;
                    if (u < 0 || u > 1) continue;
                    var q = Vector3.Cross(t0, e1);
                    float v = Vector3.Dot(ray.direction, q) / det;
                    if (v < 0 || u + v > 1) continue;
                    float d = Vector3.Dot(e2, q) / det;
                    if (d < 0 || d > best) continue;
                    best = d;
                    hit = true;
                    hitInfo.distance = d;
                    hitInfo.point = ray.GetPoint(d);
                    hitInfo.normal = Vector3.Cross(e1, e2).normalized;
                }
            }
            return hit;
        }
    }

    public class Light : Behaviour { }

    public static class Gizmos
    {
        public static Color color { get; set; }
        /// <summary>
        /// Gizmos draw nothing here; Unity draws them in the editor's scene view.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1);
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300;
    }
}
