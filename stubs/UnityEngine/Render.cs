// Stand-in for the engine's (UnityEngine) rendering data: meshes, materials, renderers, particles, lights, textures.
// Nothing is drawn; each type only holds what is set on it.
using System;
namespace UnityEngine {
public partial class Mesh : Object { }
public partial class Material : Object { }
public partial class Renderer : Component { }
public partial class SkinnedMeshRenderer : Renderer { }
public partial class LineRenderer : Renderer { }
public partial class TrailRenderer : Renderer { }
public partial class ParticleSystem : Component { public partial struct Particle { } }
public partial class Light : Behaviour { }
public partial class Texture : Object { }
public partial class Texture2D : Texture { }
public partial class Sprite : Object { }
public sealed partial class MaterialPropertyBlock { }
public partial struct BoneWeight { }
public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
namespace UnityEngine.Rendering {
public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
public enum CullMode { Off, Front, Back }
public enum IndexFormat { UInt16, UInt32 }
public enum LightProbeUsage { Off, BlendProbes }
public enum ReflectionProbeUsage { Off, BlendProbes }
public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
