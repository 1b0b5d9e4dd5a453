/*
 * Resizes Bastion bodies between mobile and siege forms and keeps temporary status-effect visuals
 * in proportion. BastionVisualRules holds the dimensions and clamps. SetBodySize writes the body's
 * non-public baseRadius and baseHeight by reflection, then calls UpdateSizeProperties. Install
 * hooks the temporary-effect update, so effects on any body with a BastionController are capped at
 * its height times its scale.
 */
using System;
using System.Reflection;
using R2API;
using RoR2;
using UnityEngine;

namespace IvoryBastion {
	internal static class BastionVisualRules {
		internal static float Height(bool siege) => siege ? 4.0f : 1.35f;
		internal static float Radius(bool siege) => siege ? 1.50f : 0.23f;
		/// <summary>
		/// Bad scales count as 1. With siege and scale 1 the cap is 4: a requested 6 becomes 4, and
		/// a requested 0 or NaN also gives 4.
		/// </summary>
		internal static float SelfEffectRadius(float requested, bool siege, float scale) {
			if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0) scale = 1;
			float radius = Height(siege) * scale;
			return float.IsNaN(requested) || float.IsInfinity(requested) || requested <= 0 ? radius : Math.Min(requested, radius);
		}
		/// <summary>
		/// No ground means full hover. Otherwise it ramps from 0 at 0.18 m clearance to 1 at 0.83
		/// m, so 0.5 m gives about 0.49.
		/// </summary>
		internal static float HoverStrength(float groundClearance, bool hasGround) => !hasGround ? 1 : float.IsNaN(groundClearance) || float.IsInfinity(groundClearance) ? 0 : Math.Max(0, Math.Min(1, (groundClearance - 0.18f) / 0.65f));
	}
	internal static class BastionVisualSizing {
		private const BindingFlags HiddenInstance = BindingFlags.Instance | BindingFlags.NonPublic;
		private static readonly PropertyInfo baseRadius = typeof(CharacterBody).GetProperty("baseRadius", HiddenInstance);
		private static readonly PropertyInfo baseHeight = typeof(CharacterBody).GetProperty("baseHeight", HiddenInstance);
		private static readonly MethodInfo updateSize = typeof(CharacterBody).GetMethod("UpdateSizeProperties", HiddenInstance);
		private static readonly MethodInfo skinApplied = typeof(CharacterModel).GetMethod("OnSkinApplied", HiddenInstance);
		internal static void Install() => On.RoR2.CharacterBody.UpdateSingleTemporaryVisualEffect_refTemporaryVisualEffect_GameObject_float_bool_string += Effect;
		internal static void Remove() => On.RoR2.CharacterBody.UpdateSingleTemporaryVisualEffect_refTemporaryVisualEffect_GameObject_float_bool_string -= Effect;
		internal static void SetBodySize(CharacterBody body, bool siege) {
			baseRadius.SetValue(body, BastionVisualRules.Radius(siege)); baseHeight.SetValue(body, BastionVisualRules.Height(siege));
			updateSize.Invoke(body, null);
			// Effects are refreshed only when health and inventory exist to drive them.
			if (body.healthComponent && body.inventory) body.UpdateAllTemporaryVisualEffects();
		}
		internal static void SetRenderers(CharacterModel model, CharacterModel.RendererInfo[] renderers) {
			// Reference equality skips reapplying the same array, so the skin-applied refresh runs
			// only on a real change.
			if (!model || renderers == null || model.baseRendererInfos == renderers) return;
			model.baseRendererInfos = renderers; skinApplied.Invoke(model, new object[] { -1 });
		}
		private static void Effect(On.RoR2.CharacterBody.orig_UpdateSingleTemporaryVisualEffect_refTemporaryVisualEffect_GameObject_float_bool_string orig, CharacterBody body, ref TemporaryVisualEffect effect, GameObject prefab, float radius, bool active, string child) {
			var controller = body.GetComponent<BastionController>();
			if (controller) radius = BastionVisualRules.SelfEffectRadius(radius, controller.Sieged, body.currentScale);
			orig(body, ref effect, prefab, radius, active, child);
			// The capped radius is also written onto the effect instance after the original
			// update.
			if (controller && effect) effect.radius = radius;
		}
	}
}
