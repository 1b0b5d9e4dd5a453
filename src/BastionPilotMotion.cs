/*
 * Turns a horizontal movement input into a flight direction. The forward part of the input is
 * redirected along the aim, while sideways parts stay flat. Ascend adds straight up, and boost
 * with no input flies along the aim. The result is clamped to length 1.
 */
using UnityEngine;

namespace IvoryBastion {
// Pure vector math (no Unity runtime state). Unknown aim degrades to facing;
// at most one unit in every direction.
internal static class BastionPilotMotion {
    internal static Vector3 Direction(Vector3 input, Vector3 aim, Vector3 facing,
        bool ascend, bool boost) {
        input = Vector3.ProjectOnPlane(input, Vector3.up);
        if (input.sqrMagnitude < 0.0025f) input = Vector3.zero;
        aim = aim.sqrMagnitude > 0.001f ? aim.normalized : facing.normalized;
        Vector3 forward = Vector3.ProjectOnPlane(aim, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.01f)
            forward = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        float forwardAmount = Vector3.Dot(input, forward);
        // Example: aiming 45° up with forward input gives travel along the aim itself, while pure
        // strafe input stays horizontal.
        Vector3 travel = input - forward*forwardAmount + aim*forwardAmount;
        if (ascend) travel += Vector3.up;
        if (boost && travel.sqrMagnitude < 0.01f) travel = aim;
        return Vector3.ClampMagnitude(travel, 1f);
    }
}
}
