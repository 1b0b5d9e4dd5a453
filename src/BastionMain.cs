/*
 * Character main state that turns the body into a hovering flier while the controller reports
 * Alive. It suppresses jumps, raises the flight and anti-gravity granter counts once, disables
 * ground solving, and eases velocity toward a direction from BastionPilotMotion. Siege or
 * deployment holds the body fixed. Gravity scale and air control are captured in OnEnter and
 * restored in OnExit, which also returns any flight this state granted.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;

namespace IvoryBastion
{
    public class BastionMain : GenericCharacterMain
    {
        private bool flight;
        private float gravity, air;
        private BastionController c;

        public override void OnEnter()
        {
            base.OnEnter(); c = GetComponent<BastionController>();
            gravity = characterMotor.gravityScale; air = characterMotor.airControl;
        }

        public override void HandleMovements()
        {
            // Clearing the jump input before base movement keeps the base state from jumping while
            // Alive.
            if (c && c.Alive) jumpInputReceived = false;
            base.HandleMovements();
            if (!c || !base.isAuthority) return;
            Vector3 flat = Vector3.ProjectOnPlane(aimDirection, Vector3.up);
            if (characterDirection && flat.sqrMagnitude > .01f) characterDirection.forward = flat.normalized;
            bool wanted = c.Alive;
            // The counts change only on transitions, and flight records what this state has added.
            // Each +1 is therefore matched by exactly one -1, here or in OnExit, and Mathf.Max
            // keeps them from going below zero.
            if (wanted != flight)
            {
                var f = characterMotor.flightParameters;
                f.channeledFlightGranterCount = Mathf.Max(0, f.channeledFlightGranterCount + (wanted ? 1 : -1));
                characterMotor.flightParameters = f;
                var g = characterMotor.gravityParameters;
                g.channeledAntiGravityGranterCount = Mathf.Max(0, g.channeledAntiGravityGranterCount + (wanted ? 1 : -1));
                characterMotor.gravityParameters = g;
                characterMotor.Motor.SetGroundSolvingActivation(!wanted);
                // A body standing on stable ground at takeoff is lifted off it for 0.1 s so flight
                // can begin.
                if (wanted && characterMotor.Motor.GroundingStatus.IsStableOnGround)
                    characterMotor.Motor.ForceUnground(.1f);
                flight = wanted;
            }
            characterMotor.gravityScale = wanted ? 0f : gravity;
            characterMotor.airControl = wanted ? 1f : air;
            // PostGroundingUpdate runs on the step where the motor has just left stable ground.
            if (wanted && !characterMotor.Motor.GroundingStatus.IsStableOnGround &&
                characterMotor.Motor.LastGroundingStatus.IsStableOnGround)
                characterMotor.PostGroundingUpdate(Time.fixedDeltaTime);

            // Deployment and siege hold the body still.
            if (c.Sieged || c.Deploying)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = Vector3.zero;
                return;
            }
            characterMotor.moveDirection = BastionPilotMotion.Direction(
                moveVector, aimDirection, transform.forward, inputBank.jump.down, c.Boosting);
            const float response = 12f;
            // This is frame-rate-independent easing. With a fixed step of 0.02 s the factor is 1 −
            // e^(−0.24) ≈ 0.21, so velocity closes about 21% of the gap each step.
            characterMotor.velocity = Vector3.Lerp(characterMotor.velocity,
                characterMotor.moveDirection * characterBody.moveSpeed,
                1 - Mathf.Exp(-response * Time.fixedDeltaTime));

            // The siege and deployment path returns before reaching this second clear.
            jumpInputReceived = false;
        }

        public override void OnExit()
        {
            // Only counts that this state added are removed.
            if (flight)
            {
                var f = characterMotor.flightParameters;
                f.channeledFlightGranterCount = Mathf.Max(0, f.channeledFlightGranterCount - 1);
                characterMotor.flightParameters = f;
                var g = characterMotor.gravityParameters;
                g.channeledAntiGravityGranterCount = Mathf.Max(0, g.channeledAntiGravityGranterCount - 1);
                characterMotor.gravityParameters = g;
                characterMotor.Motor.SetGroundSolvingActivation(true);
                flight = false;
            }
            characterMotor.gravityScale = gravity; characterMotor.airControl = air;
            base.OnExit();
        }
    }
}
