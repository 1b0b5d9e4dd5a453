/*
 * Two networked entity states that send requests through the controller's BastionRequests.
 * BastionTransform toggles siege. The authority picks the direction from the current siege state,
 * marks the controller as deploying, submits a Transform request, and then asks TransformSync on
 * each fixed tick whether it may leave. The request id and direction are serialized so other peers
 * compute the same duration. BastionPurchase submits a single purchase or loadout request on entry
 * and returns to main shortly after.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace IvoryBastion
{
    // Runs on every peer from the synced state entry.  The owner submits the transform request and
    // waits for the host's reply; a fixed upper bound still releases the state if no reply arrives.
    public class BastionTransform : BaseState
    {
        bool deploying; bool resolved; uint request; float duration; BastionController c;

        public override void OnEnter()
        {
            base.OnEnter();
            c = GetComponent<BastionController>();
            if (!c) return;
            if (isAuthority)
            {
                // Only the authority takes a fresh request id and picks the direction. Other peers
                // hold the serialized values.
                request = c.TransformSync.NextRequest(); deploying = !c.Sieged;
            }
            // Duration is computed on every peer. On the authority it only times the waiting
            // notice.
            duration = BastionTransformSync.Duration(deploying);
            if (!isAuthority) return;
            c.TransformTargetSiege = deploying; c.Deploying = true;
            // A Submit result of 0, or a missing Requests object, counts as not sent. The
            // deploying flag is dropped and an Unavailable reply is fed in locally instead of
            // waiting for the host.
            if ((c.Requests?.Submit(BastionRequestKind.Transform, Vector3.zero, deploying, request, 0, 0) ?? 0) == 0)
            { c.Deploying = false; c.TransformSync.ReceiveReply(request, BastionTransformResult.Unavailable); }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!c) { if (isAuthority) outer.SetNextStateToMain(); return; }
            if (!isAuthority) return;
            if (c.TransformSync.CanRelease(request, deploying, c.Sieged))
            {
                resolved = true; c.Deploying = false;
                // Any result other than Applied reverses the model animation and shows the
                // matching notice for three seconds.
                if (c.TransformSync.Result != BastionTransformResult.Applied)
                { c.Model?.CancelTransform(); c.Notice = BastionTransformSync.Notice(c.TransformSync.Result); c.NoticeUntil = Time.unscaledTime + 3f; }
                outer.SetNextStateToMain(); return;
            }
            // Death or the fixed timeout ends the wait without a reply. The notice is shown only
            // if still alive.
            if (!c.Alive || fixedAge >= BastionTransformSync.Timeout)
            {
                c.Model?.CancelTransform();
                if (c.Alive) { c.Notice = "TRANSFORM: NO HOST CONFIRMATION / TRY AGAIN"; c.NoticeUntil = Time.unscaledTime + 3f; }
                outer.SetNextStateToMain(); return;
            }
            // Refreshed each tick with a 0.3-second expiry, so the notice vanishes soon after the
            // state ends.
            if (fixedAge > duration + 0.35f) { c.Notice = "TRANSFORM: WAITING FOR HOST"; c.NoticeUntil = Time.unscaledTime + 0.3f; }
        }

        public override void OnExit()
        {
            // Non-host peers release gameplay input on exit and cancel the visual transform if no reply resolved it.
            if (c && !NetworkServer.active) { if (!resolved) c.Model?.CancelTransform(); c.Deploying = false; }
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(request); w.Write(deploying); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); request = r.ReadUInt32(); deploying = r.ReadBoolean(); }
        /// <summary>
        /// Only death can interrupt the transform while it waits for the host.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }

    public class BastionPurchase : BaseState
    {
        public int Branch, Choice;
        public bool Loadout;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                BastionController c = GetComponent<BastionController>(); if (c is null) return;
                BastionRequests requests = c.Requests; if (requests == null) return;
                BastionRequestKind kind = Loadout ? BastionRequestKind.Loadout : BastionRequestKind.Purchase;
                requests.Submit(kind, Vector3.zero, false, 0, Branch, Choice);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Leaves after 0.05 seconds. The request was already submitted in OnEnter, and no
            // reply is awaited.
            if (isAuthority && fixedAge > 0.05f) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(Branch); w.Write(Choice); w.Write(Loadout); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); Branch = r.ReadInt32(); Choice = r.ReadInt32(); Loadout = r.ReadBoolean(); }

        /// <summary>
        /// Any interrupt may replace this state, since its only effect already happened on entry.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Any; }
    }
}
