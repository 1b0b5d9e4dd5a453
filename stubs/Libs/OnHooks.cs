// Stand-in for MonoMod's generated On.* hook events: each hooked stand-in method runs the handler chain,
// the handler added last outermost, each getting the next as orig; the innermost orig is the method's own body.
using System.Collections.Generic;
using UnityEngine;
namespace On {
// Wraps the body in the handlers, each handler getting the chain so far as its orig.
static class HookChain {
    internal static O Of<H, O>(List<H> hooks, O body, System.Func<H, O, O> wrap) { foreach (var h in hooks.ToArray()) body = wrap(h, body); return body; }
}
}
namespace On.RoR2 {
public static class HealthComponent {
    public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
    public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
    static readonly List<hook_TakeDamage> takeDamage = new();
    public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }
    internal static void RunTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info, orig_TakeDamage inner) => HookChain.Of(takeDamage, inner, (h, next) => (s, i) => h(next, s, i))(self, info);
}
public static class CharacterBody {
    public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
    public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
    static readonly List<hook_RecalculateStats> recalculateStats = new();
    public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }
    internal static void RunRecalculateStats(global::RoR2.CharacterBody self, orig_RecalculateStats inner) => HookChain.Of(recalculateStats, inner, (h, next) => s => h(next, s))(self);
    public delegate void orig_UpdateSingleTemporaryVisualEffect_refTemporaryVisualEffect_GameObject_float_bool_string(global::RoR2.CharacterBody self, ref global::RoR2.TemporaryVisualEffect tempEffect, GameObject obj, float effectRadius, bool active, string childLocatorOverride);
    public delegate void hook_UpdateSingleTemporaryVisualEffect_refTemporaryVisualEffect_GameObject_float_bool_string(orig_UpdateSingleTemporaryVisualEffect_refTemporaryVisualEffect_GameObject_float_bool_string orig, global::RoR2.CharacterBody self, ref global::RoR2.TemporaryVisualEffect tempEffect, GameObject obj, float effectRadius, bool active, string childLocatorOverride);
    static readonly List<hook_UpdateSingleTemporaryVisualEffect_refTemporaryVisualEffect_GameObject_float_bool_string> updateEffect = new();
    public static event hook_UpdateSingleTemporaryVisualEffect_refTemporaryVisualEffect_GameObject_float_bool_string UpdateSingleTemporaryVisualEffect_refTemporaryVisualEffect_GameObject_float_bool_string { add => updateEffect.Add(value); remove => updateEffect.Remove(value); }
    internal static void RunUpdateSingleTemporaryVisualEffect(global::RoR2.CharacterBody self, ref global::RoR2.TemporaryVisualEffect tempEffect, GameObject obj, float effectRadius, bool active, string childLocatorOverride, orig_UpdateSingleTemporaryVisualEffect_refTemporaryVisualEffect_GameObject_float_bool_string inner) {
        HookChain.Of(updateEffect, inner, (h, next) => (global::RoR2.CharacterBody s, ref global::RoR2.TemporaryVisualEffect e, GameObject o, float r, bool a, string c) => h(next, s, ref e, o, r, a, c))
            (self, ref tempEffect, obj, effectRadius, active, childLocatorOverride);
    }
}
public static class GenericSkill {
    public delegate void orig_Reset(global::RoR2.GenericSkill self);
    public delegate void hook_Reset(orig_Reset orig, global::RoR2.GenericSkill self);
    public delegate void orig_ApplyAmmoPack(global::RoR2.GenericSkill self);
    public delegate void hook_ApplyAmmoPack(orig_ApplyAmmoPack orig, global::RoR2.GenericSkill self);
    public delegate void orig_AddOneStock(global::RoR2.GenericSkill self);
    public delegate void hook_AddOneStock(orig_AddOneStock orig, global::RoR2.GenericSkill self);
    public delegate void orig_RunRecharge_float_bool(global::RoR2.GenericSkill self, float dt, bool fromContinuous);
    public delegate void hook_RunRecharge_float_bool(orig_RunRecharge_float_bool orig, global::RoR2.GenericSkill self, float dt, bool fromContinuous);
    static readonly List<hook_Reset> reset = new(); static readonly List<hook_ApplyAmmoPack> ammo = new();
    static readonly List<hook_AddOneStock> one = new(); static readonly List<hook_RunRecharge_float_bool> recharge = new();
    public static event hook_Reset Reset { add => reset.Add(value); remove => reset.Remove(value); }
    public static event hook_ApplyAmmoPack ApplyAmmoPack { add => ammo.Add(value); remove => ammo.Remove(value); }
    public static event hook_AddOneStock AddOneStock { add => one.Add(value); remove => one.Remove(value); }
    public static event hook_RunRecharge_float_bool RunRecharge_float_bool { add => recharge.Add(value); remove => recharge.Remove(value); }
    internal static void RunReset(global::RoR2.GenericSkill self, orig_Reset inner) => HookChain.Of(reset, inner, (h, next) => s => h(next, s))(self);
    internal static void RunApplyAmmoPack(global::RoR2.GenericSkill self, orig_ApplyAmmoPack inner) => HookChain.Of(ammo, inner, (h, next) => s => h(next, s))(self);
    internal static void RunAddOneStock(global::RoR2.GenericSkill self, orig_AddOneStock inner) => HookChain.Of(one, inner, (h, next) => s => h(next, s))(self);
    internal static void RunRunRecharge(global::RoR2.GenericSkill self, float dt, bool fromContinuous, orig_RunRecharge_float_bool inner) => HookChain.Of(recharge, inner, (h, next) => (s, d, c) => h(next, s, d, c))(self, dt, fromContinuous);
}
}
namespace On.RoR2.UI {
public static class HealthBar {
    public delegate void orig_UpdateHealthbar(global::RoR2.UI.HealthBar self, float deltaTime);
    public delegate void hook_UpdateHealthbar(orig_UpdateHealthbar orig, global::RoR2.UI.HealthBar self, float deltaTime);
    static readonly List<hook_UpdateHealthbar> update = new();
    public static event hook_UpdateHealthbar UpdateHealthbar { add => update.Add(value); remove => update.Remove(value); }
    internal static void RunUpdateHealthbar(global::RoR2.UI.HealthBar self, float deltaTime, orig_UpdateHealthbar inner) => HookChain.Of(update, inner, (h, next) => (s, d) => h(next, s, d))(self, deltaTime);
}
}
