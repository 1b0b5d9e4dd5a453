/*
 * Holds plain pose data in System.Numerics vectors. BastionPoseInput carries one frame's animation
 * inputs, with Unfold defaulting to 1 and PowerAge to -1. BastionPoseFrame maps bone names to
 * joint rotation and offset, plus a whole-frame scale, rotation and offset.
 */
using System.Numerics;

namespace IvoryBastion;

/// <summary>Per-frame input for a pose.</summary>
internal sealed class BastionPoseInput
{
    public float Time, Forward, Strafe, Vertical, Brake, Turn, Pitch, Aim, Boost, HaloPhase;
    public float LeftKick, RightKick, LaserKick, MissileKick, Defense, Overdrive, Salvo, LeftSkyfallKick, RightSkyfallKick;
    public float[] HatchAges;
    public float Unfold = 1, PowerAge = -1;
}

internal sealed class BastionJointPose
{
    public Vector3 Rotation;
    public Vector3 Offset;
}

internal sealed class BastionPoseFrame
{
    public readonly System.Collections.Generic.Dictionary<string, BastionJointPose> Bones = new();
    public float Scale = 1;
    public Vector3 Rotation;
    public Vector3 Offset;

    /// <summary>
    /// The joint object stored under a name is reused, and both its fields are overwritten, so
    /// leaving out the offset resets it to zero.
    /// </summary>
    public void Set(string name, Vector3 rotation, Vector3 offset = default)
    {
        if (!Bones.TryGetValue(name, out var joint))
        {
            joint = new BastionJointPose();
            Bones[name] = joint;
        }
        joint.Rotation = rotation;
        joint.Offset = offset;
    }
}
