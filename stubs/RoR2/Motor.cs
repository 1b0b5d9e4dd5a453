// Stand-in for the game's (RoR2, KinematicCharacterController) input bank, facing, character motor, death and stun.
// The motor is plain kinematics: velocity each fixed step, gravity, walls and the world floor found by raycasts.
using System;
using UnityEngine;
using EntityStates;
using KinematicCharacterController;
namespace RoR2 {
// What the body wants to do: set by the host (the player's controls) and read by the main state.
public partial class InputBankTest : MonoBehaviour {
    public struct ButtonState {
        public bool down, hasPressBeenClaimed;
        public void PushState(bool newState) { hasPressBeenClaimed &= newState; down = newState; }
    }
    public Vector3 moveVector; Vector3 aim = Vector3.forward;
    public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
    public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
    public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; } }
    public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
}
// Turns the target (the model, else the body) to face moveVector on the level plane.
public partial class CharacterDirection : MonoBehaviour {
    public Transform targetTransform; public Vector3 moveVector; public float turnSpeed = 720f;
    Transform target => targetTransform ? targetTransform : transform;
    public Vector3 forward {
        get => target.forward;
        set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) target.rotation = Quaternion.LookRotation(value.normalized, Vector3.up); }
    }
    void FixedUpdate() {
        var flat = new Vector3(moveVector.x, 0f, moveVector.z); if (flat.sqrMagnitude < 1e-4f) return;
        target.rotation = Quaternion.RotateTowards(target.rotation, Quaternion.LookRotation(flat.normalized, Vector3.up), turnSpeed * Time.fixedDeltaTime);
    }
}
public partial class CharacterMotor : MonoBehaviour {
    public struct FlightParameters { public int channeledFlightGranterCount; }
    public struct GravityParameters { public int channeledAntiGravityGranterCount; }
    const float gravity = -30f;
    public Vector3 velocity, moveDirection; public float gravityScale = 1f, airControl = .25f, mass = 100f; public int jumpCount;
    public FlightParameters flightParameters; public GravityParameters gravityParameters;
    KinematicCharacterMotor motor;
    public KinematicCharacterMotor Motor => motor ? motor : motor = GetComponent<KinematicCharacterMotor>();
    public bool isFlying => flightParameters.channeledFlightGranterCount > 0;
    public bool useGravity => gravityParameters.channeledAntiGravityGranterCount <= 0;
    public bool isGrounded => Motor && Motor.GroundingStatus.IsStableOnGround;
    public float walkSpeed { get { var b = GetComponent<CharacterBody>(); return b ? b.moveSpeed : 7f; } }
    void Awake() { if (!Motor) motor = gameObject.AddComponent<KinematicCharacterMotor>(); }
    // Velocity approaches moveDirection * walkSpeed (level only unless flying; weaker in the air), gravity pulls
    // unless cancelled, then the motor moves the body.
    void FixedUpdate() {
        var m = Motor; if (!m) return; float dt = Time.fixedDeltaTime; var b = GetComponent<CharacterBody>();
        Vector3 target = moveDirection * walkSpeed; if (!isFlying) target.y = velocity.y;
        velocity = Vector3.MoveTowards(velocity, target, (b ? b.acceleration : 80f) * (isGrounded || isFlying ? 1f : airControl) * dt);
        if (useGravity && !isGrounded) velocity.y += gravity * gravityScale * dt;
        m.LastGroundingStatus = m.GroundingStatus; m.Move(ref velocity, dt); PostGroundingUpdate(dt);
    }
    // Landing gives the jumps back.
    public void PostGroundingUpdate(float deltaTime) { if (isGrounded && !Motor.LastGroundingStatus.IsStableOnGround) jumpCount = 0; }
}
// On death the body machine takes the death state and the others go idle.
public partial class CharacterDeathBehavior : MonoBehaviour {
    public EntityStateMachine deathStateMachine; public SerializableEntityStateType deathState; public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
    public void OnDeath() {
        var main = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
        if (main) main.SetNextState(deathState.Instantiate() ?? new GenericCharacterDeath());
        foreach (var m in idleStateMachine.Length > 0 ? idleStateMachine : GetComponents<EntityStateMachine>()) if (m && m != main) m.SetNextState(new Idle());
    }
}
public partial class SetStateOnHurt : MonoBehaviour {
    public EntityStateMachine targetStateMachine; public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>(); public bool canBeStunned = true;
    public void SetStun(float duration) {
        var hc = GetComponent<HealthComponent>(); if (!canBeStunned || hc && !hc.alive) return;
        var main = targetStateMachine ? targetStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body"); if (!main) return;
        main.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
        foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
    }
}
}
namespace KinematicCharacterController {
using RoR2;
public struct CharacterGroundingReport { public bool IsStableOnGround; }
// The body's position is its capsule centre. Moves stop short of world walls and never sink into the world floor;
// with ground solving on (no flight) the body sticks to a floor within a short snap distance.
public partial class KinematicCharacterMotor : MonoBehaviour {
    const float snap = .1f;
    public float CapsuleRadius = .5f, CapsuleHeight = 1.8f;
    public CharacterGroundingReport GroundingStatus, LastGroundingStatus;
    bool groundSolving = true; float ungroundTime;
    void Awake() { var c = GetComponent<CapsuleCollider>(); if (c) { CapsuleRadius = c.radius; CapsuleHeight = c.height; } }
    public void SetCapsuleDimensions(float radius, float height, float yOffset) { CapsuleRadius = radius; CapsuleHeight = height; }
    public void SetGroundSolvingActivation(bool stabilitySolvingActive) { groundSolving = stabilitySolvingActive; if (!groundSolving) GroundingStatus = default; }
    public void ForceUnground(float time = .1f) { ungroundTime = time; GroundingStatus = default; }
    public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    internal void Move(ref Vector3 velocity, float dt) {
        int world = LayerIndex.world.mask; Vector3 p = transform.position, step = velocity * dt; float half = CapsuleHeight * .5f;
        ungroundTime -= dt;
        var flat = new Vector3(step.x, 0f, step.z); float len = flat.magnitude;
        if (len > 1e-5f && Physics.Raycast(p, flat / len, out RaycastHit wall, len + CapsuleRadius, world, QueryTriggerInteraction.Ignore)) {
            flat = flat / len * Mathf.Max(0f, wall.distance - CapsuleRadius);
            var n = new Vector3(wall.normal.x, 0f, wall.normal.z); if (n.sqrMagnitude > 1e-6f) velocity -= n.normalized * Mathf.Min(0f, Vector3.Dot(velocity, n.normalized));
        }
        p += flat; float feet = p.y - half + step.y; var report = default(CharacterGroundingReport);
        // The floor is the first world surface below the top of the capsule.
        if (Physics.Raycast(p + Vector3.up * half, Vector3.down, out RaycastHit floor, CapsuleHeight + Mathf.Max(0f, -step.y) + snap, world, QueryTriggerInteraction.Ignore)) {
            bool stick = groundSolving && ungroundTime <= 0f && velocity.y <= 0f;
            if (feet <= floor.point.y + (stick ? snap : 0f)) {
                feet = floor.point.y; if (velocity.y < 0f) velocity.y = 0f;
                if (stick) report = new CharacterGroundingReport { IsStableOnGround = true };
            }
        }
        p.y = feet + half; transform.position = p; GroundingStatus = report;
    }
}
}
