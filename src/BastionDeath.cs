/*
 * Death state that skips sound and effects on batch-mode runs and auto-destroys once the health
 * component is gone or dead.
 */
namespace IvoryBastion;

using EntityStates;
using RoR2;
using UnityEngine;

/// <summary>
/// Death state of the Bastion: plays the shutdown cue and two fading pulses, larger when sieged.
/// </summary>
public sealed class BastionDeath : GenericCharacterDeath
{
    protected override bool shouldAutoDestroy => !healthComponent || !healthComponent.alive;

    protected override void PlayDeathSound()
    {
        if (characterBody && !Application.isBatchMode)
        {
            BastionAudio.Cue("shutdown", characterBody.corePosition);
        }
    }

    protected override void CreateDeathEffects()
    {
        if (!characterBody || Application.isBatchMode) return;

        var bastion = GetComponent<BastionController>();
        var sieged = bastion && bastion.Sieged;
        // For example, a sieged death makes the core pulse 4 and the foot pulse 4.8, against 1.3
        // and 1.56 otherwise.
        var scale = sieged ? 4f : 1.3f;

        BastionFx.Pulse(characterBody.corePosition, scale, 0.7f, BastionModel.Blue, dome: true);
        BastionFx.Pulse(characterBody.footPosition, scale * 1.2f, 0.7f, BastionModel.White, dome: false);
    }
}
