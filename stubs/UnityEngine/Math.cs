// Stand-in for the engine's (UnityEngine) maths types: vectors, quaternions, matrices, colours, curves.
using System;
namespace UnityEngine {
public partial struct Vector2 { }
public partial struct Vector3 { }
public partial struct Vector4 { }
public partial struct Quaternion { }
public partial struct Matrix4x4 { }
public partial struct Color { }
public partial struct Color32 { }
public partial struct Bounds { }
public partial struct Ray { }
public partial struct Rect { }
public partial class AnimationCurve { }
public partial class Gradient { }
public partial struct GradientColorKey { }
public partial struct GradientAlphaKey { }
}
