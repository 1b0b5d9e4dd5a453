// Stand-in for the R2API library: prefabs, content registries, language, stat hooks, network messages.
using System;
namespace R2API.Networking {
public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
}
namespace R2API.Networking.Interfaces {
public interface ISerializableObject { void Serialize(UnityEngine.Networking.NetworkWriter writer); void Deserialize(UnityEngine.Networking.NetworkReader reader); }
public interface INetMessage : ISerializableObject { void OnReceived(); }
}
namespace R2API.Utils {
[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)] public sealed class NetworkCompatibility : Attribute {
    public R2API.Networking.CompatibilityLevel CompatibilityLevel; public R2API.Networking.VersionStrictness VersionStrictness;
    public NetworkCompatibility(R2API.Networking.CompatibilityLevel compatibility = R2API.Networking.CompatibilityLevel.EveryoneMustHaveMod, R2API.Networking.VersionStrictness versionStrictness = R2API.Networking.VersionStrictness.DifferentModVersionsAreOk) { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
}
}
namespace R2API {
public static partial class RecalculateStatsAPI { public partial class StatHookEventArgs { } }
}
