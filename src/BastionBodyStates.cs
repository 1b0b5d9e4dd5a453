/*
 * Bind points each EntityStateMachine named "Body" on a body object at BastionMain as its main
 * state and, when a CharacterDeathBehavior exists, sets its death state to BastionDeath.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace IvoryBastion;

internal static class BastionBodyStates
{
    internal static void Bind(GameObject body)
    {
        foreach (var machine in body.GetComponents<EntityStateMachine>())
            if (machine.customName == "Body") machine.mainStateType = BastionStateType.For<BastionMain>();
        var death = body.GetComponent<CharacterDeathBehavior>();
        if (death) death.deathState = BastionStateType.For<BastionDeath>();
    }
}
