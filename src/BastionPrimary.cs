/*
 * Primary, secondary and special skill states for the Bastion body. Their effects are sent as
 * requests through the controller's Requests object, and only on the authority side. Primary picks
 * a shot by stance and hold time, then hands off to a shot state. The shot state submits the
 * request, shows short notices for missile problems and chains further shots while the button
 * stays held. Secondary and special each submit one request and return to the main state after a
 * short delay.
 */
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace IvoryBastion;

public class BastionPrimary : BaseState
{
    BastionController c;

    public override void OnEnter()
    {
        base.OnEnter();
        c = GetComponent<BastionController>();
        // Outside siege the pistol fires on entry; in siege the choice waits for FixedUpdate,
        // which measures the hold.
        if (isAuthority && c && !c.Sieged) Shoot(BastionAction.Pistol);
    }

    void Shoot(BastionAction a) => outer.SetNextState(new BastionShot { Action = a, Aim = GetAimRay() });

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!isAuthority || !c || !c.Sieged) return;
        // In siege, releasing before 0.2 s fires the laser and holding to 0.2 s fires a missile;
        // e.g. release at 0.1 s gives Laser.
        if (!inputBank.skill1.down) { Shoot(BastionAction.Laser); return; }
        if (fixedAge >= 0.2f)
            Shoot(BastionAction.Missile);
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}

public class BastionShot : BaseState
{
    public BastionAction Action;
    public Ray Aim;
    float duration;

    public override void OnEnter()
    {
        base.OnEnter();
        // The laser gets a fixed 0.1 s lockout; pistol and missile take their interval from the
        // bank, which is passed the attack speed stat.
        duration = Action == BastionAction.Laser ? 0.1f : BastionBank.PrimaryFireInterval(Action, attackSpeedStat);
        var c = GetComponent<BastionController>();
        if (isAuthority && c && Action == BastionAction.Missile)
        {
            // One notice is chosen in priority order: a reservation on the bank, then ammo below
            // one round, then no route found by Select within missile range. Null shows nothing;
            // the request below is submitted either way.
            string note = c.Bank.Reserved > 0 ? "SKYFALL IS USING THE MISSILE BATTERY" :
                c.Bank.Ammo < 1f ? "MISSILE BATTERY RELOADING" :
                BastionCombat.Select(c, BastionBalance.Get(BastionSetting.MissileRange),
                    Aim.direction, false) ? null :
                string.Format("MISSILES: NO CLEAR ROUTE WITHIN {0:0.#}m", BastionBalance.Get(BastionSetting.MissileRange));
            if (note != null)
            {
                c.Notice = note;
                c.NoticeUntil = Time.unscaledTime + 0.5f;
            }
        }
        if (isAuthority && c)
            c.Requests?.Submit((BastionRequestKind)Action, Aim.direction);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (!isAuthority || fixedAge < duration) return;
        BastionController c = GetComponent<BastionController>();
        // A held button chains another shot and re-reads the stance, so switching mid-hold swaps
        // pistol and missile; laser shots never chain.
        if (c && Action != BastionAction.Laser && inputBank.skill1.down)
            outer.SetNextState(new BastionShot { Action = c.Sieged ? BastionAction.Missile : BastionAction.Pistol, Aim = GetAimRay() });
        else outer.SetNextStateToMain();
    }

    /// <summary>
    /// OnDeserialize must read the action byte, origin and direction in this same order.
    /// </summary>
    public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)Action); w.Write(Aim.origin); w.Write(Aim.direction); }
    public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); Action = (BastionAction)r.ReadByte(); Aim = new Ray(r.ReadVector3(), r.ReadVector3()); }
    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}

public class BastionSecondary : BaseState
{
    public override void OnEnter()
    {
        base.OnEnter();
        if (isAuthority)
        {
            var c = GetComponent<BastionController>();
            if (c) c.Requests?.Submit(BastionRequestKind.Aegis, default);
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority && fixedAge >= 0.2f)
            outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}

public class BastionSpecial : BaseState
{
    public override void OnEnter()
    {
        base.OnEnter();
        var c = GetComponent<BastionController>();
        if (!c) return;
        // In siege with no enemy in warhead range, a two-second notice is shown, but the Skyfall
        // request is still sent.
        if (isAuthority && c.Sieged && !BastionCombat.Enemies(c.Body, c.Body.corePosition,
            BastionWarheadGeometry.Range).Any())
        { c.Notice = "SKYFALL: NO TARGET / CHARGE SAVED"; c.NoticeUntil = Time.unscaledTime + 2f; }
        if (isAuthority) c.Requests?.Submit(c.Sieged ? BastionRequestKind.Skyfall : BastionRequestKind.Redline, GetAimRay().direction);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority && fixedAge > 0.15f)
            outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}
