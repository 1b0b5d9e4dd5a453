// The example host: plays the mod loader's part (loads BastionPlugin) and the game's part (world, run, local player,
// HUD, enemies, frames) for one session read from a script, and prints what the screen shows after each command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using R2API;
using RiskOfOptions;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace IvoryBastion.Example {
public sealed class Session : IDisposable {
    public readonly GameObject Loader; public readonly BastionPlugin Plugin; public readonly LocalUser User; public readonly HUD Hud;
    public readonly List<CharacterBody> Enemies = new();
    public CharacterBody Player => User.cachedBody;
    readonly TextWriter output; readonly System.Diagnostics.Stopwatch realTime; long frames;
    readonly Dictionary<string, float> held = new(); Vector3 move; float moveFor; Func<Vector3> aim;
    Dictionary<string, string> shown = new(); readonly HashSet<GameObject> seen = new(); readonly List<EnemyShot> shots = new();
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    // Loader: plug-in list and config folder, then the plug-in object (Awake runs). Game: ground, run, local player, HUD.
    public Session(string configFolder, TextWriter output = null) {
        this.output = output ?? TextWriter.Null; if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BASTION_WAV"))) realTime = new System.Diagnostics.Stopwatch();
        Paths.ConfigPath = configFolder; Directory.CreateDirectory(configFolder);
        Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo { Metadata = new BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.2") };
        Loader = new GameObject("BepInEx_Manager"); Plugin = Loader.AddComponent<BastionPlugin>();
        Chainloader.PluginInfos[BastionPlugin.Guid] = new PluginInfo { Metadata = new BepInPlugin(BastionPlugin.Guid, "Ivory Bastion", BastionPlugin.Version), Instance = Plugin };
        Box(new Vector3(0, -.5f, 0), new Vector3(2000, 1, 2000), "Ground");
        Run.Create(1234567);
        var survivor = ContentAddition.SurvivorDefs.First(s => s.cachedName == "IvoryBastion");
        var master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>(); master.teamIndex = TeamIndex.Player; master.bodyPrefab = survivor.bodyPrefab;
        User = LocalUserManager.AddLocalUser(master); Hud = HUD.Create(User);
        master.SpawnBody(new Vector3(0, 1, 0), Quaternion.identity);
        Step(0.1f); Changes();
    }
    public void Box(Vector3 center, Vector3 size, string name = "Box") {
        var box = new GameObject(name) { layer = LayerIndex.world.intVal }; box.transform.position = center; box.AddComponent<BoxCollider>().size = size;
    }
    // Frames at 60 per second; the held buttons, move input and aim are fed to the player's input bank before each.
    public void Step(float seconds) {
        for (int f = 0, n = Math.Max(1, (int)Math.Round(seconds * 60)); f < n; f++) {
            var bank = Player ? Player.inputBank : null;
            if (bank) {
                bank.skill1.PushState(Down("primary")); bank.skill2.PushState(Down("secondary")); bank.skill3.PushState(Down("utility"));
                bank.skill4.PushState(Down("special")); bank.jump.PushState(Down("jump"));
                bank.moveVector = moveFor > 0 ? move : Vector3.zero; moveFor -= 1 / 60f;
                if (aim != null) { var d = aim(); if (d.sqrMagnitude > 1e-6f) bank.aimDirection = d; }
            }
            foreach (var k in held.Keys.ToList()) held[k] -= 1 / 60f;
            EngineLoop.Frame();
            // With audio written to a file, frames keep to the wall clock so the file follows the session's time.
            if (realTime != null && !realTime.IsRunning) realTime.Start(); // the clock starts with the first frame, after loading
            if (realTime != null && ++frames * 1000 / 60 > realTime.ElapsedMilliseconds) System.Threading.Thread.Sleep((int)(frames * 1000 / 60 - realTime.ElapsedMilliseconds));
        }
    }
    bool Down(string skill) => held.TryGetValue(skill, out var t) && t > 0;
    public CharacterBody Spawn(string kind, float distance) {
        var prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster");
        var forward = Player.inputBank.aimDirection; forward.y = 0; forward = forward.sqrMagnitude > 0 ? forward.normalized : Vector3.forward;
        var at = new Vector3(Player.transform.position.x, 0, Player.transform.position.z) + forward * distance + Vector3.up;
        var body = new MasterSummon { masterPrefab = prefab, position = at, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true }.Perform().GetBody();
        if (kind == "elite") body.isElite = true; else if (kind == "boss") body.isBoss = true;
        body.name = $"{kind} {Enemies.Count + 1}"; Enemies.Add(body); return body;
    }
    public CharacterBody Nearest => Enemies.Where(e => e && e.healthComponent.alive).OrderBy(e => (e.transform.position - Player.transform.position).sqrMagnitude).FirstOrDefault();
    public void Hit(float damage) => Hit(damage, Nearest);
    internal void Hit(float damage, CharacterBody from) {
        Player.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = from ? from.gameObject : null, inflictor = from ? from.gameObject : null, position = Player.corePosition, procCoefficient = 1, force = Vector3.back * 300 });
    }
    // One script line; false (and a message) when it cannot be read.
    public bool Execute(string line, int number = 0) {
        var words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        float F(int i) => float.Parse(words[i], C);
        try {
            switch (words[0]) {
            case "wait": Step(F(1)); break;
            // Two frames, so the press spans a fixed step (0.02 s) in which the body reads its input bank.
            case "press": Skill(words[1]); held[words[1]] = 2 / 60f; Step(2 / 60f); break;
            case "hold": Skill(words[1]); held[words[1]] = F(2); Step(F(2)); break;
            case "move": move = new Vector3(F(1), 0, F(2)); moveFor = F(3); Step(F(3)); break;
            case "aim" when words[1] == "enemy": { var e = Enemies[int.Parse(words[2]) - 1]; aim = () => e ? e.corePosition - Player.inputBank.aimOrigin : Vector3.zero; Step(1 / 60f); break; }
            case "aim": { var d = new Vector3(F(1), F(2), F(3)); aim = () => d; Step(1 / 60f); break; }
            case "key": { var k = Enum.Parse<KeyCode>(words[1], true); Input.SetKey(k, true); Step(1 / 60f); Input.SetKey(k, false); Step(1 / 60f); break; }
            case "click": {
                var text = string.Join(' ', words.Skip(1));
                var labelled = Hud.GetComponentsInChildren<Button>().Where(b => b.GetComponentsInChildren<TMP_Text>().Any(t => t.text != null && t.text.Contains(text, StringComparison.OrdinalIgnoreCase))).ToList();
                // A player cannot press a button that the HUD has made not interactable.
                var button = labelled.FirstOrDefault(b => b.interactable);
                if (!button) { output.WriteLine(labelled.Count == 0 ? $"line {number}: no button labelled '{text}'" : $"line {number}: '{text}' is not available; skipped"); return false; }
                button.onClick.Invoke(); Step(1 / 60f); break;
            }
            case "spawn" when words[1] is "ordinary" or "elite" or "boss": Spawn(words[1], F(2)); Step(1 / 60f); break;
            case "hit": Hit(F(1)); Step(1 / 60f); break;
            case "shoot": Shoot(F(1)); Step(1 / 60f); break;
            case "item": Item(words[1], words[2]); Step(1 / 60f); break;
            case "set": Set(words[1], words[2], string.Join(' ', words.Skip(3))); Step(1 / 60f); break;
            case "box": Box(new Vector3(F(1), F(2), F(3)), new Vector3(F(4), F(5), F(6))); break;
            case "die": Hit(Player.healthComponent.fullCombinedHealth * 10); Step(0.5f); break;
            case "end": UnityEngine.Object.Destroy(Run.instance.gameObject); Step(1 / 60f); break;
            default: throw new FormatException("unknown command");
            }
        } catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or ArgumentOutOfRangeException) {
            output.WriteLine($"line {number}: cannot read '{line.Trim()}' ({e.Message}); skipped"); return false;
        }
        return true;
    }
    // The nearest living enemy fires one projectile at the player.
    void Shoot(float damage) {
        var from = Nearest ?? throw new ArgumentException("no living enemy");
        var shot = new GameObject(from.name + " shot"); shot.transform.position = from.corePosition;
        shot.AddComponent<TeamFilter>().teamIndex = from.teamComponent.teamIndex; shot.AddComponent<RoR2.Projectile.ProjectileController>();
        var flight = shot.AddComponent<EnemyShot>(); flight.Session = this; flight.From = from; flight.Damage = damage; shots.Add(flight);
    }
    static void Skill(string name) { if (name is not ("primary" or "secondary" or "utility" or "special" or "jump")) throw new FormatException("unknown skill " + name); }
    GenericSkill Slot(string name) => name switch { "primary" => Player.skillLocator.primary, "secondary" => Player.skillLocator.secondary, "utility" => Player.skillLocator.utility, "special" => Player.skillLocator.special, _ => throw new FormatException("unknown skill " + name) };
    // What pickups and effects do to the player's skills.
    void Item(string what, string skill) {
        var slot = Slot(skill);
        switch (what) {
        case "ammopack": slot.ApplyAmmoPack(); break;
        case "addstock": slot.AddOneStock(); break;
        case "reset": slot.Reset(); break;
        case "recharge": slot.RunRecharge(1f, false); break;
        default: throw new FormatException("unknown item " + what);
        }
    }
    // As the options menu does: the option's value, else the config entry itself.
    public void Set(string section, string key, string text) {
        var entry = Plugin.Config.FirstOrDefault(p => p.Key.Section == section && p.Key.Key == key).Value ?? throw new ArgumentException($"no setting {section}/{key}");
        object value = entry.SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text, entry.SettingType, C);
        var option = ModSettingsManager.Options.FirstOrDefault(o => o.Entry == entry);
        if (option != null) option.Value = value; else entry.BoxedValue = value;
    }
    // What the screen shows: HUD texts, health, buffs, skills, and the effect objects in the world.
    public Dictionary<string, string> Screen() {
        var s = new Dictionary<string, string>();
        int n = 0; if (Hud) foreach (var t in Hud.GetComponentsInChildren<TMP_Text>()) if (!string.IsNullOrEmpty(t.text)) s[$"hud {t.name}#{n++}"] = t.text;
        foreach (var b in Enemies.Prepend(Player)) {
            if (!b) continue; var h = b.healthComponent;
            s[$"{b.name} health"] = $"{h.health:0.#}/{h.fullHealth:0.#} shield {h.shield:0.#} barrier {h.barrier:0.#}{(h.alive ? "" : " DEAD")}";
        }
        if (Player) {
            s["buffs"] = string.Join(", ", ContentAddition.BuffDefs.Where(d => Player.GetBuffCount(d) > 0).Select(d => $"{d.name} x{Player.GetBuffCount(d)}"));
            foreach (var slot in new[] { "primary", "secondary", "utility", "special" }) { var g = Slot(slot); s[$"{slot}"] = $"{g.skillDef?.skillNameToken} stock {g.stock}/{g.maxStock} cooldown {g.cooldownRemaining:0.0}"; }
            s["position"] = $"{Player.transform.position.x:0.0} {Player.transform.position.y:0.0} {Player.transform.position.z:0.0}";
        }
        return s;
    }
    // Prints what changed on screen since the last call, and the new objects in the world by name.
    public void Changes() {
        var now = Screen();
        foreach (var (k, v) in now) if (!shown.TryGetValue(k, out var old) || old != v) output.WriteLine($"  {k.Split('#')[0]}: {v}");
        foreach (var k in shown.Keys) if (k.EndsWith(" health") && !now.ContainsKey(k)) output.WriteLine($"  {k[..^" health".Length]}: removed");
        // A shot that lands shows as the player's damage; one that something removed first is said once.
        foreach (var shot in shots) if (!shot && !shot.Landed) output.WriteLine($"  {shot.name}: removed");
        shots.RemoveAll(shot => !shot);
        var fresh = UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => !g.transform.parent && seen.Add(g)).Select(g => g.name).ToList();
        if (fresh.Count > 0) output.WriteLine("  new objects: " + string.Join(", ", fresh.GroupBy(n => n).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key)));
        shown = now;
    }
    public void Dispose() { UnityEngine.Object.Destroy(Loader); EngineLoop.Frame(); EngineLoop.Reset(); }
}
// An enemy's projectile: flies at the player at a fixed speed and deals its damage on arrival, unless something removes
// it first (the Arc Interceptor destroys enemy projectiles).
sealed class EnemyShot : MonoBehaviour {
    const float Speed = 10; internal Session Session; internal CharacterBody From; internal float Damage; internal bool Landed;
    void FixedUpdate() {
        if (!Session.Player) { Destroy(gameObject); return; }
        var to = Session.Player.corePosition - transform.position; float step = Speed * Time.fixedDeltaTime;
        if (to.magnitude > step) { transform.position += to.normalized * step; return; }
        Session.Hit(Damage, From); Landed = true; Destroy(gameObject);
    }
}
public static class Program {
    public static int Main(string[] args) {
        var script = args.Length > 0 && args[0] != "-" ? File.ReadAllLines(args[0]) : Console.In.ReadToEnd().Split('\n');
        var config = args.Length > 1 ? args[1] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        // A config file instead of a folder: the session starts from a copy of it in a fresh config folder.
        if (File.Exists(config)) {
            var folder = Path.Combine(Path.GetTempPath(), "bastion-session-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
            File.Copy(config, Path.Combine(folder, BastionPlugin.Guid + ".cfg")); config = folder;
        }
        using (var session = new Session(config, Console.Out)) {
            for (int i = 0; i < script.Length; i++) {
                if (script[i].Split('#')[0].Trim().Length == 0) continue;
                Console.WriteLine($"> {script[i].Trim()}");
                if (session.Execute(script[i], i + 1)) session.Changes();
                if (script[i].Trim() == "end") break;
            }
            Console.WriteLine($"config file: {session.Plugin.Config.ConfigFilePath}");
            Console.WriteLine($"options registered: {ModSettingsManager.Options.Count}");
        }
        var wav = Environment.GetEnvironmentVariable("BASTION_WAV");
        if (!string.IsNullOrEmpty(wav)) Console.WriteLine($"audio written to: {wav}");
        return 0;
    }
}
}
