// Stand-in for the engine's (UnityEngine) object model and frame loop: objects, components, transforms, time, input.
using System;
namespace UnityEngine {
public partial class Object { }
public sealed partial class GameObject : Object { }
public partial class Component : Object { }
public partial class Behaviour : Component { }
public partial class MonoBehaviour : Behaviour { }
public partial class Transform : Component { }
public partial class ScriptableObject : Object { }
[AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrderAttribute : Attribute { public int order; public DefaultExecutionOrderAttribute(int order) { this.order = order; } }
}
namespace UnityEngine.AddressableAssets { }
