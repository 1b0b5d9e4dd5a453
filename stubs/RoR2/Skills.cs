// Stand-in for the game's (RoR2, RoR2.Skills, EntityStates) skills and entity states.
using System;
using UnityEngine;
namespace RoR2 {
public partial class GenericSkill : MonoBehaviour { }
public partial class EntityStateMachine : MonoBehaviour { }
}
namespace RoR2.Skills {
using RoR2;
public partial class SkillDef : ScriptableObject {
    public virtual bool IsReady(GenericSkill skillSlot) => true;
    public virtual bool CanExecute(GenericSkill skillSlot) => true;
    public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime) { }
    public virtual int GetMaxStock(GenericSkill skillSlot) => 1;
    public virtual float GetRechargeInterval(GenericSkill skillSlot) => 0;
}
}
namespace EntityStates {
public partial class EntityState {
    public virtual void OnEnter() { }
    public virtual void OnExit() { }
    public virtual void FixedUpdate() { }
    public virtual void Update() { }
    public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    public virtual void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { }
    public virtual void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { }
}
public partial class BaseState : EntityState { }
public partial class GenericCharacterMain : BaseCharacterMain { }
public partial class BaseCharacterMain : BaseState { }
public partial class GenericCharacterMain { public virtual void HandleMovements() { } }
public partial class GenericCharacterDeath : BaseState {
    protected virtual bool shouldAutoDestroy => true;
    protected virtual void PlayDeathSound() { }
    protected virtual void CreateDeathEffects() { }
}
public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }
public partial struct SerializableEntityStateType { }
}
