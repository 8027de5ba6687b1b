// Stand-in for the Unity engine: materials, shaders, meshes, renderers, fonts, quality/system info and the render-pipeline hooks.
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
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public struct ScriptableRenderContext
    {
        /// <summary>
        /// Every context here is the default value and equals any other. It carries no commands,
        /// unlike Unity's context, which records and submits rendering work.
        /// </summary>
        public override bool Equals(object obj) => obj is ScriptableRenderContext;
        public override int GetHashCode() => 0;
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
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
}

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private Shader() { }
        /// <summary>Any name yields a shader (one instance per name).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_Shaders.TryGetValue(name, out var s) || s.m_Destroyed) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
        /// <summary>
        /// Here the queue comes only from the name: 3000 if it contains "Transparent", in any case,
        /// and 2000 otherwise. Unity instead takes it from the shader's own Queue tag.
        /// </summary>
        public int renderQueue => name != null && name.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0 ? 3000 : 2000;
    }

    public class MaterialPropertyBlock
    {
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

        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000); set => m_RenderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        private T Get<T>(string n, T fallback) => m_Props.TryGetValue(n, out var v) && v is T t ? t : fallback;
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public Color GetColor(string name) => Get(name, name == "_Color" ? Color.white : default(Color));
    }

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
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(t => t).ToArray();
            // This stub stores the indices without checking them against the vertex count. Unity
            // rejects triangles that reference out-of-range vertices and logs an error.
            set { m_SubMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { value = Math.Max(1, value); while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]); while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); }
        }
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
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
        internal override Object CloneForInstantiate()
        {
            var m = new Mesh { name = name + "(Clone)" };
            m.m_Vertices = (Vector3[])m_Vertices.Clone(); m.m_Normals = (Vector3[])m_Normals.Clone(); m.m_Tangents = (Vector4[])m_Tangents.Clone();
            m.m_Uv = (Vector2[])m_Uv.Clone(); m.m_Uv2 = (Vector2[])m_Uv2.Clone(); m.m_Colors = (Color[])m_Colors.Clone();
            m.m_SubMeshes = m_SubMeshes.Select(t => (int[])t.Clone()).ToList(); m.m_Bounds = m_Bounds;
            return m;
        }
    }

    public class MeshFilter : Component
    {
        private Mesh m_SharedMesh;
        private bool m_OwnsMesh;
        public Mesh sharedMesh { get => m_SharedMesh; set { m_SharedMesh = value; m_OwnsMesh = false; } }
        internal override void OnClonedInternal() { m_OwnsMesh = false; }
    }

    public class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_SharedMaterials = new Material[0];
        private bool m_OwnsMaterials;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        internal virtual Bounds LocalMeshBounds
        {
            get
            {
                var f = GetComponent<MeshFilter>();
                return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }
        /// <summary>
        /// The setter discards what is assigned, so the getter always recomputes from the mesh's
        /// local bounds and the transform. Unity keeps an assigned value as an override of the
        /// world bounds.
        /// </summary>
        public Bounds bounds { get => Physics.TransformBounds(LocalMeshBounds, transform.localToWorldMatrix); set { } }
        public Material sharedMaterial
        {
            get => m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null;
            set { if (m_SharedMaterials.Length == 0) m_SharedMaterials = new Material[1]; else m_SharedMaterials = (Material[])m_SharedMaterials.Clone(); m_SharedMaterials[0] = value; m_OwnsMaterials = false; }
        }
        public Material material
        {
            get { InstantiateMaterials(); return m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null; }
            set => sharedMaterial = value;
        }
        private void InstantiateMaterials()
        {
            if (m_OwnsMaterials) return;
            m_SharedMaterials = m_SharedMaterials.Select(m => m != null ? new Material(m) { name = m.name + " (Instance)" } : null).ToArray();
            m_OwnsMaterials = true;
        }
        internal override void OnClonedInternal() { m_OwnsMaterials = false; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalMeshBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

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
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        internal static void ResetState()
        {
            fog = false; fogColor = new Color(0.5f, 0.5f, 0.5f, 1f); fogDensity = 0.01f; fogMode = FogMode.ExponentialSquared; fogStartDistance = 0f; fogEndDistance = 300f;
            ambientMode = AmbientMode.Skybox; ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f); ambientIntensity = 1f; reflectionIntensity = 1f;
        }
    }

    public sealed class QualitySettings : Object
    {
        private QualitySettings() { }
        internal static ColorSpace s_ColorSpace = ColorSpace.Linear;
        public static ColorSpace activeColorSpace => s_ColorSpace;
    }

    public sealed class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => StandIn.Engine.GraphicsDevice;
        /// <summary>
        /// The answer is a fixed rule rather than a query of the device. Every format except
        /// Shadowmap counts as supported unless the device type is Null.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => graphicsDeviceType != GraphicsDeviceType.Null && format != RenderTextureFormat.Shadowmap;
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial") { m_FontSize = size, m_Names = fontnames ?? new string[0] };
        private int m_FontSize = 16;
        private string[] m_Names = new string[0];
    }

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
        public static Camera[] allCameras => s_Cameras.Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        private float TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private float TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get { Rect r = rect; return new Rect(r.x * TargetWidth, r.y * TargetHeight, r.width * TargetWidth, r.height * TargetHeight); }
            set => rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public float aspect { get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_Aspect = value; }
        private float? m_Aspect;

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
}

namespace UnityEngine.StandIn
{
    /// <summary>What the render stand-ins recorded (Graphics.DrawMesh calls) and render settings the host can set.</summary>
    public static class RenderHost
    {
        public struct DrawMeshCall { public Mesh Mesh; public Matrix4x4 Matrix; public Material Material; public int Layer; public Camera Camera; public int Submesh; public int Frame; }
        internal static readonly List<DrawMeshCall> s_DrawMeshes = new List<DrawMeshCall>();
    }
}
