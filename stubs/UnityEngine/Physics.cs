// Stand-in for the engine's (UnityEngine) physics queries and camera: colliders the host places, rays, casts.
using System;
namespace UnityEngine {
public partial struct RaycastHit { }
}
