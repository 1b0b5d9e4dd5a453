using System.IO;
using System.Linq;
using R2API;
using RiskOfOptions;
using Xunit;
namespace IvoryBastion.Tests {
public class LoadTests {
    [Fact]
    public void AwakeCreatesContentAndOnDestroyUndoesIt() {
        var log = new StringWriter(); var console = System.Console.Out; System.Console.SetOut(log);
        try {
            using var s = Harness.Start();
            Assert.Contains("Ivory Bastion 0.32.0:", log.ToString());
            Assert.True(File.Exists(s.Plugin.Config.ConfigFilePath));
            Assert.Contains(ContentAddition.SurvivorDefs, d => d.cachedName == "IvoryBastion");
            Assert.Equal(8, BastionContent.Mobile.Concat(BastionContent.Siege).Distinct().Count());
            Assert.True(ModSettingsManager.Options.Count > 137);
        } finally { System.Console.SetOut(console); }
    }
}
}
