// The survivor, flight, the mobile kit, deploy/pack and the Ion Lance through the example host.
using System.Linq;
using IvoryBastion.Example;
using RoR2;
using UnityEngine;
using Xunit;
using static IvoryBastion.Tests.Harness;
namespace IvoryBastion.Tests {
/// <summary>
/// Each fact starts its own session through Start, sometimes with config values written before
/// load, then drives it with text commands and reads the result back through C(s), the player's
/// BastionController, and Shows, which searches every HUD text for a substring.
/// </summary>
public class JobsA {
    /// <summary>
    /// Reads current health rather than maximum; the asserts below treat 80 as the value an
    /// untouched spawned enemy still holds.
    /// </summary>
    static float Health(CharacterBody b) => b.healthComponent.health;

    [Fact]
    public void RunSpawnsSurvivorWithControllerHudAndModel() {
        using var s = Start();
        // StartsWith rather than Equal allows a suffix on the spawned instance's name, such as the
        // one Unity adds to instantiated copies.
        Assert.StartsWith("IvoryBastionBody", s.Player.name);
        Assert.Contains(C(s), BastionController.Instances);
        Assert.IsType<BastionMain>(EntityStateMachine.FindByCustomName(s.Player.gameObject, "Body").state);
        Assert.NotNull(s.Hud.GetComponent<BastionHud>());
        Assert.True(Shows(s, "FLIGHT / THRUSTER RESERVE") && Shows(s, "MISSILE STOCKPILE 30/40"));
        var rig = s.Player.modelLocator.modelTransform.GetComponent<BastionAnimation>();
        // The rig found on the rendered model must be the very object the controller holds as
        // Model, or form changes would drive a rig nobody sees.
        Assert.Same(rig, C(s).Model);
        Assert.Contains(rig.MobileBones, b => b.name == "muzzle_l");
        Assert.Contains(rig.SiegeBones, b => b.name == "cannon_muzzle");
        // The mobile asset lists hand_l before its parent fore_l: it must still hang from it, in the model.
        var hand = rig.MobileBones.First(b => b.name == "hand_l");
        // IsChildOf walks the whole parent chain, so this also proves fore_l itself ended up under
        // the mobile root.
        Assert.Equal("fore_l", hand.parent.name); Assert.True(hand.IsChildOf(rig.Mobile));
        // A new body starts in flight: only the mobile rig is active and the siege rig stays
        // hidden until deploy.
        Assert.True(rig.Mobile.gameObject.activeSelf && !rig.Siege.gameObject.activeSelf);
    }

    [Fact]
    public void FlightHoversAndFollowsSteeringWithoutJumping() {
        using var s = Start();
        // P is a local function so each call reads the position after the commands in between have
        // stepped the simulation.
        var motor = s.Player.characterMotor; Vector3 P() => s.Player.transform.position; var start = P();
        Assert.True(motor.isFlying && !motor.isGrounded);
        s.Execute("move 1 0 1");
        // x must gain more than 8 units while y stays equal to one decimal place, so steering
        // moves the body across without climbing or sinking.
        Assert.True(P().x - start.x > 8, $"moved {P() - start}"); Assert.Equal(start.y, P().y, 1);
        s.Execute("hold jump 0.5"); s.Execute("wait 0.5"); float high = P().y;
        // jumpCount stays 0: holding jump lifts the body as flight thrust and spends no jump.
        Assert.True(high > start.y + 2); Assert.Equal(0, motor.jumpCount);
        s.Execute("wait 1"); Assert.Equal(high, P().y, 1); // no gravity: it hovers where it was left
    }

    [Fact]
    public void NeedlefireDamagesAndEveryTwoHitsLoadAMissile() {
        // With MobileReload at 0 the stockpile can only grow through hits, so the ammo asserts
        // below measure hits alone.
        using var s = Start(("Balance - Missile Battery", "MobileReload", "0"));
        var c = C(s); var e = s.Spawn("ordinary", 10);
        // Only reports from the player against this one enemy are counted, so other damage in the
        // scene cannot change the tally.
        using var all = new Hits(); int Count() => all.All.Count(r => r.attackerBody == s.Player && r.victimBody == e);
        s.Execute("aim 1 0 0"); float ammo = c.Bank.Ammo; s.Execute("hold primary 0.4");
        Assert.Equal(0, Count()); Assert.Equal(ammo, c.Bank.Ammo); // misses load nothing
        s.Execute("aim enemy 1"); s.Execute("hold primary 0.4"); s.Execute("wait 0.1"); int hits = Count();
        Assert.True(hits >= 2 && Health(e) < 80, $"hits {hits}");
        // Each hit adds half a missile: for example, 3 hits on a stockpile of 30 must leave 31.5,
        // checked to three decimals.
        Assert.Equal(ammo + hits * 0.5f, c.Bank.Ammo, 3);
        // The cast truncates, so a half-loaded missile shows as the lower whole number, 31.5 on
        // the panel as 31.
        Assert.True(Shows(s, $"MISSILE STOCKPILE {(int)c.Bank.Ammo}/40"));
    }

    [Fact]
    public void NeedlefireRicochetsOnlyAtSkirmisherRankThreeDuringBlueShift() {
        // Workshop's low prices make the rank purchases affordable, and a 1 s Blue Shift cooldown
        // lets the skill be used a second time later in the test.
        using var s = Start(Workshop.Append(("Balance - Blue Shift", "ShiftCooldown", "1")).ToArray());
        // The second enemy spawns 6 units further out than the first, so a shot that stops at the
        // first cannot reach it but a ricochet can.
        var c = C(s); var near = s.Spawn("ordinary", 10); var behind = s.Spawn("ordinary", 16);
        void Fire() { s.Execute("aim enemy 1"); s.Execute("hold primary 0.1"); s.Execute("wait 0.1"); }
        // RedlineTime above zero confirms Blue Shift is running, so the rank-0 shot after it
        // proves Blue Shift alone does not ricochet.
        s.Execute("hold special 0.05"); Assert.True(c.Bank.RedlineTime > 0);
        Fire(); Assert.True(Health(near) < 80); Assert.Equal(80, Health(behind)); // rank 0: the shot stops at the first enemy
        // The fourth track's rank III, bought on the panel while sieged; back in flight once Blue Shift is over.
        s.Execute("press utility"); s.Execute("wait 6"); s.Execute("key V");
        Click(s, "UPGRADE / 5", "UPGRADE / 5", "UPGRADE / 5", "UPGRADE / 5", "UPGRADE / 10", "UPGRADE / 10", "UPGRADE / 10", "UPGRADE / 10", "UPGRADE / 20", "UPGRADE / 20");
        // Ranks is indexed from zero, so index 3 is the fourth track.
        Assert.Equal(3, c.Bank.Ranks[3]);
        // Closing the panel and resetting the utility cooldown lets Pack fire at once; the 3 s
        // wait then outlasts Blue Shift.
        s.Execute("key V"); s.Execute("item reset utility"); s.Execute("press utility"); s.Execute("wait 3");
        Assert.False(c.Sieged); Assert.Equal(0, c.Bank.RedlineTime);
        // Rank III without Blue Shift still stops at the first enemy.
        Fire(); Assert.Equal(80, Health(behind));
        // Blue Shift again, its 1 s cooldown long over; with rank III this shot now reaches the
        // second enemy.
        s.Execute("hold special 0.05"); Fire();
        Assert.True(Health(behind) < 80);
    }

    [Fact]
    public void ThrusterBoostFliesFasterWhileTheReserveLastsAndRefills() {
        // A 1 s reserve lets short holds drain it measurably.
        using var s = Start(("Balance - Thrusters", "BoostFuel", "1"), ("Balance - Thrusters", "BoostRefill", "0.5"));
        var c = C(s); var fuel = c.Bank.Thruster; float Z() => s.Player.transform.position.z;
        // plain is the z distance of an unboosted move, the baseline the boosted distance must
        // beat by a factor of 1.6.
        float z = Z(); s.Execute("move 0 1 0.5"); float plain = Z() - z; s.Execute("wait 0.5");
        z = Z(); s.Execute("hold secondary 0.5"); float boosted = Z() - z; // no stick input: it flies along the aim
        Assert.True(boosted > 1.6f * plain, $"plain {plain} boosted {boosted}");
        // Boosting for 0.5 s of a 1 s reserve leaves about half, hence the 0.45 to 0.55 range.
        Assert.InRange(fuel.Fuel, 0.45f, 0.55f);
        s.Execute("wait 0.1"); s.Execute("hold secondary 0.7");
        // The 0.7 s hold outlasts the remaining half reserve, so fuel runs dry, Exhausted is set
        // and boosting stops while the button is still held.
        Assert.True(fuel.Fuel < 0.1f && fuel.Exhausted); Assert.False(c.Boosting);
        // After 0.8 s the reserve must be back at exactly 1, a full and capped reserve.
        s.Execute("wait 0.8"); Assert.Equal(1, fuel.Fuel);
    }

    [Fact]
    public void DeployNearGroundEntersSiegeAndPackReturnsToFlight() {
        using var s = Start();
        var c = C(s); var utility = s.Player.skillLocator.utility;
        // A 0.05 s hold taps Deploy; the 1.2 s wait lets the transformation finish.
        s.Execute("hold utility 0.05"); s.Execute("wait 1.2");
        // While sieged the utility slot carries the Pack skill in place of Deploy.
        Assert.True(c.Sieged); Assert.Equal("BASTION_PACK_NAME", utility.skillDef.skillNameToken);
        Assert.True(Shows(s, "SIEGE / MISSILE BATTERY")); Assert.Equal(1, s.Player.GetBuffCount(BastionContent.Anchored));
        // Resetting the cooldown lets Pack be used at once rather than after the recharge.
        s.Execute("item reset utility"); s.Execute("hold utility 0.05"); s.Execute("wait 0.6");
        Assert.False(c.Sieged); Assert.Equal("BASTION_DEPLOY_NAME", utility.skillDef.skillNameToken);
        Assert.True(Shows(s, "FLIGHT / THRUSTER RESERVE"));
    }

    [Fact]
    public void DeployRefusedTooHighOrBlockedWithNotices() {
        // A 0.1 s deploy keeps each attempt well inside its 0.7 s wait, so the refusal notice is
        // already showing.
        using var s = Start(("Balance - Deployment", "DeployDuration", "0.1"));
        var c = C(s);
        s.Box(new Vector3(0, 3.5f, 0), new Vector3(12, 1, 12)); // a low ceiling over the body
        s.Execute("hold utility 0.05"); s.Execute("wait 0.7");
        // The ceiling sits inside the space the siege form needs, so the deploy is refused with
        // the blocked notice.
        Assert.False(c.Sieged); Assert.True(Shows(s, "NO CLEAR SPACE WITHIN 6m OF GROUND"));
        s.Execute("move 0 1 1"); s.Execute("hold jump 0.8"); // out from under it, then up
        s.Execute("hold utility 0.05"); s.Execute("wait 0.7");
        // Clear of the box but too far above the ground, the refusal shows a different notice.
        Assert.False(c.Sieged); Assert.True(Shows(s, "TOO HIGH: DEPLOY WITHIN 6m OF SOLID GROUND"));
    }

    [Fact]
    public void TransformRequestsRefusedWhenInterruptedOrRecharging() {
        // A 1.7 s deploy lets a second transform request (as a lagging owner's state sends) outwait its 1.6 s.
        using var s = Start(("Balance - Deployment", "DeployDuration", "1.7"));
        // The Weapon state machine is used to inject a second transform request directly,
        // bypassing the skill button.
        var c = C(s); var weapon = EntityStateMachine.FindByCustomName(s.Player.gameObject, "Weapon");
        s.Execute("hold utility 0.05"); weapon.SetNextState(new BastionTransform()); s.Execute("wait 1.9");
        // The first transformation still completes; the duplicate is refused with the interrupted
        // notice.
        Assert.True(c.Sieged); Assert.True(Shows(s, "TRANSFORMATION INTERRUPTED"));
        weapon.SetNextState(new BastionTransform()); s.Execute("wait 0.1"); // the button itself is locked while recharging
        Assert.True(c.Sieged); Assert.True(Shows(s, "TRANSFORM RECHARGING"));
    }

    [Fact]
    public void BlueShiftSpeedsUpRestoresThrusterAndCoolsDown() {
        using var s = Start(("Balance - Blue Shift", "ShiftDuration", "1"));
        var c = C(s); var b = s.Player; float attack = b.attackSpeed, move = b.moveSpeed;
        // Boosting for 1.6 s drains the reserve so the refill Blue Shift gives can be measured
        // without reaching the cap.
        s.Execute("hold secondary 1.6"); float fuel = c.Bank.Thruster.Fuel;
        s.Execute("hold special 0.05"); float restored = c.Bank.Thruster.Fuel - fuel; s.Execute("wait 0.1");
        Assert.InRange(restored, 1.45f, 1.6f); // half of the 3 s reserve
        // Blue Shift multiplies attack speed by 1.6 and move speed by 1.3, compared to two
        // decimals.
        Assert.Equal(attack * 1.6f, b.attackSpeed, 2); Assert.Equal(move * 1.3f, b.moveSpeed, 2);
        Assert.Equal(1, b.GetBuffCount(BastionContent.Redline));
        // Stock 0 and a Redline value of 39 to 40 show the cooldown started at 40 s.
        Assert.Equal(0, b.skillLocator.special.stock); Assert.InRange(c.Bank.Redline, 39f, 40f);
        // With ShiftDuration 1, one second later the speed is back to normal while the cooldown
        // still holds the stock at 0.
        s.Execute("wait 1"); Assert.Equal(attack, b.attackSpeed, 2); Assert.Equal(0, b.skillLocator.special.stock);
    }

    [Fact]
    public void IonLanceLocksAVisibleEnemyAndNoTargetKeepsTheCooldown() {
        using var s = Start();
        var c = C(s); var tracker = s.Player.GetComponent<BastionLaserTracker>();
        // The Ion Lance is the siege primary, so the body must deploy first.
        s.Execute("hold utility 0.05"); s.Execute("wait 1.2"); Assert.True(c.Sieged);
        // The box stands between the body and the enemy 15 units away, blocking line of sight.
        var hidden = s.Spawn("ordinary", 15); s.Box(new Vector3(0, 2, 8), new Vector3(10, 8, 1));
        s.Execute("aim enemy 1"); s.Execute("hold primary 0.05"); s.Execute("wait 0.2");
        // With nothing locked, firing deals no damage, starts no Laser cooldown and leaves the
        // primary stock at 1.
        Assert.Null(tracker.Target); Assert.Equal(80, Health(hidden)); Assert.Equal(0, c.Bank.Laser);
        Assert.Equal(1, s.Player.skillLocator.primary.stock);
        // Aiming away first clears any lock, so the tracker must acquire again among the new
        // enemies.
        s.Execute("aim -1 0 0"); var target = s.Spawn("ordinary", 15); var nearby = s.Spawn("ordinary", 15);
        nearby.transform.position += Vector3.forward * 4; // out of the beam, inside the 8 m blast
        s.Execute("aim enemy 2"); s.Execute("wait 0.1"); Assert.Same(target, tracker.Target);
        s.Execute("hold primary 0.05"); s.Execute("wait 0.2");
        // The blast reaches the nearby enemy outside the beam, while the walled-off enemy stays
        // untouched.
        Assert.True(Health(target) < 80 && Health(nearby) < 80); Assert.Equal(80, Health(hidden));
        // A recharge of about 5 s is running, less the time since firing.
        Assert.InRange(c.Bank.Laser, 4.5f, 5f); Assert.True(Shows(s, "LANCE RECHARGE"));
    }
}
}
