// Rules the jobs rest on, called directly (no Session), at the defaults of BastionBalance.Specs.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using K = IvoryBastion.BastionWarheadTargetKind;
using R = IvoryBastion.BastionRequestKind;
using T = IvoryBastion.BastionTransformResult;
using S = IvoryBastion.BastionSetting;
using D = IvoryBastion.BastionDefenseRules;
using C = IvoryBastion.BastionCameraRules;
using A = IvoryBastion.BastionAction;
using Q = IvoryBastion.BastionRequestRules;
using B = IvoryBastion.BastionBalance;
namespace IvoryBastion.Tests {
/// <summary>
/// Each test builds its objects fresh and checks return values at default balance; the balance test
/// changes shared static values and restores them in finally, so other tests still see defaults.
/// </summary>
public class RulesTests {
    [Fact]
    public void BankRefusesBadPurchasesAndRanksSetReloadWarheadsHardeningAndSlots() {
        // The bank starts with 1000 fabrication, and the three refused purchases differ only in
        // slot, rank and siege arguments.
        var b = new BastionBank { Fabrication = 1000 };
        Assert.False(b.Buy(0, 0, siege: false)); Assert.False(b.Buy(4, 0, true)); Assert.False(b.Buy(0, 2, true));
        // Ranks is set directly, bypassing Buy; at rank 2 in slot 0 the siege ammo rate is 1.5.
        b.Ranks[0] = 2; Assert.Equal(1.5f, b.AmmoRate(true));
        b.Ranks[0] = 3; Assert.False(b.Buy(0, 0, true));
        // At defaults a heavy missile comes every sixth shot when mobile and every fourth in
        // siege.
        Assert.Equal(6, b.HeavyEvery(false)); Assert.Equal(4, b.HeavyEvery(true)); Assert.Equal(5f, b.LaserInterval);
        // At rank 3 in slot 1 the siege shield reduction is 55% and the Aegis reduction 40%.
        b.Ranks[1] = 3; Assert.Equal(.55f, b.ShieldReduction(true), 4); Assert.Equal(.40f, b.AegisReduction, 4);
        // Drone slots and unit kinds follow the Legion branch.
        Assert.False(b.SetUnit(1, 0, true)); Assert.False(b.SetUnit(0, 1, true)); Assert.True(b.SetUnit(0, 0, true));
        // At Legion rank 2, slot 1 takes kind 3 in siege, slot 0 refuses kind 4, and setting slot
        // 1 outside siege fails.
        b.Ranks[2] = 2; Assert.True(b.SetUnit(1, 3, true)); Assert.False(b.SetUnit(0, 4, true)); Assert.False(b.SetUnit(1, 2, false));
        // Slot 2 opens only once the rank reaches 3.
        Assert.False(b.SetUnit(2, 1, true)); b.Ranks[2] = 3; Assert.True(b.SetUnit(2, 1, true));
    }

    [Fact]
    public void BankRewardsKillsLoadsAmmoAndReservesBarrages() {
        var b = new BastionBank();
        // A false value in either of the first two flags pays nothing.
        b.AwardKillFabrication(false, true, true, true); b.AwardKillFabrication(true, false, true, true); Assert.Equal(0, b.Fabrication);
        b.AwardKillFabrication(true, true, true, true); Assert.Equal(2.5f, b.Fabrication);
        // With the third flag false the award is .75, taking 2.5 to 3.25; with the fourth also
        // false it is .25, giving 3.5.
        b.AwardKillFabrication(true, true, false, true); Assert.Equal(3.25f, b.Fabrication);
        b.AwardKillFabrication(true, true, false, false); Assert.Equal(3.5f, b.Fabrication);
        // At 99999, a further award leaves the total unchanged.
        b.Fabrication = 99999; b.AwardKillFabrication(true, true, true, false); Assert.Equal(99999, b.Fabrication);
        Assert.Equal(0, b.LoadNeedleHit(false));
        // Ammo 29.8 plus 10 reserved tops out at 40: one hit loads only .2, and the next loads
        // nothing.
        b.Ammo = 29.8f; b.Reserved = 10; Assert.Equal(.2f, b.LoadNeedleHit(true), 4); Assert.Equal(0, b.LoadNeedleHit(true)); b.Reserved = 0;
        // ReserveBarrage takes only the whole units, 5 of 5.7, which leaves .7 of ammo.
        b.Ammo = 5.7f; Assert.Equal(5, b.ReserveBarrage()); Assert.Equal(.7f, b.Ammo, 4); Assert.False(b.SpendMissile(false, out _));
        // The five reserved missiles are spent with only the fifth flagged heavy; a sixth is
        // refused once they are used.
        var heavy = Enumerable.Range(0, 5).Select(_ => { Assert.True(b.SpendMissile(true, out bool h)); return h; }).ToArray();
        Assert.Equal(new[] { false, false, false, false, true }, heavy); Assert.False(b.SpendMissile(true, out _));
        // The refund also stops at 40: 35 plus the 10 reserved ends at 40, with nothing left
        // reserved.
        b.Ammo = 35; b.Reserved = 10; b.RefundBarrage(); Assert.Equal(40, b.Ammo); Assert.Equal(0, b.Reserved);
        // Only the defended part of a tick earns the Aegis reload; production pays only in siege.
        b.Ammo = 0; b.Fabrication = 0; b.DefenseTime = .5f;
        // With half a second of defense, a one-second siege combat tick yields 1.5 ammo, and 60
        // production seconds add 35 fabrication.
        b.Tick(1, siege: true, combat: true, productionSeconds: 60); Assert.Equal(1.5f, b.Ammo, 4); Assert.Equal(35, b.Fabrication, 3);
        // The following mobile, out-of-combat tick adds only .25 ammo and no fabrication.
        b.Tick(1, siege: false, combat: false, productionSeconds: 60); Assert.Equal(1.75f, b.Ammo, 4); Assert.Equal(35, b.Fabrication, 3);
        // A NaN delta changes nothing.
        b.Tick(float.NaN, true, true, productionSeconds: 60); Assert.Equal(1.75f, b.Ammo, 4);
    }

    [Fact]
    public void BankChargesRechargeAndCapacitiesNeverGrantCredit() {
        var b = new BastionBank();
        // The first Protocol spend succeeds and starts an 18-second timer; while it runs, a second
        // Protocol spend and a Laser spend are both refused.
        Assert.True(b.Spend(A.Protocol, 18)); Assert.Equal(18, b.Protocol);
        Assert.False(b.Spend(A.Protocol, 18)); Assert.False(b.Spend(A.Laser, 1));
        // Changing capacities grants no charges: protocol charges stay at 0 with the timer still
        // at 18, and redline has 1 charge with 40 still to run.
        b.Capacities(2, 1, 30, 40, 60);
        Assert.Equal(0, b.ProtocolCharges); Assert.Equal(18, b.Protocol);
        Assert.Equal(1, b.RedlineCharges); Assert.Equal(40, b.Redline); Assert.Equal(60, b.Saturation); Assert.Equal(5, b.Thruster.Capacity);
        // Thirty-six seconds of 18-second recharge earn two protocol charges, and the timer
        // restarts at 18; redline runs down from 40 to 4.
        b.Tick(36, false, false, 18, 40, 60);
        Assert.Equal(2, b.ProtocolCharges); Assert.Equal(18, b.Protocol); Assert.Equal(4, b.Redline, 3);
        // Ten more seconds bring redline to 2 charges with nothing left to run.
        b.Tick(10, false, false, 18, 40, 60); Assert.Equal(2, b.RedlineCharges); Assert.Equal(0, b.Redline);
        // The timer reads 8 because the 10-second tick ran it down from 18; spending uses a charge
        // and leaves the timer running.
        Assert.True(b.Spend(A.Protocol, 18)); Assert.Equal(1, b.ProtocolCharges); Assert.Equal(8, b.Protocol, 3);
        b.Advance(A.Protocol, 1000, 0); Assert.Equal(3, b.ProtocolCharges); Assert.Equal(0, b.Protocol);
        // A negative capacity ends at a protocol capacity of 1, excess protocol and redline
        // charges are cut to 1, and the thruster capacity falls to 3.
        b.Capacities(-5, 0, 18, 40, 60);
        Assert.Equal(1, b.ProtocolCapacity); Assert.Equal(1, b.ProtocolCharges); Assert.Equal(1, b.RedlineCharges); Assert.Equal(3, b.Thruster.Capacity);
        Assert.Equal(4f, BastionBank.RechargeSeconds(10, .5f, 1));
    }

    [Fact]
    public void RequestIdsWrapAndWindowsRefuseZeroDuplicatesAndStaleIds() {
        // Newer compares ids with wraparound, so 1 counts as newer than uint.MaxValue; Next steps
        // MaxValue to 1, skipping 0, which every receiver refuses.
        Assert.True(Q.Newer(1, uint.MaxValue)); Assert.False(Q.Newer(uint.MaxValue, 1));
        uint seq = uint.MaxValue; Assert.Equal(1u, Q.Next(ref seq));
        // The readiness threshold is .35 inclusive; NaN never counts as ready.
        Assert.True(Q.NearReady(.35f)); Assert.False(Q.NearReady(.36f));
        Assert.False(Q.NearReady(float.NaN));
        var w = new BastionRequestWindow();
        // The window refuses 0 and repeats, but still takes an older id it has not seen, such as 3
        // after 5.
        Assert.False(w.Accept(0)); Assert.True(w.Accept(5)); Assert.False(w.Accept(5)); Assert.True(w.Accept(3)); Assert.False(w.Accept(3));
        // With 4101 as the newest id, 5 lies 4096 behind and is refused, while 6 lies 4095 behind
        // and is accepted.
        Assert.True(w.Accept(5 + 4096)); Assert.False(w.Accept(5)); Assert.True(w.Accept(6));
        // Across the wrap, 1 is accepted after uint.MaxValue, and MaxValue is then refused as a
        // repeat.
        var wrap = new BastionRequestWindow(); Assert.True(wrap.Accept(uint.MaxValue)); Assert.True(wrap.Accept(1)); Assert.False(wrap.Accept(uint.MaxValue));
        var acks = new BastionRequestAcks(); acks.Add(0);
        for (uint i = 1; i <= 130; i++) acks.Add(i);
        // The ack set ignores 0 and keeps the latest 128: after 1 to 130, ids 1 and 2 are dropped,
        // and adding 3 again moves it to the end instead of storing it twice.
        acks.Add(3); var held = acks.Snapshot();
        Assert.Equal(128, held.Length); Assert.Equal(4u, held[0]); Assert.Equal(3u, held[^1]); Assert.Single(held, 3u);
        var s = new BastionSnapshotSequence();
        // Sequence numbers must rise across the wrap: 2 is accepted after MaxValue, and then 1 is
        // refused.
        Assert.False(s.Accept(0)); Assert.True(s.Accept(uint.MaxValue)); Assert.False(s.Accept(uint.MaxValue));
        Assert.True(s.Accept(2)); Assert.False(s.Accept(1)); Assert.True(s.Accept(3));
    }

    /// <summary>
    /// Only kind and flag are set; the outbox assigns the id and returns it from Enqueue.
    /// </summary>
    static BastionRequest Req(R kind, bool flag = false) => new BastionRequest { Kind = kind, Flag = flag };

    [Fact]
    public void OutboxKeepsOneBoostSendsImportantFirstExpiresAndEvictsOnlyShots() {
        var o = new BastionRequestOutbox();
        Assert.Equal(1u, o.Enqueue(Req(R.Aegis), 0)); Assert.Equal(2u, o.Enqueue(Req(R.Boost, true), 0));
        // Only the newest Boost is kept: id 4 replaces id 2, so three requests remain.
        Assert.Equal(3u, o.Enqueue(Req(R.Pistol), 0)); Assert.Equal(4u, o.Enqueue(Req(R.Boost), 0)); Assert.Equal(3, o.Count);
        // The batch sends Aegis and Boost ahead of the Pistol shot that was queued before that
        // Boost.
        Assert.Equal(new uint[] { 1, 4, 3 }, o.Batch(0).Select(r => r.Id));
        // A batch taken .1 seconds after the last one is empty; at .2 all three are sent again.
        Assert.Empty(o.Batch(.1f)); Assert.Equal(3, o.Batch(.2f).Length);
        // Acking an unknown 1000 removes nothing, but it advances the id counter, so the next id
        // is 1001 instead of 5.
        o.Acknowledge(new uint[] { 1, 1000 }); Assert.Equal(2, o.Count); Assert.Equal(1001u, o.Enqueue(Req(R.Purchase), 5));
        // Requests queued at time 0 are gone by 8, yet Expire reports false; the Purchase queued
        // at 5 leaves at 13, and Expire reports true.
        Assert.False(o.Expire(7.9f)); Assert.False(o.Expire(8)); Assert.Equal(1, o.Count); Assert.True(o.Expire(13)); Assert.Equal(0, o.Count);
        var full = new BastionRequestOutbox();
        for (int i = 0; i < 511; i++) full.Enqueue(Req(R.Aegis), 0);
        // The 512 cap is reached with the Missile; adding Aegis 513 keeps the count at 512 by
        // evicting that shot.
        Assert.Equal(512u, full.Enqueue(Req(R.Missile), 0)); Assert.Equal(513u, full.Enqueue(Req(R.Aegis), 0));
        Assert.Equal(512, full.Count);
        // With no shot left to evict, Laser and Redline get id 0, which means refused.
        Assert.Equal(0u, full.Enqueue(Req(R.Laser), 0)); Assert.Equal(0u, full.Enqueue(Req(R.Redline), 0));
        // Acking one request frees a slot, and the refused enqueues used no ids, so Redline gets
        // 514.
        full.Acknowledge(new uint[] { 1 }); Assert.Equal(514u, full.Enqueue(Req(R.Redline), 0));
        var shots = new BastionRequestOutbox();
        for (int i = 0; i < 30; i++) shots.Enqueue(Req(R.Pistol), 0);
        shots.Batch(0);
        // A batch holds 24 requests and resumes where the last one stopped: the second sends 25 to
        // 30, then wraps to 1 through 18.
        var next = shots.Batch(1); Assert.Equal(24, next.Length); Assert.Equal(25u, next[0].Id); Assert.Equal(1u, next[6].Id);
    }

    [Fact]
    public void TransformRepliesDropNoneAndOutOfRangeButKeepInterruptedAndNewerIds() {
        var s = new BastionTransformSync();
        // None, the out-of-range value 7, and id 0 are all dropped.
        s.ReceiveReply(1, T.None); s.ReceiveReply(1, (T)7); s.ReceiveReply(0, T.Applied);
        Assert.False(s.HasReply(1));
        s.ReceiveReply(1, T.Interrupted); Assert.True(s.HasReply(1)); Assert.Equal(T.Interrupted, s.Result); Assert.True(s.CanRelease(1, true, false));
        // A second reply with the same id does not overwrite the stored result.
        s.ReceiveReply(1, T.Applied); Assert.Equal(T.Interrupted, s.Result);
        // NextRequest issues the id after the newest reply seen.
        Assert.Equal(2u, s.NextRequest());
        // Unlike Interrupted, an Applied reply allows release only when the third argument is
        // true.
        s.ReceiveReply(5, T.Applied); Assert.False(s.CanRelease(5, true, false)); Assert.True(s.CanRelease(5, true, true));
        // The older reply 4 is ignored, so ReplyId stays 5 and the next request is 6.
        s.ReceiveReply(4, T.Cooldown); Assert.Equal(5u, s.ReplyId); Assert.Equal(6u, s.NextRequest());
        var wrap = new BastionTransformSync(); wrap.ReceiveReply(uint.MaxValue, T.Blocked);
        // After a MaxValue reply, the next id wraps to 1, and a reply for 1 is accepted as newer.
        Assert.Equal(1u, wrap.NextRequest()); wrap.ReceiveReply(1, T.Applied); Assert.Equal(1u, wrap.ReplyId);
    }

    [Fact]
    public void BalanceSpecsSanitiseAndProfilesApplyCaptureAndRefuseTheWrongLength() {
        // Spec indexes by setting value, which is valid because each spec's Key matches its
        // position, checked next.
        var specs = B.Specs; BastionBalanceSpec Spec(S k) => specs[(int)k];
        // Apply changes static values that every test reads, so finally restores the defaults.
        try {
            for (int i = 0; i < specs.Length; i++) Assert.Equal((S)i, specs[i].Key);
            var hp = Spec(S.BaseHealth);
            // NaN falls back to the default of 100; other values are held to 1 through 1000, and
            // fractions within that range pass unchanged.
            Assert.Equal(100, hp.Sanitize(float.NaN));
            Assert.Equal(1, hp.Sanitize(-5)); Assert.Equal(1000, hp.Sanitize(5000)); Assert.Equal(150.5f, hp.Sanitize(150.5f));
            // BoostFuel is whole: 2.5 rounds up to 3, and 2.4 down to 2.
            Assert.Equal(3, Spec(S.BoostFuel).Sanitize(2.5f)); Assert.Equal(2, Spec(S.BoostFuel).Sanitize(2.4f));
            // A bool spec reads .6 as 1 and .4 as 0.
            Assert.Equal(1, Spec(S.PackRefillsShield).Sanitize(.6f)); Assert.Equal(0, Spec(S.PackRefillsShield).Sanitize(.4f));
            Assert.False(B.Apply(null)); Assert.False(B.Apply(new float[3]));
            var v = B.Defaults();
            v[(int)S.MissileStartingAmmo] = 1000; v[(int)S.BaseHealth] = float.NaN; v[(int)S.HeavyEvery] = 2.6f;
            v[(int)S.UpgradedCapacity] = 10; v[(int)S.HardeningBonus] = 50; v[(int)S.SiegeShieldDR] = 95;
            // Apply sanitises as it stores: 1000 ammo becomes 300, NaN health becomes 100, and 2.6
            // rounds to 3. Editing v afterwards leaves HeavyEvery at 3.
            Assert.True(B.Apply(v)); v[(int)S.HeavyEvery] = 9;
            Assert.Equal(300, B.Int(S.MissileStartingAmmo)); Assert.Equal(100, B.Get(S.BaseHealth));
            Assert.Equal(3, B.Int(S.HeavyEvery));
            var b = new BastionBank(); Assert.Equal(40, b.Ammo); b.Ranks[0] = 1; Assert.Equal(40, b.Capacity);
            // The applied SiegeShieldDR of 95 shows up as .95 at rank 3 in siege.
            b.Ranks[1] = 3; Assert.Equal(.95f, b.ShieldReduction(true), 4);
            B.Reset(); Assert.Equal(8, B.Int(S.HeavyEvery));
            // The host's captured profile holds bools as 0/1; a profile of the wrong length is refused.
            var file = new ConfigFile(Path.Combine(Harness.Folder(), "b.cfg"), false) { SaveOnConfigSet = false };
            BastionBalanceConfig.Bind(file);
            // Binding a key that BastionBalanceConfig.Bind already created returns that entry, so
            // these writes reach Capture.
            file.Bind(hp.Category, "BaseHealth", 0f).Value = 250;
            file.Bind(Spec(S.PackRefillsShield).Category, "PackRefillsShield", true).Value = false;
            var captured = BastionBalanceConfig.Capture();
            Assert.Equal(250, captured[(int)S.BaseHealth]); Assert.Equal(0, captured[(int)S.PackRefillsShield]);
            // BoostFuel was left untouched, so it captures its default of 3.
            Assert.Equal(3, captured[(int)S.BoostFuel]);
            var w = new NetworkWriter(); new BastionBalanceProfile { Values = new float[300] }.Serialize(w);
            // A profile of 300 values deserialises with Values null, so a profile of the wrong
            // length is refused on receipt.
            var back = new BastionBalanceProfile(); back.Deserialize(new NetworkReader(w)); Assert.Null(back.Values);
        } finally { B.Reset(); }
    }

    [Fact]
    public void WarheadsNeedThreeForAClusterSkipTheSatisfiedAndStayInRange() {
        Vector3 P(float x) => new Vector3(x, 0, 0); const K O = K.Ordinary;
        // Targets lie along the x axis from the origin; the result is the chosen index, or -1 for
        // none.
        int Pick(params (float x, float need, K kind)[] e) => BastionWarheadGeometry.Select(Vector3.zero, e.Select(t => P(t.x)).ToArray(), e.Select(t => t.need).ToArray(), e.Select(t => t.kind).ToArray());
        // Two ordinary targets 2 apart are too few for a cluster, so the elite at 80 is chosen; a
        // boss with zero need is skipped for the ordinary target at 60.
        Assert.Equal(2, Pick((10, 1, O), (12, 1, O), (80, 1, K.Elite))); Assert.Equal(1, Pick((10, 0, K.Boss), (60, 1, O)));
        // A boss with NaN need is still chosen, and a lone target at 91 is out of range.
        Assert.Equal(0, Pick((10, float.NaN, K.Boss))); Assert.Equal(-1, Pick((91, 1, O)));
        var plan = BastionWarheadGeometry.Plan(Vector3.zero, new[] { P(10), P(60) }, new[] { 1f, 1 });
        // Plan fills ten slots and does not put them all on one target; the first three go 0, 1,
        // 0.
        Assert.Equal(10, plan.Length); Assert.Equal(0, plan[0]); Assert.Equal(1, plan[1]); Assert.Equal(0, plan[2]);
    }

    [Fact]
    public void DefenseRulesGuardShieldsRechargeAndDeployHeight() {
        // NaN and negative inputs both give zero shield capacity.
        Assert.Equal(0, D.ShieldCapacity(float.NaN, false)); Assert.Equal(0, D.ShieldCapacity(-50, true));
        Assert.Equal(2, D.HealthConversionRatio(200, 100));
        // An infinite second argument gives a ratio of 1, not 0.
        Assert.Equal(1, D.HealthConversionRatio(100, float.PositiveInfinity));
        Assert.Equal(0, D.RechargeStep(6.9f, .5f, false)); Assert.Equal(.1f, D.RechargeStep(7.1f, .5f, false), 4);
        Assert.False(D.CanDeploy(1, false, 1)); Assert.True(D.CanDeploy(-.2f, true, 1));
        // With the flag set, heights from -.2 through 6 are accepted, and values just outside are
        // refused.
        Assert.False(D.CanDeploy(-.21f, true, 1)); Assert.True(D.CanDeploy(6, true, 1));
        // A third argument of .15 blocks deployment where 1 allows it.
        Assert.False(D.CanDeploy(6.01f, true, 1)); Assert.False(D.CanDeploy(1, true, .15f));
        Assert.Equal(.325f, new BastionBank { DefenseTime = 1 }.DamageMultiplier(true, 5), 4); // Seraph and Aegis reductions multiply
    }

    [Fact]
    public void CameraRulesFadeOnlyObstructingSiegePartsAndStepTheFade() {
        // With the first flag false, the part stays fully opaque.
        Assert.Equal(1, C.Opacity(false, true, .1f, 0));
        // Non-finite inputs fall back to full opacity.
        Assert.Equal(1, C.Opacity(true, true, float.NaN, 1));
        Assert.Equal(.54f, C.Opacity(true, true, .7f, 0, 0), 4);
        Assert.Equal(1, C.Opacity(true, true, 5, float.NaN, 1)); Assert.Equal(.632f, C.Opacity(true, true, 5, -.75f, .4f), 4);
        Assert.Equal(1, C.Coverage(3)); Assert.Equal(.4f, C.Coverage(6), 4);
        Assert.Equal(.6f, C.Approach(0, 1, 1), 4); Assert.Equal(.4f, C.Approach(1, 0, .05f), 4);
        // A NaN target leaves the current value unchanged.
        Assert.Equal(.5f, C.Approach(.5f, float.NaN, 0));
        Vector3 lo = new(-1, -1, -1), hi = new(1, 1, 1), fwd = new(0, 0, 1);
        // From z=-5 the ray meets the box face at z=-1, a distance of 4; starting inside, the
        // distance is 0.
        Assert.True(C.RayBox(new Vector3(0, 0, -5), fwd, lo, hi, out float d)); Assert.Equal(4, d, 4);
        Assert.True(C.RayBox(Vector3.zero, fwd, lo, hi, out d)); Assert.Equal(0, d);
        // A ray pointing away, or passing above the box at y=2, misses.
        Assert.False(C.RayBox(new Vector3(0, 0, -5), new Vector3(0, 0, -1), lo, hi, out _));
        Assert.False(C.RayBox(new Vector3(0, 2, -5), fwd, lo, hi, out _));
    }

    static byte[] Ascii(string s) => System.Text.Encoding.ASCII.GetBytes(s);
    /// <summary>
    /// Chunk writes the id, the body length and the body, then one pad byte when the body is
    /// odd-sized, as RIFF requires.
    /// </summary>
    static byte[] Chunk(string id, byte[] body) =>
        Ascii(id).Concat(BitConverter.GetBytes(body.Length)).Concat(body).Concat(body.Length % 2 == 1 ? new byte[1] : Array.Empty<byte>()).ToArray();
    /// <summary>
    /// The rate is always 22050; bits go at offset 14 only when the body is at least 16 bytes, so a
    /// size of 14 gives a truncated chunk.
    /// </summary>
    static byte[] Fmt(int format, int channels, int bits, int size = 16) {
        var f = new byte[size]; BitConverter.GetBytes((ushort)format).CopyTo(f, 0); BitConverter.GetBytes((ushort)channels).CopyTo(f, 2);
        BitConverter.GetBytes(22050).CopyTo(f, 4); if (size >= 16) BitConverter.GetBytes((ushort)bits).CopyTo(f, 14); return Chunk("fmt ", f);
    }
    static byte[] Wav(params byte[][] chunks) => Ascii("RIFF\0\0\0\0WAVE").Concat(chunks.SelectMany(c => c)).ToArray();

    [Fact]
    public void PcmClipReaderRejectsBadHeadersAndFormatsAndReadsAGoodClip() {
        // These eight bytes make two 16-bit stereo frames, as the Frames check below confirms.
        byte[] data = { 0x00, 0x80, 0xFF, 0x7F, 0x00, 0x40, 0x00, 0x00 };
        void Bad(byte[] wav, string message) => Assert.Contains(message, Assert.Throws<InvalidDataException>(() => BastionPcmClip.Read(new MemoryStream(wav))).Message);
        Assert.Throws<FileNotFoundException>(() => BastionPcmClip.Read(null));
        // The good clip has an 18-byte fmt body and a padded 3-byte LIST chunk, so the reader has
        // to skip extra fmt bytes, unknown chunks and padding.
        var good = Wav(Fmt(1, 2, 16, 18), Chunk("LIST", new byte[3]), Chunk("data", data));
        byte[] Set(int at) { var x = (byte[])good.Clone(); x[at] = (byte)'X'; return x; }
        // Index 3 falls inside "RIFF" and index 11 inside "WAVE"; dropping the last two bytes cuts
        // the data chunk short.
        Bad(Set(3), "header"); Bad(Set(11), "container"); Bad(good[..^2], "chunk");
        Bad(Wav(Fmt(1, 2, 16, 14), Chunk("data", data)), "Truncated");
        Bad(Wav(Fmt(3, 2, 16), Chunk("data", data)), "Unsupported");
        Bad(Wav(Fmt(1, 2, 8), Chunk("data", data)), "Unsupported");
        // Twelve bytes are whole frames for three channels, so this clip is refused for its
        // channel count alone.
        Bad(Wav(Fmt(1, 3, 16), Chunk("data", new byte[12])), "Unsupported");
        // Six bytes is not a whole number of 4-byte stereo frames.
        Bad(Wav(Fmt(1, 2, 16), Chunk("data", data[..6])), "Unsupported");
        // A clip with no data chunk is also refused.
        Bad(Wav(Fmt(1, 1, 16)), "Unsupported");
        var clip = BastionPcmClip.Read(new MemoryStream(good));
        Assert.Equal(22050, clip.Rate); Assert.Equal(2, clip.Channels); Assert.Equal(2, clip.Frames);
        Assert.Equal(new[] { -1f, 32767 / 32768f, .5f, 0f }, clip.Samples);
    }

    /// <summary>
    /// Flat makes a four-frame mono clip at the mixer rate, holding one value throughout.
    /// </summary>
    static BastionPcmClip Flat(float value) => new(Enumerable.Repeat(value, 4).ToArray(), BastionPcmMixer.Rate, 1);

    [Fact]
    public void MixerPansEndsOneShotsLimitsPeaksAndCapsVoices() {
        var m = new BastionPcmMixer(); var buf = new float[16];
        Assert.Throws<ArgumentException>(() => m.Render(new float[4], 3));
        // Eight frames fill all 16 floats, so output is interleaved stereo; with no voices, Render
        // overwrites the 9s with silence.
        Array.Fill(buf, 9f); m.Render(buf, 8); Assert.All(buf, x => Assert.Equal(0, x));
        var one = m.Add(false, 1, .5f, Flat(.5f)); m.Render(buf, 8);
        // This non-looping voice plays .25 on the left and .5 on the right, is silent from frame 4
        // on, and then reports Stopped.
        Assert.Equal(.25f, buf[0], 5); Assert.Equal(.5f, buf[1], 5); Assert.Equal(0, buf[8]); Assert.True(one.Stopped);
        // A NaN volume renders silence.
        var nan = m.Add(true, float.NaN, 0, Flat(.5f)); m.Render(buf, 8); Assert.All(buf, x => Assert.Equal(0, x)); nan.Dispose();
        var a = m.Add(true, 1, 0, Flat(1)); var b = m.Add(true, 1, 0, Flat(1)); m.Render(buf, 8);
        // Two full-scale voices sum to 2, and the output is held at .92.
        Assert.All(buf, x => Assert.Equal(.92f, x, 4));
        a.Volume = b.Volume = .25f; m.Render(buf, 8); Assert.All(buf, x => Assert.InRange(x, .2f, .3f));
        a.Dispose(); b.Dispose();
        var first = m.Add(true, 1, 0, Flat(0));
        for (int i = 0; i < 63; i++) m.Add(true, 1, 0, Flat(0));
        // The mixer holds 64 voices, so adding a 65th stops the oldest.
        Assert.False(first.Stopped); m.Add(true, 1, 0, Flat(0)); Assert.True(first.Stopped);
        // The limiter turns NaN into 0 and scales a 1.84 peak down to .92.
        var raw = new[] { float.NaN, 1.84f }; new BastionPeakLimiter().Process(raw, 1); Assert.Equal(0, raw[0]); Assert.Equal(.92f, raw[1], 5);
    }

    [Fact]
    public void ProductionClockPaysOnlyContinuouslyEligibleTime() {
        var c = new BastionProductionClock();
        // The first eligible sample only sets the start time; each later one pays the time elapsed
        // since the previous sample.
        Assert.Equal(0, c.Sample(1, true, true)); Assert.Equal(1, c.Sample(2, true, true));
        // An ineligible sample breaks the run, so the next eligible sample pays nothing and
        // restarts it; from 5, the sample at 6.5 pays 1.5.
        Assert.Equal(0, c.Sample(3, true, false)); Assert.Equal(0, c.Sample(5, true, true)); Assert.Equal(1.5f, c.Sample(6.5f, true, true));
        Assert.Equal(0, c.Sample(6.5f, true, true)); Assert.Equal(0, c.Sample(7, false, true)); Assert.Equal(0, c.Sample(8, true, true));
        // NaN also breaks the run: 9 only restarts it, and 10 pays 1.
        Assert.Equal(0, c.Sample(float.NaN, true, true)); Assert.Equal(0, c.Sample(9, true, true)); Assert.Equal(1, c.Sample(10, true, true));
    }
}
}
