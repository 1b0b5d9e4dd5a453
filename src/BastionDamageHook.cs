/*
 * On the server, scales incoming damage for bodies with a BastionController by the bank's
 * multiplier and removes knockback while sieged, then runs the game's handler. Afterwards it
 * compares health, barrier and both controller charges with values taken before the call. Any drop
 * counts as a hit: it stamps the hurt and combat times and emits directional aegis and shield
 * impact effects, each limited to one per 0.06 seconds.
 */
namespace IvoryBastion;

using RoR2;
using UnityEngine;
using UnityEngine.Networking;

internal static class BastionDamageHook
{
    internal static void Apply(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent hp, DamageInfo info)
    {
        var controller = hp.body ? hp.body.GetComponent<BastionController>() : null;
        // These snapshots must come before orig runs, because absorption is measured only as the
        // drop from them.
        var initialHealth = hp.combinedHealth;
        var initialBarrier = hp.barrier;
        var initialShield = controller ? controller.AbilityShield.Charge : 0f;
        var initialAegis = controller ? controller.AegisBarrier.Charge : 0f;
        
        if (NetworkServer.active && controller)
        {
            info.damage *= controller.Bank.DamageMultiplier(controller.Sieged);
            if (controller.Sieged)
            {
                info.force = Vector3.zero;
            }
        }
        orig(hp, info);
        
        // The clamp at zero ignores charge gained during the call, so only losses count as
        // absorption.
        var shieldAbsorbed = controller ? Mathf.Max(0f, initialShield - controller.AbilityShield.Charge) : 0f;
        var aegisAbsorbed = controller ? Mathf.Max(0f, initialAegis - controller.AegisBarrier.Charge) : 0f;
        if (NetworkServer.active && controller && (hp.combinedHealth < initialHealth || hp.barrier < initialBarrier || shieldAbsorbed > 0f || aegisAbsorbed > 0f))
        {
            controller.LastHurt = Time.time;
            controller.LastCombat = Time.time;
            
            if (aegisAbsorbed > 0f && Time.time - controller.LastAegisImpact >= 0.06f)
            {
                controller.LastAegisImpact = Time.time;
                var incoming = (info.attacker ? info.attacker.transform.position : info.position) - controller.Body.corePosition;
                controller.Emit(BastionFxKind.AegisHit, incoming.normalized, Vector3.zero);
            }
            
            if (shieldAbsorbed > 0f && Time.time - controller.LastShieldImpact >= 0.06f)
            {
                controller.LastShieldImpact = Time.time;
                var incoming = (info.attacker ? info.attacker.transform.position : info.position) - controller.Body.corePosition;
                // For example, 30 absorbed from a capacity of 100 gives 0.45 + 0.3 = 0.75; a
                // capacity below 1 is treated as 1.
                controller.Emit(BastionFxKind.ShieldHit, incoming.normalized, Vector3.zero, value: Mathf.Clamp01(0.45f + shieldAbsorbed / Mathf.Max(1f, controller.AbilityShield.Capacity)));
            }
        }
    }
}
