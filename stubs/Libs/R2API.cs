// Stand-in for the R2API library: prefabs, content registries, language, stat hooks, network messages.
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
namespace R2API.Networking {
public enum CompatibilityLevel { EveryoneMustHaveMod = 1 }
public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }
[Flags] public enum NetworkDestination : byte { Clients = 1, Server = 2 }
public static partial class NetworkingAPI {
    internal static readonly List<Type> types = new();
    public static void RegisterMessageType<T>() where T : Interfaces.INetMessage, new() { if (!types.Contains(typeof(T))) types.Add(typeof(T)); }
}
}
namespace R2API.Networking.Interfaces {
using R2API.Networking;
public interface ISerializableObject { void Serialize(UnityEngine.Networking.NetworkWriter writer); void Deserialize(UnityEngine.Networking.NetworkReader reader); }
public interface INetMessage : ISerializableObject { void OnReceived(); }
// The host is server and client at once: a message is written, read back into a new instance of its registered type by
// the id in its header, and received there, once per destination.
public static partial class NetMessageExtensions {
    public static void Send(this INetMessage message, NetworkDestination destination) {
        var types = NetworkingAPI.types; int id = types.IndexOf(message.GetType());
        if (id < 0) throw new InvalidOperationException("Message type " + message.GetType().Name + " is not registered.");
        foreach (var target in new[] { NetworkDestination.Server, NetworkDestination.Clients }) {
            if ((destination & target) == 0) continue;
            var writer = new NetworkWriter(); writer.Write((ushort)id); message.Serialize(writer);
            var reader = new NetworkReader(writer.ToArray());
            var received = (INetMessage)Activator.CreateInstance(types[reader.ReadUInt16()]);
            received.Deserialize(reader); received.OnReceived();
        }
    }
}
}
namespace R2API.Utils {
[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)] public sealed class NetworkCompatibility : Attribute {
    public NetworkCompatibility(R2API.Networking.CompatibilityLevel compatibility = R2API.Networking.CompatibilityLevel.EveryoneMustHaveMod, R2API.Networking.VersionStrictness versionStrictness = R2API.Networking.VersionStrictness.DifferentModVersionsAreOk) { }
}
}
namespace R2API {
public static partial class PrefabAPI {
    // A deep copy that is itself a prefab asset: no lifecycle calls, unseen by the scene.
    public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true) {
        var clone = UnityEngine.Object.CloneAsset(g); clone.name = nameToSet; return clone;
    }
}
// Content the plug-in adds; the host reads these lists (e.g. the survivor to spawn). Nothing reads bodies, masters,
// skills or entity states back, so those are taken and not kept.
public static partial class ContentAddition {
    public static readonly List<SurvivorDef> SurvivorDefs = new();
    public static readonly List<BuffDef> BuffDefs = new();
    static bool Add<T>(List<T> list, T item) { if (item == null || list.Contains(item)) return false; list.Add(item); return true; }
    public static bool AddBody(GameObject bodyPrefab) => true;
    public static bool AddMaster(GameObject masterPrefab) => true;
    public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(SurvivorDefs, survivorDef);
    public static bool AddSkillDef(SkillDef skillDef) => true;
    public static bool AddSkillFamily(SkillFamily skillFamily) => true;
    // Buffs get their index here, in the order they are added, as the game's buff catalog would give them.
    public static bool AddBuffDef(BuffDef buffDef) { if (!Add(BuffDefs, buffDef)) return false; buffDef.buffIndex = (BuffIndex)(BuffDefs.Count - 1); return true; }
    public static void AddEntityState<T>(out bool wasAdded) where T : EntityStates.EntityState => wasAdded = true;
}
public static partial class LanguageAPI { public static void Add(string key, string value) => Language.SetToken(key, value); }
public static partial class RecalculateStatsAPI {
    public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
    public static event StatHookEventHandler GetStatCoefficients;
    // Called by CharacterBody.RecalculateStats; a failing handler is logged and the others still run.
    internal static void Invoke(CharacterBody body, StatHookEventArgs args) {
        if (GetStatCoefficients == null) return;
        foreach (StatHookEventHandler handler in GetStatCoefficients.GetInvocationList())
            try { handler(body, args); } catch (Exception e) { Console.Out.WriteLine("[Error  : RecalculateStatsAPI] " + e); }
    }
    public partial class StatHookEventArgs { public float moveSpeedMultAdd, attackSpeedMultAdd; public int moveSpeedRootCount; }
}
}
