// Stand-in for the engine's networking (UnityEngine.Networking): writer/reader round trip, host-only server and client.
// The example is the host: server and client are both active, there is no second peer, ids are looked up locally.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace UnityEngine.Networking {
public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId> {
    readonly uint id; public NetworkInstanceId(uint value) { id = value; }
    public uint Value => id;
    public bool IsEmpty() => id == 0;
    public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
    public bool Equals(NetworkInstanceId o) => id == o.id; public override bool Equals(object o) => o is NetworkInstanceId n && n.id == id;
    public override int GetHashCode() => (int)id; public override string ToString() => id.ToString();
    public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.id == b.id; public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.id != b.id;
}
// Gets its id when it wakes (a spawned or scene object on the host) or when spawned.
public sealed partial class NetworkIdentity : MonoBehaviour {
    [NonSerialized] NetworkInstanceId id;
    public NetworkInstanceId netId => id;
    void Awake() => Assign();
    internal void Assign() { if (!id.IsEmpty()) return; id = new NetworkInstanceId(++NetworkServer.lastId); NetworkServer.objects[id.Value] = this; }
    void OnDestroy() => NetworkServer.objects.Remove(id.Value);
}
public static partial class NetworkServer {
    internal static uint lastId; internal static readonly Dictionary<uint, NetworkIdentity> objects = new();
    /// <summary>
    /// Always true here, while in the engine it is true only once a server has been started and is
    /// listening.
    /// </summary>
    public static bool active => true;
    /// <summary>
    /// Only a local id is assigned here, while the engine also sends spawn messages so that clients
    /// create the object.
    /// </summary>
    public static void Spawn(GameObject obj) { var n = obj ? obj.GetComponent<NetworkIdentity>() : null; if (n) n.Assign(); else Debug.LogError("Spawn needs a NetworkIdentity"); }
    public static void Destroy(GameObject obj) => Object.Destroy(obj);
    public static GameObject FindLocalObject(NetworkInstanceId netId) => objects.TryGetValue(netId.Value, out var n) && n ? n.gameObject : null;
}
public static partial class NetworkClient { public static bool active => true; }
// Little-endian binary; strings are a ushort byte count and UTF-8; ids are their uint value.
public partial class NetworkWriter {
    readonly MemoryStream ms = new(); readonly BinaryWriter bw;
    public NetworkWriter() { bw = new BinaryWriter(ms); }
    public byte[] ToArray() => ms.ToArray();
    public void Write(byte v) => bw.Write(v); public void Write(bool v) => bw.Write(v); public void Write(ushort v) => bw.Write(v);
    public void Write(int v) => bw.Write(v); public void Write(uint v) => bw.Write(v); public void Write(ulong v) => bw.Write(v); public void Write(float v) => bw.Write(v);
    public void Write(string v) { var b = Encoding.UTF8.GetBytes(v ?? ""); if (b.Length > ushort.MaxValue) throw new IndexOutOfRangeException("string too long"); bw.Write((ushort)b.Length); bw.Write(b); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(NetworkInstanceId v) => Write(v.Value);
}
public partial class NetworkReader {
    readonly BinaryReader br;
    public NetworkReader(byte[] buffer) { br = new BinaryReader(new MemoryStream(buffer ?? Array.Empty<byte>(), false)); }
    public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
    // Reading past the end is an error, as in the engine.
    T Get<T>(Func<T> read) { try { return read(); } catch (EndOfStreamException) { throw new IndexOutOfRangeException("NetworkReader: read past the end of the buffer"); } }
    public byte ReadByte() => Get(br.ReadByte); public bool ReadBoolean() => Get(br.ReadBoolean); public ushort ReadUInt16() => Get(br.ReadUInt16);
    public int ReadInt32() => Get(br.ReadInt32); public uint ReadUInt32() => Get(br.ReadUInt32); public ulong ReadUInt64() => Get(br.ReadUInt64); public float ReadSingle() => Get(br.ReadSingle);
    byte[] ReadBytes(int count) { var b = Get(() => br.ReadBytes(count)); if (b.Length < count) throw new IndexOutOfRangeException("NetworkReader: read past the end of the buffer"); return b; }
    public string ReadString() => Encoding.UTF8.GetString(ReadBytes(ReadUInt16()));
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadUInt32());
}
}
