// Runs each job through the example host: BastionPlugin loaded as the loader loads it, the survivor spawned as the game
// spawns it. The mod and the stand-ins keep static state, so tests run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IvoryBastion.Example;
using RoR2;
using TMPro;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace IvoryBastion.Tests {
public static class Harness {
    // A fresh config folder for one test.
    public static string Folder() => Path.Combine(Path.GetTempPath(), "bastion-tests", Guid.NewGuid().ToString("N"));
    // A session whose config file already holds the given host settings (read at load, applied at run start).
    public static Session Start(params (string section, string key, string value)[] settings) {
        var folder = Folder(); Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, BastionPlugin.Guid + ".cfg"), string.Concat(settings.Select(x => $"[{x.section}]\n{x.key} = {x.value}\n")));
        return new Session(folder);
    }
    // Fabrication at 10/s idle and 20/s in combat, ranks at 5, 10 and 20: the balance example/session.cfg gives a session.
    public static readonly (string, string, string)[] Workshop = { ("Balance - Fabrication", "IdleFabrication", "600"),
        ("Balance - Fabrication", "CombatFabrication", "1200"), ("Balance - Upgrades", "CostOne", "5"), ("Balance - Upgrades", "CostTwo", "10"), ("Balance - Upgrades", "CostThree", "20") };
    // Clicks each label on the open Engineering panel and lets it show the new state, as a player would.
    public static void Click(Session s, params string[] labels) { foreach (var l in labels) { Assert.True(s.Execute("click " + l), l); s.Step(.1f); } }
    public static BastionController C(Session s) => s.Player.GetComponent<BastionController>();
    public static bool Shows(Session s, string text) => s.Hud.GetComponentsInChildren<TMP_Text>().Any(t => t.text != null && t.text.Contains(text));
}
// The damage reports the server deals while it is alive.
sealed class Hits : IDisposable {
    public readonly List<DamageReport> All = new();
    public Hits() => GlobalEventManager.onServerDamageDealt += All.Add;
    public void Dispose() => GlobalEventManager.onServerDamageDealt -= All.Add;
}
}
