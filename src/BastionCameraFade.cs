/*
 * Makes the character's skinned parts see-through for its own siege camera when the view looks
 * through them. Prepare caches padded per-bone boxes for each mesh in bone space. Install hooks
 * CharacterModel.UpdateForCamera through BastionCameraHook, so that Fade receives the native fade,
 * the model and the rig, and its result replaces the fade. Fade casts five view rays against the
 * cached boxes and turns the hits into a target with BastionCameraRules.Opacity. It smooths that
 * target per rig with BastionCameraFadeState when present and never returns more than the native
 * value.
 */
using System;
using System.Collections.Generic;
using MonoMod.Cil;
using RoR2;
using UnityEngine;

namespace IvoryBastion;

/// <summary>Fades only Seraph's native skinned parts for the siege operator.</summary>
internal static class BastionCameraFade
{
    private struct PartBounds
    {
        internal int Bone;
        internal Vector3 Minimum;
        internal Vector3 Maximum;
    }

    private static readonly Dictionary<Mesh, PartBounds[]> parts = new();

    internal static void Prepare(Mesh mesh, Vector3[] vertices, BoneWeight[] weights, Matrix4x4[] bind)
    {
        // Only the first call for a mesh builds boxes; later calls with the same mesh are ignored.
        if (parts.ContainsKey(mesh)) return;
        var minimum = new Vector3[bind.Length];
        var maximum = new Vector3[bind.Length];
        var used = new bool[bind.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            int bone = weights[i].boneIndex0;
            var point = bind[bone].MultiplyPoint3x4(vertices[i]);
            if (!used[bone]) { minimum[bone] = maximum[bone] = point; used[bone] = true; }
            else { minimum[bone] = Vector3.Min(minimum[bone], point); maximum[bone] = Vector3.Max(maximum[bone], point); }
        }

        var list = new List<PartBounds>();
        for (int i = 0; i < bind.Length; i++)
            if (used[i])
                list.Add(new PartBounds { Bone = i, Minimum = minimum[i] - Vector3.one * .015f,
                    Maximum = maximum[i] + Vector3.one * .015f });
        parts.Add(mesh, list.ToArray());
    }

    internal static void Install() => IL.RoR2.CharacterModel.UpdateForCamera += Hook;
    internal static void Remove() => IL.RoR2.CharacterModel.UpdateForCamera -= Hook;

    private static void Hook(ILContext context) => BastionCameraHook.Apply(context, cursor =>
        cursor.EmitDelegate<Func<float, CharacterModel, CameraRigController, float>>(Fade));

    private static float Fade(float native, CharacterModel model, CameraRigController rig)
    {
        // The native fade is returned unchanged unless this rig follows this very body and has a
        // scene camera.
        if (!model.body || !rig || rig.targetBody != model.body || !rig.sceneCam) return native;
        var owner = model.body.GetComponent<BastionController>();
        if (!owner || !owner.Alive || !owner.Sieged) return native;

        // Cast five rays from the camera through the bone boxes of the first mapped renderer,
        // skipping the halo and radar.
        var camera = rig.sceneCam;
        var cameraTransform = camera.transform;
        var centre = cameraTransform.forward;
        // The side rays are offset 0.015 of the viewport from the centre in each direction.
        var left = camera.ViewportPointToRay(new Vector3(.485f, .5f)).direction;
        var right = camera.ViewportPointToRay(new Vector3(.515f, .5f)).direction;
        var low = camera.ViewportPointToRay(new Vector3(.5f, .485f)).direction;
        var high = camera.ViewportPointToRay(new Vector3(.5f, .515f)).direction;
        float nearest = float.PositiveInfinity;
        int hits = 0;
        foreach (var info in model.baseRendererInfos)
        {
            if (info.renderer is not SkinnedMeshRenderer renderer || !renderer || !renderer.gameObject.activeInHierarchy ||
                !parts.TryGetValue(renderer.sharedMesh, out var bounds)) continue;
            var bones = renderer.bones;
            foreach (var bounded in bounds)
            {
                var bone = bones[bounded.Bone];
                if (!bone || bone.name == "halo" || bone.name == "radar") continue;
                var toBone = bone.worldToLocalMatrix;
                var origin = toBone.MultiplyPoint3x4(cameraTransform.position);
                for (int ray = 0; ray < 5; ray++)
                {
                    var direction = ray == 0 ? centre : ray == 1 ? left : ray == 2 ? right :
                        ray == 3 ? low : high;
                    if (BastionCameraRules.RayBox(origin, toBone.MultiplyVector(direction),
                        bounded.Minimum, bounded.Maximum, out float hitDistance))
                    { hits |= 1 << ray; nearest = Mathf.Min(nearest, hitDistance); }
                }
            }
            // Only the first renderer with cached boxes is tested.
            break;
        }

        // The forward vector's y component serves as the upward aim.
        float target = BastionCameraRules.Opacity(true, hits != 0, nearest, centre.y,
            BastionCameraRules.Coverage(hits));
        var state = model.GetComponent<BastionCameraFadeState>();
        // Taking the minimum means this hook can only lower the native fade, never raise it.
        return Mathf.Min(native, state ? state.Resolve(rig, target) : target);
    }
}
