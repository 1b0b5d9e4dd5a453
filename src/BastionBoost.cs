/*
 * Holds a boost request open while the secondary skill button stays down. Only the authority talks
 * to the controller: it checks readiness on entry, sends BoostIntent(true) on entry and on every
 * fixed tick, and sends BoostIntent(false) on exit.
 */
using EntityStates;
using UnityEngine;

namespace IvoryBastion;

public sealed class BastionBoost : BaseState
{
    private BastionController controller;

    public override void OnEnter()
    {
        base.OnEnter();
        controller = GetComponent<BastionController>();
        if (!controller) return;
        // If the boost is not ready, the state falls straight back to main without ever sending a
        // request.
        if (isAuthority && !controller.Ready(BastionAction.Boost)) { outer.SetNextStateToMain(); return; }
        if (isAuthority) controller.Requests?.BoostIntent(true);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!isAuthority) return;
        // Death, siege, deploying or releasing the button each end the state, and OnExit then
        // withdraws the request.
        if (!controller || !controller.Alive || controller.Sieged || controller.Deploying || !inputBank.skill2.down)
        { outer.SetNextStateToMain(); return; }
        // Re-send each fixed tick so a dropped message is recovered.
        controller.Requests?.BoostIntent(true);
    }

    public override void OnExit()
    {
        if (isAuthority && controller) controller.Requests?.BoostIntent(false);
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}
