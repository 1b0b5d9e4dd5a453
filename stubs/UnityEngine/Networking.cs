// Stand-in for the engine's networking (UnityEngine.Networking): writer/reader round trip, host-only server and client.
using System;
namespace UnityEngine.Networking {
public partial class NetworkWriter { }
public partial class NetworkReader { }
public partial struct NetworkInstanceId { }
}
