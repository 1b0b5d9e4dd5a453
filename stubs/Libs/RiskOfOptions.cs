// Stand-in for the RiskOfOptions library: the in-game options menu keeps the options added, each writing its ConfigEntry.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;
namespace RiskOfOptions {
// The options the menu would show; the host reads these. Nothing reads the mod's description or icon back.
public static partial class ModSettingsManager {
    public static readonly List<BaseOption> Options = new();
    public static void SetModDescription(string description, string modGuid, string modName) { }
    public static void SetModIcon(Sprite iconSprite, string modGuid, string modName) { }
    public static void AddOption(BaseOption option, string modGuid, string modName) => Options.Add(option);
}
}
namespace RiskOfOptions.OptionConfigs {
public partial class BaseOptionConfig { public string name = "", category = "", description = ""; public bool restartRequired; }
public partial class CheckBoxConfig : BaseOptionConfig { }
public partial class IntSliderConfig : BaseOptionConfig { public int min, max = 100; public string formatString = "{0}"; }
public partial class StepSliderConfig : BaseOptionConfig { public float min, max = 100, increment = 1; public string FormatString { get; set; } = "{0}"; }
public partial class KeyBindConfig : BaseOptionConfig { }
}
namespace RiskOfOptions.Options {
// Setting Value (as the menu's control would) writes the entry, which clamps it, raises SettingChanged and saves.
public abstract partial class BaseOption {
    public ConfigEntryBase Entry { get; }
    protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { Entry = entry; }
    public object Value { get => Entry.BoxedValue; set => Entry.BoxedValue = value; }
}
public partial class CheckBoxOption : BaseOption { public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { } }
public partial class IntSliderOption : BaseOption { public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry, config) { } }
public partial class StepSliderOption : BaseOption { public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry, config) { } }
public partial class KeyBindOption : BaseOption { public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry, KeyBindConfig config) : base(configEntry, config) { } }
}
