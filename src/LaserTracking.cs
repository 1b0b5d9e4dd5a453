/*
 * Chooses and marks a laser target while the body is sieged. BastionLaserRules scores a point by
 * how closely it lies along the aim and how near it is, within the configured range. Find scans
 * every character body and keeps the best-scoring enemy whose line from the aim origin is not
 * blocked by world geometry. The tracker component reruns that search every 0.05 s when it has
 * authority and points a blue-tinted indicator at the result.
 */
using RoR2;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace IvoryBastion
{
    internal static class BastionLaserRules
    {
        internal static float Range { get { return BastionBalance.Get(BastionSetting.LaserRange); } }

        // Prefer enemies that are both close to the camera axis and nearby.
        internal static float TargetScore(Vector3 origin, Vector3 aim, Vector3 point)
        {
            // Non-finite input, an aim shorter than about 0.03 units, or a point beyond Range
            // returns negative infinity. Find starts at negative infinity and requires a strictly
            // higher score, so such points are never chosen.
            Vector3 delta = point - origin; float distance = delta.magnitude;
            if (!float.IsFinite(distance) || !float.IsFinite(aim.sqrMagnitude) ||
                distance > Range || aim.sqrMagnitude < .001f) return float.NegativeInfinity;
            // A point at the origin counts as perfectly aligned.
            float dot = distance > .001f ? Vector3.Dot(aim.normalized, delta / distance) : 1f;
            // Alignment dominates. A target straight ahead at 40 units scores 998, while one at 10
            // units with a dot of 0.999 scores 998.5 and wins.
            return dot * 1000f - distance * .05f;
        }

        internal static bool NeedsFallback(bool aliveEnemy, bool registeredHit, bool unobstructed)
        {
            // True only for an alive, unobstructed enemy when no hit was registered.
            return aliveEnemy && !registeredHit && unobstructed;
        }
    }

    public sealed class BastionLaserTracker : MonoBehaviour
    {
        private BastionController controller;
        private Indicator indicator;
        private GameObject tinted;
        private float nextSearch;
        internal CharacterBody Target { get; private set; }

        internal static Vector3 Point(CharacterBody body)
        {
            // Uses the centre of the main hurt box's collider, or BastionCombat.AimPoint when
            // there is none.
            var hurt = body.mainHurtBox; return hurt && hurt.collider ? hurt.collider.bounds.center : BastionCombat.AimPoint(body);
        }

        internal static CharacterBody Find(BastionController owner, Vector3 aim)
        {
            Vector3 origin = owner.Body.inputBank.aimOrigin;
            CharacterBody best = null; float score = float.NegativeInfinity;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!BastionCombat.Enemy(owner.Body, body)) continue;
                Vector3 p = Point(body); float value = BastionLaserRules.TargetScore(origin, aim, p);
                // The score is checked first, so the linecast only runs for candidates that would
                // replace the current best.
                if (value <= score) continue;
                if (Physics.Linecast(origin, p, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                best = body; score = value;
            }
            return best;
        }

        private void Awake()
        {
            controller = GetComponent<BastionController>();
            if (!Application.isBatchMode)
                indicator = new Indicator(gameObject, LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator"));
        }

        private void Update()
        {
            // The target is cleared and the indicator hidden unless the body is alive, sieged, not
            // deploying and has effective authority.
            if (!controller || !controller.Alive || !controller.Sieged || controller.Deploying ||
                !controller.Body.hasEffectiveAuthority) { Target = null; if (indicator != null) indicator.active = false; return; }
            // Unscaled time keeps the 0.05 s search interval independent of the time scale.
            if (Time.unscaledTime >= nextSearch) { nextSearch = Time.unscaledTime + .05f; Target = Find(controller, controller.Body.inputBank.aimDirection); }
            if (indicator == null) return;
            indicator.targetTransform = Target ? Target.mainHurtBox ? Target.mainHurtBox.transform : Target.transform : null;
            indicator.active = Target;
            // Tinting runs once per visualizer instance, and tinted remembers which one was last
            // done.
            if (!indicator.visualizerInstance || indicator.visualizerInstance == tinted) return;
            tinted = indicator.visualizerInstance;
            foreach (var r in tinted.GetComponentsInChildren<SpriteRenderer>(true)) r.color = BastionModel.Blue;
            foreach (var g in tinted.GetComponentsInChildren<Graphic>(true)) g.color = BastionModel.Blue;
            var block = new MaterialPropertyBlock();
            foreach (var r in tinted.GetComponentsInChildren<Renderer>(true))
            {
                // Reading the existing block first keeps other per-renderer overrides. Both _Color
                // and _TintColor are set so that whichever one the shader uses is tinted.
                r.GetPropertyBlock(block); block.SetColor("_Color", BastionModel.Blue);
                block.SetColor("_TintColor", BastionModel.Blue); r.SetPropertyBlock(block);
            }
        }

        private void OnDisable() { Target = null; if (indicator != null) indicator.active = false; }
        private void OnDestroy() { if (indicator != null) indicator.active = false; }
    }
}
