/*
 * Plays a short reactor-ignition effect on a body as its mobile form powers up. Create attaches
 * the component to a body or reuses the one already there, links it to the body's
 * BastionController and resets its clock. The first LateUpdate builds a root object holding four
 * link lines, five ring lines and a dynamic feather mesh, all tied to four wing or vane bones.
 * Each later frame advances the age, reads charge and release curves from BastionChoreography, and
 * rewrites the positions, widths, colours and vertices. The component removes itself once the
 * owner dies or sieges, a bone is lost, or the age reaches 1.3, and OnDestroy frees the root and
 * mesh.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace IvoryBastion;

/// <summary>Draws the reactor ignition links, feathers and rings while the mobile form powers up.</summary>
[DefaultExecutionOrder(12200)]
public sealed class BastionBlueShiftVisual : MonoBehaviour
{
    /// <summary>
    /// These are scratch buffers for four petals times two layers times four corners, rewritten
    /// every frame at index petal*8 + layer*4 + corner and then handed to the mesh.
    /// </summary>
    private readonly Vector3[] vertices = new Vector3[32];
    private readonly Color[] colours = new Color[32];
    private BastionController owner;
    private Transform[] petals;
    private GameObject root;
    private LineRenderer[] links;
    private LineRenderer[] rings;
    private Mesh featherMesh;
    private float age;

    internal static void Create(CharacterBody body)
    {
        // The effect is skipped in batch mode and for a missing body. Calling Create again on a
        // body that already has the effect restarts it at age zero instead of adding a second
        // component.
        if (Application.isBatchMode || !body) return;
        var visual = body.GetComponent<BastionBlueShiftVisual>();
        if (!visual) visual = body.gameObject.AddComponent<BastionBlueShiftVisual>();
        visual.owner = body.GetComponent<BastionController>();
        visual.age = 0;
    }

    private bool Build()
    {
        if (!owner || !owner.Model) return false;
        petals = owner.Model.MobileBones
            .Where(b => b.name.StartsWith("wing_") || b.name.StartsWith("vane_")).ToArray();
        // Exactly four matching bones are required; any other count makes Build fail, and
        // LateUpdate then removes the component. Their order in MobileBones sets the release
        // stagger.
        if (petals.Length != 4) return false;
        root = new GameObject("Seraph Blue Shift reactor ignition");
        links = new LineRenderer[4];
        rings = new LineRenderer[5];
        for (int i = 0; i < 4; i++)
        {
            links[i] = BastionFx.Line(root.transform, 3, .025f, BastionModel.Blue, true);
            links[i].widthCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(.6f, 1), new Keyframe(1, .25f));
        }
        // Ring 0 has 7 points so that its last point repeats its first, closing a hexagon. Rings 1
        // to 4 are open 17-point arcs.
        for (int i = 0; i < 5; i++)
            rings[i] = BastionFx.Line(root.transform, i == 0 ? 7 : 17, .035f,
                i == 0 ? BastionModel.White : BastionModel.Blue, true);
        featherMesh = new Mesh { name = "Seraph power release feathers" };
        featherMesh.MarkDynamic();
        featherMesh.vertices = vertices;
        var triangles = new int[48];
        // The mesh has eight quads, one per petal layer, each split into two triangles that share
        // corners 0 and 2. For example, quad 1 gives (4,5,6) and (4,6,7).
        for (int i = 0; i < 8; i++)
        {
            int v = i * 6, p = i * 4;
            triangles[v] = p; triangles[v + 1] = p + 1; triangles[v + 2] = p + 2;
            triangles[v + 3] = p; triangles[v + 4] = p + 2; triangles[v + 5] = p + 3;
        }
        featherMesh.triangles = triangles;
        root.AddComponent<MeshFilter>().sharedMesh = featherMesh;
        var renderer = root.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = BastionMissileFx.Glow;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        return true;
    }

    private void LateUpdate()
    {
        if (!owner || !owner.Alive || owner.Sieged || age >= 1.3f)
        { Destroy(this); return; }
        // The effect is built lazily on its first frame, once the owner is known to be valid; a
        // failed build removes the component.
        if (!root && !Build()) { Destroy(this); return; }
        var model = owner.Model;
        if (!model || petals.Any(p => !p)) { Destroy(this); return; }
        age += Time.deltaTime;
        float charge = BastionChoreography.PowerCharge(age), release = BastionChoreography.PowerRelease(age);
        var body = model.Mobile;
        Vector3 nose = body.TransformPoint(new Vector3(0, 1.12f, -.23f));
        var right = body.right; var up = body.up; var back = -body.forward;
        for (int i = 0; i < 4; i++)
        {
            Vector3 rootPoint = petals[i].TransformPoint(new Vector3(0, 0, -.04f));
            Vector3 tip = BastionThrusterVisual.PetalTip(petals[i]) + back * .025f;
            Vector3 axis = (tip - rootPoint).normalized;
            // Side lies across the petal and the back direction. When the petal axis is nearly
            // parallel to back, the cross product is near zero, so the body's up axis is used
            // instead.
            Vector3 side = Vector3.Cross(back, axis);
            if (side.sqrMagnitude < .001f) side = Vector3.Cross(body.up, axis);
            side = side.normalized;
            // Each petal's release lags by 0.025 per index, so petal 3 trails petal 0 by 0.075.
            float localRelease = BastionChoreography.PowerRelease(age - i * .025f);
            var primary = BastionModel.Blue;
            primary.a = charge * .85f + localRelease * .55f;
            var secondary = BastionModel.White;
            secondary.a = charge * .35f + localRelease * .9f;
            links[i].startColor = primary; links[i].endColor = secondary;
            links[i].widthMultiplier = .022f + charge * .035f + localRelease * .026f;
            // Each link grows out of its root: u = 0 collapses all three points onto the root, and
            // u = 1 puts the middle point halfway and the end point on the tip.
            float u = Mathf.Clamp01(charge + release);
            links[i].SetPosition(0, rootPoint);
            links[i].SetPosition(1, Vector3.Lerp(rootPoint, tip, u * .5f));
            links[i].SetPosition(2, Vector3.Lerp(rootPoint, tip, u));
            for (int layer = 0; layer < 2; layer++)
            for (int v = 0; v < 4; v++)
            {
                int index = i * 8 + layer * 4 + v;
                vertices[index] = BastionEffectGeometry.Feather(rootPoint, tip, side, localRelease, layer, v)
                    + back * layer * .005f;
                // Corner 0 is fully transparent, corner 2 is the brightest at 0.9 and the other
                // two corners are 0.55, all scaled by the petal's release.
                float fade = v == 2 ? .9f : v == 0 ? 0 : .55f;
                colours[index] = layer == 0
                    ? new Color(.08f, .38f, 1, localRelease * fade)
                    : new Color(.68f, .94f, 1, localRelease * fade);
            }
        }
        featherMesh.vertices = vertices;
        featherMesh.colors = colours;
        // Bounds are recomputed because the vertices move every frame; stale bounds could cull the
        // feathers.
        featherMesh.RecalculateBounds();
        for (int i = 0; i < rings.Length; i++)
        {
            // Ring 0 grows with both curves; for example, charge 1 and release 0 give 0.14 + 0.12
            // = 0.26. The arcs expand with Stage over ages 0.26 to 1.15.
            float radius = i == 0
                ? .14f + charge * .12f + release * .22f
                : .24f + BastionChoreography.Stage(age, .26f, 1.15f) * .92f;
            var colour = i == 0 ? BastionModel.White : BastionModel.Blue;
            colour.a = i == 0 ? charge * .9f + release * .48f : release * .65f;
            rings[i].startColor = rings[i].endColor = colour;
            rings[i].widthMultiplier = i == 0 ? .035f : .04f + release * .02f;
            int count = rings[i].positionCount;
            for (int point = 0; point < count; point++)
            {
                // Ring 0 steps one sixth of a turn per point, offset by 30 degrees. Arc i is
                // centred at (i-1) times 90 degrees (right, up, left, down) and spans 1.12 radians
                // across its 17 points.
                float angle = i == 0 ? point / 6f * Mathf.PI * 2 + .5235988f : (i - 1) * Mathf.PI * .5f + (point / 16f - .5f) * 1.12f;
                // Every ring is centred behind the nose point, 0.08 back and up to 0.05 further as
                // release rises.
                rings[i].SetPosition(point, nose + back * (.08f + release * .05f)
                    + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius);
            }
        }
    }
    private void OnDestroy()
    {
        // Every exit path ends in Destroy(this), so the objects made by Build are freed here.
        if (root) Destroy(root);
        if (featherMesh) Destroy(featherMesh);
    }
}
