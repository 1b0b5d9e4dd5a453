// Siege weapons, shields, Fabrication, the Engineering panel, units and the HUD through the example host.
using System;
using System.Linq;
using EntityStates;
using IvoryBastion.Example;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using TMPro;
using UnityEngine;
using Xunit;
using static IvoryBastion.Tests.Harness;
namespace IvoryBastion.Tests {
public class JobsB {
    static void Deploy(Session s) { s.Execute("press utility"); s.Step(1f); Assert.True(C(s).Sieged); }
    static CharacterBody Tough(CharacterBody e) { e.baseMaxHealth = 5000; e.RecalculateStats(); e.healthComponent.Networkhealth = e.maxHealth; return e; }
    static string All(Session s) => string.Join(" | ", s.Hud.GetComponentsInChildren<TMP_Text>().Select(t => t.text));

    [Fact] // Held siege primary launches homing missiles; every 8th is heavy; blasts damage the enemy.
    public void MissileBatteryFiresHomingMissilesWithEveryEighthHeavy() {
        using var s = Harness.Start(); var c = C(s);
        Deploy(s);
        s.Execute("hold primary 0.3");
        Assert.Equal("MISSILES: NO CLEAR ROUTE WITHIN 90m", c.Notice);
        Assert.Equal(0, c.Bank.MissileSequence);
        s.Step(.2f); var e = Tough(s.Spawn("lemurian", 20)); float ammo = c.Bank.Ammo;
        using var hits = new Hits();
        s.Execute("aim enemy 1"); s.Execute("hold primary 1.8"); s.Step(.6f);
        int fired = c.Bank.MissileSequence; var dealt = hits.All.Where(h => h.victimBody == e && h.attacker == s.Player.gameObject).Select(h => h.damageDealt).ToList();
        Assert.InRange(fired, 8, 10);
        Assert.InRange(c.Bank.Ammo - (ammo - fired), 2, 3); // one spent a missile, 1/s reloaded
        Assert.Equal(fired, dealt.Count);
        float normal = s.Player.damage * 1.3f, heavy = s.Player.damage * 4.5f;
        Assert.All(dealt, d => Assert.True(Math.Abs(d - normal) < .01f || Math.Abs(d - 2 * normal) < .01f || Math.Abs(d - heavy) < .01f || Math.Abs(d - 2 * heavy) < .01f, $"damage {d}"));
        Assert.Equal(7, dealt.FindIndex(d => d > 3 * normal)); // the eighth
        Assert.InRange(e.healthComponent.health - (e.maxHealth - dealt.Sum()), 0, 4); // plus 1/s regeneration
    }

    [Fact] // Aegis Protocol: barrier, 35% reduction, healing, doubled missile reload, a Bulwark.
    public void AegisProtocolGrantsBarrierReductionHealingReloadAndGuardian() {
        using var s = Harness.Start(); var c = C(s); var hp = s.Player.healthComponent;
        Deploy(s);
        s.Hit(150); s.Execute("press secondary"); s.Step(.1f);
        Assert.Equal(0, c.Bank.ProtocolCharges);
        Assert.True(s.Player.HasBuff(BastionContent.Overcharged) && s.Player.HasBuff(BastionContent.AegisBarrier));
        Assert.InRange(c.AegisBarrier.Charge, 36, 40); // 40% of max health, decaying
        Assert.Contains(c.Units, u => u.Kind == BastionUnitKind.Guardian && u.Slot == -1);
        float barrier = c.AegisBarrier.Charge, health = hp.health; s.Hit(20);
        Assert.Equal(barrier - 20 * .65f, c.AegisBarrier.Charge, 2); // reduced by 35%, taken by the barrier
        Assert.InRange(hp.health, health, health + .1f);
        float ammo = c.Bank.Ammo; health = hp.health; s.Step(1);
        Assert.Equal(2, c.Bank.Ammo - ammo, 1); // twice the 1/s siege reload
        Assert.InRange(hp.health - health, 3, 4.5f); // 18% over 6 s, plus 1/s regen
    }

    [Fact] // Skyfall picks the cluster, then the boss, the elite, the ordinary enemy; no enemy keeps the charge.
    public void SkyfallBarrageTargetsClustersThenBossesThenElitesAndKeepsChargeWithoutEnemies() {
        using var s = Harness.Start(); var c = C(s);
        Deploy(s);
        s.Execute("press special"); s.Step(.2f);
        Assert.Equal("SKYFALL: NO TARGET / CHARGE SAVED", c.Notice);
        Assert.Equal(1, c.Bank.SaturationCharges);
        var groups = new[] { ("lemurian", 1, 0), ("elite", -1, 0), ("boss", 0, 1), ("lemurian", 0, -1) }
            .Select(g => { s.Execute($"aim {g.Item2} 0 {g.Item3}"); return Enumerable.Range(0, g.Item1 == "lemurian" && g.Item2 == 0 ? 3 : 1).Select(_ => s.Spawn(g.Item1, 40)).ToArray(); }).ToArray();
        s.Execute("press special"); s.Step(.6f);
        Assert.Equal(0, c.Bank.SaturationCharges);
        var first = UnityEngine.Object.FindObjectsOfType<BastionServerWarhead>().OrderBy(w => w.Id).Take(4).Select(w => w.To).ToArray();
        var order = new[] { groups[3][0], groups[2][0], groups[1][0], groups[0][0] };
        for (int i = 0; i < 4; i++) Assert.True((first[i] - BastionCombat.AimPoint(order[i])).magnitude < .5f, $"warhead {i + 1} went to {first[i]}");
        s.Step(2);
        Assert.All(groups[3], e => Assert.False(e.healthComponent.alive)); // one 96-damage blast for the cluster
        Assert.InRange(c.Bank.Saturation, 57, 58); // 60 s cooldown running
    }

    [Fact] // Seraph capacity by form, absorbs with reduction before health, breaks, recharges after the quiet spell.
    public void SeraphShieldAbsorbsBreaksAndRechargesAfterDelay() {
        using var s = Harness.Start(); var c = C(s); var hp = s.Player.healthComponent;
        Assert.Equal(15, c.AbilityShield.Capacity, 2); // 15% of 100 in flight
        Deploy(s);
        Assert.Equal(50, c.AbilityShield.Capacity, 2); Assert.Equal(50, c.AbilityShield.Charge, 2);
        s.Hit(40);
        Assert.Equal(30, c.AbilityShield.Charge, 2); Assert.Equal(100, hp.health);
        s.Hit(100); s.Step(.1f); // 30 charge covers 60 at 50% reduction; 40 reaches health
        Assert.Equal(0, c.AbilityShield.Charge); Assert.InRange(hp.health, 60, 60.5f);
        Assert.False(s.Player.HasBuff(BastionContent.FlightShield));
        s.Step(3.8f); Assert.Equal(0, c.AbilityShield.Charge); // 4 s siege delay
        s.Step(.4f);
        Assert.InRange(c.AbilityShield.Charge, 1, 49); // refilling at 25/s
        Assert.True(s.Player.HasBuff(BastionContent.FlightShield));
    }

    [Fact] // Fabrication while sieged with the run timer: idle rate, paused timer, combat rate and kill rewards.
    public void FabricationAccruesWhileSiegedFasterInCombatWithKillRewards() {
        using var s = Harness.Start(); var c = C(s);
        s.Step(.5f); Assert.Equal(0, c.Bank.Fabrication); // flight produces nothing
        Deploy(s);
        float f = c.Bank.Fabrication; s.Step(1.5f);
        Assert.Equal(1.5f * 14 / 60f, c.Bank.Fabrication - f, 2);
        Run.instance.isRunStopwatchPaused = true; f = c.Bank.Fabrication; s.Step(.3f);
        Assert.Equal(f, c.Bank.Fabrication);
        Run.instance.isRunStopwatchPaused = false;
        var elite = s.Spawn("elite", 30); s.Execute("aim enemy 1");
        f = c.Bank.Fabrication; s.Execute("press primary"); s.Step(1.2f);
        Assert.False(elite.healthComponent.alive);
        Assert.InRange(c.Bank.Fabrication - f, 1.35f, 1.55f); // elite reward .75 + 1.2 s at the 35/min combat rate
    }

    [Fact] // Key V opens the Engineering panel; ranks bought with Fabrication by clicking, choice at III, unit slots.
    public void EngineeringPanelBuysRanksChoosesAtRankThreeAndSetsUnits() {
        using var s = Harness.Start(); var c = C(s);
        c.Bank.Fabrication = 1000;
        s.Execute("key V");
        Assert.True(Shows(s, "FLIGHT / Deploy within 6m of solid ground to purchase."));
        Assert.False(s.Execute("click UPGRADE / 60 FAB")); s.Step(.1f); // not interactable in flight
        Assert.Equal(0, c.Bank.Ranks.Sum());
        s.Execute("key V"); Assert.False(Shows(s, "ENGINEERING   "));
        Deploy(s); s.Execute("key V");
        Assert.True(Shows(s, "1000 FABRICATION"));
        Click(s, "UPGRADE / 60 FAB", "UPGRADE / 60 FAB", "UPGRADE / 60 FAB", "UPGRADE / 140 FAB", "UPGRADE / 140 FAB", "UPGRADE / 140 FAB", "ION LANCE / 300 FAB");
        Assert.Equal(new[] { 3, 2, 2, 0 }, c.Bank.Ranks);
        Assert.Equal(1, c.Bank.Choices[0]); Assert.Equal(4, c.Bank.LaserInterval); Assert.Equal(60, c.Bank.Capacity);
        Assert.InRange(c.Bank.Fabrication, 100, 101);
        Assert.True(Shows(s, "HARDENING / 300 FAB") && Shows(s, "FULLY UPGRADED"));
        Click(s, "SLOT 2");
        Assert.Equal(1, c.Bank.Loadout[1]); Assert.True(Shows(s, "SLOT 2 / GUNNER"));
        Assert.False(s.Execute("click SLOT 3")); Assert.True(Shows(s, "SLOT 3 / LOCKED")); // two slots at Legion I-II
        Assert.False(s.Execute("click UPGRADE / 140 FAB")); // cannot afford
    }

    [Fact] // Slot units spawn while sieged and work: gunner shoots, interceptor stops projectiles, repairer heals, Bulwark taunts and stuns.
    public void UnitsSpawnForSlotsAndDoTheirWork() {
        using var s = Harness.Start(Workshop.Append(("Balance - Legion", "DroneRebuild", "0.5")).ToArray()); var c = C(s); var hp = s.Player.healthComponent;
        Deploy(s); s.Step(7); s.Execute("key V"); // Legion III opens three slots: a Gunner, an Interceptor, a Repairer
        Click(s, "UPGRADE / 5", "UPGRADE / 5", "UPGRADE / 5", "UPGRADE / 10", "UPGRADE / 10", "UPGRADE / 10", "UPGRADE / 20", "SLOT 1", "SLOT 2", "SLOT 2", "SLOT 3", "SLOT 3", "SLOT 3");
        s.Execute("key V"); s.Step(2);
        Assert.Equal(new[] { BastionUnitKind.Gunner, BastionUnitKind.Interceptor, BastionUnitKind.Repair }, c.Units.OrderBy(u => u.Slot).Select(u => u.Kind));
        var gunner = c.Units.Single(u => u.Slot == 0);
        Assert.Equal("Needle Gunner", Language.GetString(gunner.GetComponent<CharacterBody>().baseNameToken));
        var e = Tough(s.Spawn("lemurian", 10));
        var spit = new GameObject("Spit"); spit.AddComponent<TeamFilter>().teamIndex = TeamIndex.Monster; spit.AddComponent<ProjectileController>();
        spit.transform.position = s.Player.corePosition + Vector3.up;
        s.Hit(150); float health = hp.health;
        using var hits = new Hits();
        gunner.transform.position = s.Player.corePosition - (e.corePosition - s.Player.corePosition).normalized * 3; // the survivor between Gunner and enemy
        s.Step(1.1f);
        Assert.False(spit);
        Assert.Contains(hits.All, h => h.victimBody == e && h.attackerBody && h.attackerBody.GetComponent<BastionUnit>()?.Kind == BastionUnitKind.Gunner);
        Assert.InRange(hp.health - health, 2.5f, 7); // a 2% repair pulse a second, plus 1/s regen
        s.Execute("press secondary"); s.Step(.1f);
        var guardian = c.Units.Single(u => u.Kind == BastionUnitKind.Guardian);
        Assert.Equal("Bulwark Sentinel", Language.GetString(guardian.GetComponent<CharacterBody>().baseNameToken));
        Assert.Equal(guardian.gameObject, e.master.GetComponent<BaseAI>().currentEnemy.gameObject);
        Assert.IsType<StunState>(EntityStateMachine.FindByCustomName(e.gameObject, "Body").state);
    }

    [Fact] // The mode panel (resource, heavy progress, lance state, notices) and the Seraph/Aegis gauges.
    public void HudShowsModePanelAndDefenseGauges() {
        using var s = Harness.Start();
        foreach (var t in new[] { "FLIGHT / THRUSTER RESERVE", "100<size=14>%</size>", "MISSILE STOCKPILE 30/40", "FLIGHT SYSTEMS READY" }) Assert.True(Shows(s, t), t);
        s.Execute("hold secondary 0.2"); Assert.True(Shows(s, "BOOST ACTIVE"), All(s));
        Deploy(s);
        foreach (var t in new[] { "SIEGE / MISSILE BATTERY", "30<size=14> / 40</size>", "RELOAD 1/s  /  HEAVY IN 8", "NO LANCE TARGET", "SERAPH  50 / 50", "AEGIS  —" }) Assert.True(Shows(s, t), t);
        s.Execute("hold primary 0.3"); Assert.True(Shows(s, "MISSILES: NO CLEAR ROUTE WITHIN 90m"));
        s.Step(.4f); Tough(s.Spawn("lemurian", 20)); s.Execute("aim enemy 1"); s.Step(.1f);
        Assert.True(Shows(s, "LANCE LOCKED"), All(s));
        s.Execute("hold primary 0.7"); s.Step(.3f);
        Assert.True(Shows(s, "HEAVY IN 5"));
        s.Execute("press primary"); s.Step(.1f); Assert.True(Shows(s, "LANCE RECHARGE 4."));
        s.Hit(40); s.Execute("press secondary"); s.Step(.1f);
        Assert.True(Shows(s, "SERAPH  30 / 50") && Shows(s, "  /  AEGIS 5."), All(s));
        Assert.Contains(s.Hud.GetComponentsInChildren<TMP_Text>(), t => System.Text.RegularExpressions.Regex.IsMatch(t.text ?? "", "^AEGIS  (3[6-9]|40)$"));
    }
}
}
