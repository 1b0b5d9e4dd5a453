/*
 * Builds a level-of-detail set from a list of meshes. Each mesh gets a child skinned renderer, and
 * all of them share the same bones, root bone, material and fixed local bounds. An LODGroup on the
 * root then switches between them. The renderers are returned in the same order as levels.
 */
using UnityEngine;

namespace IvoryBastion
{
    internal static class BastionMeshDetail
    {
        internal static SkinnedMeshRenderer[] Create(GameObject root, Mesh[] levels,
            Transform[] bones, Material material, Bounds bounds)
        {
            var renderers = new SkinnedMeshRenderer[levels.Length];
            var lods = new LOD[levels.Length];
            for (int i = 0; i < levels.Length; i++)
            {
                var member = new GameObject(levels[i].name + "_Reconstructed");
                member.transform.SetParent(root.transform, false);
                var r = member.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = levels[i]; r.bones = bones; r.rootBone = bones[0];
                r.quality = SkinQuality.Bone4; r.updateWhenOffscreen = false;
                r.localBounds = bounds; r.sharedMaterial = material; renderers[i] = r;
                // Levels switch at screen heights of 16% and 4.5%. Index 2 and later use 0, so the
                // last level stays visible at any size.
                lods[i] = new LOD(i == 0 ? .16f : i == 1 ? .045f : 0f, new[] { r });
            }
            var group = root.AddComponent<LODGroup>(); group.fadeMode = LODFadeMode.None;
            group.animateCrossFading = false; group.SetLODs(lods);
            group.localReferencePoint = levels[0].bounds.center;
            // The group's size and reference point come from level 0's mesh bounds. bones[0] is
            // used as the root bone, so bones must not be empty.
            group.size = Mathf.Max(levels[0].bounds.size.x, levels[0].bounds.size.y);
            return renderers;
        }
    }
}
