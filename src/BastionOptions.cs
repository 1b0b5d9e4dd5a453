/*
 * Adds every BastionPlugin setting to the Risk of Options menu, but only in a non-batch run where
 * that plugin is loaded. Each entry's control depends on its value type, with names and steps
 * taken from BastionBalanceConfig when the entry is a balance setting.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using static IvoryBastion.BastionPlugin;
namespace IvoryBastion {
static class BastionOptions {
  internal const string PluginGuid="com.rune580.riskofoptions";
  internal static void Install() {
    if(UnityEngine.Application.isBatchMode||!Chainloader.PluginInfos.ContainsKey(PluginGuid))return;
    Register();
  }
  /// <summary>
  /// Keeping Register separate and never inlined means the option library's types are only needed
  /// after the check in Install has passed.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  static void Register() {
    ModSettingsManager.SetModDescription("Audio and controls apply immediately. Balance changes apply when the host starts the next run. Multiplayer clients automatically use the host's balance; their own saved settings are preserved.",
      Guid,"Ivory Bastion");
    ModSettingsManager.SetModIcon(BastionContent.Portrait,Guid,"Ivory Bastion");
    foreach(var pair in Settings) {
      var entry=pair.Value;
      var balance=BastionBalanceConfig.Find(entry);
      // Entries with no balance record are named by identity; anything other than the two audio
      // entries is labelled as the key binding.
      string name=balance?.Name??(ReferenceEquals(entry,EnableAudio)?"Enable Mod Audio":
        ReferenceEquals(entry,AudioVolume)?"Mod Volume":"Engineering Key");
      string category=entry.Definition.Section;
      string description=entry.Description.Description;
      switch(entry) {
        case ConfigEntry<bool> value:
          ModSettingsManager.AddOption(new CheckBoxOption(value,new CheckBoxConfig{name=name,category=category,
            description=description,restartRequired=false}),Guid,"Ivory Bastion");
          break;
        case ConfigEntry<int> value:
          // Entries with no integer range get a slider from 0 to 100.
          var integerRange=entry.Description.AcceptableValues as AcceptableValueRange<int>;
          ModSettingsManager.AddOption(new IntSliderOption(value,new IntSliderConfig{name=name,
            category=category,description=description,min=integerRange?.MinValue??0,
            max=integerRange?.MaxValue??100,formatString="{0}",restartRequired=false}),Guid,"Ivory Bastion");
          break;
        case ConfigEntry<float> value:
          // Entries with no float range get 0 to 1. The step is 0.01 unless the balance record
          // sets it. Volume shows as a percent, so 0.75 reads "75%".
          var floatRange=entry.Description.AcceptableValues as AcceptableValueRange<float>;
          ModSettingsManager.AddOption(new StepSliderOption(value,new StepSliderConfig{name=name,
            category=category,description=description,min=floatRange?.MinValue??0,max=floatRange?.MaxValue??1,
            increment=balance!=null?balance.Step:.01f,
            FormatString=ReferenceEquals(entry,AudioVolume)?"{0:0%}":"{0:0.##}",restartRequired=false}),Guid,"Ivory Bastion");
          break;
        case ConfigEntry<KeyboardShortcut> value:
          ModSettingsManager.AddOption(new KeyBindOption(value,new KeyBindConfig{name=name,
            category=category,description=description,restartRequired=false}),Guid,"Ivory Bastion");
          break;
        // Value types with no matching control are logged and skipped.
        default:BastionPlugin.Log.LogWarning("No Risk of Options control for "+entry.Definition);break;
      }
    }
  }
}
}
