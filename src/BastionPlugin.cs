/*
 * BepInEx entry point. It binds the local audio, volume and key settings, registers three network
 * message types, installs the mod's subsystems, and hooks the game's damage, stat, kill and
 * damage-dealt events. The stat hook adjusts movement and attack speed from each body's
 * controller. The kill hook credits sieged controllers near a dead enemy, and the damage-dealt
 * hook stamps the last combat time on the controller or on a unit's owner. Update pauses audio
 * while time scale is zero, and OnDestroy unsubscribes the event hooks and shuts audio down.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using R2API.Networking;
using R2API.Utils;
using BepInEx.Configuration;
using BepInEx;
using RoR2;
using RoR2.UI;
namespace IvoryBastion {
/// <summary>
/// Every player must run the mod, at the same version, for a lobby to connect.
/// </summary>
[BepInPlugin(Guid, "Ivory Bastion", Version), BepInDependency("com.bepis.r2api.content_management"),
 BepInDependency("com.bepis.r2api.prefab"), BepInDependency("com.bepis.r2api.language"),
 BepInDependency("com.bepis.r2api.recalculatestats", "1.7.0"), BepInDependency("com.bepis.r2api.networking"),
 BepInDependency(BastionOptions.PluginGuid, BepInDependency.DependencyFlags.SoftDependency), NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
public sealed class BastionPlugin : BaseUnityPlugin {
    public const string Guid = "com.raldetec.ivorybastion", Version = "0.32.0";
    internal static new BepInEx.Logging.ManualLogSource Log; internal static ConfigEntry<bool> EnableAudio;
    internal static ConfigEntry<float> AudioVolume; internal static ConfigEntry<KeyboardShortcut> EngineeringKey;
    internal static ConfigFile Settings;
    private void Awake() {
        Log = Logger;
        EnableAudio = Config.Bind("Audio", "EnableAudio", true, "Enable all Ivory Bastion sound effects and voice lines on this computer, including other players' cues. Changes apply immediately without a restart and do not change anyone else's audio.");
        AudioVolume = Config.Bind("Audio", "Volume", 0.65f, new ConfigDescription("Local audio volume.", new AcceptableValueRange<float>(0, 1)));
        EngineeringKey = Config.Bind("Controls", "Engineering", new KeyboardShortcut(KeyCode.V), "Open the run upgrade tree. Shown on the HUD.");
        Settings = Config;
        BastionBalanceConfig.Bind(Config);
        // The handler applies later audio toggles live. The direct call below applies the value
        // already loaded, which subscribing alone does not do.
        EnableAudio.SettingChanged += (_, __) => BastionAudio.SetEnabled(EnableAudio.Value);
        BastionAudio.SetEnabled(EnableAudio.Value);
        NetworkingAPI.RegisterMessageType<BastionStatus>(); NetworkingAPI.RegisterMessageType<BastionEffect>(); NetworkingAPI.RegisterMessageType<BastionUnitStats>();
        BastionContent.Create(); BastionBalanceRuntime.Install(); BastionOptions.Install(); BastionItemBridge.Install(); BastionVisualSizing.Install(); BastionAbilityShield.Install(); BastionShieldOverlay.Install(); BastionShieldStatus.Install(); BastionCameraFade.Install();
        On.RoR2.HealthComponent.TakeDamage += Damage; RecalculateStatsAPI.GetStatCoefficients += Stats;
        // The loop attaches to HUDs that already exist, since the global event only reports later
        // target changes.
        GlobalEventManager.onCharacterDeathServer += Killed; GlobalEventManager.onServerDamageDealt += Dealt; HUD.onHudTargetChangedGlobal += BastionHud.Attach; foreach (var h in HUD.readOnlyInstanceList) BastionHud.Attach(h);
        Logger.LogInfo("Ivory Bastion 0.32.0: independent mobile/siege kits and server-owned production.");
    }
    private static void Damage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent hp,
        DamageInfo info) => BastionDamageHook.Apply(orig, hp, info);
    private static void Stats(CharacterBody b, RecalculateStatsAPI.StatHookEventArgs a) {
        var c = b.GetComponent<BastionController>(); if (!c) return;
        // A root blocks movement entirely, and the early return skips the flight, boost and
        // redline bonuses.
        if (c.Sieged) { a.moveSpeedRootCount++; return; }
        // FlightMultiplier is a multiplier, so 1.3 adds 0.3 to the additive move-speed bonus.
        a.moveSpeedMultAdd += c.Bank.FlightMultiplier - 1f;
        if (c.Boosting) a.moveSpeedMultAdd += BastionBalance.Fraction(BastionSetting.BoostSpeed);
        if (c.Bank.RedlineTime > 0) { a.attackSpeedMultAdd += BastionBalance.Fraction(BastionSetting.ShiftAttackSpeed); a.moveSpeedMultAdd += BastionBalance.Fraction(BastionSetting.ShiftMoveSpeed); }
    }
    private static void Killed(DamageReport r) {
        // Kill credit is server-only; a report without a victim body is ignored.
        if (!NetworkServer.active || !r.victimBody) return;
        foreach (var c in BastionController.Instances)
            if (c && c.Sieged && c.Alive && BastionCombat.OpposingTeams(c.Body, r.victimBody)
                && Vector3.Distance(c.Body.corePosition, r.victimBody.corePosition)
                    < BastionBalance.Get(BastionSetting.RewardRange)) {
                // Unless ally kills count, a kill is credited only when this controller's body or
                // one of its own units landed it. The unit's owner is read from the attacker body.
                if (!BastionBalance.Enabled(BastionSetting.AllyKillsReward)
                    && r.attackerBody != c.Body
                    && (!r.attackerBody || r.attackerBody.GetComponent<BastionUnit>()?.Owner != c))
                    continue;
                // Each qualifying sieged controller in range is credited, so two nearby sieged
                // controllers both receive the award.
                c.Bank.AwardKillFabrication(c.Sieged, BastionController.RunTimerAdvancing,
                    r.victimIsBoss, r.victimIsElite);
            }
    }
    private static void Dealt(DamageReport r) {
        if (!r.attackerBody) return; var c = r.attackerBody.GetComponent<BastionController>();
        // Damage dealt by a unit counts as combat for its owning controller.
        if (!c) { var u = r.attackerBody.GetComponent<BastionUnit>(); if (u) c = u.Owner; }
        if (c) c.LastCombat = Time.time;
    }
    private void Update() {
        // Audio pauses whenever time scale is exactly zero and resumes as soon as it is not.
        BastionAudio.SetPaused(Time.timeScale == 0f);
        BastionBalanceRuntime.Update();
    }
    private void OnDestroy() { BastionBalanceRuntime.Remove(); BastionItemBridge.Remove(); BastionVisualSizing.Remove(); BastionAbilityShield.Remove(); BastionShieldOverlay.Remove(); BastionShieldStatus.Remove(); BastionCameraFade.Remove(); On.RoR2.HealthComponent.TakeDamage -= Damage; RecalculateStatsAPI.GetStatCoefficients -= Stats; GlobalEventManager.onCharacterDeathServer -= Killed; GlobalEventManager.onServerDamageDealt -= Dealt; HUD.onHudTargetChangedGlobal -= BastionHud.Attach; BastionAudio.Shutdown(); }
}
}
