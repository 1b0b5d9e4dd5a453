/*
 * Carries client ability, boost, transform and upgrade requests to the server and runs them there.
 * On the owning client, Submit queues each request in an outbox, and FixedUpdate sends it in
 * batches through a dedicated entity state machine whose state serializes them. On the server,
 * OnEnter hands each batch to Receive, which acknowledges, de-duplicates and queues jobs. Each
 * server FixedUpdate ages the jobs, and Process decides whether to run a job, keep it waiting on
 * form, cooldown or grounding, or reject it with a notice or a transform result. Host requests
 * skip the network and enter Receive directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace IvoryBastion {
/// <summary>
/// This state only carries a request array. It writes a one-byte count of at most BatchSize
/// entries, each as id, kind byte, direction, token, branch, choice and flag; OnDeserialize reads
/// the same order.
/// </summary>
public sealed class BastionRequestBatch : EntityState {
    internal BastionRequest[] Requests = Array.Empty<BastionRequest>();
    /// <summary>
    /// Only the server acts on a received batch.
    /// </summary>
    public override void OnEnter() { base.OnEnter(); if (NetworkServer.active) GetComponent<BastionRequests>()?.Receive(Requests); }
    public override void OnSerialize(NetworkWriter w) {
        base.OnSerialize(w);
        int count = Math.Min(Requests.Length, BastionRequestRules.BatchSize); w.Write((byte)count);
        for (int i=0;i<count;i++) { var r=Requests[i]; w.Write(r.Id); w.Write((byte)r.Kind);
            w.Write(r.Direction); w.Write(r.Token); w.Write(r.Branch); w.Write(r.Choice); w.Write(r.Flag); }
    }
    public override void OnDeserialize(NetworkReader r) {
        base.OnDeserialize(r);
        int count=r.ReadByte(); var list=new List<BastionRequest>();
        // Every announced entry is read, even past BatchSize, so the reader stays aligned; the
        // extras are discarded.
        for (int i=0;i<count;i++) { var parsed=new BastionRequest{Id=r.ReadUInt32(),Kind=(BastionRequestKind)r.ReadByte(),Direction=r.ReadVector3(),Token=r.ReadUInt32(),Branch=r.ReadInt32(),Choice=r.ReadInt32(),Flag=r.ReadBoolean()}; if(i<BastionRequestRules.BatchSize) list.Add(parsed); }
        Requests=list.ToArray();
    }
}
public sealed class BastionRequests : MonoBehaviour {
    /// <summary>
    /// Age counts server fixed-step seconds since receipt. StartedAt is the Age at which a
    /// transform began, and CooldownWait is the time spent waiting on a nearly ready cooldown.
    /// </summary>
    private sealed class Job { internal BastionRequest Request; internal float Age, StartedAt, CooldownWait; internal bool Started; }
    private readonly BastionRequestOutbox outbox = new BastionRequestOutbox();
    private readonly BastionRequestWindow received = new BastionRequestWindow();
    private readonly BastionRequestAcks acks = new BastionRequestAcks();
    private readonly BastionSnapshotSequence snapshots = new BastionSnapshotSequence();
    private readonly List<Job> jobs = new List<Job>();
    private BastionController c;
    private EntityStateMachine machine;
    internal string HostNotice { get; private set; } = "";
    internal uint NoticeId { get; private set; }
    /// <summary>
    /// nextFlush spaces outgoing batches and nextBoost spaces pressed heartbeats. On the server,
    /// boostLease is the deadline after which a held boost lapses, latestBoost is the newest boost
    /// id applied, and activeTransform is the running transform's id (0 for none).
    /// </summary>
    private float nextFlush, nextBoost, boostLease; private bool localBoost, serverBoost; private uint snapshot,activeTransform,latestBoost;
    private uint noticeSequence,receivedNotice;
    internal uint NextSnapshot() => BastionRequestRules.Next(ref snapshot);
    internal uint[] AckSnapshot() => acks.Snapshot();
    /// <summary>
    /// Delivered ids clear matching outbox entries. The return says whether the snapshot sequence
    /// accepts this id.
    /// </summary>
    internal bool AcceptSnapshot(uint id, uint[] delivered) {
        outbox.Acknowledge(delivered); return snapshots.Accept(id);
    }
    internal void ReceiveNotice(uint id, string notice) {
        if (!c) c = GetComponent<BastionController>();
        // Only the authority applies notices. Id 0 is ignored, and once one notice is taken, an id
        // that is not newer is ignored.
        if (!c || !c.Body.hasEffectiveAuthority || id==0 || receivedNotice!=0 && !BastionRequestRules.Newer(id,receivedNotice)) return;
        receivedNotice=id; c.Notice=notice; c.NoticeUntil=Time.unscaledTime+2.5f;
    }
    private void Awake() { c=GetComponent<BastionController>(); }
    internal uint Submit(BastionRequestKind kind,Vector3 direction=default,bool flag=false,uint token=0,int branch=0,int choice=0) {
        if (!c) c=GetComponent<BastionController>();
        if (!c || !c.Body || !c.Body.hasEffectiveAuthority) return 0;
        var request=new BastionRequest{Kind=kind,Direction=direction,Flag=flag,Token=token,Branch=branch,Choice=choice};
        // On the host, recorded acknowledgements are applied first so they clear matching outbox
        // entries before the new one is queued.
        if (NetworkServer.active) outbox.Acknowledge(acks.Snapshot());
        uint id=outbox.Enqueue(request,Time.time);
        // Id 0 means the outbox refused the request; the player sees a notice and nothing is sent.
        if (id==0) {
            c.Notice="HOST REQUEST QUEUE FULL — TRY AGAIN";
            c.NoticeUntil=Time.unscaledTime+2f; return 0;
        }
        if (NetworkServer.active) {
            // A local request is immediately server-owned and does not wait 50 ms
            // for a redundant batch. Still submit through the normal queue to avoid
            // a separate duplicate/full/order path for host play.
            request.Id=id; Receive(new[]{request}); outbox.Acknowledge(new[]{id});
        }
        return id;
    }
    internal void BoostIntent(bool held) {
        if (!c || !c.Body.hasEffectiveAuthority) return;
        c.BoostRequested=held;
        // RoR2 zeroes wasPressed/wasReleased and related edge flags while
        // SkillLocator.enabled is false, so deploy/siege/death can consume a release
        // before an ordinary per-frame poll can observe it. Transmit any real Boost
        // edge as an intent snapshot. Send the first pressed sample immediately and
        // keep pressed as a low-rate heartbeat until release; send released
        // immediately. The host lease still fails inactive if every packet is lost.
        if (localBoost==held && (!held || Time.unscaledTime<nextBoost)) return;
        localBoost=held; nextBoost=Time.unscaledTime+BastionRequestRules.BoostHeartbeat;
        Submit(BastionRequestKind.Boost, flag: held);
    }
    internal bool AllowInput(BastionAction action) {
        // Only a live, non-host authority client that is not mid-transform may act on input.
        // Transform is allowed in either form, the other actions only in their own form, and every
        // action needs a nearly ready cooldown.
        if (NetworkServer.active || !c || !c.Body.hasEffectiveAuthority || !c.Alive || c.Deploying) return false;
        bool inForm = action==BastionAction.Laser && c.Sieged || action==BastionAction.Protocol && c.Sieged
            || action==BastionAction.Redline && !c.Sieged || action==BastionAction.Saturation && c.Sieged;
        return (action==BastionAction.Transform || inForm) && BastionRequestRules.NearReady(c.Cooldown(action));
    }
    internal void Receive(BastionRequest[] requests) {
        if (!NetworkServer.active || !c || requests == null) return; c.EnsureInitialized();
        foreach (var r in requests.Take(BastionRequestRules.BatchSize)) {
            // ID 0 is not a constructible command. Unknown kinds are also dropped
            // without acknowledgement so older/newer clients never produce phantom
            // Unavailable replies.
            if (r.Id==0 || r.Kind>BastionRequestKind.Loadout) continue; acks.Add(r.Id); if (!received.Accept(r.Id)) continue;
            // When the queue is full, a non-shot request displaces the oldest queued shot. A shot
            // arriving at a full queue, or a request with no shot to displace, is rejected.
            if (jobs.Count>=BastionRequestRules.PendingLimit) {
                int drop=r.Shot?-1:jobs.FindIndex(j=>j.Request.Shot);
                if (drop<0) { Reject(r,"HOST BUSY — TRY AGAIN"); continue; }
                jobs.RemoveAt(drop);
            }
            jobs.Add(new Job{Request=r});
        }
    }
    private void FixedUpdate() {
        if (!c || !c.Body) return;
        if (NetworkServer.active) {
            if (!c.EnsureInitialized()) return;
            float dt=Time.fixedDeltaTime;
            // A held boost lapses when its lease expires or the owner is sieged, deploying or
            // dead.
            if (c.BoostRequested && (Time.unscaledTime>boostLease || c.Sieged || c.Deploying || !c.Alive)) {
                c.BoostRequested=false; serverBoost=false;
            }
            // The index only advances when a job stays, so a removal does not skip the next job.
            for (int i=0;i<jobs.Count;) { var j=jobs[i]; j.Age+=dt; if (Process(j)) jobs.RemoveAt(i); else i++; }
        }
        if (!c.Body.hasEffectiveAuthority || NetworkServer.active) return;
        // Outbox expiry only matters on a non-host authority client, which shows a notice for it.
        if (outbox.Expire(Time.time)) { c.Notice="NO HOST CONFIRMATION — TRY AGAIN"; c.NoticeUntil=Time.unscaledTime+3; }
        if (Time.unscaledTime<nextFlush||outbox.Count==0) return;
        // The carrier machine is found by its custom name and cached once found.
        if (!machine) machine=GetComponents<EntityStateMachine>().FirstOrDefault(m=>m.customName=="BastionRequests");
        if (!machine) return;
        var batch=outbox.Batch(Time.unscaledTime);
        if (batch.Length==0) return;
        // The new state carries the batch, and nextFlush spaces batches by Flush seconds.
        machine.SetNextState(new BastionRequestBatch { Requests=batch }); nextFlush=Time.unscaledTime+BastionRequestRules.Flush;
    }
    private bool Process(Job job) {
        var request=job.Request;
        // When the owner is dead every queued job is dropped, and a transform still gets an
        // Unavailable reply.
        if (!c.Alive) {
            if (request.Kind==BastionRequestKind.Transform) ResolveTransform(request,BastionTransformResult.Unavailable);
            return true;
        }
        if (request.Kind==BastionRequestKind.Transform) return Transform(job);
        if (request.Kind==BastionRequestKind.Boost) {
            // Only a boost id newer than the last applied one takes effect; older, reordered ones
            // are completed without effect. A pressed flag is ignored while sieged or deploying,
            // and the effect plays only when boost turns on.
            if (latestBoost==0 || BastionRequestRules.Newer(request.Id,latestBoost)) {
                latestBoost=request.Id; boostLease=Time.unscaledTime+BastionRequestRules.BoostLease;
                bool wanted=request.Flag && !c.Sieged && !c.Deploying;
                if (wanted && !serverBoost) c.Emit(BastionFxKind.Boost,c.Body.corePosition,c.Body.inputBank.aimDirection);
                c.BoostRequested=serverBoost=wanted;
            }
            return true;
        }
        if (c.Deploying || request.Siege!=c.Sieged) {
            // A request for the other form waits FormGrace. If a transform toward the request's
            // form is running, it also waits that transform's duration plus GroundGrace, then is
            // rejected.
            float wait=BastionRequestRules.FormGrace; if (c.Deploying && request.Siege==c.TransformTargetSiege)
                wait+=BastionTransformSync.Duration(c.TransformTargetSiege)+BastionRequestRules.GroundGrace;
            if (job.Age<=wait) return false; Reject(request,"ABILITY UNAVAILABLE IN THIS FORM"); return true;
        }
        float remaining=Remaining(request);
        if (remaining>0) {
            job.CooldownWait+=Time.fixedDeltaTime;
            // A nearly ready cooldown is waited on for up to 0.5 s of CooldownWait; otherwise the
            // request is rejected.
            if (BastionRequestRules.NearReady(remaining) && job.CooldownWait<=0.5f) return false;
            Reject(request,"ABILITY RECHARGING"); return true;
        }
        switch (request.Kind) {
            case BastionRequestKind.Pistol: case BastionRequestKind.Laser: case BastionRequestKind.Missile: {
                // The direction falls back to the body's aim, then to the object's forward, when
                // it is non-finite or nearly zero.
                var direction=request.Direction; if (!BastionCombat.Finite(direction)||direction.sqrMagnitude<0.0001f) direction=c.Body.inputBank.aimDirection;
                if (!BastionCombat.Finite(direction)||direction.sqrMagnitude<0.0001f) direction=transform.forward;
                c.Shoot((BastionAction)request.Kind,new Ray(c.Body.inputBank.aimOrigin,direction.normalized)); break;
            }
            case BastionRequestKind.Aegis: c.ActivateSecondary(); break;
            case BastionRequestKind.Redline: case BastionRequestKind.Skyfall: c.ActivateSpecial(); break;
            case BastionRequestKind.Purchase: case BastionRequestKind.Loadout:
                // Only a successful purchase or loadout change dirties stats, plays the upgrade
                // effect and sends status.
                if ((request.Kind==BastionRequestKind.Loadout ? c.Bank.SetUnit(request.Branch,request.Choice,c.Sieged) : c.Bank.Buy(request.Branch,request.Choice,c.Sieged))) {
                    c.Body.MarkAllStatsDirty(); c.Emit(BastionFxKind.Upgrade, c.Body.corePosition, Vector3.up); c.SendStatus();
                }
                break;
        }
        return true;
    }
    private float Remaining(BastionRequest r) {
        switch (r.Kind) {
            case BastionRequestKind.Laser: return c.Bank.Laser;
            // Example: with ammo at 0.4 and a rate of 0.2 per second, (1 − 0.4) / 0.2 = 3 s
            // remain.
            case BastionRequestKind.Missile: return c.Bank.Ammo>=1 ? 0 : (1-c.Bank.Ammo)/Mathf.Max(.01f,c.Bank.AmmoRate(c.Sieged));
            // Any stored charge makes the ability ready, whatever its recharge timer shows.
            case BastionRequestKind.Aegis: return c.Bank.ProtocolCharges>0?0:c.Bank.Protocol;
            case BastionRequestKind.Redline: return c.Bank.RedlineCharges>0?0:c.Bank.Redline;
            case BastionRequestKind.Skyfall: return c.Bank.SaturationCharges>0?0:c.Bank.Saturation;
        }
        return 0;
    }
    private bool Transform(Job job) {
        var request=job.Request;
        // A zero token goes through Reject, which answers a transform with Unavailable.
        if (request.Token==0) { Reject(request,""); return true; }
        // Already in the requested form: reported as Applied without transforming.
        if (c.Sieged==request.Flag) { ResolveTransform(request,BastionTransformResult.Applied); return true; }
        // While another transform runs, this one waits FormGrace and is then reported Interrupted.
        if (activeTransform!=0 && activeTransform!=request.Id) {
            if (job.Age<=BastionRequestRules.FormGrace) return false;
            ResolveTransform(request,BastionTransformResult.Interrupted); return true;
        }
        if (c.Bank.Toggle>0) {
            if (BastionRequestRules.NearReady(c.Bank.Toggle) && job.Age<=.5f) return false;
            ResolveTransform(request,BastionTransformResult.Cooldown); return true;
        }
        float duration=BastionTransformSync.Duration(request.Flag);
        // Starts only once per job. The effect gets a signed duration: positive when entering
        // siege, negative when leaving it.
        if (!job.Started) { job.Started=true; job.StartedAt=job.Age; activeTransform=request.Id;
            c.TransformTargetSiege=request.Flag; c.Deploying=true;
            // Both models warm up with their visual direction; the authoritative
            // controller restores final stats/position independently at deadline.
            c.Emit(BastionFxKind.Transform,c.Body.footPosition,Vector3.up,null,0,request.Flag?duration:-duration); }
        // The full duration is measured from StartedAt, not from receipt.
        if (job.Age-job.StartedAt<duration) return false;
        var result=c.SetSiege(request.Flag);
        // TooHigh and Blocked are retried each step until GroundGrace past the duration, and only
        // then reported.
        if ((result==BastionTransformResult.TooHigh||result==BastionTransformResult.Blocked)
            && job.Age-job.StartedAt<duration+BastionRequestRules.GroundGrace) return false;
        ResolveTransform(request,result);
        return true;
    }
    private void ResolveTransform(BastionRequest r,BastionTransformResult result) {
        // Only the active transform, or a reply when none is active, clears Deploying and cancels
        // the model's motion, so interrupting a different request leaves the running one alone.
        if (activeTransform==0 || activeTransform==r.Id) { activeTransform=0; c.Deploying=false;
            // Ordinary no-changes/blocked/low/timeout/death resolution unwinds motion
            // immediately. An interrupted flight still sends the still-running server
            // controller its correcting reply.
            if (result!=BastionTransformResult.Applied) c.Model?.CancelTransform(); }
        c.TransformSync.ReceiveReply(r.Token,result);
        c.SendStatus();
    }
    private void Reject(BastionRequest r,string notice) {
        if (r.Kind==BastionRequestKind.Transform) { ResolveTransform(r,BastionTransformResult.Unavailable); return; }
        // Shots, boosts and empty notices are rejected silently. Otherwise NoticeId advances, so
        // the client can tell a new notice from a repeat.
        if (r.Shot || r.Kind==BastionRequestKind.Boost || string.IsNullOrEmpty(notice)) return;
        NoticeId=BastionRequestRules.Next(ref noticeSequence); HostNotice=notice; c.SendStatus();
    }
}
internal struct BastionRequest {
    internal uint Id, Token; internal BastionRequestKind Kind; internal Vector3 Direction;
    internal int Branch, Choice; internal bool Flag;
    /// <summary>
    /// Relies on enum order: every kind up to and including Missile counts as a shot.
    /// </summary>
    internal bool Shot => Kind<=BastionRequestKind.Missile;
    /// <summary>
    /// Lists the kinds that need siege form. Process compares this with Sieged, so any other kind
    /// that reaches that check needs mobile form.
    /// </summary>
    internal bool Siege => Kind==BastionRequestKind.Laser || Kind==BastionRequestKind.Missile || Kind==BastionRequestKind.Aegis
        || Kind==BastionRequestKind.Skyfall || Kind==BastionRequestKind.Purchase || Kind==BastionRequestKind.Loadout;
}
}
