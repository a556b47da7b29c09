// Part of the stand-in engine: holders for rendering (cameras, lights, renderers, meshes, materials, shaders, textures, GL, Graphics, Canvas).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, YUY2 = 21, BC4 = 26, BC5 = 27, BC6H = 24, BC7 = 25, DXT1Crunched = 28, DXT5Crunched = 29, ETC_RGB4 = 34, ETC2_RGBA8 = 47, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum LineAlignment { View = 0, Local = 1, TransformZ = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }

    public class Camera : Behaviour
    {
        public static Camera main => Runtime.FindObjects(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        /// <summary>
        /// Here this is always Camera.main. In Unity it is the camera currently rendering, and it
        /// is null outside rendering callbacks.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => Runtime.FindObjects(typeof(Camera), false).Cast<Camera>().ToArray();
        public static int allCamerasCount => allCameras.Length;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; }
        public bool hdr { get => allowHDR; set => allowHDR = value; }
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public int targetDisplay { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect
        {
            get { var r = rect; return new Rect(r.x * Screen.width, r.y * Screen.height, r.width * Screen.width, r.height * Screen.height); }
            set => rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height);
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public float aspect { get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_Aspect = value; }
        float? m_Aspect;
        public void ResetAspect() => m_Aspect = null;
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        Matrix4x4? m_Projection;
        public Matrix4x4 projectionMatrix
        {
            get => m_Projection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => m_Projection = value;
        }
        public void ResetProjectionMatrix() => m_Projection = null;
        /// <summary>
        /// This is always zero here. Unity derives it from how far the camera moved since the last
        /// frame.
        /// </summary>
        public Vector3 velocity => Vector3.zero;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 cam = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(cam.x, cam.y, cam.z, 1);
            if (clip.w == 0) clip.w = 1;
            return new Vector3(clip.x / clip.w * 0.5f + 0.5f, clip.y / clip.w * 0.5f + 0.5f, -cam.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector3 ndc = new Vector3(position.x * 2 - 1, position.y * 2 - 1, 0);
            Matrix4x4 inv = projectionMatrix.inverse;
            Vector3 near = inv.MultiplyPoint(new Vector3(ndc.x, ndc.y, -1));
            Vector3 dir = near.normalized;
            float t = dir.z != 0 ? -position.z / dir.z : 0;
            Vector3 cam = orthographic ? new Vector3(near.x, near.y, -position.z) : dir * t;
            return cameraToWorldMatrix.MultiplyPoint3x4(cam);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); var r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        public Vector3 ScreenToWorldPoint(Vector3 position) { var r = pixelRect; return ViewportToWorldPoint(new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z)); }
        public Vector3 ScreenToViewportPoint(Vector3 position) { var r = pixelRect; return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z); }
        public Vector3 ViewportToScreenPoint(Vector3 position) { var r = pixelRect; return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z); }
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 from = orthographic ? ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane)) : transform.position;
            Vector3 to = ViewportToWorldPoint(new Vector3(position.x, position.y, Math.Max(1f, nearClipPlane)));
            return new Ray(from, orthographic ? transform.forward : to - from);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        /// <summary>
        /// Nothing is drawn, so these calls leave targetTexture and RenderTexture.active as they
        /// were, unlike Unity.
        /// </summary>
        public void Render() { }
        public void RenderWithShader(Shader shader, string replacementTag) { }
        public void SetReplacementShader(Shader shader, string replacementTag) { }
        public void ResetReplacementShader() { }
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; orthographic = other.orthographic;
            orthographicSize = other.orthographicSize; depth = other.depth; cullingMask = other.cullingMask; backgroundColor = other.backgroundColor;
            clearFlags = other.clearFlags; rect = other.rect; targetTexture = other.targetTexture; renderingPath = other.renderingPath;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
    }

    public sealed class FlareLayer : Behaviour { }
    public sealed class Skybox : Behaviour { public Material material { get; set; } }
    public sealed class GUILayer : Behaviour { }
    public sealed class Flare : Object { }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public int cullingMask { get; set; } = -1;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Flare flare { get; set; }
        public LightRenderMode renderMode { get; set; }
        /// <summary>
        /// The layer argument is ignored here, and lights on every layer are returned. Unity
        /// filters the lights by layer.
        /// </summary>
        public static Light[] GetLights(LightType type, int layer) => Runtime.FindObjects(typeof(Light), false).Cast<Light>().Where(l => l.type == type).ToArray();
    }

    public sealed class LensFlare : Behaviour
    {
        public Flare flare { get; set; }
        public float brightness { get; set; } = 1f;
        public float fadeSpeed { get; set; } = 3f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class Projector : Behaviour
    {
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 100f;
        public float fieldOfView { get; set; } = 60f;
        public float aspectRatio { get; set; } = 1f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 10f;
        public int ignoreLayers { get; set; }
        public Material material { get; set; }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool m_Instanced;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Here this only checks enabled and active. In Unity it is true only while some camera
        /// actually sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool castShadows { get => shadowCastingMode != Rendering.ShadowCastingMode.Off; set => shadowCastingMode = value ? Rendering.ShadowCastingMode.On : Rendering.ShadowCastingMode.Off; }
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int lightmapIndex { get; set; } = -1;
        /// <summary>
        /// This is centred on the transform with the lossy scale as its size. Unity gives the
        /// world-space box around the rendered mesh or sprite.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { m_Materials = value == null ? new Material[0] : new[] { value }; m_Instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = value ?? new Material[0]; m_Instanced = false; } }
        /// <summary>The renderer's own copy of its materials, made on first access as the engine does.</summary>
        public Material material
        {
            get { Instance(); return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { m_Materials = value == null ? new Material[0] : new[] { value }; m_Instanced = true; }
        }
        public Material[] materials
        {
            get { Instance(); return (Material[])m_Materials.Clone(); }
            set { m_Materials = value ?? new Material[0]; m_Instanced = true; }
        }
        void Instance()
        {
            if (m_Instanced) return;
            m_Materials = m_Materials.Select(m => m != null ? new Material(m) { name = m.name + " (Instance)" } : null).ToArray();
            m_Instanced = true;
        }
        /// <summary>
        /// Both calls are empty here, so GetPropertyBlock leaves dest unchanged. Unity stores the
        /// block and copies it back into dest.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public float GetFloat(string name) => m_Values.TryGetValue(name, out var v) && v is float f ? f : 0;
        public void Clear() => m_Values.Clear();
        public bool isEmpty => m_Values.Count == 0;
    }

    public class MeshRenderer : Renderer { public Mesh additionalVertexStreams { get; set; } }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } public Transform[] bones { get; set; } = new Transform[0]; public bool updateWhenOffscreen { get; set; } }
    public sealed class BillboardRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2];
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0, 1, 1);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, Math.Max(0, value)); }
        [Obsolete] public int numPositions { get => positionCount; set => positionCount = value; }
        [Obsolete] public void SetVertexCount(int count) => positionCount = count;
        [Obsolete] public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
        [Obsolete] public void SetColors(Color start, Color end) { startColor = start; endColor = end; }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) { m_Positions = (Vector3[])positions.Clone(); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_Positions.Length); Array.Copy(m_Positions, positions, n); return n; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// This is always centred on the origin. In Unity the centre is offset by the pivot, so a
        /// sprite whose pivot is not its centre gets a shifted box.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot * rect.size, pixelsPerUnit = pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Instanced;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Instanced = false; } }
        public Mesh mesh
        {
            get { if (!m_Instanced && m_Mesh != null) { m_Mesh = (Mesh)m_Mesh.CloneAsset(); m_Instanced = true; } else if (m_Mesh == null) { m_Mesh = new Mesh(); m_Instanced = true; } return m_Mesh; }
            set { m_Mesh = value; m_Instanced = true; }
        }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector2[] m_UV = new Vector2[0], m_UV2 = new Vector2[0];
        Color[] m_Colors = new Color[0];
        Color32[] m_Colors32 = new Color32[0];
        Vector4[] m_Tangents = new Vector4[0];
        readonly List<int[]> m_Submeshes = new List<int[]> { new int[0] };
        readonly List<MeshTopology> m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };
        public Mesh() { name = ""; }
        internal override Object CloneAsset()
        {
            var m = new Mesh { name = name + " Instance" };
            m.m_Vertices = (Vector3[])m_Vertices.Clone(); m.m_Normals = (Vector3[])m_Normals.Clone(); m.m_UV = (Vector2[])m_UV.Clone(); m.m_UV2 = (Vector2[])m_UV2.Clone();
            m.m_Colors = (Color[])m_Colors.Clone(); m.m_Colors32 = (Color32[])m_Colors32.Clone(); m.m_Tangents = (Vector4[])m_Tangents.Clone();
            m.m_Submeshes.Clear(); m.m_Submeshes.AddRange(m_Submeshes.Select(s => (int[])s.Clone()));
            m.m_Topologies.Clear(); m.m_Topologies.AddRange(m_Topologies);
            m.bounds = bounds;
            return m;
        }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set { m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set { m_UV = (Vector2[])(value ?? new Vector2[0]).Clone(); } }
        public Vector2[] uv2 { get => (Vector2[])m_UV2.Clone(); set { m_UV2 = (Vector2[])(value ?? new Vector2[0]).Clone(); } }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set { m_Colors = (Color[])(value ?? new Color[0]).Clone(); } }
        /// <summary>
        /// This channel is kept apart from colors. Setting colors32 does not change what colors
        /// returns, whereas in Unity both read and write the same vertex colours. The getter only
        /// falls back to converting colors when colors32 was never set.
        /// </summary>
        public Color32[] colors32 { get => m_Colors32.Length > 0 ? (Color32[])m_Colors32.Clone() : m_Colors.Select(c => (Color32)c).ToArray(); set { m_Colors32 = (Color32[])(value ?? new Color32[0]).Clone(); } }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set { m_Tangents = (Vector4[])(value ?? new Vector4[0]).Clone(); } }
        public int[] triangles { get => m_Submeshes.SelectMany(s => s).ToArray(); set { m_Submeshes.Clear(); m_Submeshes.Add((int[])(value ?? new int[0]).Clone()); m_Topologies.Clear(); m_Topologies.Add(MeshTopology.Triangles); } }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => m_Submeshes.Count;
            set { while (m_Submeshes.Count < value) { m_Submeshes.Add(new int[0]); m_Topologies.Add(MeshTopology.Triangles); } while (m_Submeshes.Count > value && value > 0) { m_Submeshes.RemoveAt(m_Submeshes.Count - 1); m_Topologies.RemoveAt(m_Topologies.Count - 1); } }
        }
        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always true, because UploadMeshData(true) does nothing here. In Unity that call
        /// frees the CPU copy and makes this false.
        /// </summary>
        public bool isReadable => true;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else uv2 = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetTriangles(int[] tris, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); m_Submeshes[submesh] = (int[])tris.Clone(); m_Topologies[submesh] = MeshTopology.Triangles; }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public int[] GetTriangles(int submesh) => (int[])m_Submeshes[submesh].Clone();
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); m_Submeshes[submesh] = (int[])indices.Clone(); m_Topologies[submesh] = topology; }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) { SetIndices(indices, topology, submesh); if (calculateBounds) RecalculateBounds(); }
        public int[] GetIndices(int submesh) => (int[])m_Submeshes[submesh].Clone();
        public MeshTopology GetTopology(int submesh) => m_Topologies[submesh];
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_UV = new Vector2[0]; m_UV2 = new Vector2[0]; m_Colors = new Color[0]; m_Colors32 = new Color32[0]; m_Tangents = new Vector4[0];
            m_Submeshes.Clear(); m_Submeshes.Add(new int[0]); m_Topologies.Clear(); m_Topologies.Add(MeshTopology.Triangles);
            bounds = default;
        }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            var tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = m_Vertices[tris[i]], b = m_Vertices[tris[i + 1]], c = m_Vertices[tris[i + 2]];
                Vector3 f = Vector3.Cross(b - a, c - a);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        /// <summary>
        /// This fills every vertex with zero tangents. Unity computes tangents from the normals and
        /// UVs.
        /// </summary>
        public void RecalculateTangents() { m_Tangents = new Vector4[m_Vertices.Length]; }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        internal static readonly Dictionary<string, object> s_Globals = new Dictionary<string, object>();
        /// <summary>
        /// This never returns null. Unity returns null for a name that has no shader.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name ?? "" };
        /// <summary>
        /// Ids are numbered 1, 2, 3… in the order names are first asked for. The int overloads map
        /// an id back to its name, so an id that did not come from this method becomes the name
        /// "#id".
        /// </summary>
        public static int PropertyToID(string name) { lock (s_Ids) { if (!s_Ids.TryGetValue(name, out var id)) s_Ids[name] = id = s_Ids.Count + 1; return id; } }
        internal static string IdToName(int id) { lock (s_Ids) return s_Ids.FirstOrDefault(kv => kv.Value == id).Key ?? ("#" + id); }
        public bool isSupported => true;
        /// <summary>
        /// Both values are fixed here. In Unity they come from the shader.
        /// </summary>
        public int renderQueue => 2000;
        public int maximumLOD { get; set; } = -1;
        public static int globalMaximumLOD { get; set; } = -1;
        public static void SetGlobalFloat(string name, float value) { lock (s_Globals) s_Globals[name] = value; }
        public static void SetGlobalFloat(int nameID, float value) => SetGlobalFloat(IdToName(nameID), value);
        public static void SetGlobalInt(string name, int value) { lock (s_Globals) s_Globals[name] = (float)value; }
        public static void SetGlobalColor(string name, Color value) { lock (s_Globals) s_Globals[name] = value; }
        public static void SetGlobalColor(int nameID, Color value) => SetGlobalColor(IdToName(nameID), value);
        public static void SetGlobalVector(string name, Vector4 value) { lock (s_Globals) s_Globals[name] = value; }
        public static void SetGlobalVector(int nameID, Vector4 value) => SetGlobalVector(IdToName(nameID), value);
        public static void SetGlobalTexture(string name, Texture value) { lock (s_Globals) s_Globals[name] = value; }
        public static void SetGlobalTexture(int nameID, Texture value) => SetGlobalTexture(IdToName(nameID), value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) { lock (s_Globals) s_Globals[name] = value; }
        public static float GetGlobalFloat(string name) { lock (s_Globals) return s_Globals.TryGetValue(name, out var v) && v is float f ? f : 0; }
        /// <summary>
        /// Global keywords are not stored, so IsKeywordEnabled is false even after EnableKeyword.
        /// Unity keeps them.
        /// </summary>
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
        public static bool IsKeywordEnabled(string keyword) => false;
        public static void WarmupAllShaders() { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.m_Props) m_Props[kv.Key] = kv.Value;
            foreach (var k in source.m_Keywords) m_Keywords.Add(k);
        }
        [Obsolete] public Material(string contents) { shader = Shader.Find(contents); }
        internal override Object CloneAsset() => new Material(this) { name = name + "(Clone)" };

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public int passCount => 1;
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set { m_Keywords.Clear(); foreach (var k in value ?? new string[0]) m_Keywords.Add(k); } }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        T Get<T>(string name, T fallback) { lock (m_Props) return m_Props.TryGetValue(name, out var v) && v is T t ? t : fallback; }
        void Set(string name, object value) { lock (m_Props) m_Props[name] = value; }
        /// <summary>
        /// This is true for any name set on this material, and always for "_Color" and "_MainTex".
        /// Unity answers from the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) { lock (m_Props) return m_Props.ContainsKey(name) || name == "_Color" || name == "_MainTex"; }
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetFloat(int nameID, float value) => Set(Shader.IdToName(nameID), value);
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));
        public void SetInt(string name, int value) => Set(name, (float)value);
        public void SetInt(int nameID, int value) => Set(Shader.IdToName(nameID), (float)value);
        public int GetInt(string name) => (int)Get(name, 0f);
        public void SetInteger(string name, int value) => SetInt(name, value);
        public int GetInteger(string name) => GetInt(name);
        public void SetColor(string name, Color value) => Set(name, value);
        public void SetColor(int nameID, Color value) => Set(Shader.IdToName(nameID), value);
        public Color GetColor(string name) => Get(name, Color.white);
        public Color GetColor(int nameID) => GetColor(Shader.IdToName(nameID));
        public void SetVector(string name, Vector4 value) => Set(name, value);
        public void SetVector(int nameID, Vector4 value) => Set(Shader.IdToName(nameID), value);
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public Vector4 GetVector(int nameID) => GetVector(Shader.IdToName(nameID));
        public void SetTexture(string name, Texture value) => Set(name, value);
        public void SetTexture(int nameID, Texture value) => Set(Shader.IdToName(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.IdToName(nameID));
        public void SetMatrix(string name, Matrix4x4 value) => Set(name, value);
        public void SetMatrix(int nameID, Matrix4x4 value) => Set(Shader.IdToName(nameID), value);
        public Matrix4x4 GetMatrix(string name) => Get(name, Matrix4x4.identity);
        public void SetFloatArray(string name, float[] values) => Set(name, values);
        public void SetFloatArray(string name, List<float> values) => Set(name, values.ToArray());
        public void SetVectorArray(string name, Vector4[] values) => Set(name, values);
        public void SetColorArray(string name, Color[] values) => Set(name, values);
        /// <summary>
        /// Offset and scale are kept under their own keys. SetVector on "_MainTex_ST" therefore
        /// does not move them, while in Unity that vector holds both.
        /// </summary>
        public void SetTextureOffset(string name, Vector2 value) => Set(name + "_ST_offset", value);
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST_offset", Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => Set(name + "_ST_scale", value);
        public Vector2 GetTextureScale(string name) => Get(name + "_ST_scale", Vector2.one);
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public bool SetPass(int pass) => true;
        public void CopyPropertiesFromMaterial(Material mat) { lock (m_Props) foreach (var kv in mat.m_Props) m_Props[kv.Key] = kv.Value; }
        /// <summary>
        /// This leaves the material unchanged. Unity blends the properties of start and end by t.
        /// </summary>
        public void Lerp(Material start, Material end, float t) { }
        /// <summary>
        /// This always gives "" or the default. Unity reads the tag from the shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => "";
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => defaultValue;
        public void SetOverrideTag(string tag, string val) { }
    }

    public abstract class Texture : Object
    {
        protected int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        /// <summary>
        /// Both axes share one setting here, so setting wrapModeU also changes V. In Unity they are
        /// independent.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public Vector2 texelSize => new Vector2(width > 0 ? 1f / width : 0, height > 0 ? 1f / height : 0);
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
        public static int masterTextureLimit { get; set; }
    }

    /// <summary>A texture that keeps its pixels in memory (Color32 per pixel, bottom row first).</summary>
    public sealed class Texture2D : Texture
    {
        Color32[] m_Pixels;
        public TextureFormat format { get; private set; }
        bool m_MipChain;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Init(width, height, textureFormat, mipChain); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        void Init(int w, int h, TextureFormat f, bool mip)
        {
            m_Width = Math.Max(0, w); m_Height = Math.Max(0, h); format = f; m_MipChain = mip;
            m_Pixels = new Color32[m_Width * m_Height];
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = new Color32(205, 205, 205, 255);
        }
        internal override Object CloneAsset()
        {
            var t = new Texture2D(m_Width, m_Height, format, m_MipChain) { name = name + "(Clone)", filterMode = filterMode, wrapMode = wrapMode };
            t.m_Pixels = (Color32[])m_Pixels.Clone();
            return t;
        }
        public override int width { get => m_Width; set => throw new NotSupportedException("Texture2D.width is read only"); }
        public override int height { get => m_Height; set => throw new NotSupportedException("Texture2D.height is read only"); }
        public override int mipmapCount => m_MipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(m_Width, m_Height)), 2)) : 1;
        public bool isReadable => true;
        public bool alphaIsTransparency { get; set; }
        public static Texture2D whiteTexture => Solid(Color.white, "UnityWhite");
        public static Texture2D blackTexture => Solid(Color.black, "UnityBlack");
        public static Texture2D grayTexture => Solid(Color.gray, "UnityGrey");
        public static Texture2D redTexture => Solid(Color.red, "UnityRed");
        public static Texture2D normalTexture => Solid(new Color(0.5f, 0.5f, 1f), "UnityNormalMap");
        static Texture2D Solid(Color c, string n) { var t = new Texture2D(4, 4) { name = n }; t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
            else { x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1); }
            return y * m_Width + x;
        }
        public Color GetPixel(int x, int y) => m_Pixels.Length == 0 ? Color.clear : (Color)m_Pixels[Index(x, y)];
        /// <summary>
        /// No mip levels are kept. Every mipLevel argument reads or writes the full-size pixels,
        /// whereas Unity addresses the given level.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public Color GetPixelBilinear(float u, float v)
        {
            if (m_Pixels.Length == 0) return Color.clear;
            float x = u * m_Width - 0.5f, y = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color b = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.LerpUnclamped(a, b, fy);
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color; }
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);
        public Color[] GetPixels() => m_Pixels.Select(p => (Color)p).ToArray();
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i]; }
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel) => SetPixels(x, y, blockWidth, blockHeight, colors);
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        /// <summary>
        /// This is always four bytes per pixel in R, G, B, A order, whatever the format. Unity
        /// returns the bytes laid out in the texture's own format.
        /// </summary>
        public byte[] GetRawTextureData() { var b = new byte[m_Pixels.Length * 4]; for (int i = 0; i < m_Pixels.Length; i++) { b[i * 4] = m_Pixels[i].r; b[i * 4 + 1] = m_Pixels[i].g; b[i * 4 + 2] = m_Pixels[i].b; b[i * 4 + 3] = m_Pixels[i].a; } return b; }
        public void LoadRawTextureData(byte[] data) { for (int i = 0; i < Math.Min(m_Pixels.Length, data.Length / 4); i++) m_Pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]); }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Resize(int width, int height) { Init(width, height, format, m_MipChain); return true; }
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) { Init(width, height, format, hasMipMap); return true; }
        public bool Reinitialize(int width, int height) => Resize(width, height);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) => Resize(width, height, format, hasMipMap);
        /// <summary>
        /// The format stays as it was. Unity converts the texture to a compressed format here.
        /// </summary>
        public void Compress(bool highQuality) { }
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // Nothing is rendered; the read area becomes the render target's clear colour.
            Color c = RenderTexture.active != null ? RenderTexture.active.m_Clear : Color.black;
            for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, c);
        }
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable) => ImageCodec.Decode(this, data);
        internal void SetDecoded(int w, int h, Color32[] pixels) { Init(w, h, format, m_MipChain); m_Pixels = pixels; }
        public byte[] EncodeToPNG() => ImageCodec.EncodePNG(m_Width, m_Height, m_Pixels);
        /// <summary>
        /// Both overloads return PNG bytes, and quality is ignored. Unity encodes a JPEG.
        /// </summary>
        public byte[] EncodeToJPG() => EncodeToPNG();
        public byte[] EncodeToJPG(int quality) => EncodeToPNG();
        public Rect[] PackTextures(Texture2D[] textures, int padding) => PackTextures(textures, padding, 2048);
        /// <summary>
        /// Textures are laid side by side in one row, cut at maximumAtlasSize. Unity packs them in
        /// two dimensions. For example, widths 64 and 32 with padding 2 give an atlas 98 wide, with
        /// the second texture at x = 66.
        /// </summary>
        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize)
        {
            int w = Math.Min(maximumAtlasSize, textures.Sum(t => t.width + padding));
            int h = Math.Min(maximumAtlasSize, textures.Select(t => t.height).DefaultIfEmpty(1).Max());
            Init(Math.Max(1, w), Math.Max(1, h), format, m_MipChain);
            var rects = new Rect[textures.Length]; int x = 0;
            for (int i = 0; i < textures.Length; i++)
            {
                var t = textures[i];
                SetPixels(x, 0, Math.Min(t.width, m_Width - x), Math.Min(t.height, m_Height), t.GetPixels(0, 0, Math.Min(t.width, m_Width - x), Math.Min(t.height, m_Height)));
                rects[i] = new Rect((float)x / m_Width, 0, (float)t.width / m_Width, (float)t.height / m_Height);
                x += t.width + padding;
            }
            return rects;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadImage(data, markNonReadable);
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();
        public static byte[] EncodeToJPG(this Texture2D tex) => tex.EncodeToJPG();
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => tex.EncodeToJPG(quality);
    }

    /// <summary>Reads image sizes (PNG/JPEG headers) and writes plain uncompressed PNG.</summary>
    static class ImageCodec
    {
        /// <summary>
        /// Only the width and height are read from the PNG or JPEG header, and every pixel becomes
        /// one flat grey. Unity decodes the real pixels and also changes the texture's format.
        /// </summary>
        internal static bool Decode(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            int w = 0, h = 0;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            }
            else if (data[0] == 0xFF && data[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < data.Length)
                {
                    if (data[i] != 0xFF) { i++; continue; }
                    byte marker = data[i + 1];
                    int len = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (data[i + 5] << 8) | data[i + 6];
                        w = (data[i + 7] << 8) | data[i + 8];
                        break;
                    }
                    i += 2 + len;
                }
            }
            if (w <= 0 || h <= 0 || w > 16384 || h > 16384) return false;
            var pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(128, 128, 128, 255);
            tex.SetDecoded(w, h, pixels);
            return true;
        }

        internal static byte[] EncodePNG(int w, int h, Color32[] pixels)
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var ihdr = new byte[13];
                WriteInt(ihdr, 0, w); WriteInt(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
                Chunk(ms, "IHDR", ihdr);
                using (var raw = new MemoryStream())
                {
                    for (int y = h - 1; y >= 0; y--) // PNG rows go top down
                    {
                        raw.WriteByte(0);
                        for (int x = 0; x < w; x++) { var p = pixels[y * w + x]; raw.WriteByte(p.r); raw.WriteByte(p.g); raw.WriteByte(p.b); raw.WriteByte(p.a); }
                    }
                    using (var z = new MemoryStream())
                    {
                        using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true)) raw.WriteTo(zs);
                        Chunk(ms, "IDAT", z.ToArray());
                    }
                }
                Chunk(ms, "IEND", new byte[0]);
                return ms.ToArray();
            }
        }
        static void WriteInt(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; WriteInt(len, 0, data.Length); s.Write(len, 0, 4);
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(t, 0, 4); s.Write(data, 0, data.Length);
            uint crc = Crc(t, 0xFFFFFFFFu); crc = Crc(data, crc) ^ 0xFFFFFFFFu;
            var c = new byte[4]; WriteInt(c, 0, (int)crc); s.Write(c, 0, 4);
        }
        static uint[] s_Table;
        static uint Crc(byte[] data, uint crc)
        {
            if (s_Table == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                s_Table = t;
            }
            foreach (var b in data) crc = s_Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }

    public sealed class Texture3D : Texture
    {
        public int depth { get; }
        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain) { m_Width = width; m_Height = height; this.depth = depth; }
        /// <summary>
        /// The colours are dropped here. Unity keeps them.
        /// </summary>
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    public sealed class Cubemap : Texture
    {
        public Cubemap(int width, TextureFormat format, bool mipChain) { m_Width = m_Height = width; }
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        internal Color m_Clear = Color.black;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { m_Width = width; m_Height = height; this.depth = depth; this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public RenderTexture(RenderTexture other) : this(other.width, other.height, other.depth, other.format) { }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool isPowerOfTwo { get; set; }
        public bool enableRandomWrite { get; set; }
        bool m_Created;
        public bool Create() { m_Created = true; return true; }
        public bool IsCreated() => m_Created;
        public void Release() { m_Created = false; }
        public void DiscardContents() { }
        public void MarkRestoreExpected() { }
        /// <summary>
        /// Each call makes a new texture, and ReleaseTemporary only releases it. Unity hands
        /// textures out from a pool and reuses them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) => new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing };
        public static void ReleaseTemporary(RenderTexture temp) { temp?.Release(); }
    }

    public sealed class WebCamTexture : Texture
    {
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
    }

    /// <summary>Immediate-mode drawing: nothing is rasterised; the state calls keep their bookkeeping.</summary>
    public static class GL
    {
        public const int TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7, LINES = 1, LINE_STRIP = 2;
        static readonly Stack<Matrix4x4> s_Matrices = new Stack<Matrix4x4>();
        static int s_Mode = -1;
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
        public static bool wireframe { get; set; }
        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }
        public static void PushMatrix() => s_Matrices.Push(modelview);
        public static void PopMatrix() { if (s_Matrices.Count > 0) modelview = s_Matrices.Pop(); }
        public static void LoadIdentity() => modelview = Matrix4x4.identity;
        public static void LoadOrtho() => modelview = Matrix4x4.identity;
        public static void LoadPixelMatrix() => modelview = Matrix4x4.identity;
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) => modelview = Matrix4x4.identity;
        public static void LoadProjectionMatrix(Matrix4x4 mat) { }
        public static void MultMatrix(Matrix4x4 m) => modelview = modelview * m;
        public static void Begin(int mode) { s_Mode = mode; }
        public static void End() { s_Mode = -1; }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Color(Color c) { }
        public static void TexCoord(Vector3 v) { }
        public static void TexCoord2(float x, float y) { }
        public static void TexCoord3(float x, float y, float z) { }
        public static void MultiTexCoord2(int unit, float x, float y) { }
        public static void Viewport(Rect pixelRect) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { if (RenderTexture.active != null && clearColor) RenderTexture.active.m_Clear = backgroundColor; }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth) => Clear(clearDepth, clearColor, backgroundColor);
        public static void Flush() { }
        public static void IssuePluginEvent(IntPtr callback, int eventID) { }
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public static class Graphics
    {
        /// <summary>
        /// Nothing is copied here, and RenderTexture.active is left unchanged. Unity draws into
        /// dest and makes it the active target.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
        public static void Blit(Texture source, Material mat) { }
        public static void Blit(Texture source, Material mat, int pass) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        /// <summary>
        /// Nothing is drawn. Instead each call is recorded as a "texture" entry that the `screen`
        /// script command prints. Unity draws the texture.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture) => Record(screenRect, texture);
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) => Record(screenRect, texture);
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat, int pass) => Record(screenRect, texture);
        public static void DrawTexture(Rect screenRect, Texture texture, int leftBorder, int rightBorder, int topBorder, int bottomBorder) => Record(screenRect, texture);
        public static void DrawTexture(Rect screenRect, Texture texture, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Material mat) => Record(screenRect, texture);
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder) => Record(screenRect, texture);
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color) => Record(screenRect, texture);
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Material mat) => Record(screenRect, texture);
        static void Record(Rect r, Texture t) => GUIRecorder.Record("texture", r, t != null ? t.name : "");
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMeshNow(Mesh mesh, Vector3 position, Quaternion rotation) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
        public static RenderBuffer activeColorBuffer => default;
        public static RenderBuffer activeDepthBuffer => default;
    }
    public struct RenderBuffer { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int targetDisplay { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas => isRootCanvas ? this : transform.parent.GetComponentInParent<Canvas>().rootCanvas;
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;
        public bool cull { get; set; }
        public void Clear() { }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        /// <summary>
        /// The camera is ignored, and the world corners are compared directly with the point as if
        /// they were screen pixels. Unity projects the corners through the camera unless the canvas
        /// is a screen-space overlay.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var corners = new Vector3[4]; rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }
        /// <summary>
        /// The camera is ignored, and this never returns false. Unity casts through the camera and
        /// returns false when the point does not hit the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum CameraEvent { BeforeDepthTexture = 0, AfterDepthTexture = 1, BeforeImageEffects = 18, AfterImageEffects = 19, AfterEverything = 20 }
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
    }
}
