/*
 * Draws two extra gauges, a Seraph shield reserve and an Aegis barrier, above the HUD's main
 * health bar while its body has a BastionController with any capacity. A hook on
 * HealthBar.UpdateHealthbar attaches a BastionShieldStatusView to that bar, then calls Bind and
 * Refresh. The view also refreshes in LateUpdate and before each canvas render. It builds its own
 * RectTransform tree beside the health frame, may grow the surrounding vertical layout to make
 * room, and places the gauges through BastionDefenseGaugeLayout. Each gauge fill is a
 * BastionShieldStatusGraphic that meshes a BastionShieldGaugeGeometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace IvoryBastion
{
    internal static class BastionShieldStatus
    {
        internal static void Install()
        {
            // Not hooked in batch mode.
            if (!Application.isBatchMode) On.RoR2.UI.HealthBar.UpdateHealthbar += Updated;
        }

        internal static void Remove()
        {
            On.RoR2.UI.HealthBar.UpdateHealthbar -= Updated;
            // Destroying a view runs OnDestroy, which gives back reserved layout space and removes
            // its gauge root; the loop walks a snapshot because views leave Instances when they
            // are disabled.
            foreach (var view in BastionShieldStatusView.Instances.ToArray())
            {
                if (view) UnityEngine.Object.Destroy(view);
            }
        }

        private static void Updated(On.RoR2.UI.HealthBar.orig_UpdateHealthbar orig, HealthBar bar, float delta)
        {
            orig(bar, delta);
            HealthComponent source = bar.source;
            BastionController controller = source && source.body ? source.body.GetComponent<BastionController>() : null;
            HUD hud = bar.GetComponentInParent<HUD>();
            var view = bar.GetComponent<BastionShieldStatusView>();
            // Only the HUD's own main health bar with a Bastion body as its source gets gauges;
            // any other bar that still holds a view from earlier hides it.
            if (controller && bar.barContainer && hud && hud.healthBar == bar && hud.mainContainer)
            {
                if (!view) view = bar.gameObject.AddComponent<BastionShieldStatusView>();
                view.Bind(bar, controller, hud);
                view.Refresh();
            }
            else if (view) view.Hide();
        }
    }

    public sealed class BastionShieldStatusView : MonoBehaviour
    {
        private HealthBar bar;
        private HUD hud;
        private BastionController owner;
        private RectTransform root, parent, frame;
        private BastionShieldStatusGraphic shield, aegis;
        private TMP_Text shieldText, aegisText;
        private VerticalLayoutGroup reservedLayout;
        private RectTransform reservedRect;
        private Vector2 reservedOffset;
        private readonly Vector3[] corners = new Vector3[4];
        private readonly List<HudPlacement.Box> obstacles = new List<HudPlacement.Box>(3);
        internal static readonly List<BastionShieldStatusView> Instances = new List<BastionShieldStatusView>();

        private void OnEnable()
        {
            Instances.Add(this);
            // Refreshing on willRenderCanvases places the gauges once more just before canvases
            // render.
            Canvas.willRenderCanvases += Refresh;
        }
        private void OnDisable()
        {
            Instances.Remove(this);
            Canvas.willRenderCanvases -= Refresh;
            // Hide also gives back any reserved layout space.
            Hide();
        }

        internal void Bind(HealthBar target, BastionController controller, HUD targetHud)
        {
            // Repeated binds to the same bar, controller, HUD, frame and frame parent reuse the
            // built gauges; any change tears them down and rebuilds them.
            if (bar == target && owner == controller && hud == targetHud && root && frame == target.barContainer && parent == frame.parent) return;
            Hide();
            if (root) Destroy(root.gameObject);
            bar = target; owner = controller; hud = targetHud; frame = bar.barContainer; parent = frame.parent as RectTransform;
            // Without a RectTransform parent no root is built, and Refresh then hides the view.
            if (!parent) return;
            var gauges = new GameObject("Seraph independent defense gauges", typeof(RectTransform));
            gauges.layer = parent.gameObject.layer;
            root = (RectTransform)gauges.transform;
            root.SetParent(parent, false);
            // Anchored and pivoted at the parent's bottom-left and ignored by any layout group, so
            // only Refresh positions it.
            root.anchorMin = root.anchorMax = root.pivot = Vector2.zero;
            root.sizeDelta = new Vector2(400f, BastionDefenseGaugeLayout.Height);
            gauges.AddComponent<LayoutElement>().ignoreLayout = true;
            // The shield track fills y 0 to 9 and the aegis track y 11 to 16, leaving a 2-unit
            // gap; the labels at y 18 sit above both and split the width 60/40.
            shield = Track("Seraph Shield - white and blue", 0f, 9f, false);
            aegis = Track("Aegis Barrier - yellow and black", 11f, 5f, true);
            // Uses the first font found anywhere in the HUD, otherwise TMP's default.
            TMP_FontAsset font = hud.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.font)?.font ?? TMP_Settings.defaultFontAsset;
            shieldText = Label("Seraph charge", 0f, 0.6f, font, new Color(0.88f, 0.95f, 1f));
            aegisText = Label("Aegis charge", 0.6f, 1f, font, new Color(1f, 0.83f, 0.27f));
            aegisText.alignment = TextAlignmentOptions.Right;
        }

        /// <summary>
        /// A track is a background Image spanning the root's full width, with its height taken from
        /// sizeDelta, plus a fill child inset 0.75 on every side that holds the gauge graphic.
        /// </summary>
        private BastionShieldStatusGraphic Track(string name, float y, float height, bool barrier)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            go.layer = root.gameObject.layer;
            var rect = (RectTransform)go.transform;
            rect.SetParent(root, false);
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.right;
            rect.pivot = new Vector2(0.5f, 0f); rect.anchoredPosition = new Vector2(0f, y); rect.sizeDelta = new Vector2(0f, height);
            var background = go.AddComponent<Image>();
            background.color = barrier ? new Color(0.17f, 0.13f, 0.055f, 0.95f) : new Color(0.08f, 0.17f, 0.27f, 0.96f);
            background.raycastTarget = false;
            var fillObject = new GameObject("Independent reserve fill", typeof(RectTransform), typeof(CanvasRenderer)) { layer = go.layer };
            var fillRect = (RectTransform)fillObject.transform;
            fillRect.SetParent(rect, false);
            fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = Vector2.one * 0.75f; fillRect.offsetMax = -Vector2.one * 0.75f;
            var graphic = fillObject.AddComponent<BastionShieldStatusGraphic>();
            graphic.raycastTarget = false;
            graphic.Aegis = barrier;
            return graphic;
        }
        private TMP_Text Label(string name, float left, float right, TMP_FontAsset font, Color tint)
        {
            var go = new GameObject(name, typeof(RectTransform)) { layer = root.gameObject.layer };
            var rect = (RectTransform)go.transform;
            rect.SetParent(root, false);
            rect.anchorMin = new Vector2(left, 0f); rect.anchorMax = new Vector2(right, 0f);
            rect.pivot = new Vector2(0.5f, 0f); rect.anchoredPosition = new Vector2(0f, 18f); rect.sizeDelta = new Vector2(0f, 12f);
            var text = go.AddComponent<TextMeshProUGUI>();
            text.font = font; text.fontSize = 10f; text.color = tint; text.enableWordWrapping = false;
            text.alignment = TextAlignmentOptions.Left; text.raycastTarget = false; text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }

        /// <summary>
        /// Axis-aligned box of rect in the health frame's local space, found by converting all four
        /// world corners and taking their minimum and maximum, so it stays correct when the two
        /// transforms differ in rotation or scale.
        /// </summary>
        private HudPlacement.Box Bounds(RectTransform rect)
        {
            rect.GetWorldCorners(corners);
            Vector3 first = frame.InverseTransformPoint(corners[0]);
            var box = new HudPlacement.Box(first.x, first.y, first.x, first.y);
            for (int i = 1; i < 4; i++)
            { Vector3 p = frame.InverseTransformPoint(corners[i]); box.Left = Mathf.Min(box.Left, p.x); box.Right = Mathf.Max(box.Right, p.x); box.Bottom = Mathf.Min(box.Bottom, p.y); box.Top = Mathf.Max(box.Top, p.y); }
            return box;
        }

        /// <summary>
        /// Makes room by adding ReservedSpace to the spacing of the vertical layout around the
        /// health bar and growing that panel by the same amount. This happens only for the expected
        /// layout: an active, non-reversed group with exactly two children, the health frame's
        /// parent second and the exp bar inside. The panel also moves up by ReservedSpace·pivot.y,
        /// which keeps its bottom edge in place as it grows. Once reservedLayout is set, later
        /// calls do nothing.
        /// </summary>
        private void ReserveSlot()
        {
            if (reservedLayout) return;
            var panel = ((Transform)parent).parent as RectTransform;
            var layout = panel ? panel.GetComponent<VerticalLayoutGroup>() : null;
            if (!layout || !layout.isActiveAndEnabled || layout.reverseArrangement || panel.childCount != 2 || parent.GetSiblingIndex() != 1
                || !hud.expBar || !hud.expBar.transform.IsChildOf(panel)) return;
            reservedLayout = layout;
            reservedRect = panel;
            reservedOffset = new Vector2(0f, BastionDefenseGaugeLayout.ReservedSpace * panel.pivot.y);
            layout.spacing += BastionDefenseGaugeLayout.ReservedSpace;
            panel.sizeDelta += new Vector2(0f, BastionDefenseGaugeLayout.ReservedSpace);
            panel.anchoredPosition += reservedOffset;
            LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
        }

        /// <summary>
        /// Undoes exactly what ReserveSlot recorded, checking each object on its own since either
        /// may already be destroyed; with nothing reserved it changes nothing.
        /// </summary>
        private void ReleaseSlot()
        {
            if (reservedLayout) reservedLayout.spacing -= BastionDefenseGaugeLayout.ReservedSpace;
            if (reservedRect)
            {
                reservedRect.sizeDelta -= new Vector2(0f, BastionDefenseGaugeLayout.ReservedSpace);
                reservedRect.anchoredPosition -= reservedOffset;
                LayoutRebuilder.MarkLayoutForRebuild(reservedRect);
            }
            reservedLayout = null;
            reservedRect = null;
            reservedOffset = Vector2.zero;
        }

        private void Avoid(RectTransform rect) { if (rect && rect.gameObject.activeInHierarchy) obstacles.Add(Bounds(rect)); }

        internal void Refresh()
        {
            // Hides when any reference is gone, the bar now shows a different body from the bound
            // owner, the owner is dead, or neither pool has capacity.
            if (!bar || !hud || !owner || !bar.source || bar.source.body != owner.Body || !root || !parent || !frame || !(owner.Alive
                && (owner.AbilityShield.Capacity > 0f || owner.AegisBarrier.Capacity > 0f))) { Hide(); return; }
            if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
            ReserveSlot();
            // Obstacles are rebuilt on every refresh from whichever of the exp bar, level text and
            // buff display are active.
            obstacles.Clear();
            Avoid(hud.expBar ? hud.expBar.GetComponent<RectTransform>() : null);
            Avoid(hud.levelText ? hud.levelText.GetComponent<RectTransform>() : null);
            Avoid(hud.buffDisplay ? hud.buffDisplay.GetComponent<RectTransform>() : null);
            Rect health = frame.rect;
            var placement = BastionDefenseGaugeLayout.AboveHealth(new HudPlacement.Box(health.xMin, health.yMin, health.xMax, health.yMax), obstacles);
            // The root copies the frame's rotation and scale and moves to the placement's
            // bottom-left, converted from frame space into the parent's space, where the root
            // lives.
            root.localRotation = frame.localRotation; root.localScale = frame.localScale;
            root.localPosition = parent.InverseTransformPoint(frame.TransformPoint(new Vector3(placement.Left, placement.Bottom, 0f)));
            root.sizeDelta = new Vector2(placement.Right - placement.Left, BastionDefenseGaugeLayout.Height);
            // Zero capacity shows as empty rather than dividing by zero.
            shield.Fraction = owner.AbilityShield.Capacity > 0f ? owner.AbilityShield.Charge / owner.AbilityShield.Capacity : 0f;
            aegis.Fraction = owner.AegisBarrier.Capacity > 0f ? owner.AegisBarrier.Charge / owner.AegisBarrier.Capacity : 0f;
            // Subtracting .001 stops float residue from rounding up: a charge of 40.0004 shows 40,
            // not 41.
            shieldText.text = $"SERAPH  {Mathf.CeilToInt(owner.AbilityShield.Charge - .001f)} / {Mathf.RoundToInt(owner.AbilityShield.Capacity)}";
            // An empty Aegis shows a dash at 45% opacity.
            aegisText.text = owner.AegisBarrier.Charge > 0f ? $"AEGIS  {Mathf.CeilToInt(owner.AegisBarrier.Charge)}" : "AEGIS  —";
            aegisText.alpha = owner.AegisBarrier.Charge > 0f ? 1f : 0.45f;
        }
        internal void Hide() { if (root) root.gameObject.SetActive(false); ReleaseSlot(); }
        private void LateUpdate() { Refresh(); }
        /// <summary>
        /// Gives back the layout space and removes the gauge root that Bind built.
        /// </summary>
        private void OnDestroy() { ReleaseSlot(); if (root) Destroy(root.gameObject); }
    }

    public sealed class BastionShieldStatusGraphic : MaskableGraphic
    {
        /// <summary>
        /// Each graphic owns its geometry, whose lists are rebuilt every time the mesh is
        /// populated.
        /// </summary>
        private readonly BastionShieldGaugeGeometry geometry = new BastionShieldGaugeGeometry();
        private float fraction;
        internal bool Aegis;
        /// <summary>
        /// Write-only. NaN or infinity becomes 0, other values are clamped to [0, 1], and changes
        /// under 0.00001 are ignored so that per-frame refreshes do not rebuild the mesh; a real
        /// change marks the vertices dirty, which leads the canvas to call OnPopulateMesh.
        /// </summary>
        internal float Fraction
        {
            set
            {
                value = float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Clamp01(value);
                if (Mathf.Abs(value - fraction) < 0.00001f) return;
                fraction = value; SetVerticesDirty();
            }
        }
        /// <summary>
        /// The geometry starts at (0,0), so each vertex is offset by the pixel-adjusted rect's
        /// minimum corner. Because the helper is cleared and vertices are added in list order, the
        /// geometry's triangle indices can be used unchanged.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            Rect rect = GetPixelAdjustedRect();
            geometry.Update(rect.width, rect.height, fraction, Aegis);
            for (int i = 0; i < geometry.Vertices.Count; i++)
            {
                Vector2 point = geometry.Vertices[i];
                helper.AddVert(new Vector3(rect.xMin + point.x, rect.yMin + point.y), geometry.Colors[i], Vector2.zero);
            }
            for (int i = 0; i < geometry.Triangles.Count; i += 3) helper.AddTriangle(geometry.Triangles[i], geometry.Triangles[i + 1], geometry.Triangles[i + 2]);
        }
    }
}
