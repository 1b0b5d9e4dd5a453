using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace IvoryBastion;

/// <summary>Smooths the siege fade separately for each camera rig.</summary>
internal sealed class BastionCameraFadeState : MonoBehaviour
{
    private sealed class View
    {
        internal int Frame = -1;
        internal float Opacity = 1;
    }

    private readonly Dictionary<CameraRigController, View> views = new();

    internal float Resolve(CameraRigController rig, float target)
    {
        // State is kept per rig, so two cameras on the same model fade independently.
        if (!views.TryGetValue(rig, out var view)) views.Add(rig, view = new View());
        int frame = Time.frameCount;
        // Several calls in one frame advance the fade only once.
        if (view.Frame != frame)
        {
            // A rig that missed a frame starts again from opaque.
            if (view.Frame < frame - 1) view.Opacity = 1;
            view.Opacity = BastionCameraRules.Approach(view.Opacity, target, Time.unscaledDeltaTime);
            view.Frame = frame;
        }
        return view.Opacity;
    }
}
