/*
 * Launches a staggered volley of siege warheads at the best-scoring enemy group near the owner and
 * draws them. Launch spawns one BastionServerWarhead per configured count; when its delay ends
 * each one targets again, reserves damage on enemies inside its blast radius, emits an effect
 * message and flies a curved path until it strikes terrain or arrives. BastionWarheadGeometry
 * holds the shared selection rule and flight curve, and BastionWarheadVisual replays that curve
 * from the message, keyed by owner and id so a later end message can find it.
 */
using System; using System.Collections.Generic; using System.Linq; using RoR2; using UnityEngine; using UnityEngine.Networking;

namespace IvoryBastion;

internal static class BastionWarheads {
	/// <summary>
	/// Spawns nothing and returns false when no target exists; otherwise the target found here only
	/// gates the volley, since each warhead chooses again when its delay ends. Ids come from the
	/// caller's counter.
	/// </summary>
	internal static bool Launch(BastionController owner, ref uint sequence) {
		float damage = owner.Body.damage * BastionWarheadGeometry.Damage;
		if (!TryTarget(owner, damage, out Vector3 target, out CharacterBody[] enemies)) return false;
		for (int index = 0; index < BastionWarheadGeometry.Count; index++) {
			var warhead = new GameObject("Skyfall server siege warhead").AddComponent<BastionServerWarhead>();
			warhead.Owner = owner; warhead.Id = ++sequence;
			// Launcher alternates 0, 1, 0, 1 between the two ports, and warheads start three units
			// above the core when there is no model; with a spacing of 0.25 the third warhead
			// (index 2) waits 0.5 s.
			warhead.Launcher = index % 2; warhead.From = owner.Model ? owner.Model.SkyfallPort(warhead.Launcher) : owner.Body.corePosition + Vector3.up * 3f;
			warhead.To = target; warhead.Damage = damage; warhead.Delay = index * BastionWarheadGeometry.LaunchSpacing;
			warhead.Begin();
		}
		return true;
	}

	/// <summary>
	/// Rates each enemy within Range by the hits it still needs: health plus barrier, less damage
	/// already in owner.Reservations (zero if absent), divided by the armor-adjusted hit. For
	/// example, 300 combined health, no barrier, 100 reserved and 50 per hit gives 4. The enemies
	/// array is filled even when no target is found.
	/// </summary>
	internal static bool TryTarget(BastionController owner, float damage, out Vector3 target, out CharacterBody[] enemies) {
		enemies = BastionCombat.Enemies(owner.Body, owner.Body.corePosition, BastionWarheadGeometry.Range).ToArray();
		Vector3[] points = enemies.Select(BastionCombat.AimPoint).ToArray();
		float[] remaining = enemies.Select(body => {
			owner.Reservations.TryGetValue(body.healthComponent, out float reserved);
			float hit = Mathf.Max(.001f, BastionBank.PredictedDamage(damage, body.armor));
			return Mathf.Max(0f, body.healthComponent.combinedHealth + body.healthComponent.barrier - reserved) / hit;
		}).ToArray();
		var kinds = enemies.Select(body => body.isBoss || body.isChampion ? BastionWarheadTargetKind.Boss : body.isElite ? BastionWarheadTargetKind.Elite : BastionWarheadTargetKind.Ordinary).ToArray();
		int best = BastionWarheadGeometry.Select(owner.Body.corePosition, points, remaining, kinds);
		target = best < 0 ? Vector3.zero : points[best];
		return best >= 0;
	}
}

public sealed class BastionServerWarhead : MonoBehaviour {
	internal BastionController Owner; internal uint Id; internal Vector3 From, To;
	internal int Launcher; internal float Damage, Delay;
	private float age, duration; private bool launched, impacted;
	private readonly List<BastionDamageReservation> reservations = new();
	internal void Begin() => transform.position = From;
	private void FixedUpdate() {
		if (!Owner || !Owner.Alive) { Destroy(gameObject); return; }
		age += Time.fixedDeltaTime; if (age < Delay) return;
		if (!launched) {
			// Targeting again at launch accounts for enemies that died or moved during the delay,
			// and the result is written straight into To; with no target the warhead is dropped
			// before anything is emitted.
			if (!BastionWarheads.TryTarget(Owner, Damage, out To, out CharacterBody[] all)) { Destroy(gameObject); return; }
			if (Owner.Sieged && Owner.Model) { From = Owner.Model.SkyfallPort(Launcher); transform.position = From; }
			duration = BastionWarheadGeometry.Duration(From, To);
			// Each enemy whose aim point lies within Radius of the target gets a reservation,
			// released in OnDestroy whether or not the blast lands.
			foreach (CharacterBody body in all) if ((BastionCombat.AimPoint(body) - To).sqrMagnitude <= BastionWarheadGeometry.Radius * BastionWarheadGeometry.Radius) {
				var reservation = new BastionDamageReservation(); reservation.Assign(Owner, body, Damage); reservations.Add(reservation);
			}
			launched = true; Owner.Emit(BastionFxKind.SiegeWarhead, From, To, null, Id, duration);
		}
		float fly = age - Delay; Vector3 position = BastionWarheadGeometry.Position(From, To, fly / duration);
		// Only world geometry between the last and next positions is tested; a hit detonates
		// there, lifted .2 along the normal so the blast is not centred inside the surface.
		if (Physics.Linecast(transform.position, position, out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) Impact(hit.point + hit.normal * .2f);
		else { transform.position = position; if (fly >= duration) Impact(To); }
	}
	private void Impact(Vector3 position) {
		impacted = true;
		BastionCombat.Blast(Owner.gameObject, Owner.Body, position, Damage, BastionWarheadGeometry.Radius, BastionBalance.Get(BastionSetting.SkyfallProc));
		Owner.Emit(BastionFxKind.SiegeWarheadImpact, position, Vector3.up, null, Id, 0f);
		Destroy(gameObject);
	}
	private void OnDestroy() {
		foreach (BastionDamageReservation reservation in reservations) reservation.Release();
		// An end message goes out only for a warhead that launched and was destroyed before
		// impact, such as when its owner dies mid-flight.
		if (launched && !impacted && Owner && NetworkServer.active) Owner.Emit(BastionFxKind.SiegeWarheadEnd, transform.position, Vector3.zero, null, Id, 0f);
	}
}

internal static class BastionWarheadGeometry {
	internal static int Count => BastionBalance.Int(BastionSetting.SkyfallCount);
	internal static int ClusterMinimum => BastionBalance.Int(BastionSetting.SkyfallCluster);
	internal static float Damage => BastionBalance.Fraction(BastionSetting.SkyfallDamage);
	internal static float Radius => BastionBalance.Get(BastionSetting.SkyfallRadius);
	internal static float Range => BastionBalance.Get(BastionSetting.SkyfallRange);
	internal static float LaunchSpacing => BastionBalance.Get(BastionSetting.SkyfallSpacing);
	internal const float VisualScale = 2.4f;

	/// <summary>
	/// Returns the index to aim at, or -1. Each point within Range of origin is tried as a blast
	/// centre whose cluster is the eligible points within Radius of it; candidates rank by kind,
	/// then cluster size, then summed need, then smaller spread, then nearness to origin, and full
	/// ties keep the earlier index. The first pass ignores points needing no more hits; if it finds
	/// nothing, a second pass counts them so a shot still has a target.
	/// </summary>
	internal static int Select(Vector3 origin, IReadOnlyList<Vector3> points, IReadOnlyList<float> remainingHits, IReadOnlyList<BastionWarheadTargetKind> kinds = null) {
		bool[] eligible = new bool[points.Count];
		int Pick(bool fallback) {
			int best = -1, bestKind = -1, bestCluster = -1; float bestNeed = -1f, bestSpread = float.PositiveInfinity, bestRange = float.PositiveInfinity;
			for (int i = 0; i < points.Count; i++) {
				if (!eligible[i]) continue; int cluster = 0, kind = 0; float impact = 0f, spread = 0f;
				for (int j = 0; j < points.Count; j++) {
					float delta = (points[j] - points[i]).sqrMagnitude; float need = Need(j);
					if (!eligible[j] || delta > Radius * Radius || (!fallback && need <= 0f)) continue;
					// Need is capped at 1 per point, so needs of 2, .5 and 0 in the first pass
					// give cluster 2 and impact 1.5.
					cluster++; impact += Mathf.Clamp01(need); spread += delta;
					if (kinds != null && j < kinds.Count) kind = Math.Max(kind, (int)kinds[j]);
				}
				if (cluster == 0) continue;
				// Reaching ClusterMinimum ranks the cluster as Horde whatever its members are;
				// kinds compare by their integer value.
				if (cluster >= ClusterMinimum) kind = (int)BastionWarheadTargetKind.Horde;
				float distance = (points[i] - origin).sqrMagnitude;
				if (kind < bestKind || (kind == bestKind && (cluster < bestCluster || (cluster == bestCluster && (impact < bestNeed || (impact == bestNeed && (spread > bestSpread || (spread == bestSpread && distance >= bestRange)))))))) continue;
				best = i; bestKind = kind; bestCluster = cluster; bestNeed = impact; bestSpread = spread; bestRange = distance;
			}
			return best;
		}
		// Missing entries count as one hit and NaN as none, and values clamp to the range 0
		// through Count + 1.
		float Need(int index) { float value = remainingHits != null && index < remainingHits.Count ? remainingHits[index] : 1f; return float.IsNaN(value) ? 0f : Mathf.Clamp(value, 0f, Count + 1); }
		for (int i = 0; i < points.Count; i++) eligible[i] = (points[i] - origin).sqrMagnitude <= Range * Range;
		int preferred = Pick(false); return preferred < 0 ? Pick(true) : preferred;
	}

	/// <summary>
	/// Dry-runs a volley: after each Select, every point within Radius of the chosen one loses one
	/// needed hit, floored at zero, and shots with no target are -1. Two nearby points needing 1
	/// and 2 hits become 0 and 1 after the first shot.
	/// </summary>
	internal static int[] Plan(Vector3 origin, IReadOnlyList<Vector3> points, IReadOnlyList<float> remainingHits, IReadOnlyList<BastionWarheadTargetKind> kinds = null) {
		int[] plan = new int[Count]; float[] remaining = new float[points.Count];
		for (int i = 0; i < remaining.Length; i++) remaining[i] = remainingHits != null && i < remainingHits.Count ? remainingHits[i] : 1f;
		for (int shot = 0; shot < Count; shot++) {
			int selected = plan[shot] = Select(origin, points, remaining, kinds);
			if (selected < 0) continue;
			for (int i = 0; i < remaining.Length; i++) if ((points[i] - points[selected]).sqrMagnitude <= Radius * Radius) remaining[i] = Math.Max(0f, remaining[i] - 1f);
		}
		return plan;
	}

	/// <summary>
	/// The result is 2.1 s plus up to 0.8 s scaled by distance over Range, so half of Range gives
	/// 2.5 s and Range or more gives 2.9 s.
	/// </summary>
	internal static float Duration(Vector3 from, Vector3 to) => 2.1f + Mathf.Clamp01(Vector3.Distance(from, to) / Range) * 0.8f;
	internal static Vector3 Position(Vector3 from, Vector3 to, float time) {
		// Cubic Bézier with both control points straight above the ends at a shared height: the
		// higher end's y plus the larger of 26 and 0.6 times the distance, so the shot climbs and
		// then drops onto the target. From y 0 to y 10 over 100 units that height is 70.
		float u = Mathf.Clamp01(time), inverse = 1 - u, arc = Mathf.Max(from.y, to.y) + Mathf.Max(26f, Vector3.Distance(from, to) * .6f);
		Vector3 one = new(from.x, arc, from.z), two = new(to.x, arc, to.z);
		return from * (inverse*inverse*inverse) + one * (3*inverse*inverse*u) + two * (3*inverse*u*u) + to * (u*u*u);
	}
}

/// <summary>
/// Visual missile built from an effect message; the static live map, keyed by owner and id, lets
/// End and repeated Create calls find it.
/// </summary>
public sealed class BastionWarheadVisual : MonoBehaviour {
	private static readonly Dictionary<string, BastionWarheadVisual> live = new();
	private string key; private Vector3 from, to; private float duration, age;
	private TrailRenderer[] trails; private LineRenderer exhaust, core, marker; private GameObject markerRoot;
	private readonly Color[] markerColours = new Color[16]; private Mesh markerMesh;
	internal static void Create(BastionEffect message) {
		string key = $"{message.Owner.Value}:{message.Id}";
		if (live.TryGetValue(key, out BastionWarheadVisual existing) && existing) return;
		var missile = new GameObject("Skyfall celestial siege warhead"); missile.transform.SetPositionAndRotation(message.A, Quaternion.LookRotation(Vector3.up, Vector3.forward));
		var visual = missile.AddComponent<BastionWarheadVisual>(); visual.key = key; visual.from = message.A; visual.to = message.B; visual.duration = Mathf.Max(.1f, message.Value);
		live[key] = visual; BastionModel.Rig(missile, "skyfall", BastionWarheadGeometry.VisualScale, new List<CharacterModel.RendererInfo>(), out _); visual.Build();
		BastionMissileFx.Launch(message.A, true, true);
	}
	private void Build() {
		const float trailScale = BastionFlightGeometry.SkyfallVisualWidthScale;
		trails = new TrailRenderer[2];
		for (int i = 0; i < trails.Length; i++) {
			var rail = new GameObject(i == 0 ? "Siege warhead blue contrail" : "Siege warhead white core"); rail.transform.SetParent(transform, false);
			rail.transform.localPosition = Vector3.back * 2.35f; var trail = rail.AddComponent<TrailRenderer>(); trail.sharedMaterial = BastionMissileFx.Glow;
			trail.time = .55f; trail.minVertexDistance = .2f; trail.widthMultiplier = (i == 0 ? .65f : .2f) * trailScale; trail.numCapVertices = 2; trail.numCornerVertices = 2; trail.widthCurve = AnimationCurve.Linear(0f,1f,1f,0f);
			trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; trail.receiveShadows = false; trail.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; trail.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
			Color tint = i == 0 ? BastionModel.Blue : Color.white; trail.colorGradient = new Gradient { colorKeys = new[] { new GradientColorKey(tint,0f), new GradientColorKey(BastionModel.Blue,1f) }, alphaKeys = new[] { new GradientAlphaKey(.85f,0f), new GradientAlphaKey(.0f,1f) } };
			trails[i] = trail;
		}
		exhaust = BastionFx.Line(transform, 13, .65f * trailScale, BastionModel.Blue, false); exhaust.sharedMaterial = BastionMissileFx.Glow;
		core = BastionFx.Line(transform, 13, .19f * trailScale, Color.white, false); core.sharedMaterial = BastionMissileFx.Glow; exhaust.widthCurve = BastionMissileFx.ExhaustShape();
		core.widthCurve = AnimationCurve.Linear(0f,1f,1f,0f); exhaust.endColor = new(.06f,.2f,1f,0f); core.endColor = new(.5f,.82f,1f,0f);
		markerRoot = new GameObject("Skyfall impact footprint"); markerRoot.transform.position = to + Vector3.up * .04f;
		marker = BastionFx.Line(markerRoot.transform, 97, .065f, BastionModel.Blue, false);
		for (int i = 0; i < 97; i++) { float angle = i / 96f * Mathf.PI * 2f; marker.SetPosition(i, new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle)) * BastionWarheadGeometry.Radius); }
		var vertices = new Vector3[16]; var triangles = new int[24];
		for (int quadrant = 0; quadrant < 4; quadrant++) {
			for (int segment = 0; segment < 4; segment++) vertices[quadrant*4+segment] = BastionEffectGeometry.SkyfallArrow(quadrant, segment, BastionWarheadGeometry.Radius);
			// Each quadrant's four vertices form a quad from triangles (0,1,2) and (0,2,3), giving
			// 16 vertices, 24 indices and one markerColours entry per vertex.
			int at = quadrant * 6, origin = quadrant * 4; triangles[at]=origin; triangles[at+1]=origin+1; triangles[at+2]=origin+2; triangles[at+3]=origin; triangles[at+4]=origin+2; triangles[at+5]=origin+3;
		}
		markerMesh = new Mesh { name = "Skyfall quadrant approach chevrons", vertices = vertices, triangles = triangles, colors = markerColours }; markerMesh.MarkDynamic(); markerMesh.RecalculateBounds();
		markerRoot.AddComponent<MeshFilter>().sharedMesh = markerMesh; var renderer = markerRoot.AddComponent<MeshRenderer>(); renderer.sharedMaterial = BastionFx.LineMaterial;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
	}
	internal static void End(uint owner, uint id) { string key = $"{owner}:{id}"; if (live.TryGetValue(key, out BastionWarheadVisual warhead) && warhead) Destroy(warhead.gameObject); }
	private void Update() {
		// The missile removes itself 1.5 s after its expected arrival if nothing else has.
		age += Time.deltaTime; if (age > duration + 1.5f) { Destroy(gameObject); return; }
		float progress = Mathf.Clamp01(age / duration); transform.position = BastionWarheadGeometry.Position(from, to, progress);
		// A central difference around the current progress gives the travel direction; facing
		// along it keeps the trails and exhaust, which sit on the local back axis, behind the
		// missile. The side vector falls back to right when the path is vertical.
		Vector3 rearward = BastionWarheadGeometry.Position(from,to,Mathf.Min(1f,progress+.003f)) - BastionWarheadGeometry.Position(from,to,Mathf.Max(0f,progress-.003f));
		if (rearward.sqrMagnitude > .0001f) { Vector3 side = Vector3.Cross(to - from, Vector3.up); if (side.sqrMagnitude < .001f) side = Vector3.right; transform.rotation = Quaternion.LookRotation(rearward, Vector3.Cross(side, rearward)); }
		BastionMissileFx.Exhaust(exhaust, core, Vector3.back * 2.35f, Vector3.back, 2.8f + Mathf.Sin(age * 39f) * .12f);
		// The footprint is hidden when another live missile aiming within 3.2 units (10.24
		// squared) is older, or is equally old with a lower key by ordinal order.
		bool primary = true; foreach (BastionWarheadVisual other in live.Values) if (other && other != this && (other.to - to).sqrMagnitude < 10.24f && (other.age > age || (other.age == age && string.CompareOrdinal(other.key, key) < 0))) { primary = false; break; }
		// pulse rises smoothly from 0 at progress .6 to 1 at arrival, taking ring alpha from .075
		// to .215.
		markerRoot.SetActive(primary); float pulse = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((progress - .6f) / .4f)); Color colour = BastionModel.Blue; colour.a = .075f + .14f * pulse; marker.startColor = marker.endColor = colour;
		for (int i = 0; i < markerColours.Length; i++) markerColours[i] = new Color(.2f,.58f,1f,(i%4==0?.3f:.12f)*(.4f+.6f*pulse));
		markerMesh.colors = markerColours;
		if (progress >= 1f) { foreach (TrailRenderer trail in trails) if (trail) trail.emitting = false; exhaust.enabled = core.enabled = false; }
	}
	/// <summary>
	/// Trails are detached and left to fade for their own time plus .05 s; the footprint has no
	/// parent, so it is destroyed explicitly.
	/// </summary>
	private void OnDestroy() { if (key != null) live.Remove(key); if (markerRoot) Destroy(markerRoot); if (markerMesh) Destroy(markerMesh); if (trails != null) foreach (TrailRenderer trail in trails) if (trail) { trail.emitting = false; trail.transform.SetParent(null, true); Destroy(trail.gameObject, trail.time + .05f); } }
}
