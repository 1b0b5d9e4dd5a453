// The later jobs through the example host: balance, requests and status, audio, visuals, death, item bridge, damage
// hook, siege repair. Inputs are held for 0.1 s.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Xunit;
using static IvoryBastion.Tests.Harness;
namespace IvoryBastion.Tests {
// Records the network messages the host receives (the stand-in delivers each sent message back to the host).
static class Heard {
    /// <summary>
    /// Shared static list: Listen clears it, so each test reads only the messages received since
    /// its own Listen.
    /// </summary>
    internal static readonly List<object> Messages = new();
    /// <summary>
    /// Harmony fills a postfix parameter named __instance with the object whose patched method ran,
    /// here the received message.
    /// </summary>
    static void Got(object __instance) => Messages.Add(__instance);
    /// <summary>
    /// Returns the Harmony instance so the caller can UnpatchAll with the same id in a finally
    /// block; left patched, later tests would keep recording.
    /// </summary>
    internal static Harmony Listen(params Type[] types) {
        Messages.Clear(); var h = new Harmony("tC.heard");
        // Type.GetMethod(string) finds only public methods and throws when several overloads share
        // the name, so each type needs a single public OnReceived.
        foreach (var t in types) h.Patch(t.GetMethod("OnReceived"), postfix: new HarmonyMethod(typeof(Heard).GetMethod(nameof(Got), BindingFlags.NonPublic | BindingFlags.Static)));
        return h;
    }
    /// <summary>
    /// Reads a private instance field by name; if no such field exists, GetField returns null and
    /// the call throws.
    /// </summary>
    internal static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
}
// The test renders BastionAudio's mixer itself in place of the device thread; named cues get constant, non-silent clips.
static class Audio {
    /// <summary>
    /// The BastionAudio fields the test replaces are private statics, reached through these flags.
    /// </summary>
    const BindingFlags S = BindingFlags.NonPublic | BindingFlags.Static;
    static FieldInfo F(string name) => typeof(BastionAudio).GetField(name, S);
    /// <summary>
    /// GetUninitializedObject builds a BastionWaveOut without running its constructor, so
    /// BastionAudio has an output object but no device; each clip is 44100 samples of a constant
    /// level at 44100 Hz, one channel.
    /// </summary>
    internal static BastionPcmMixer Take(params (string name, float level)[] clips) {
        BastionAudio.Shutdown(); F("output").SetValue(null, RuntimeHelpers.GetUninitializedObject(typeof(BastionWaveOut))); F("failed").SetValue(null, false);
        var cache = (Dictionary<string, BastionPcmClip>)F("clips").GetValue(null);
        foreach (var (name, level) in clips) cache[name] = new BastionPcmClip(Enumerable.Repeat(level, 44100).ToArray(), 44100, 1);
        // Voices left over from earlier playback are disposed so only cues started after Take
        // reach the mix.
        var mixer = (BastionPcmMixer)F("mixer").GetValue(null); Stop(mixer); return mixer;
    }
    static void Stop(BastionPcmMixer mixer) { foreach (var v in (List<BastionPcmVoice>)typeof(BastionPcmMixer).GetField("voices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mixer)) v.Dispose(); }
    /// <summary>
    /// Undoes Take: stops voices, clears the output and removes the test clips from the static
    /// cache so they cannot leak into later tests.
    /// </summary>
    internal static void Release(BastionPcmMixer mixer, params string[] names) {
        Stop(mixer); F("output").SetValue(null, null);
        var cache = (Dictionary<string, BastionPcmClip>)F("clips").GetValue(null); foreach (var n in names) cache.Remove(n);
    }
    /// <summary>
    /// Because every test clip is constant, the first rendered sample already equals the sum of
    /// each playing voice's level times its gain.
    /// </summary>
    internal static float Level(BastionPcmMixer mixer) { var buffer = new float[2048]; mixer.Render(buffer, 1024); return buffer[0]; }
}
/// <summary>
/// Each fact listens for host messages, or takes over the mixer, before acting, and undoes that in
/// finally, because both are static and outlive the session.
/// </summary>
public class JobsC {
    [Fact]
    public void BalanceAppliesAtNextRunStartAndIsBroadcast() {
        // Listening starts before the session so the profile sent at run start is captured.
        var h = Heard.Listen(typeof(BastionBalanceProfile));
        try {
            using var s = Harness.Start();
            // Settings changed mid-run do not touch the current run: maximum health stays 100 and
            // the description keeps its old damage value.
            s.Set("Balance - Survivor", "BaseHealth", "200"); s.Set("Balance - Needlefire", "NeedleDamage", "150"); s.Step(0.1f);
            Assert.Equal(100, s.Player.maxHealth);
            Assert.Contains("90% damage", Language.GetString("BASTION_NEEDLE_DESCRIPTION"));
            // Ending the run and creating a new one with seed 42 is what applies the new balance:
            // full health of 200 and the 150% text.
            s.Execute("end"); var run = Run.Create(42); s.Step(0.1f);
            Assert.Equal(200, s.Player.maxHealth); Assert.Equal(200, s.Player.healthComponent.health);
            Assert.Contains("150% damage", Language.GetString("BASTION_NEEDLE_DESCRIPTION"));
            // The last profile heard belongs to the new run and carries one value per spec,
            // indexed by BastionSetting.
            var profile = Heard.Messages.OfType<BastionBalanceProfile>().Last();
            Assert.Equal(run.netId, profile.RunId); Assert.Equal(42ul, profile.Seed);
            Assert.Equal(BastionBalance.Specs.Length, profile.Values.Length); Assert.Equal(200, profile.Values[(int)BastionSetting.BaseHealth]);
        } finally { h.UnpatchAll("tC.heard"); }
    }

    [Fact]
    public void RequestsAreAckedAndHostSendsStatusAndEffects() {
        var h = Heard.Listen(typeof(BastionStatus), typeof(BastionEffect));
        try {
            using var s = Harness.Start(); var c = C(s);
            // A 0.1 s hold starts Deploy; the 1 s step lets it finish before the sync result is
            // read.
            s.Execute("hold utility 0.1"); s.Step(1);
            Assert.True(c.Sieged); Assert.Equal(BastionTransformResult.Applied, c.TransformSync.Result);
            var fx = Heard.Messages.OfType<BastionEffect>().First(e => e.Kind == BastionFxKind.Transform);
            Assert.Equal(s.Player.netId, fx.Owner); Assert.Equal(0.8f, fx.Value, 3);
            // A mobile-only request while sieged waits out the 1.6 s form grace, then is refused with a host notice.
            uint id = c.Requests.Submit(BastionRequestKind.Redline);
            // 1.2 s is still inside the 1.6 s grace, so no notice yet.
            s.Step(1.2f); Assert.Equal("", c.Requests.HostNotice);
            // 1.8 s in total passes the grace, and the refusal goes out in the next status.
            s.Step(0.6f);
            var status = Heard.Messages.OfType<BastionStatus>().Last();
            Assert.Contains(id, (uint[])Heard.Field(status, "acknowledgements"));
            Assert.Equal("ABILITY UNAVAILABLE IN THIS FORM", Heard.Field(status, "notice"));
            // noticeId 1 marks the first notice the host sent in this session.
            Assert.Equal(1u, (uint)Heard.Field(status, "noticeId")); Assert.True((bool)Heard.Field(status, "siege"));
        } finally { h.UnpatchAll("tC.heard"); }
    }

    [Fact]
    public void SkillCuesAreMixedAtTheirLevelAndFollowTheAudioSettings() {
        using var s = Harness.Start();
        var mixer = Audio.Take(("voice_mobile", 0.5f), ("blueshift", 0.25f));
        try {
            // Blue Shift at the listener: its voice line at the volume (0.65), its cue ducked to 48% under the line.
            s.Execute("hold special 0.1");
            // Worked numbers: 0.5 × 0.65 = 0.325 plus 0.25 × 0.65 × 0.48 = 0.078, about 0.403.
            Assert.Equal(0.5f * 0.65f + 0.25f * 0.65f * 0.48f, Audio.Level(mixer), 3);
            s.Execute("set Audio Volume 0.2"); // the voice line follows the volume live
            // Only the voice line follows the new volume: 0.5 × 0.2 = 0.1 plus the unchanged
            // 0.078, about 0.178.
            Assert.Equal(0.5f * 0.2f + 0.25f * 0.65f * 0.48f, Audio.Level(mixer), 3);
            // A time scale of zero silences the mix; restoring it brings the voices back.
            Time.timeScale = 0; s.Step(1 / 60f); Assert.Equal(0, Audio.Level(mixer));
            Time.timeScale = 1; s.Step(1 / 60f); Assert.NotEqual(0, Audio.Level(mixer));
            s.Execute("set Audio EnableAudio false"); Assert.Equal(0, Audio.Level(mixer));
        } finally { Audio.Release(mixer, "voice_mobile", "blueshift"); }
    }

    [Fact]
    public void FormsSwapRigSizeAndCameraFadeAndHideNativeShieldOverlay() {
        using var s = Harness.Start();
        var model = s.Player.modelLocator.modelTransform; var character = model.GetComponent<CharacterModel>(); var rig = model.GetComponent<BastionAnimation>();
        // The steps between let stats recalculate before the shield value is set and read.
        s.Player.baseMaxShield = 20; s.Player.MarkAllStatsDirty(); s.Step(0.05f); s.Player.healthComponent.Networkshield = 20; s.Step(0.05f);
        Assert.True(s.Player.healthComponent.shield > 0);
        // Even with a shield present, the native energy shield overlay must not be applied.
        Assert.DoesNotContain(character.currentOverlays, m => m.name == "matEnergyShield");
        Assert.True(rig.Mobile.gameObject.activeInHierarchy); Assert.False(rig.Siege.gameObject.activeInHierarchy);
        // Radius 0.23 in flight against 1.5 once sieged: the collider follows the form.
        Assert.Equal(0.23f, s.Player.radius, 3);
        // Looking down in flight leaves the model unfaded at 1.
        s.Execute("aim 0 -1 0.01"); s.Step(0.2f); Assert.Equal(1, character.fade);
        s.Execute("hold utility 0.1"); s.Step(1);
        Assert.False(rig.Mobile.gameObject.activeInHierarchy); Assert.True(rig.Siege.gameObject.activeInHierarchy);
        Assert.Equal(1.5f, s.Player.radius, 3);
        // Looking straight down through the siege hull fades it for its own camera, to no less than 8%.
        Assert.Equal(0.08f, character.fade, 3);
    }

    [Fact]
    public void DeathPlaysShutdownAndPulsesAndRemovesTheBodyOnceHealthIsGone() {
        using var s = Harness.Start();
        var mixer = Audio.Take(("shutdown", 0.5f));
        try {
            var body = s.Player; var hp = body.healthComponent;
            // 1000 damage is well beyond the 100 maximum health, so the body dies on this hit.
            s.Hit(1000); s.Step(0.1f);
            Assert.False(hp.alive);
            // The shutdown clip at 0.5 under the 0.65 volume gives 0.325.
            Assert.Equal(0.5f * 0.65f, Audio.Level(mixer), 3);
            var pulses = UnityEngine.Object.FindObjectsOfType<BastionPulse>().OrderBy(p => p.Radius).ToArray();
            // The second pulse's radius is 1.2 times the first: 1.3 × 1.2 = 1.56.
            Assert.Equal(2, pulses.Length); Assert.Equal(1.3f, pulses[0].Radius, 3); Assert.Equal(1.56f, pulses[1].Radius, 3);
            // Health restored within the 1.2 s window keeps the body alive.
            hp.Networkhealth = 10; s.Step(1.2f); // revived: the body stays
            Assert.True(body);
            s.Hit(1000); s.Step(1.2f);
            // A destroyed Unity object compares as false, so this proves the body was removed
            // after the unrevived death.
            Assert.False(body);
        } finally { Audio.Release(mixer, "shutdown"); }
    }

    [Fact]
    public void ItemsRechargeAndRestockTheBank() {
        using var s = Harness.Start(); var bank = C(s).Bank;
        // Using Blue Shift spends its only charge and starts the cooldown.
        s.Execute("hold special 0.1"); s.Step(0.2f);
        Assert.Equal(0, bank.RedlineCharges); float before = bank.Redline;
        // A recharge cuts the remaining cooldown by between 1 and 1.06 s.
        s.Execute("item recharge special"); Assert.InRange(before - bank.Redline, 1f, 1.06f);
        // An ammo pack restores the charge and clears the cooldown.
        s.Execute("item ammopack special"); Assert.Equal(1, bank.RedlineCharges); Assert.Equal(0, bank.Redline);
        s.Execute("hold special 0.1"); s.Step(0.2f); Assert.Equal(0, bank.RedlineCharges);
        s.Execute("item addstock special"); Assert.Equal(1, bank.RedlineCharges);
        s.Execute("hold special 0.1"); s.Step(0.2f);
        // Resetting after use gives back one charge, and the skill's stock matches the bank.
        s.Execute("item reset special"); Assert.Equal(1, bank.RedlineCharges);
        Assert.Equal(1, s.Player.skillLocator.special.stock);
    }

    [Fact]
    public void DamageHookSendsHitEffectsAndSiegeStopsKnockback() {
        var h = Heard.Listen(typeof(BastionEffect));
        try {
            using var s = Harness.Start();
            // Each hit sends force backward at 300 and returns the same DamageInfo, so changes the
            // damage hook makes to it can be read afterwards.
            DamageInfo Hit(float damage) { var i = new DamageInfo { damage = damage, position = s.Player.corePosition, procCoefficient = 1, force = Vector3.back * 300 }; s.Player.healthComponent.TakeDamage(i); return i; }
            var mobile = Hit(10);
            // In flight the damage and the force pass through unchanged.
            Assert.Equal(10, mobile.damage); Assert.NotEqual(Vector3.zero, mobile.force);
            Assert.Contains(Heard.Messages.OfType<BastionEffect>(), e => e.Kind == BastionFxKind.ShieldHit);
            // Deploy, then Aegis Protocol on the siege secondary, so the next hit lands on the
            // Aegis barrier.
            s.Execute("hold utility 0.1"); s.Step(1); s.Execute("hold secondary 0.1");
            var sieged = Hit(10);
            // Sieged, the hook zeroes the force, so no knockback.
            Assert.Equal(Vector3.zero, sieged.force);
            Assert.Contains(Heard.Messages.OfType<BastionEffect>(), e => e.Kind == BastionFxKind.AegisHit);
        } finally { h.UnpatchAll("tC.heard"); }
    }

    [Fact]
    public void SiegeRepairsAfterAQuietSpell() {
        using var s = Harness.Start(); var hp = s.Player.healthComponent;
        // A run without regeneration, 10% repair per second after 1 s without damage.
        s.Set("Balance - Survivor", "BaseRegen", "0"); s.Set("Balance - Shields", "SiegeRepair", "10"); s.Set("Balance - Shields", "SiegeRepairDelay", "1");
        // Settings apply only at run start, so a new run is created for them to take effect.
        s.Execute("end"); Run.Create(7); s.Step(0.1f);
        s.Execute("hold utility 0.1"); s.Step(1);
        s.Hit(150); float hurt = hp.health;
        // 0.9 s is still inside the 1 s quiet spell, so no repair yet.
        s.Step(0.9f); Assert.Equal(hurt, hp.health);
        // With maximum health 100, 10% a second is 10 points a second; less than a second of
        // repair has run, so the gain falls between 7 and 10.
        s.Step(1); Assert.InRange(hp.health - hurt, 7, 10);
    }
}
}
