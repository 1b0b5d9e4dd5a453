/*
 * Drives a looping engine voice heard by the local user's body. It falls silent when the bastion
 * is dead, no local body exists, audio is off, or the listener is more than 45 units away.
 * Otherwise, volume and pitch follow siege-thruster strength while sieged, or speed and boosting
 * while mobile. A squared distance falloff and a pan taken from the listener's right axis shape
 * the result.
 */
namespace IvoryBastion;

using RoR2;
using UnityEngine;

public sealed class BastionEngine : MonoBehaviour
{
    private BastionController controller;
    private BastionSiegeThrusters siegeThrusters;
    private BastionPcmVoice voice;
    private float retry;

    private void Start()
    {
        controller = GetComponent<BastionController>();
        siegeThrusters = GetComponent<BastionSiegeThrusters>();
    }

    private void Update()
    {
        if (Application.isBatchMode || !controller) return;
        var listener = LocalUserManager.GetFirstLocalUser()?.cachedBody;
        if (!controller.Alive || !listener)
        {
            if (voice != null) voice.Volume = 0f;
            return;
        }

        var distance = Vector3.Distance(listener.corePosition, controller.Body.corePosition);
        const float hearingRange = 45f;
        if (distance > hearingRange || !BastionPlugin.EnableAudio.Value)
        {
            if (voice != null) voice.Volume = 0f;
            return;
        }

        if (voice == null || voice.Stopped)
        {
            // A missing or stopped voice is recreated at most once every 2 unscaled seconds, so a
            // failing creation is not retried every frame.
            if (Time.unscaledTime > retry)
            {
                retry = Time.unscaledTime + 2f;
                voice = BastionAudio.Engine();
            }
        }
        if (voice == null) return;

        var speed = controller.Body.characterMotor ? controller.Body.characterMotor.velocity.magnitude : 0f;
        var siege = siegeThrusters ? siegeThrusters.Strength : 0f;
        // Falloff example: at 22.5 of 45 units the factor is 0.5 squared, which is 0.25.
        voice.Volume = BastionPlugin.AudioVolume.Value *
                       (controller.Sieged
                           ? 0.055f + siege * 0.035f
                           : 0.07f + Mathf.Min(speed / 20f, 0.6f) * 0.05f + (controller.Boosting ? 0.09f : 0f)) *
                       Mathf.Pow(1f - distance / hearingRange, 2f);
        voice.Pitch = controller.Sieged
            ? 0.7f + siege * 0.18f
            : 1f + Mathf.Clamp01(speed / 20f) * 0.25f + (controller.Boosting ? 0.3f : 0f);
        var right = listener.transform.right;
        var toward = (transform.position - listener.corePosition);
        voice.Pan = Mathf.Clamp(Vector3.Dot(right, toward.normalized), -0.8f, 0.8f);
    }

    private void OnDestroy() => voice?.Dispose();
}
