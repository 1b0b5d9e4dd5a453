// Stand-in for the RiskOfOptions library: the in-game options menu keeps the options added, each writing its ConfigEntry.
using System;
namespace RiskOfOptions { public static partial class ModSettingsManager { } }
namespace RiskOfOptions.OptionConfigs { }
namespace RiskOfOptions.Options { }
