using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using R2API;
using RiskOfOptions;
using Xunit;
namespace IvoryBastion.Tests {
public class LoadTests {
    // Handlers from the mod's assembly still held by the stand-ins' static events and hook lists.
    static string[] ModHandlers() {
        var mod = typeof(BastionPlugin).Assembly; const BindingFlags F = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        return typeof(RoR2.HealthComponent).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters).SelectMany(t => t.GetFields(F).Select(f => (t, f)))
            .SelectMany(x => (x.f.GetValue(null) switch { Delegate d => d.GetInvocationList(), IEnumerable l and not string => l.OfType<Delegate>().SelectMany(d => d.GetInvocationList()), _ => Array.Empty<Delegate>() })
                .Where(d => d.Method.DeclaringType?.Assembly == mod).Select(d => $"{x.t.FullName}.{x.f.Name}: {d.Method.DeclaringType.Name}.{d.Method.Name}")).ToArray();
    }
    [Fact]
    public void AwakeCreatesContentAndOnDestroyUndoesIt() {
        var log = new StringWriter(); var console = Console.Out; Console.SetOut(log);
        var folder = Harness.Folder();
        try {
            using (var s = new Example.Session(folder)) {
                Assert.Contains("Ivory Bastion 0.32.0:", log.ToString());
                Assert.True(File.Exists(s.Plugin.Config.ConfigFilePath));
                Assert.Contains(ContentAddition.SurvivorDefs, d => d.cachedName == "IvoryBastion");
                Assert.Equal(8, BastionContent.Mobile.Concat(BastionContent.Siege).Distinct().Count());
                Assert.True(ModSettingsManager.Options.Count > 137);
                Assert.Contains(ModHandlers(), h => h.Contains("HealthComponent.takeDamage"));
                s.Set("Audio", "Volume", "0.3"); s.Set("Balance - Needlefire", "NeedleAmmo", "1");
            }
            Assert.Empty(ModHandlers());
            Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), m => HarmonyLib.Harmony.GetPatchInfo(m).Transpilers.Count > 0);
            // The next start reads the saved values back, and the run applies the balance one.
            using (var s = new Example.Session(folder)) {
                Assert.Equal(0.3f, BastionPlugin.AudioVolume.Value);
                Assert.Equal(1f, BastionBank.NeedleAmmoPerHit);
            }
        } finally { Console.SetOut(console); }
    }
}
}
