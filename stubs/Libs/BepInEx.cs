// Stand-in for the mod loader (BepInEx): plug-in base class, attributes, config file, logging, plug-in list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx {
public static partial class Paths { public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
public abstract partial class BaseUnityPlugin : MonoBehaviour {
    ManualLogSource logger; ConfigFile config;
    BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
    /// <summary>
    /// Logger and Config are created on first access rather than in the plug-in's constructor as in
    /// BepInEx, so the config path is read from Paths.ConfigPath at that moment; a missing file is
    /// also saved at once, where BepInEx passes saveOnInit false.
    /// </summary>
    public ManualLogSource Logger => logger ??= new ManualLogSource(Info.Name);
    public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
}
[AttributeUsage(AttributeTargets.Class)] public sealed partial class BepInPlugin : Attribute { public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; } public string GUID, Name; }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed partial class BepInDependency : Attribute {
    [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    /// <summary>
    /// Both constructors ignore their arguments, so the dependency GUID, flags and minimum version
    /// are never stored, unlike BepInEx, which keeps them for the chainloader.
    /// </summary>
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
}
// Filled by the host for each loaded plug-in.
public partial class PluginInfo { public BepInPlugin Metadata; public BaseUnityPlugin Instance; }
}
namespace BepInEx.Bootstrap {
public static partial class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos { get; } = new(); }
}
namespace BepInEx.Logging {
public partial class ManualLogSource {
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    /// <summary>
    /// Writes straight to standard output, where BepInEx hands each message to its registered log
    /// listeners.
    /// </summary>
    void Write(string level, object data) => Console.Out.WriteLine($"[{level,-7}: {SourceName}] {data}");
    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);
}
}
namespace BepInEx.Configuration {
public sealed partial record ConfigDefinition(string Section, string Key) { public override string ToString() => Section + "." + Key; }
public partial class ConfigDescription {
    public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
}
public abstract partial class AcceptableValueBase {
    public abstract object Clamp(object value);
}
public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
    public T MinValue { get; } public T MaxValue { get; }
    public AcceptableValueRange(T minValue, T maxValue) {
        if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
        MinValue = minValue; MaxValue = maxValue;
    }
    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override string ToString() => $"From {ConfigEntryBase.Write(MinValue)} to {ConfigEntryBase.Write(MaxValue)}";
}
public abstract partial class ConfigEntryBase {
    public ConfigFile ConfigFile { get; } public ConfigDefinition Definition { get; } public ConfigDescription Description { get; }
    public Type SettingType { get; } public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }
    protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description) {
        ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? new ConfigDescription("");
    }
    public string GetSerializedValue() => Write(BoxedValue);
    /// <summary>
    /// A value that cannot be parsed is dropped silently; BepInEx ignores it too but logs a
    /// warning.
    /// </summary>
    public void SetSerializedValue(string value) { try { BoxedValue = Read(value, SettingType); } catch (Exception) { } }
    // Value text as the file holds it: invariant numbers, lower-case booleans, key shortcuts as "LeftControl + V".
    internal static string Write(object value) => value switch {
        bool b => b ? "true" : "false", IFormattable f and not Enum => f.ToString(null, CultureInfo.InvariantCulture), null => "", _ => value.ToString() };
    internal static object Read(string text, Type type) => type == typeof(string) ? text : type == typeof(bool) ? bool.Parse(text)
        : type.IsEnum ? Enum.Parse(type, text, true) : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
        : System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
}
public sealed partial class ConfigEntry<T> : ConfigEntryBase {
    T value;
    public event EventHandler SettingChanged;
    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, typeof(T), defaultValue, description) { value = Clamp(defaultValue); }
    T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    public T Value { get => value; set {
        value = Clamp(value); if (Equals(this.value, value)) return;
        this.value = value; SettingChanged?.Invoke(this, EventArgs.Empty); ConfigFile.OnSettingChanged();
    } }
    // The host may hand a slider any number: it is converted to the entry's type first.
    public override object BoxedValue { get => Value; set => Value = value is T t ? t : (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
}
// The .cfg file: [Section] headers, "## description" and "# ..." comments, "Key = value" lines. Values read from the file
// wait in `orphans` until their entry is bound (and are written back unchanged if it never is).
public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>> {
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new(); readonly Dictionary<ConfigDefinition, string> orphans = new();
    public string ConfigFilePath { get; } public bool SaveOnConfigSet { get; set; } = true;
    public ConfigFile(string configPath, bool saveOnInit) {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
    }
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
        var definition = new ConfigDefinition(section, key);
        if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription); entries[definition] = entry;
        if (orphans.Remove(definition, out var text)) entry.SetSerializedValue(text);
        if (SaveOnConfigSet) Save();
        return entry;
    }
    public void Reload() {
        string section = "";
        foreach (var raw in File.ReadAllLines(ConfigFilePath)) {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
            int eq = line.IndexOf('='); if (eq < 0) continue;
            var definition = new ConfigDefinition(section, line[..eq].Trim()); var value = line[(eq + 1)..].Trim();
            if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value); else orphans[definition] = value;
        }
    }
    public void Save() {
        var text = new StringBuilder();
        var lines = entries.Values.Select(e => (e.Definition, e)).Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null)));
        // Sections come out in first-seen order with no header lines, where BepInEx writes a
        // header naming the plug-in and sorts sections by name.
        foreach (var section in lines.GroupBy(l => l.Item1.Section)) {
            text.Append('[').Append(section.Key).Append("]\n");
            foreach (var (definition, e) in section) {
                text.Append('\n');
                if (e != null) {
                    if (e.Description.Description.Length > 0) text.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append("\n# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) text.Append("# Acceptable value range: ").Append(e.Description.AcceptableValues).Append('\n');
                }
                text.Append(definition.Key).Append(" = ").Append(e != null ? e.GetSerializedValue() : orphans[definition]).Append('\n');
            }
            text.Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)); File.WriteAllText(ConfigFilePath, text.ToString());
    }
    internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }
    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
public partial struct KeyboardShortcut {
    public KeyCode MainKey { get; } public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();
    readonly KeyCode[] modifiers;
    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers ?? Array.Empty<KeyCode>(); }
    // Down on the frame the main key goes down while every modifier is held.
    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(k => Input.GetKey(k));
    /// <summary>
    /// An unset shortcut prints as "None" here, where BepInEx prints "Not set".
    /// </summary>
    public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));
    public static KeyboardShortcut Deserialize(string text) {
        // An unknown key name throws out of Deserialize here, where BepInEx logs an error and
        // returns an empty shortcut.
        var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
        return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[^1], keys[..^1]);
    }
    public override bool Equals(object obj) => obj is KeyboardShortcut k && k.MainKey == MainKey && k.Modifiers.SequenceEqual(Modifiers);
    public override int GetHashCode() => (int)MainKey;
}
}
