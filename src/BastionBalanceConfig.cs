/*
 * Moves balance values from the host's config file into each run and keeps multiplayer clients on
 * the host's numbers. Bind creates one config entry per spec in table order, and Capture reads
 * them back as a sanitized value array. When a run starts, the host captures and applies those
 * values, then broadcasts them. Broadcasts repeat at half-second spacing for ten seconds, and
 * client requests trigger more. A client resets to defaults and keeps requesting every half second
 * until a profile matching its run and schema is applied. Each application refreshes the text and
 * reapplies stats to every tracked survivor body.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace IvoryBastion;

internal static class BastionBalanceConfig
{
    /// <summary>
    /// Prepended to every spec description, so each config entry carries the same note about host
    /// ownership and when saved changes take effect.
    /// </summary>
    internal const string Scope = "Host setting. Saved changes apply when the next run starts; multiplayer clients use the host's balance without changing their own config files. ";
    /// <summary>
    /// Kept in Specs order, so entries[i] always belongs to Specs[i]; Capture depends on that
    /// pairing.
    /// </summary>
    private static readonly List<ConfigEntryBase> entries = new();
    /// <summary>
    /// Lets Capture and Find get the spec for an entry without relying on position.
    /// </summary>
    private static readonly Dictionary<ConfigEntryBase, BastionBalanceSpec> specs = new();

    /// <summary>
    /// Clears both collections first, so binding again does not add duplicate entries. Int specs
    /// get a typed int range built by casting their float limits. Bool specs become bool entries
    /// without a range. All other specs become float entries limited to their minimum and maximum.
    /// </summary>
    internal static void Bind(ConfigFile file)
    {
        entries.Clear(); specs.Clear();
        foreach (var spec in BastionBalance.Specs)
        {
            var description = Scope + spec.Description; ConfigEntryBase entry;
            switch (spec.Kind)
            {
                case BastionBalanceKind.Int: entry=file.Bind(spec.Category, spec.Key.ToString(), (int)spec.Default, new ConfigDescription(description, new AcceptableValueRange<int>((int)spec.Minimum,(int)spec.Maximum))); break;
                case BastionBalanceKind.Bool: entry=file.Bind(spec.Category, spec.Key.ToString(), spec.Default>.5f, description); break;
                default: entry=file.Bind(spec.Category, spec.Key.ToString(), spec.Default, new ConfigDescription(description, new AcceptableValueRange<float>(spec.Minimum,spec.Maximum))); break;
            }
            entries.Add(entry); specs.Add(entry, spec);
        }
    }

    /// <summary>
    /// Returns null for any entry that was not created by Bind.
    /// </summary>
    internal static BastionBalanceSpec Find(ConfigEntryBase entry) => specs.TryGetValue(entry, out var spec) ? spec : null;
    /// <summary>
    /// Starts from defaults, so settings with no bound entry, including all of them when Bind has
    /// not run, keep their default values. Bool entries map to 1 or 0, and every value goes through
    /// its spec's Sanitize before use.
    /// </summary>
    internal static float[] Capture()
    {
        var values = BastionBalance.Defaults();
        for (int i = 0; i < entries.Count; ++i)
            values[i]=specs[entries[i]].Sanitize(entries[i].BoxedValue is bool flag?(flag?1:0):Convert.ToSingle(entries[i].BoxedValue));
        return values;
    }
}

/// <summary>
/// Per-run synchronization state: the run being tracked, whether this machine's values are final,
/// the next request and broadcast times, and the host's captured values.
/// </summary>
internal static class BastionBalanceRuntime
{
    private static Run current;
    private static bool confirmed;
    private static float nextRequest, nextBroadcast, repeatUntil;
    private static float[] hostValues;

    internal static void Install()
    {
        NetworkingAPI.RegisterMessageType<BastionBalanceProfile>();
        NetworkingAPI.RegisterMessageType<BastionBalanceRequest>();
        Run.onRunStartGlobal += Begin;
        Run.onRunDestroyGlobal += End;
        // Handles the case where a run is already in progress when installing, which no start
        // event would report.
        if (Run.instance) Begin(Run.instance);
    }

    internal static void Remove()
    {
        Run.onRunStartGlobal -= Begin;
        Run.onRunDestroyGlobal -= End;
        // Unsubscribes and drops all run state, returning the balance table to defaults.
        current=null; confirmed=false; hostValues=null; BastionBalance.Reset();
    }

    private static void Begin(Run run)
    {
        // The host is confirmed at once because its own config is the source. The broadcast window
        // runs ten unscaled seconds from now.
        current=run; confirmed=NetworkServer.active; nextRequest=nextBroadcast=0; repeatUntil=Time.unscaledTime+10;
        // Clients reset to defaults instead of keeping old values, so they play on defaults until
        // the host's profile arrives.
        if (NetworkServer.active) { hostValues=BastionBalanceConfig.Capture(); BastionBalance.Apply(hostValues); }
        else { hostValues=null; BastionBalance.Reset(); }
        Applied();
    }

    private static void End(Run run)
    {
        // An end event for some other run is ignored, so a stale event cannot wipe the current
        // run's values.
        if (current!=run) return;
        current=null; confirmed=false; hostValues=null; BastionBalance.Reset(); BastionBalanceText.Refresh();
    }

    /// <summary>
    /// Restarts tracking if Run.instance has changed without a start event reaching Begin. Until
    /// the run has a valid network id, neither side sends anything, because the id is what ties a
    /// profile to its run.
    /// </summary>
    internal static void Update()
    {
        if (!Run.instance) return;
        if (current!=Run.instance) Begin(Run.instance);
        if (current.netId==NetworkInstanceId.Invalid) return;
        if (NetworkServer.active)
        {
            if (Time.unscaledTime<repeatUntil && Time.unscaledTime>=nextBroadcast) Broadcast();
        }
        else if (NetworkClient.active && !confirmed && Time.unscaledTime>=nextRequest)
        {
            // Requests are spaced half a second apart and stop once a matching profile has been
            // applied.
            nextRequest=Time.unscaledTime+.5f; new BastionBalanceRequest().Send(NetworkDestination.Server);
        }
    }

    /// <summary>
    /// Host-only, and limited to one send per half second even when many requests arrive together.
    /// The ten-second window is checked only in Update, so client requests still get answers after
    /// it ends.
    /// </summary>
    internal static void Broadcast()
    {
        if (!NetworkServer.active || !current || current!=Run.instance || hostValues==null || current.netId==NetworkInstanceId.Invalid || Time.unscaledTime<nextBroadcast) return;
        nextBroadcast=Time.unscaledTime+.5f;
        new BastionBalanceProfile { RunId=current.netId, Seed=current.seed, Values=hostValues }.Send(NetworkDestination.Clients);
    }

    internal static void Receive(NetworkInstanceId runId, ulong seed, int schema, float[] values)
    {
        // A profile only counts for the current run, matched by both net id and seed, and only for
        // the current Schema. After one is applied, later copies are ignored.
        if (NetworkServer.active || confirmed || !current || current!=Run.instance || current.netId!=runId || current.seed!=seed || schema!=BastionBalance.Schema) return;
        // A null or wrong-length value array leaves the client unconfirmed, so it keeps
        // requesting.
        if (!BastionBalance.Apply(values)) return;
        confirmed=true; Applied();
    }

    /// <summary>
    /// Rebuilds localized text and reapplies base stats so values already shown or in use follow
    /// the new table.
    /// </summary>
    private static void Applied()
    {
        BastionBalanceText.Refresh(); BastionBalanceBody.RefreshAll();
    }
}

public sealed class BastionBalanceRequest : INetMessage
{
    /// <summary>
    /// The request has no payload; arriving at the server is the whole message.
    /// </summary>
    public void Serialize(NetworkWriter writer) { }
    public void Deserialize(NetworkReader reader) { }
    /// <summary>
    /// Answered with the host's rate-limited broadcast, not a reply to the sender only.
    /// </summary>
    public void OnReceived() { if (NetworkServer.active) BastionBalanceRuntime.Broadcast(); }
}

public sealed class BastionBalanceProfile : INetMessage
{
    internal NetworkInstanceId RunId;
    internal ulong Seed;
    internal float[] Values;
    /// <summary>
    /// Starts at the local Schema for outgoing messages; Deserialize overwrites it with the
    /// sender's number.
    /// </summary>
    private int schema = BastionBalance.Schema;

    public void Serialize(NetworkWriter w)
    {
        // Schema and value count travel as 16-bit numbers; a missing array is sent as a count of
        // zero.
        w.Write(RunId); w.Write(Seed); w.Write((ushort)schema);
        int n=Values?.Length??0; w.Write((ushort)n);
        if (Values!=null) foreach (var value in Values) w.Write(value);
    }

    public void Deserialize(NetworkReader r)
    {
        RunId=r.ReadNetworkId(); Seed=r.ReadUInt64(); schema=r.ReadUInt16();
        int n=r.ReadUInt16();
        // More than 256 values yields a null array without reading the rest; Apply then rejects
        // it.
        if (n>256) { Values=null; return; }
        Values=new float[n];
        for (int i=0;i<n;++i) Values[i]=r.ReadSingle();
    }

    public void OnReceived() { if (!NetworkServer.active) BastionBalanceRuntime.Receive(RunId, Seed, schema, Values); }
}

/// <summary>
/// Added to survivor bodies to apply the live balance to their base stats. Every enabled instance
/// is tracked in a shared list so a new profile can update all of them.
/// </summary>
public sealed class BastionBalanceBody : MonoBehaviour
{
    private static readonly List<BastionBalanceBody> bodies = new();
    private CharacterBody body;
    private bool started, applied;

    private void Awake() => body=GetComponent<CharacterBody>();
    private void OnEnable() => bodies.Add(this);
    private void OnDisable() => bodies.Remove(this);
    /// <summary>
    /// The first application waits for Start, and RefreshAll skips bodies that have not started
    /// yet.
    /// </summary>
    private void Start() { started=true; Apply(); }
    /// <summary>
    /// Keeps retrying each physics step until Apply gets past its master check.
    /// </summary>
    private void FixedUpdate() { if (!applied) Apply(); }

    internal static void RefreshAll()
    {
        // Iterates a copy because enabling or disabling components during the loop would change
        // the list.
        foreach (var body in bodies.ToArray()) if (body && body.started) body.Apply();
    }

    private void Apply()
    {
        // Leaves applied false, so FixedUpdate tries again once the body has a master.
        if (!body || !body.master) return;
        applied = true;
        var unit = GetComponent<BastionUnit>();
        // Units carry only their own armor rule from BastionUnitRules and skip survivor stats
        // entirely.
        if (unit) { body.baseArmor = BastionUnitRules.Armor(unit.Kind); body.levelArmor=0; body.MarkAllStatsDirty(); return; }
        // Remembered so the gain or loss in maximum health can be carried into current health.
        float old=body.maxHealth;
        body.autoCalculateLevelStats=false;
        body.baseMaxHealth=BastionBalance.Get(BastionSetting.BaseHealth); body.levelMaxHealth=BastionBalance.Get(BastionSetting.HealthGrowth);
        body.baseDamage=BastionBalance.Get(BastionSetting.BaseDamage); body.levelDamage=BastionBalance.Get(BastionSetting.DamageGrowth);
        body.baseRegen=BastionBalance.Get(BastionSetting.BaseRegen); body.levelRegen=BastionBalance.Get(BastionSetting.RegenGrowth);
        body.baseArmor=BastionBalance.Get(BastionSetting.BaseArmor); body.levelArmor=0;
        // The sprint multiplier is derived from the two speeds: at defaults, 20 divided by 14 is
        // about 1.43. Move speed is clamped to at least 1, so the division is never by zero.
        body.baseMoveSpeed=BastionBalance.Get(BastionSetting.MoveSpeed); body.sprintingSpeedMultiplier=BastionBalance.Get(BastionSetting.SprintSpeed)/body.baseMoveSpeed;
        body.baseAttackSpeed=BastionBalance.Get(BastionSetting.BaseAttackSpeed); body.baseCrit=BastionBalance.Get(BastionSetting.BaseCrit);
        body.RecalculateStats();
        // Shifts current health by the change in maximum, clamped between 1 and full health. For
        // example, with max health going from 100 to 160 and current health at 80, health becomes
        // 140. Only the server writes it, and only while the body is alive.
        if (NetworkServer.active && body.healthComponent && body.healthComponent.alive)
            body.healthComponent.Networkhealth=Mathf.Clamp(body.healthComponent.health+body.maxHealth-old,1,body.healthComponent.fullHealth);
    }
}
