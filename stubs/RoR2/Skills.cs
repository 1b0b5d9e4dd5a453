// Stand-in for the game's (RoR2, RoR2.Skills, EntityStates) skills, entity state machines and entity states.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using RoR2.Skills;
namespace RoR2 {
/// <summary>
/// Only None and Primary exist in this stub; the game's enum goes on with Secondary, Utility and
/// Special.
/// </summary>
public enum SkillSlot { None = -1, Primary }
public static partial class ViewablesCatalog {
    public partial class Node { public readonly string name; public readonly bool isFolder; public readonly Node parent; public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; } }
}
public partial class SkillLocator : MonoBehaviour {
    [Serializable] public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; public Sprite icon; }
    public GenericSkill primary, secondary, utility, special; public PassiveSkill passiveSkill;
    public GenericSkill[] allSkills => GetComponents<GenericSkill>();
}
// A skill slot: the family's default skill unless an override is set; stock and recharge run through the SkillDef.
public partial class GenericSkill : MonoBehaviour {
    public enum SkillOverridePriority { Replacement = 3 }
    SkillFamily _skillFamily;
    public int stock, bonusStockFromBody;
    public float rechargeStopwatch, cooldownScale = 1f, flatCooldownReduction, temporaryCooldownPenalty, cooldownOverride;
    public int maxStock { get; private set; } = 1;
    public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
    public SkillDef baseSkill { get; private set; }
    public SkillDef skillDef { get; private set; }
    public CharacterBody characterBody => GetComponent<CharacterBody>();
    public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
    public bool mustKeyPress => skillDef && skillDef.mustKeyPress;
    public float finalRechargeInterval => CalculateFinalRechargeInterval();
    public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
    readonly List<(object source, SkillDef def, SkillOverridePriority priority)> overrides = new();

    void Awake() { baseSkill = defaultSkillDef; Refresh(); stock = maxStock; }
    void FixedUpdate() { if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime); }
    public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority) {
        if (overrides.Exists(o => o.source == source && o.def == skillDef && o.priority == priority)) return;
        overrides.Add((source, skillDef, priority)); Refresh();
    }
    public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority) {
        if (overrides.RemoveAll(o => o.source == source && o.def == skillDef && o.priority == priority) > 0) Refresh();
    }
    // The highest priority override wins (the latest on a tie), else the base skill.
    void Refresh() {
        SkillDef best = baseSkill; int rank = -1;
        foreach (var o in overrides) if ((int)o.priority >= rank) { rank = (int)o.priority; best = o.def; }
        if (best == skillDef) return;
        skillDef = best; RecalculateValues();
        stock = best && best.fullRestockOnAssign ? maxStock : Math.Min(stock, maxStock);
    }
    internal void RecalculateValues() => maxStock = skillDef ? skillDef.GetMaxStock(this) + bonusStockFromBody : 0;
    public void OverrideMaxStock(int newMaxStock) => maxStock = newMaxStock;
    public float CalculateFinalRechargeInterval() => skillDef ? Mathf.Max(0f, (cooldownOverride > 0f ? cooldownOverride : skillDef.GetRechargeInterval(this)) * cooldownScale - flatCooldownReduction) + temporaryCooldownPenalty : 0f;
    public bool ExecuteIfReady() {
        if (!skillDef || !skillDef.CanExecute(this)) return false;
        skillDef.OnExecute(this); return true;
    }
    public void Reset() => On.RoR2.GenericSkill.RunReset(this, s => { s.rechargeStopwatch = 0f; s.stock = s.maxStock; });
    public void ApplyAmmoPack() => On.RoR2.GenericSkill.RunApplyAmmoPack(this, s => {
        if (s.stock < s.maxStock) { s.stock = Math.Min(s.maxStock, s.stock + (s.skillDef ? s.skillDef.rechargeStock : 1)); s.rechargeStopwatch = 0f; }
    });
    public void AddOneStock() => On.RoR2.GenericSkill.RunAddOneStock(this, s => s.stock = Math.Min(s.maxStock, s.stock + 1));
    // Adds dt to the stopwatch; each full interval restocks rechargeStock, up to maxStock.
    public void RunRecharge(float dt, bool fromContinuous) => On.RoR2.GenericSkill.RunRunRecharge(this, dt, fromContinuous, (s, d, c) => {
        if (s.stock >= s.maxStock) { s.rechargeStopwatch = 0f; return; }
        s.rechargeStopwatch += d; float interval = s.finalRechargeInterval; int step = s.skillDef ? Math.Max(1, s.skillDef.rechargeStock) : 1;
        while (s.stock < s.maxStock && s.rechargeStopwatch >= interval) { s.stock = Math.Min(s.maxStock, s.stock + step); s.rechargeStopwatch = interval > 0f ? s.rechargeStopwatch - interval : 0f; }
        if (s.stock >= s.maxStock) s.rechargeStopwatch = 0f;
    });
}
// Runs one EntityState at a time: a new state comes in at the next FixedUpdate or Update (OnExit, then OnEnter).
// It starts in initialStateType, or in mainStateType when no initial state is set.
public partial class EntityStateMachine : MonoBehaviour {
    public string customName; public SerializableEntityStateType initialStateType, mainStateType;
    [field: NonSerialized] public EntityState state { get; private set; }
    [NonSerialized] EntityState nextState; // a copy of the object starts its own states
    public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) {
        if (gameObject) foreach (var m in gameObject.GetComponents<EntityStateMachine>()) if (m.customName == customName) return m;
        return null;
    }
    public void SetNextState(EntityState newState) { newState.outer = this; nextState = newState; }
    public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate() ?? new Idle());
    public bool CanInterruptState(InterruptPriority interruptPriority) { var s = nextState ?? state; return s == null || s.GetMinimumInterruptPriority() <= interruptPriority; }
    public void SetInterruptState(EntityState newState, InterruptPriority interruptPriority) { if (CanInterruptState(interruptPriority)) SetNextState(newState); }
    void Step() {
        if (state == null && nextState == null) SetNextState(initialStateType.Instantiate() ?? mainStateType.Instantiate() ?? new Idle());
        if (nextState == null) return;
        var s = nextState; nextState = null; state?.OnExit(); state = s; s.outer = this; s.OnEnter();
    }
    void Start() => Step();
    void FixedUpdate() { Step(); state.FixedUpdate(); }
    void Update() { Step(); state.Update(); }
    void OnDestroy() { state?.OnExit(); state = null; }
}
// Lists the state machines whose states are sent to other peers (there are none here).
public partial class NetworkStateMachine : MonoBehaviour {
    EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
}
}
namespace RoR2.Skills {
using RoR2;
public partial class SkillDef : ScriptableObject {
    public string skillName, skillNameToken, skillDescriptionToken; public string[] keywordTokens = Array.Empty<string>(); public Sprite icon;
    public SerializableEntityStateType activationState; public string activationStateMachineName; public InterruptPriority interruptPriority = InterruptPriority.Any;
    public float baseRechargeInterval = 1f; public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
    public bool fullRestockOnAssign = true, mustKeyPress, cancelSprintingOnActivation = true, canceledFromSprinting, isCombatSkill = true;
    public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
    /// <summary>
    /// Unlike the game's SkillDef, nothing here refuses a skill while its state machine already has
    /// a pending next state; only the stock and interrupt checks are made.
    /// </summary>
    public virtual bool CanExecute(GenericSkill skillSlot) { var m = skillSlot.stateMachine; return IsReady(skillSlot) && m && m.CanInterruptState(interruptPriority); }
    public virtual void OnExecute(GenericSkill skillSlot) {
        var state = activationState.Instantiate(); if (state == null) return;
        // cancelSprintingOnActivation is never read in this stub, whereas the game's OnExecute
        // stops the body's sprint for such a skill.
        skillSlot.stateMachine.SetInterruptState(state, interruptPriority); skillSlot.stock -= stockToConsume;
    }
    public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime) => skillSlot.RunRecharge(deltaTime, true);
    public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;
    public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
}
public partial class SkillFamily : ScriptableObject {
    [Serializable] public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
    public Variant[] variants = Array.Empty<Variant>(); public uint defaultVariantIndex;
    public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
}
}
namespace EntityStates {
using RoR2;
/// <summary>
/// Pain (3) and Vehicle (6) are left out here; the values that remain match the game's.
/// </summary>
public enum InterruptPriority { Any, Skill, PrioritySkill, Stun = 4, Frozen, Death = 7 }
public partial struct SerializableEntityStateType {
    Type _stateType;
    public SerializableEntityStateType(Type stateType) { _stateType = stateType; }
    internal EntityState Instantiate() => _stateType != null && _stateType.IsSubclassOf(typeof(EntityState)) ? (EntityState)Activator.CreateInstance(_stateType) : null;
}
public partial class EntityState {
    public EntityStateMachine outer; public float fixedAge, age;
    public GameObject gameObject => outer ? outer.gameObject : null;
    public Transform transform => outer ? outer.transform : null;
    public T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;
    public CharacterBody characterBody => GetComponent<CharacterBody>();
    public HealthComponent healthComponent => GetComponent<HealthComponent>();
    public SkillLocator skillLocator => GetComponent<SkillLocator>();
    public InputBankTest inputBank => GetComponent<InputBankTest>();
    public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
    public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
    public bool isAuthority { get { var b = characterBody; return b ? b.hasEffectiveAuthority : NetworkServer.active; } }
    public Ray GetAimRay() { var input = inputBank; return input ? input.GetAimRay() : new Ray(transform.position, transform.forward); }
    public virtual void OnEnter() { }
    public virtual void OnExit() { }
    public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
    public virtual void Update() => age += Time.deltaTime;
    public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    public virtual void OnSerialize(NetworkWriter writer) { }
    public virtual void OnDeserialize(NetworkReader reader) { }
}
public partial class Idle : EntityState { }
// Stats of the body as the state begins.
public partial class BaseState : EntityState {
    /// <summary>
    /// Only attack speed is taken from the body in this stub; the game's BaseState also reads
    /// damage, crit and move speed as the state begins.
    /// </summary>
    public float attackSpeedStat = 1f;
    public override void OnEnter() {
        base.OnEnter(); var b = characterBody;
        if (b) attackSpeedStat = b.attackSpeed;
    }
}
public partial class BaseCharacterMain : BaseState { }
// Each fixed step: reads the input bank, moves (motor and facing), then fires skills whose buttons are held.
public partial class GenericCharacterMain : BaseCharacterMain {
    public Vector3 moveVector, aimDirection; public bool jumpInputReceived;
    public override void FixedUpdate() {
        base.FixedUpdate(); if (!isAuthority) return;
        GatherInputs(); HandleMovements(); PerformInputs();
    }
    void GatherInputs() {
        var input = inputBank; if (!input) return;
        moveVector = input.moveVector; aimDirection = input.aimDirection;
        if (!input.jump.down) input.jump.hasPressBeenClaimed = false;
        else if (!input.jump.hasPressBeenClaimed) { input.jump.hasPressBeenClaimed = true; jumpInputReceived = true; }
        var body = characterBody; bool sprint = input.sprint.down && moveVector.sqrMagnitude > .01f;
        if (body && body.isSprinting != sprint) { body.isSprinting = sprint; body.MarkAllStatsDirty(); }
    }
    public virtual void HandleMovements() {
        var motor = characterMotor; var body = characterBody;
        if (motor) {
            motor.moveDirection = moveVector;
            if (jumpInputReceived && motor.jumpCount < (body ? body.maxJumpCount : 1)) {
                motor.velocity.y = body ? body.jumpPower : 15f; motor.Motor.ForceUnground(); motor.jumpCount++;
            }
        }
        if (characterDirection) characterDirection.moveVector = aimDirection;
        jumpInputReceived = false;
    }
    void PerformInputs() {
        var skills = skillLocator; var input = inputBank; if (!skills || !input) return;
        Press(skills.primary, ref input.skill1); Press(skills.secondary, ref input.skill2);
        Press(skills.utility, ref input.skill3); Press(skills.special, ref input.skill4);
    }
    // A held button keeps trying its skill; a mustKeyPress skill needs the button let go before it fires again.
    static void Press(GenericSkill skill, ref InputBankTest.ButtonState button) {
        if (!button.down) { button.hasPressBeenClaimed = false; return; }
        if (skill && (!skill.mustKeyPress || !button.hasPressBeenClaimed) && skill.ExecuteIfReady()) button.hasPressBeenClaimed = true;
    }
}
// Death: sound and effects on entry; after a short while the body is removed if shouldAutoDestroy says so.
public partial class GenericCharacterDeath : BaseState {
    public float bodyPreservationDuration = 1f;
    protected virtual bool shouldAutoDestroy => true;
    /// <summary>
    /// Empty in this stub, whereas the game's version plays the death sound named by the body's
    /// SfxLocator.
    /// </summary>
    protected virtual void PlayDeathSound() { }
    protected virtual void CreateDeathEffects() { }
    public override void OnEnter() {
        base.OnEnter(); var motor = characterMotor; if (motor) motor.moveDirection = Vector3.zero;
        PlayDeathSound(); CreateDeathEffects();
    }
    public override void FixedUpdate() {
        base.FixedUpdate();
        if (NetworkServer.active && fixedAge >= bodyPreservationDuration && shouldAutoDestroy && gameObject) UnityEngine.Object.Destroy(gameObject);
    }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
}
public partial class StunState : BaseState {
    public float stunDuration = .35f;
    public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge >= stunDuration) outer.SetNextStateToMain(); }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
}
}
