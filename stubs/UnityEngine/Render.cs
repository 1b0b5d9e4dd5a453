// Stand-in for the engine's (UnityEngine) rendering data: meshes, materials, shaders, renderers, lights, textures, sprites, LODs.
// Nothing is drawn; each type only holds what is set on it (meshes also compute bounds and normals).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
namespace UnityEngine {
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
public enum SkinQuality { Auto, Bone2 = 2, Bone4 }
public enum LightType { Point = 2 }
public enum LightShadows { None }
public enum LODFadeMode { None }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Bilinear = 1, Trilinear }
public enum TextureFormat { RGBA32 = 4 }
public partial struct BoneWeight { public int boneIndex0, boneIndex1, boneIndex2, boneIndex3; public float weight0, weight1, weight2, weight3; }
public partial class Mesh : Object {
    Vector3[] verts = new Vector3[0], norms = new Vector3[0]; Vector2[] uvs = new Vector2[0];
    Color[] cols = new Color[0]; BoneWeight[] weights = new BoneWeight[0]; Matrix4x4[] binds = new Matrix4x4[0];
    readonly List<int[]> subs = new List<int[]> { new int[0] };
    internal bool dynamic;
    public IndexFormat indexFormat;
    public Bounds bounds { get; set; }
    static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
    public Vector3[] vertices { get => Copy(verts); set => verts = Copy(value); }
    public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
    public Vector2[] uv { get => Copy(uvs); set => uvs = Copy(value); }
    public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
    public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
    public Matrix4x4[] bindposes { get => Copy(binds); set => binds = Copy(value); }
    // Setting triangles replaces every submesh with one, as the engine does.
    public int[] triangles { get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
        set { subs.Clear(); subs.Add(Copy(value)); RecalculateBounds(); } }
    public void Clear() { verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; cols = new Color[0]; weights = new BoneWeight[0]; subs.Clear(); subs.Add(new int[0]); }
    public void MarkDynamic() => dynamic = true;
    public void RecalculateBounds() {
        if (verts.Length == 0) { bounds = new Bounds(); return; }
        Vector3 lo = verts[0], hi = verts[0]; foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
        var b = new Bounds(); b.SetMinMax(lo, hi); bounds = b; }
    // Area-weighted face normals summed per vertex.
    public void RecalculateNormals() {
        var n = new Vector3[verts.Length]; var t = triangles;
        for (int i = 0; i + 2 < t.Length; i += 3) { var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]); n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f; }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized; norms = n; }
    /// <summary>
    /// Unity fills the mesh's tangents from its normals and UVs here; this stub leaves them
    /// untouched.
    /// </summary>
    public void RecalculateTangents() { } // no caller reads tangents back
}
public partial class Shader : Object {
    /// <summary>
    /// Unity's Shader.Find returns null for a name it cannot find. This stub makes a shader for any
    /// new name and caches it here, so a null check after Find never fires.
    /// </summary>
    static readonly Dictionary<string, Shader> named = new Dictionary<string, Shader>();
    // Every named shader exists here; the stand-in has no shader files to miss.
    public static Shader Find(string name) { if (!named.TryGetValue(name, out var s)) { s = new Shader { name = name }; named[name] = s; } return s; }
}
public partial class Material : Object {
    internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
    internal readonly List<string> keywords = new List<string>();
    int queue = -1;
    public Shader shader;
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source) { shader = source.shader; name = source.name; queue = source.queue; foreach (var kv in source.values) values[kv.Key] = kv.Value; keywords.AddRange(source.keywords); }
    // -1 means the shader's queue (geometry, 2000).
    public int renderQueue { get => queue < 0 ? 2000 : queue; set => queue = value; }
    public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); } public void DisableKeyword(string k) => keywords.Remove(k);
    // The stand-in shader has a slot for every property, so the mod's guarded settings all land.
    public bool HasProperty(string name) => true;
    public void SetFloat(string n, float v) => values[n] = v;
    public void SetColor(string n, Color v) => values[n] = v;
    public void SetTexture(string n, Texture v) => values[n] = v;
    public Color color { set => SetColor("_Color", value); } // src only sets it
}
public sealed partial class MaterialPropertyBlock {
    internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public void SetFloat(string n, float v) => values[n] = v;
    public void SetColor(string n, Color v) => values[n] = v;
}
public partial class Renderer : Component {
    Material[] shared = new Material[0];
    internal readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    public bool enabled = true, receiveShadows = true;
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
    public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
    public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set => shared = new[] { value }; }
    public void SetPropertyBlock(MaterialPropertyBlock p) { block.values.Clear(); foreach (var kv in p.values) block.values[kv.Key] = kv.Value; }
    public void GetPropertyBlock(MaterialPropertyBlock p) { p.values.Clear(); foreach (var kv in block.values) p.values[kv.Key] = kv.Value; }
}
public partial class MeshRenderer : Renderer { }
public partial class MeshFilter : Component { public Mesh sharedMesh; }
public partial class SkinnedMeshRenderer : Renderer {
    public Mesh sharedMesh; public Transform[] bones = new Transform[0]; public Transform rootBone;
    public SkinQuality quality; public bool updateWhenOffscreen; public Bounds localBounds { get; set; }
}
public partial class SpriteRenderer : Renderer { public Color color = Color.white; }
public partial class LineRenderer : Renderer {
    Vector3[] points = new Vector3[0];
    public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
    public void SetPosition(int i, Vector3 p) => points[i] = p;
    public void SetPositions(Vector3[] p) { for (int i = 0; i < p.Length && i < points.Length; i++) points[i] = p[i]; }
    public Color startColor = Color.white, endColor = Color.white;
    public float widthMultiplier = 1f; public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
    public bool useWorldSpace = true; public int numCapVertices;
}
public partial class TrailRenderer : Renderer {
    public float time = 5f, minVertexDistance = .1f, widthMultiplier = 1f; public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
    public Gradient colorGradient = new Gradient(); public bool emitting = true, autodestruct; public int numCapVertices, numCornerVertices;
    public void Clear() { } // no trail points are kept, so there is nothing to drop
}
public partial class Light : Behaviour {
    public LightType type = LightType.Point; public Color color = Color.white; public float intensity = 1f, range = 10f; public LightShadows shadows;
}
public partial struct LOD {
    public float screenRelativeTransitionHeight, fadeTransitionWidth; public Renderer[] renderers;
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
}
public partial class LODGroup : Component {
    LOD[] lods = new LOD[0];
    public bool enabled = true, animateCrossFading; public LODFadeMode fadeMode; public Vector3 localReferencePoint; public float size = 1f;
    public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
}
public partial class Texture : Object {
    public int width, height, anisoLevel = 1; public TextureWrapMode wrapMode; public FilterMode filterMode = FilterMode.Bilinear;
}
public partial class Texture2D : Texture {
    Color[] pixels; static Texture2D white;
    public TextureFormat format; public bool isReadable = true; internal bool mipChain;
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; this.format = format; this.mipChain = mipChain; pixels = new Color[width * height]; }
    public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; Array.Fill(white.pixels, Color.white); } return white; } }
    internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    public void SetPixels(Color[] c) { if (c.Length != width * height) throw new ArgumentException("Array size must be width*height"); pixels = (Color[])c.Clone(); }
    /// <summary>
    /// Unity uploads the pixels to the GPU and, when asked, rebuilds the mipmaps. Here neither
    /// happens, and only the readable flag can change.
    /// </summary>
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
}
public static partial class ImageConversion {
    // Takes the size from the PNG's IHDR chunk (big-endian width and height after the 8-byte signature and chunk header).
    public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) {
        // Unity also decodes JPG data and fills the texture's pixels. This stub returns false for
        // anything without a PNG header, and on success it only resizes the texture and leaves its
        // pixels blank.
        if (tex == null || data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G'
            || data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R') return false;
        int BE(int o) => data[o] << 24 | data[o + 1] << 16 | data[o + 2] << 8 | data[o + 3];
        tex.Resize(BE(16), BE(20)); if (markNonReadable) tex.isReadable = false; return true; }
    public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
}
public partial class Sprite : Object {
    public Texture2D texture; public Rect rect; public Vector2 pivot; public float pixelsPerUnit = 100f;
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
        new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture?.name };
}
}
namespace UnityEngine.Rendering {
public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
public enum CullMode { Off, Back = 2 }
public enum IndexFormat { UInt16, UInt32 }
public enum LightProbeUsage { Off, BlendProbes }
public enum ReflectionProbeUsage { Off, BlendProbes }
public enum ShadowCastingMode { Off, On }
}
