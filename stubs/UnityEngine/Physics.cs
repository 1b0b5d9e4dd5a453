// Stand-in for the engine's (UnityEngine) physics queries and camera: colliders the host places, rays, casts.
// No simulation: queries test rays, spheres and capsules against the live colliders' shapes, filtered by layer mask.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine {
public enum QueryTriggerInteraction { UseGlobal, Ignore }
public enum ForceMode { Force, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
public partial struct RaycastHit { public Vector3 point, normal; public float distance; public Collider collider; }
public partial class Collider : Component {
    internal static readonly List<Collider> live = new();
    public Collider() { live.Add(this); }
    public bool enabled = true; public bool isTrigger;
    // Every shape is a box (centre, rotation, half extents) rounded by a radius: a box has radius 0, a sphere no extents,
    // a capsule extents along its axis only.
    internal virtual void Shape(out Vector3 c, out Quaternion q, out Vector3 h, out float r) { c = transform.position; q = transform.rotation; h = Vector3.zero; r = 0; }
    public Bounds bounds { get {
        Shape(out var c, out var q, out var h, out var r); var b = new Bounds(c, Vector3.zero);
        for (int i = 0; i < 8; i++) b.Encapsulate(c + q * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
        b.Expand(2 * r); return b; } }
    // Distance from a point to the shape grown by `extra` (negative inside).
    internal float Distance(Vector3 p, float extra) { Shape(out var c, out var q, out var h, out var r); return BoxDistance(Quaternion.Inverse(q) * (p - c), h) - r - extra; }
    static float BoxDistance(Vector3 l, Vector3 h) {
        var d = new Vector3(Math.Abs(l.x) - h.x, Math.Abs(l.y) - h.y, Math.Abs(l.z) - h.z);
        return Vector3.Max(d, Vector3.zero).magnitude + Math.Min(Math.Max(d.x, Math.Max(d.y, d.z)), 0f);
    }
    // Sweep of a sphere of radius `extra` (0 for a ray) along a unit direction: slab entry into the box grown by the radii,
    // then sphere tracing on the exact distance for the rounded edges.
    internal bool Cast(Vector3 o, Vector3 dir, float max, float extra, out RaycastHit hit) {
        hit = default; Shape(out var c, out var q, out var h, out var r); float grow = r + extra; var iq = Quaternion.Inverse(q);
        var lo = iq * (o - c); var ld = iq * dir; if (BoxDistance(lo, h) - grow <= 0f) return false;
        float t0 = 0f, t1 = max; int axis = -1;
        for (int i = 0; i < 3; i++) {
            float e = h[i] + grow;
            if (Math.Abs(ld[i]) < 1e-9f) { if (Math.Abs(lo[i]) > e) return false; continue; }
            float a = (-e - lo[i]) / ld[i], b = (e - lo[i]) / ld[i]; if (a > b) (a, b) = (b, a);
            if (a > t0) { t0 = a; axis = i; } if (b < t1) t1 = b; if (t0 > t1) return false;
        }
        float t = t0;
        for (int step = 0; step < 64; step++) {
            float d = BoxDistance(lo + ld * t, h) - grow; if (d < 1e-4f) break;
            t += d; if (t > t1) return false;
        }
        var lp = lo + ld * t; var inner = lp - Vector3.Max(-h, Vector3.Min(h, lp)); Vector3 n;
        if (inner.sqrMagnitude > 1e-8f) n = inner.normalized;
        else { n = Vector3.zero; if (axis >= 0) n[axis] = -Math.Sign(ld[axis]); else n = -ld; }
        var wn = q * n; hit = new RaycastHit { distance = t, normal = wn, point = o + dir * t - wn * extra, collider = this }; return true;
    }
    internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
}
public partial class BoxCollider : Collider {
    public Vector3 center, size = Vector3.one;
    internal override void Shape(out Vector3 c, out Quaternion q, out Vector3 h, out float r) { c = transform.TransformPoint(center); q = transform.rotation; h = Abs(Vector3.Scale(transform.lossyScale, size)) * .5f; r = 0; }
}
public partial class SphereCollider : Collider {
    public Vector3 center; public float radius = .5f;
    internal override void Shape(out Vector3 c, out Quaternion q, out Vector3 h, out float r) {
        var s = Abs(transform.lossyScale); c = transform.TransformPoint(center); q = transform.rotation; h = Vector3.zero; r = radius * Math.Max(s.x, Math.Max(s.y, s.z));
    }
}
public partial class CapsuleCollider : Collider {
    public Vector3 center; public float radius = .5f, height = 2f; public int direction = 1;
    internal override void Shape(out Vector3 c, out Quaternion q, out Vector3 h, out float r) {
        var s = Abs(transform.lossyScale); c = transform.TransformPoint(center); q = transform.rotation; h = Vector3.zero;
        r = radius * Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]); h[direction] = Math.Max(0f, height * s[direction] * .5f - r);
    }
}
public partial class Rigidbody : Component {
    public Vector3 velocity; public float mass = 1f; public bool useGravity = true;
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) {
        velocity += mode switch { ForceMode.VelocityChange => force, ForceMode.Impulse => force / mass,
            ForceMode.Acceleration => force * Time.fixedDeltaTime, _ => force * Time.fixedDeltaTime / mass };
    }
}
public static partial class Physics {
    public const int DefaultRaycastLayers = -5;
    static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) {
        Collider.live.RemoveAll(c => c.destroyed);
        return Collider.live.Where(c => c.enabled && c.go.Live && (mask & (1 << c.go.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
    }
    // The nearest hit of a ray (radius 0) or a sphere swept along the direction; on a tie the earlier collider.
    static bool Sweep(Vector3 o, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q, out RaycastHit hit) {
        hit = default; bool any = false; var d = dir.normalized; if (d == Vector3.zero) return false;
        foreach (var c in Candidates(mask, q)) if (c.Cast(o, d, max, radius, out var h) && (!any || h.distance < hit.distance)) { hit = h; any = true; }
        return any;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);
    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Candidates(layerMask, queryTriggerInteraction).Any(c => c.Distance(position, radius) <= 0f);
    // The distance to a convex shape along a segment is convex in the segment parameter, so a ternary search finds its minimum.
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Candidates(layerMask, queryTriggerInteraction).Any(c => {
            float a = 0, b = 1; for (int i = 0; i < 40; i++) { float m1 = a + (b - a) / 3, m2 = b - (b - a) / 3;
                if (c.Distance(Vector3.Lerp(start, end, m1), radius) < c.Distance(Vector3.Lerp(start, end, m2), radius)) b = m2; else a = m1; }
            return c.Distance(Vector3.Lerp(start, end, (a + b) / 2), radius) <= 0f; });
}
// Camera: projection from its transform (no drawing). main is the first live camera tagged MainCamera, else the first live one.
public partial class Camera : Behaviour {
    public float fieldOfView = 60f, aspect = 16f / 9f, nearClipPlane = .3f;
    public static Camera main { get { Camera first = null;
        foreach (var c in EngineLoop.all) if (c is Camera cam && cam.isActiveAndEnabled) { if (cam.go.tag == "MainCamera") return cam; first ??= cam; }
        return first; } }
    public Ray ViewportPointToRay(Vector3 p) {
        float ty = (float)Math.Tan(fieldOfView * Math.PI / 360.0); var local = new Vector3((2 * p.x - 1) * ty * aspect, (2 * p.y - 1) * ty, 1f);
        var dir = transform.rotation * local; return new Ray(transform.position + dir * nearClipPlane, dir);
    }
}
}
