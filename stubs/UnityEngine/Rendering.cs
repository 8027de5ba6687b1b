// Stand-in for the Unity engine: materials, shaders, meshes, renderers, lights, fonts, quality/system info and the render-pipeline hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES3 = 11, PlayStation4 = 13, XboxOne = 14, Metal = 16, OpenGLCore = 17,
        Direct3D12 = 18, Switch = 19, XboxOneD3D12 = 20, Vulkan = 21, GameCoreXboxSeries = 25, PlayStation5 = 26, WebGPU = 28
    }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct ScriptableRenderContext
    {
        public void Submit() { }
        public void DrawSkybox(Camera camera) { }
        public override bool Equals(object obj) => obj is ScriptableRenderContext;
        public override int GetHashCode() => 0;
    }

    public abstract class RenderPipeline { public bool disposed { get; protected set; } }
    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action activeRenderPipelineTypeChanged;
        public static RenderPipeline currentPipeline => null;
        internal static void RaiseBeginContext(List<Camera> cams) => Safe(beginContextRendering, h => h(default, cams));
        internal static void RaiseEndContext(List<Camera> cams) => Safe(endContextRendering, h => h(default, cams));
        internal static void RaiseBeginCamera(Camera cam) => Safe(beginCameraRendering, h => h(default, cam));
        internal static void RaiseEndCamera(Camera cam) => Safe(endCameraRendering, h => h(default, cam));
        private static void Safe<T>(T d, Action<T> call) where T : Delegate
        {
            if (d == null) return;
            foreach (T h in d.GetInvocationList()) try { call(h); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, object> s_Globals = new Dictionary<string, object>();
        private Shader() { }
        /// <summary>Any name yields a shader (one instance per name).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_Shaders.TryGetValue(name, out var s) || s.m_Destroyed) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name, out int id)) { id = s_PropertyIds.Count + 1; s_PropertyIds[name] = id; }
                return id;
            }
        }
        internal static string NameOf(int id) { lock (s_PropertyIds) return s_PropertyIds.FirstOrDefault(kv => kv.Value == id).Key ?? ("#" + id); }
        public int renderQueue => name != null && name.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0 ? 3000 : 2000;
        public bool isSupported => true;
        public int maximumLOD { get; set; } = -1;
        public static void SetGlobalFloat(string name, float value) => s_Globals[name] = value;
        public static void SetGlobalFloat(int id, float value) => s_Globals[NameOf(id)] = value;
        public static void SetGlobalColor(string name, Color value) => s_Globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals[name] = value;
        public static void SetGlobalTexture(string name, Texture value) => s_Globals[name] = value;
        public static float GetGlobalFloat(string name) => s_Globals.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
        public static bool IsKeywordEnabled(string keyword) => false;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetColor(int id, Color value) => m_Values[Shader.NameOf(id)] = value;
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetFloat(int id, float value) => m_Values[Shader.NameOf(id)] = value;
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public Color GetColor(string name) => m_Values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public float GetFloat(string name) => m_Values.TryGetValue(name, out var v) && v is float f ? f : 0f;
    }

    public class Material : Object
    {
        internal Dictionary<string, object> m_Props = new Dictionary<string, object>();
        private HashSet<string> m_Keywords = new HashSet<string>();
        private Shader m_Shader;
        private int m_RenderQueue = -1;

        public Material(Shader shader) { m_Shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader; m_RenderQueue = source.m_RenderQueue; name = source.name;
            m_Props = new Dictionary<string, object>(source.m_Props);
            m_Keywords = new HashSet<string>(source.m_Keywords);
        }
        internal override Object CloneForInstantiate()
        {
            var m = new Material(this) { name = name + "(Clone)" };
            return m;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000); set => m_RenderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set { m_Keywords.Clear(); if (value != null) foreach (var k in value) m_Keywords.Add(k); } }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public int passCount => 1;

        private T Get<T>(string n, T fallback) => m_Props.TryGetValue(n, out var v) && v is T t ? t : fallback;
        public bool HasProperty(string name) => m_Props.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public bool HasColor(string name) => m_Props.TryGetValue(name, out var v) && v is Color;
        public bool HasFloat(string name) => m_Props.TryGetValue(name, out var v) && v is float;
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => Get(name, name == "_Color" ? Color.white : default(Color));
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetInt(string name, int value) => m_Props[name] = (float)value;
        public void SetInt(int nameID, int value) => SetInt(Shader.NameOf(nameID), value);
        public int GetInt(string name) => (int)Get(name, 0f);
        public void SetInteger(string name, int value) => m_Props[name] = value;
        public int GetInteger(string name) => Get(name, 0);
        public void SetVector(string name, Vector4 value) => m_Props[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTextureOffset(string name, Vector2 value) => m_Props[name + "_ST_Offset"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST_Offset", Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => m_Props[name + "_ST_Scale"] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST_Scale", Vector2.one);
        public void SetMatrix(string name, Matrix4x4 value) => m_Props[name] = value;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) => m_Props["tag:" + tag] = val;
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => Get("tag:" + tag, defaultValue);
        public bool SetPass(int pass) => true;
        public void CopyPropertiesFromMaterial(Material mat) { if (mat != null) m_Props = new Dictionary<string, object>(mat.m_Props); }
        public void CopyMatchingPropertiesFromMaterial(Material mat) => CopyPropertiesFromMaterial(mat);
    }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_Uv = new Vector2[0], m_Uv2 = new Vector2[0];
        private Color[] m_Colors = new Color[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;
        public Mesh() { name = ""; }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Vector2[] uv2 { get => (Vector2[])m_Uv2.Clone(); set => m_Uv2 = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set => m_Colors = value != null ? value.Select(c => (Color)c).ToArray() : new Color[0]; }
        public int vertexCount => m_Vertices.Length;
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(t => t).ToArray();
            set { m_SubMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { value = Math.Max(1, value); while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]); while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); }
        }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh, true);
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void GetVertices(List<Vector3> result) { result.Clear(); result.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void GetNormals(List<Vector3> result) { result.Clear(); result.AddRange(m_Normals); }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs?.ToArray(); else if (channel == 1) uv2 = uvs?.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0]; m_Uv = new Vector2[0]; m_Uv2 = new Vector2[0]; m_Colors = new Color[0];
            m_SubMeshes = new List<int[]> { new int[0] }; m_Bounds = default;
        }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            Vector3 mn = m_Vertices[0], mx = m_Vertices[0];
            foreach (var v in m_Vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            m_Bounds = new Bounds((mn + mx) / 2f, mx - mn);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        public void RecalculateTangents() { m_Tangents = new Vector4[m_Vertices.Length]; }
        public void MarkDynamic() { }
        public void MarkModified() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
        internal override Object CloneForInstantiate()
        {
            var m = new Mesh { name = name + "(Clone)" };
            m.m_Vertices = (Vector3[])m_Vertices.Clone(); m.m_Normals = (Vector3[])m_Normals.Clone(); m.m_Tangents = (Vector4[])m_Tangents.Clone();
            m.m_Uv = (Vector2[])m_Uv.Clone(); m.m_Uv2 = (Vector2[])m_Uv2.Clone(); m.m_Colors = (Color[])m_Colors.Clone();
            m.m_SubMeshes = m_SubMeshes.Select(t => (int[])t.Clone()).ToList(); m.m_Bounds = m_Bounds;
            return m;
        }

        internal static Mesh CreatePrimitiveMesh(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            Vector3 h = type == PrimitiveType.Plane ? new Vector3(5f, 0f, 5f) : type == PrimitiveType.Quad ? new Vector3(0.5f, 0.5f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(0.5f, 1f, 0.5f) : new Vector3(0.5f, 0.5f, 0.5f);
            var verts = new List<Vector3>();
            for (int i = 0; i < 8; i++) verts.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
            m.vertices = verts.ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        private Mesh m_SharedMesh;
        private bool m_OwnsMesh;
        public Mesh sharedMesh { get => m_SharedMesh; set { m_SharedMesh = value; m_OwnsMesh = false; } }
        public Mesh mesh
        {
            get
            {
                if (m_SharedMesh != null && !m_OwnsMesh) { m_SharedMesh = (Mesh)Instantiate(m_SharedMesh); m_SharedMesh.name = m_SharedMesh.name.Replace("(Clone)", " Instance"); m_OwnsMesh = true; }
                else if (m_SharedMesh == null) { m_SharedMesh = new Mesh(); m_OwnsMesh = true; }
                return m_SharedMesh;
            }
            set { m_SharedMesh = value; m_OwnsMesh = true; }
        }
        internal override void OnClonedInternal() { m_OwnsMesh = false; }
    }

    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_SharedMaterials = new Material[0];
        private bool m_OwnsMaterials;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isVisible => m_Enabled && gameObject != null && gameObject.activeInHierarchy && !gameObject.m_IsAsset;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public Transform probeAnchor { get; set; }
        internal virtual Bounds LocalMeshBounds
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }
        public Bounds localBounds { get => LocalMeshBounds; set { } }
        public Bounds bounds { get => Physics.TransformBounds(LocalMeshBounds, transform.localToWorldMatrix); set { } }
        public Material sharedMaterial
        {
            get => m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null;
            set { if (m_SharedMaterials.Length == 0) m_SharedMaterials = new Material[1]; else m_SharedMaterials = (Material[])m_SharedMaterials.Clone(); m_SharedMaterials[0] = value; m_OwnsMaterials = false; }
        }
        public Material[] sharedMaterials { get => (Material[])m_SharedMaterials.Clone(); set { m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; m_OwnsMaterials = false; } }
        public Material material
        {
            get { InstantiateMaterials(); return m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { InstantiateMaterials(); return (Material[])m_SharedMaterials.Clone(); }
            set => sharedMaterials = value;
        }
        private void InstantiateMaterials()
        {
            if (m_OwnsMaterials) return;
            m_SharedMaterials = m_SharedMaterials.Select(m => m != null ? new Material(m) { name = m.name + " (Instance)" } : null).ToArray();
            m_OwnsMaterials = true;
        }
        internal override void OnClonedInternal() { m_OwnsMaterials = false; }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_SharedMaterials); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
        private MaterialPropertyBlock m_Block;
        public bool HasPropertyBlock() => m_Block != null && !m_Block.isEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_Block = new MaterialPropertyBlock(); if (properties != null) foreach (var kv in properties.m_Values) m_Block.m_Values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (m_Block != null) foreach (var kv in m_Block.m_Values) dest.m_Values[kv.Key] = kv.Value; }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);
    }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public SkinQuality quality { get; set; }
        internal override Bounds LocalMeshBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        public void BakeMesh(Mesh mesh) { if (mesh != null && sharedMesh != null) { mesh.Clear(); mesh.vertices = sharedMesh.vertices; mesh.triangles = sharedMesh.triangles; mesh.normals = sharedMesh.normals; } }
        public void BakeMesh(Mesh mesh, bool useScale) => BakeMesh(mesh);
        private readonly Dictionary<int, float> m_Weights = new Dictionary<int, float>();
        public float GetBlendShapeWeight(int index) => m_Weights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => m_Weights[index] = value;
    }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        internal override Bounds LocalMeshBounds => sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[2];
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) { if (positions == null) return; if (positions.Length > m_Positions.Length) Array.Resize(ref m_Positions, positions.Length); Array.Copy(positions, m_Positions, positions.Length); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_Positions.Length); Array.Copy(m_Positions, positions, n); return n; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        internal override Bounds LocalMeshBounds
        {
            get
            {
                if (m_Positions.Length == 0) return default;
                var b = new Bounds(m_Positions[0], Vector3.zero);
                foreach (var p in m_Positions) b.Encapsulate(p);
                return b;
            }
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool emitting { get; set; } = true;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void Clear() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public int cullingMask { get; set; } = -1;
        public int renderingLayerMask { get; set; } = 1;
        public Texture cookie { get; set; }
        public LightRenderMode renderMode { get; set; }
    }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public sealed class RenderSettings : Object
    {
        private RenderSettings() { }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static int reflectionBounces { get; set; } = 1;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static Color subtractiveShadowColor { get; set; } = new Color(0.42f, 0.478f, 0.627f, 1f);
        public static float haloStrength { get; set; } = 0.5f;
        public static float flareStrength { get; set; } = 1f;
        internal static void ResetState()
        {
            fog = false; fogColor = new Color(0.5f, 0.5f, 0.5f, 1f); fogDensity = 0.01f; fogMode = FogMode.ExponentialSquared; fogStartDistance = 0f; fogEndDistance = 300f;
            ambientMode = AmbientMode.Skybox; ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f); ambientIntensity = 1f; reflectionIntensity = 1f;
        }
    }

    public sealed class QualitySettings : Object
    {
        private QualitySettings() { }
        private static int s_Level = 3;
        internal static ColorSpace s_ColorSpace = ColorSpace.Linear;
        public static ColorSpace activeColorSpace => s_ColorSpace;
        public static ColorSpace desiredColorSpace => s_ColorSpace;
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index) => s_Level = index;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_Level = index;
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static int globalTextureMipmapLimit { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static int maxQueuedFrames { get; set; } = 2;
        public static RenderPipelineAsset renderPipeline { get; set; }
    }

    public sealed class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => StandIn.Engine.GraphicsDevice;
        public static string graphicsDeviceName => graphicsDeviceType == GraphicsDeviceType.Null ? "Null Device" : "Stand-in GPU";
        public static string graphicsDeviceVendor => "Stand-in";
        public static string graphicsDeviceVersion => graphicsDeviceType.ToString();
        public static int graphicsMemorySize => graphicsDeviceType == GraphicsDeviceType.Null ? 0 : 8192;
        public static int graphicsShaderLevel => 50;
        public static bool graphicsMultiThreaded => true;
        public static int maxTextureSize => 16384;
        public static bool supportsComputeShaders => graphicsDeviceType != GraphicsDeviceType.Null;
        public static bool supportsInstancing => true;
        public static bool supportsAsyncGPUReadback => graphicsDeviceType != GraphicsDeviceType.Null;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static OperatingSystemFamily operatingSystemFamily => OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows : OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX : OperatingSystemFamily.Linux;
        public static string processorType => "Stand-in CPU";
        public static int processorCount => Environment.ProcessorCount;
        public static int processorFrequency => 3000;
        public static int systemMemorySize => 16384;
        public static string deviceUniqueIdentifier => "standin-device";
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "Stand-in";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => graphicsDeviceType != GraphicsDeviceType.Null && format != RenderTextureFormat.Shadowmap;
        public static bool SupportsTextureFormat(TextureFormat format) => graphicsDeviceType != GraphicsDeviceType.Null;
        public static bool SupportsRandomWriteOnRenderTextureFormat(RenderTextureFormat format) => graphicsDeviceType != GraphicsDeviceType.Null;
        public const string unsupportedIdentifier = "n/a";
    }
    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance { get; set; }
        public int glyphWidth { get; set; }
        public int glyphHeight { get; set; }
        public int bearing { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
    }

    public sealed class Font : Object
    {
        private static readonly string[] s_OsFonts = { "Arial", "Segoe UI", "Tahoma", "Verdana", "Liberation Sans", "DejaVu Sans", "Helvetica", "Noto Sans" };
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { m_FontSize = size, m_Names = new[] { fontname } };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial") { m_FontSize = size, m_Names = fontnames ?? new string[0] };
        public static string[] GetOSInstalledFontNames() => (string[])s_OsFonts.Clone();
        public static string[] GetPathsToOSFonts() => new string[0];
        private int m_FontSize = 16;
        private string[] m_Names = new string[0];
        public int fontSize => m_FontSize;
        public string[] fontNames { get => m_Names; set => m_Names = value ?? new string[0]; }
        public bool dynamic => true;
        public int lineHeight => Mathf.RoundToInt(m_FontSize * 1.15f);
        public int ascent => Mathf.RoundToInt(m_FontSize * 0.9f);
        public Material material { get; set; }
        public CharacterInfo[] characterInfo { get; set; } = new CharacterInfo[0];
        public static event Action<Font> textureRebuilt;
        public bool HasCharacter(char c) => !char.IsControl(c);
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info) => GetCharacterInfo(ch, out info, m_FontSize, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            if (size <= 0) size = m_FontSize;
            int adv = (int)Math.Round(size * (char.IsWhiteSpace(ch) ? 0.28 : char.IsUpper(ch) ? 0.62 : 0.52));
            info = new CharacterInfo { index = ch, size = size, style = style, advance = adv, glyphWidth = adv, glyphHeight = size, minX = 0, maxX = adv, minY = 0, maxY = size };
            return true;
        }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;
        internal static readonly List<Camera> s_Cameras = new List<Camera>();
        private static Camera s_Current;
        private Matrix4x4? m_Projection, m_WorldToCamera;

        internal override void OnRegistered() => s_Cameras.Add(this);
        internal override void OnUnregistered() => s_Cameras.Remove(this);
        internal static void ResetState() { s_Cameras.Clear(); s_Current = null; RenderSettings.ResetState(); StandIn.RenderHost.s_DrawMeshes.Clear(); }

        public static Camera main
        {
            get
            {
                foreach (var c in s_Cameras) if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera current => s_Current;
        public static Camera[] allCameras => s_Cameras.Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public static int GetAllCameras(Camera[] cameras) { var all = allCameras; int n = Math.Min(cameras.Length, all.Length); Array.Copy(all, cameras, n); return n; }

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool stereoEnabled => false;
        public float stereoSeparation { get; set; } = 0.022f;
        public ulong overrideSceneCullingMask { get; set; }
        private float TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private float TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get { Rect r = rect; return new Rect(r.x * TargetWidth, r.y * TargetHeight, r.width * TargetWidth, r.height * TargetHeight); }
            set => rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public float aspect { get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_Aspect = value; }
        private float? m_Aspect;
        public void ResetAspect() => m_Aspect = null;
        public Vector3 velocity => Vector3.zero;

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_WorldToCamera.HasValue) return m_WorldToCamera.Value;
                var noScale = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * noScale;
            }
            set => m_WorldToCamera = value;
        }
        public void ResetWorldToCameraMatrix() => m_WorldToCamera = null;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_Projection.HasValue) return m_Projection.Value;
                if (orthographic) { float h = orthographicSize, w = h * aspect; return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane); }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => m_Projection = value;
        }
        public Matrix4x4 nonJitteredProjectionMatrix { get => projectionMatrix; set => projectionMatrix = value; }
        public Matrix4x4 previousViewProjectionMatrix => projectionMatrix * worldToCameraMatrix;
        public void ResetProjectionMatrix() => m_Projection = null;
        public Matrix4x4 GetStereoProjectionMatrix(int eye) => projectionMatrix;
        public Matrix4x4 GetStereoViewMatrix(int eye) => worldToCameraMatrix;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector4 view = worldToCameraMatrix * new Vector4(position.x, position.y, position.z, 1f);
            Vector4 clip = projectionMatrix * view;
            float w = Mathf.Abs(clip.w) < 1e-12f ? 1e-12f : clip.w;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect pr = pixelRect;
            return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
        }
        public Vector3 ViewportToScreenPoint(Vector3 position) { Rect pr = pixelRect; return new Vector3(pr.x + position.x * pr.width, pr.y + position.y * pr.height, position.z); }
        public Vector3 ScreenToViewportPoint(Vector3 position) { Rect pr = pixelRect; return new Vector3((position.x - pr.x) / pr.width, (position.y - pr.y) / pr.height, position.z); }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            // Point at distance z in front of the camera.
            Matrix4x4 invProj = projectionMatrix.inverse;
            Vector4 ndcNear = new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, -1f, 1f);
            Vector4 viewNear = invProj * ndcNear; viewNear /= viewNear.w;
            Vector3 dir = new Vector3(viewNear.x, viewNear.y, viewNear.z);
            Vector3 viewPoint = orthographic ? new Vector3(viewNear.x, viewNear.y, -position.z) : dir * (position.z / Mathf.Max(1e-6f, -dir.z));
            return cameraToWorldMatrix.MultiplyPoint3x4(viewPoint);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(pos.x, pos.y, farClipPlane));
            return new Ray(near, far - near);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
        public Ray ScreenPointToRay(Vector2 pos) => ScreenPointToRay((Vector3)pos);
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            outCorners[0] = cameraToWorldMatrix.inverse.MultiplyPoint3x4(ViewportToWorldPoint(new Vector3(viewport.xMin, viewport.yMin, z)));
            outCorners[1] = cameraToWorldMatrix.inverse.MultiplyPoint3x4(ViewportToWorldPoint(new Vector3(viewport.xMin, viewport.yMax, z)));
            outCorners[2] = cameraToWorldMatrix.inverse.MultiplyPoint3x4(ViewportToWorldPoint(new Vector3(viewport.xMax, viewport.yMax, z)));
            outCorners[3] = cameraToWorldMatrix.inverse.MultiplyPoint3x4(ViewportToWorldPoint(new Vector3(viewport.xMax, viewport.yMin, z)));
        }
        public enum MonoOrStereoscopicEye { Left = 0, Right = 1, Mono = 2 }
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView; orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; cullingMask = other.cullingMask; depth = other.depth;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; rect = other.rect; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
        /// <summary>Runs this camera's render callbacks now.</summary>
        public void Render() => RenderOne(this);

        private static void Raise(CameraCallback cb, Camera cam)
        {
            if (cb == null) return;
            foreach (CameraCallback h in cb.GetInvocationList()) try { h(cam); } catch (Exception e) { Debug.LogException(e); }
        }
        private static void RenderOne(Camera cam)
        {
            var prev = s_Current;
            s_Current = cam;
            try
            {
                Raise(onPreCull, cam);
                RenderPipelineManager.RaiseBeginCamera(cam);
                Raise(onPreRender, cam);
                Raise(onPostRender, cam);
                RenderPipelineManager.RaiseEndCamera(cam);
            }
            finally { s_Current = prev; }
        }
        /// <summary>Render stage of a frame: every enabled camera in depth order.</summary>
        internal static void RenderAll()
        {
            var cams = allCameras.ToList();
            RenderPipelineManager.RaiseBeginContext(cams);
            foreach (var c in cams) if (c.isActiveAndEnabled) RenderOne(c);
            RenderPipelineManager.RaiseEndContext(cams);
        }
    }

    public class Skybox : Behaviour { public Material material { get; set; } }
    public class FlareLayer : Behaviour { }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; } = new Keyframe[0];
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public int length => keys.Length;
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
        public int AddKey(float time, float value) { var l = keys.ToList(); l.Add(new Keyframe(time, value)); keys = l.OrderBy(k => k.time).ToArray(); return Array.FindIndex(keys, k => k.time == time); }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => Linear(timeStart, valueStart, timeEnd, valueEnd);
    }
    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Color.white; float a = 1f;
            if (colorKeys.Length > 0)
            {
                c = colorKeys[0].color;
                for (int i = 1; i < colorKeys.Length; i++) if (time >= colorKeys[i - 1].time) c = Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, time));
            }
            if (alphaKeys.Length > 0)
            {
                a = alphaKeys[0].alpha;
                for (int i = 1; i < alphaKeys.Length; i++) if (time >= alphaKeys[i - 1].time) a = Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, Mathf.InverseLerp(alphaKeys[i - 1].time, alphaKeys[i].time, time));
            }
            c.a = a; return c;
        }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
}

namespace UnityEngine.StandIn
{
    /// <summary>What the render stand-ins recorded (Graphics.DrawMesh calls) and render settings the host can set.</summary>
    public static class RenderHost
    {
        public struct DrawMeshCall { public Mesh Mesh; public Matrix4x4 Matrix; public Material Material; public int Layer; public Camera Camera; public int Submesh; public int Frame; }
        internal static readonly List<DrawMeshCall> s_DrawMeshes = new List<DrawMeshCall>();
        /// <summary>Graphics.DrawMesh calls (kept for the last 600 calls).</summary>
        public static IReadOnlyList<DrawMeshCall> DrawMeshCalls { get { Trim(); return s_DrawMeshes; } }
        public static void ClearDrawMeshCalls() => s_DrawMeshes.Clear();
        private static void Trim() { if (s_DrawMeshes.Count > 600) s_DrawMeshes.RemoveRange(0, s_DrawMeshes.Count - 600); }
        /// <summary>QualitySettings.activeColorSpace (default Linear).</summary>
        public static ColorSpace ColorSpace { get => QualitySettings.s_ColorSpace; set => QualitySettings.s_ColorSpace = value; }
    }
}
