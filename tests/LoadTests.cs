/*
 * Loads the mod twice through Example.Session on one settings folder. The first session checks
 * that start-up adds the survivor, the settings, the network message registrations and the damage
 * hooks, and that disposing it closes audio and removes every hook. The second session checks that
 * values set in the first are read back. ModHandlers finds leftover hooks by reading every static
 * field in the assembly that holds RoR2.HealthComponent and keeping delegates whose method is
 * declared in the mod's assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RiskOfOptions;
using Xunit;
namespace IvoryBastion.Tests {
public class LoadTests {
    // Handlers from the mod's assembly still held by the stand-ins' static events and hook lists.
    static string[] ModHandlers() {
        // Non-public statics are included because the backing fields of field-like events are
        // private.
        var mod = typeof(BastionPlugin).Assembly; const BindingFlags F = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        // Open generic types are skipped because reading their static fields throws; strings are
        // excluded because they are enumerable but hold no delegates.
        return typeof(RoR2.HealthComponent).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters).SelectMany(t => t.GetFields(F).Select(f => (t, f)))
            .SelectMany(x => (x.f.GetValue(null) switch { Delegate d => d.GetInvocationList(), IEnumerable l and not string => l.OfType<Delegate>().SelectMany(d => d.GetInvocationList()), _ => Array.Empty<Delegate>() })
                .Where(d => d.Method.DeclaringType?.Assembly == mod).Select(d => $"{x.t.FullName}.{x.f.Name}: {d.Method.DeclaringType.Name}.{d.Method.Name}")).ToArray();
    }
    [Fact]
    public void AwakeJoinsTheModAndOnDestroyUndoesIt() {
        const BindingFlags F = BindingFlags.Static | BindingFlags.NonPublic;
        // The registered message list and the audio output field are private statics, so they are
        // read by reflection, both during the session and after disposal.
        var registered = (List<Type>)typeof(NetworkingAPI).GetField("types", F).GetValue(null); var audio = typeof(BastionAudio).GetField("output", F);
        // Counts are taken first so the assertions look only at what this load added, and the
        // folder is reused so the second session starts from the first one's settings.
        var folder = Harness.Folder(); int survivors = ContentAddition.SurvivorDefs.Count, options = ModSettingsManager.Options.Count;
        using (var s = new Example.Session(folder)) {
            Assert.Contains(ContentAddition.SurvivorDefs.Skip(survivors), d => d.cachedName == "IvoryBastion");
            Assert.Equal(8, BastionContent.Mobile.Concat(BastionContent.Siege).Distinct().Count());
            Assert.True(ModSettingsManager.Options.Count - options > 137);
            // Every INetMessage type in the mod assembly must be in the registered list.
            Assert.All(typeof(BastionPlugin).Assembly.GetTypes().Where(typeof(INetMessage).IsAssignableFrom), t => Assert.Contains(t, registered));
            Assert.Contains(ModHandlers(), h => h.Contains("HealthComponent.takeDamage"));
            s.Execute("press special"); Assert.NotNull(audio.GetValue(null)); // the first cue opens the audio device
            // These are the two values the second session is expected to read back.
            s.Set("Audio", "Volume", "0.3"); s.Set("Balance - Needlefire", "NeedleAmmo", "1");
        }
        Assert.Null(audio.GetValue(null));
        // After disposal, no mod delegate may remain in any scanned static field.
        Assert.Empty(ModHandlers());
        // No patched method may be left with a transpiler.
        Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), m => HarmonyLib.Harmony.GetPatchInfo(m).Transpilers.Count > 0);
        // The next start reads the saved values back, and the run applies the balance one.
        using (var s = new Example.Session(folder)) {
            Assert.Equal(0.3f, BastionPlugin.AudioVolume.Value);
            Assert.Equal(1f, BastionBank.NeedleAmmoPerHit);
        }
    }
}
}
