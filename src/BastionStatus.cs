/*
 * Server-to-client snapshot of one body's controller state: siege mode and anchor, two shield
 * capacities and charges, the whole BastionBank, a transform reply, and request acknowledgements
 * with a host notice. The server builds it from a controller, and Serialize and Deserialize must
 * keep the same field order and types. On a client, OnReceived finds the body by network id and
 * lets the request tracker accept or reject the snapshot. On acceptance it copies the bank,
 * applies the shields, marks stats dirty if needed, switches mode when siege differs, and passes
 * on the reply and notice.
 */
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace IvoryBastion
{
    public sealed class BastionStatus : INetMessage
    {
        private NetworkInstanceId owner;
        private bool siege;
        private Vector3 anchor;
        private float shieldCapacity, shieldCharge, aegisCapacity, aegisCharge;
        private uint transformReply; private BastionTransformResult transformResult;
        /// <summary>
        /// Filled element by element through Copy or Deserialize, so its arrays are separate from
        /// the controller's bank.
        /// </summary>
        private readonly BastionBank bank = new BastionBank();
        private uint[] acknowledgements = System.Array.Empty<uint>();
        private uint snapshot, noticeId; private string notice = "";
        /// <summary>
        /// Used on the receiving side, where Deserialize fills every field.
        /// </summary>
        public BastionStatus() { }

        internal BastionStatus(BastionController c)
        {
            owner = c.Body.netId; siege = c.Sieged; anchor = c.Anchor;
            shieldCapacity = c.AbilityShield.Capacity; shieldCharge = c.AbilityShield.Charge;
            aegisCapacity = c.AegisBarrier.Capacity; aegisCharge = c.AegisBarrier.Charge;
            Copy(c.Bank, bank); transformReply = c.TransformSync.ReplyId;
            transformResult = c.TransformSync.Result;
            var requests = c.Requests;
            // Without a request tracker, snapshot and noticeId stay 0, acknowledgements stay empty
            // and notice stays "".
            if (requests)
            {
                snapshot = requests.NextSnapshot(); acknowledgements = requests.AckSnapshot();
                noticeId = requests.NoticeId; notice = requests.HostNotice;
            }
        }

        /// <summary>
        /// Copies from a into b field by field. Ranks and Choices copy only four entries, and
        /// Loadout copies b's length, so a's Loadout must be at least that long.
        /// </summary>
        private static void Copy(BastionBank a, BastionBank b)
        {
            b.Thruster.Capacity = a.Thruster.Capacity; b.Thruster.Fuel = a.Thruster.Fuel;
            b.Thruster.Recovery = a.Thruster.Recovery; b.Thruster.Active = a.Thruster.Active;
            b.Thruster.Exhausted = a.Thruster.Exhausted;
            b.Fabrication = a.Fabrication; b.Ammo = a.Ammo; b.Laser = a.Laser;
            b.Protocol = a.Protocol; b.Redline = a.Redline; b.Saturation = a.Saturation;
            b.Toggle = a.Toggle; b.DefenseTime = a.DefenseTime; b.RedlineTime = a.RedlineTime;
            b.Construction = a.Construction; b.MissileSequence = a.MissileSequence;
            b.BarrageSequence = a.BarrageSequence; b.Reserved = a.Reserved;
            b.ProtocolCapacity = a.ProtocolCapacity; b.SpecialCapacity = a.SpecialCapacity;
            b.ProtocolCharges = a.ProtocolCharges; b.RedlineCharges = a.RedlineCharges;
            b.SaturationCharges = a.SaturationCharges;
            for (int i = 0; i < 4; i++) { b.Ranks[i] = a.Ranks[i]; b.Choices[i] = a.Choices[i]; }
            for (int i = 0; i < b.Loadout.Length; i++) b.Loadout[i] = a.Loadout[i];
        }

        public void Serialize(NetworkWriter w)
        {
            w.Write(owner); w.Write(siege); w.Write(anchor);
            w.Write(shieldCapacity); w.Write(shieldCharge); w.Write(aegisCapacity); w.Write(aegisCharge);
            // Ten floats followed by eight ints, which Deserialize reads back in the same order.
            foreach (float v in new[] { bank.Fabrication, bank.Ammo, bank.Laser, bank.Protocol, bank.Redline,
                bank.Saturation, bank.Toggle, bank.DefenseTime, bank.RedlineTime, bank.Construction }) w.Write(v);
            foreach (int v in new[] { bank.MissileSequence, bank.BarrageSequence, bank.Reserved,
                bank.ProtocolCapacity, bank.SpecialCapacity, bank.ProtocolCharges, bank.RedlineCharges,
                bank.SaturationCharges })
                w.Write(v);
            // Rank and choice are interleaved per index, matching the read loop.
            for (int i = 0; i < 4; i++) { w.Write(bank.Ranks[i]); w.Write(bank.Choices[i]); }
            for (int i = 0; i < bank.Loadout.Length; i++) w.Write(bank.Loadout[i]);
            // Deserialize reads Capacity with ReadInt32, so this write must stay a 4-byte int for
            // the stream to stay aligned.
            w.Write(bank.Thruster.Capacity); w.Write(bank.Thruster.Fuel); w.Write(bank.Thruster.Recovery);
            w.Write(bank.Thruster.Active); w.Write(bank.Thruster.Exhausted);
            w.Write(transformReply); w.Write((byte)transformResult);
            // The count is sent as one byte, so the list must stay at 255 ids or fewer for the
            // reader to stay aligned.
            w.Write(snapshot); w.Write((byte)acknowledgements.Length);
            foreach (uint id in acknowledgements) w.Write(id);
            // A null notice is sent as an empty string.
            w.Write(noticeId); w.Write(notice ?? "");
        }

        public void Deserialize(NetworkReader r)
        {
            owner = r.ReadNetworkId(); siege = r.ReadBoolean(); anchor = r.ReadVector3();
            shieldCapacity = r.ReadSingle(); shieldCharge = r.ReadSingle(); aegisCapacity = r.ReadSingle(); aegisCharge = r.ReadSingle();
            bank.Fabrication = r.ReadSingle(); bank.Ammo = r.ReadSingle(); bank.Laser = r.ReadSingle();
            bank.Protocol = r.ReadSingle(); bank.Redline = r.ReadSingle(); bank.Saturation = r.ReadSingle();
            bank.Toggle = r.ReadSingle(); bank.DefenseTime = r.ReadSingle(); bank.RedlineTime = r.ReadSingle();
            bank.Construction = r.ReadSingle(); bank.MissileSequence = r.ReadInt32();
            bank.BarrageSequence = r.ReadInt32(); bank.Reserved = r.ReadInt32();
            bank.ProtocolCapacity = r.ReadInt32(); bank.SpecialCapacity = r.ReadInt32();
            bank.ProtocolCharges = r.ReadInt32(); bank.RedlineCharges = r.ReadInt32();
            bank.SaturationCharges = r.ReadInt32();
            for (int i = 0; i < 4; i++) { bank.Ranks[i] = r.ReadInt32(); bank.Choices[i] = r.ReadInt32(); }
            for (int i = 0; i < bank.Loadout.Length; i++) bank.Loadout[i] = r.ReadInt32();
            bank.Thruster.Capacity = r.ReadInt32(); bank.Thruster.Fuel = r.ReadSingle();
            bank.Thruster.Recovery = r.ReadSingle(); bank.Thruster.Active = r.ReadBoolean();
            bank.Thruster.Exhausted = r.ReadBoolean();
            transformReply = r.ReadUInt32(); transformResult = (BastionTransformResult)r.ReadByte();
            snapshot = r.ReadUInt32(); int n = r.ReadByte(); acknowledgements = new uint[n];
            for (int i = 0; i < n; i++) acknowledgements[i] = r.ReadUInt32();
            noticeId = r.ReadUInt32(); notice = r.ReadString();
        }

        public void OnReceived()
        {
            // The server's own state is authoritative, so it ignores its own message.
            if (NetworkServer.active) return;
            var target = Util.FindNetworkObject(owner);
            var c = target ? target.GetComponent<BastionController>() : null;
            if (!c) return;
            var requests = c.Requests;
            // A snapshot that AcceptSnapshot rejects changes nothing at all.
            if (!requests || !requests.AcceptSnapshot(snapshot, acknowledgements)) return;
            // Compared before Copy overwrites the local bank. A recalculation happens when
            // thruster Active, Ranks[3] or Ranks[1] changes, or when RedlineTime crosses zero. For
            // example, 0.4 → 0 triggers it, but 0.4 → 0.2 does not.
            bool statDirty = c.Bank.Thruster.Active != bank.Thruster.Active ||
                c.Bank.Ranks[3] != bank.Ranks[3] || c.Bank.Ranks[1] != bank.Ranks[1] ||
                (c.Bank.RedlineTime > 0f) != (bank.RedlineTime > 0f);
            Copy(bank, c.Bank);
            c.AbilityShield.Receive(shieldCapacity, shieldCharge);
            c.AegisBarrier.Receive(aegisCapacity, aegisCharge);
            if (statDirty) c.Body.MarkAllStatsDirty();
            // ApplyMode runs only on a mode change, with the received anchor, and Anchor is then
            // refreshed on every message.
            if (c.Sieged != siege) { c.Sieged = siege; c.ApplyMode(true, anchor); }
            c.Anchor = anchor;
            c.TransformSync.ReceiveReply(transformReply, transformResult);
            requests.ReceiveNotice(noticeId, notice);
        }
    }
}
