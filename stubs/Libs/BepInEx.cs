// Stand-in for the mod loader (BepInEx): plug-in base class, attributes, config file, logging, plug-in list.
using System;
namespace BepInEx {
public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
[AttributeUsage(AttributeTargets.Class)] public sealed partial class BepInPlugin : Attribute { public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; } public string GUID, Name, Version; }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed partial class BepInDependency : Attribute {
    [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public string DependencyGUID; public DependencyFlags Flags; public string MinimumVersion;
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { MinimumVersion = MinimumDependencyVersion; }
}
}
namespace BepInEx.Configuration {
public abstract partial class ConfigEntryBase { }
public sealed partial class ConfigEntry<T> : ConfigEntryBase { }
public partial class ConfigFile { }
public partial struct KeyboardShortcut { }
}
namespace BepInEx.Logging { public partial class ManualLogSource { } }
namespace BepInEx.Bootstrap { public static partial class Chainloader { } }
