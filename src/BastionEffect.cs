/*
 * Carries one visual-effect event over the network as a fixed sequence of fields: two network ids,
 * a kind byte, two vectors, an id and a float. Clients play it on receipt through BastionFx.Play.
 * The server does nothing on receipt, and batch-mode processes never render it.
 */
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace IvoryBastion
{
    public sealed class BastionEffect : INetMessage
    {
        public NetworkInstanceId Owner, Target;
        public BastionFxKind Kind;
        public Vector3 A, B; public uint Id; public float Value;

        /// <summary>
        /// Deserialize must read these fields in exactly this order and width, and Kind travels as
        /// a single byte.
        /// </summary>
        public void Serialize(NetworkWriter w)
        { w.Write(Owner); w.Write(Target); w.Write((byte)Kind); w.Write(A); w.Write(B); w.Write(Id); w.Write(Value); }
        public void Deserialize(NetworkReader r)
        { Owner = r.ReadNetworkId(); Target = r.ReadNetworkId(); Kind = (BastionFxKind)r.ReadByte(); A = r.ReadVector3(); B = r.ReadVector3(); Id = r.ReadUInt32(); Value = r.ReadSingle(); }
        public void OnReceived() { if (!NetworkServer.active) Apply(); }

        public void Apply()
        {
            // Networking metadata may still arrive on a headless server.
            if (Application.isBatchMode) return;
            BastionFx.Play(this);
        }
    }
}
