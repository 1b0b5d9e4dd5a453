// Stand-in for the game's (RoR2, HG.BlendableTypes) character models, skins, model locators, camera rig and camera params.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HG.BlendableTypes;
using UnityEngine;
using UnityEngine.Rendering;
namespace RoR2 {
// The model of a body: its renderers, per-camera fade and overlays (shield, barrier).
public partial class CharacterModel : MonoBehaviour {
    public partial struct RendererInfo { public Renderer renderer; public Material defaultMaterial; public ShadowCastingMode defaultShadowCastingMode; public bool ignoreOverlays; }
    public CharacterBody body; public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>(); public ItemDisplayRuleSet itemDisplayRuleSet;
    // Fade for the camera last drawn from; below fadeEpsilon the model is not drawn at all.
    public float fade = 1f; public static float fadeEpsilon = .001f;
    public List<Material> currentOverlays = new(); bool wasShielded; float shieldBreakTime = float.NegativeInfinity;
    static Material shieldOverlay, barrierOverlay, shieldBreakOverlay;
    static readonly List<CharacterModel> instances = new();
    public static IReadOnlyList<CharacterModel> readOnlyInstancesList => instances;
    static readonly MaterialPropertyBlock block = new();
    void Awake() => currentOverlays = new();
    void OnEnable() => instances.Add(this);
    void OnDisable() => instances.Remove(this);
    public void DisableAllItemDisplays() { foreach (var d in GetComponentsInChildren<ItemDisplay>(true)) d.gameObject.SetActive(false); }
    // A new skin or renderer list: each renderer goes back to its default material and shadow mode.
    void OnSkinApplied(int skinIndex) {
        foreach (var info in baseRendererInfos) if (info.renderer) { if (info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial; info.renderer.shadowCastingMode = info.defaultShadowCastingMode; }
    }
    // Near the lens a body dithers out: full at 2 m from the camera, gone at 0.5 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateForCamera(CameraRigController cameraRigController) {
        var cam = cameraRigController ? cameraRigController.sceneCam : null;
        float distance = cam && body ? Vector3.Distance(cam.transform.position, body.corePosition) - body.radius : float.PositiveInfinity;
        fade = Mathf.Clamp01((distance - .5f) / 1.5f);
        SetFade(fade > fadeEpsilon ? fade : 0f);
    }
    void SetFade(float shown) {
        foreach (var info in baseRendererInfos) if (info.renderer) { info.renderer.GetPropertyBlock(block); block.SetFloat("_Fade", shown); info.renderer.SetPropertyBlock(block); }
    }
    // Overlay materials laid over the renderers: energy shield while shield is up, a flash when it breaks, barrier.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateOverlays() {
        currentOverlays.Clear();
        var health = body ? body.healthComponent : null;
        if (!health) return;
        // Shield is read twice, each as `shield > 0f` kept in a bool: the mod's IL hook (BastionShieldOverlay) needs exactly
        // two `ldfld HealthComponent::shield` here, each followed by `ldc.r4 0; cgt`, and passes each loaded value through its delegate.
        bool shielded = health.shield > 0f;
        if (shielded) currentOverlays.Add(shieldOverlay ??= new Material((Shader)null) { name = "matEnergyShield" });
        bool up = health.shield > 0f;
        if (wasShielded && !up) shieldBreakTime = Time.time;
        wasShielded = up;
        if (Time.time - shieldBreakTime < .25f) currentOverlays.Add(shieldBreakOverlay ??= new Material((Shader)null) { name = "matShieldBreak" });
        if (health.barrier > 0f) currentOverlays.Add(barrierOverlay ??= new Material((Shader)null) { name = "matBarrier" });
    }
}
public partial class ItemDisplay : MonoBehaviour { }
public partial class ItemDisplayRuleSet : ScriptableObject { }
public partial class ModelLocator : MonoBehaviour {
    public Transform modelTransform, modelBaseTransform; public bool dontReleaseModelOnDeath, preserveModel, noCorpse;
}
public partial class ModelSkinController : MonoBehaviour { public SkinDef[] skins = Array.Empty<SkinDef>(); }
public partial class SkinDef : ScriptableObject {
    public string nameToken; public Sprite icon; public GameObject rootObject; public SkinDef[] baseSkins; public SkinDefParams skinDefParams;
}
public partial class SkinDefParams : ScriptableObject {
    public partial struct GameObjectActivation { }
    public partial struct MeshReplacement { }
    public CharacterModel.RendererInfo[] rendererInfos; public GameObjectActivation[] gameObjectActivations; public MeshReplacement[] meshReplacements;
}
// An effect that sits on a body (CharacterBody.UpdateSingleTemporaryVisualEffect) for as long as its cause lasts; Exit removes it.
public partial class TemporaryVisualEffect : MonoBehaviour {
    public enum VisualState { Enter, Exit } public float radius = 1f; public Transform parentTransform; public VisualState visualState;
    void LateUpdate() {
        if (visualState == VisualState.Exit || !parentTransform) { Destroy(gameObject); return; }
        transform.position = parentTransform.position; transform.localScale = Vector3.one * radius;
    }
}
// A marker drawn on a target (e.g. the tracking reticle): the visualizer exists while active and sits on the target.
public partial class Indicator {
    public GameObject visualizerPrefab, visualizerInstance; Transform target; bool shown;
    public Indicator(GameObject owner, GameObject visualizerPrefab) => this.visualizerPrefab = visualizerPrefab;
    public Transform targetTransform { get => target; set { target = value; Place(); } }
    public bool active {
        get => shown;
        set {
            shown = value;
            if (value && !visualizerInstance && visualizerPrefab) visualizerInstance = UnityEngine.Object.Instantiate(visualizerPrefab);
            else if (!value && visualizerInstance) { UnityEngine.Object.Destroy(visualizerInstance); visualizerInstance = null; }
            Place();
        }
    }
    void Place() { if (visualizerInstance && target) visualizerInstance.transform.position = target.position; }
}
// Camera placement a body asks for; overrides blend in and out over their transition time.
public partial struct CharacterCameraParamsData {
    public BlendableVector3 idealLocalCameraPos; public BlendableFloat pivotVerticalOffset;
    // For a target without params of its own.
    internal static readonly CharacterCameraParamsData fallback = new() { idealLocalCameraPos = new Vector3(0, 0, -10), pivotVerticalOffset = 1f };
    internal static void Blend(in CharacterCameraParamsData src, ref CharacterCameraParamsData dest, float alpha) {
        if (src.idealLocalCameraPos.alpha > 0) dest.idealLocalCameraPos.value = Vector3.Lerp(dest.idealLocalCameraPos.value, src.idealLocalCameraPos.value, alpha * src.idealLocalCameraPos.alpha);
        if (src.pivotVerticalOffset.alpha > 0) dest.pivotVerticalOffset.value = Mathf.Lerp(dest.pivotVerticalOffset.value, src.pivotVerticalOffset.value, alpha * src.pivotVerticalOffset.alpha);
    }
}
public partial class CharacterCameraParams : ScriptableObject { public CharacterCameraParamsData data; }
public partial class CameraTargetParams : MonoBehaviour {
    public partial struct CameraParamsOverrideRequest { public CharacterCameraParamsData cameraParamsData; public float priority; }
    public partial struct CameraParamsOverrideHandle { internal Override target; }
    internal sealed class Override { public CharacterCameraParamsData data; public float priority, alpha, duration; public bool removing; }
    public CharacterCameraParams cameraParams; public CharacterCameraParamsData currentCameraParamsData;
    List<Override> overrides = new();
    void Awake() { overrides = new(); Blend(); }
    public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = .2f) {
        var o = new Override { data = request.cameraParamsData, priority = request.priority, duration = transitionDuration, alpha = transitionDuration > 0 ? 0 : 1 };
        overrides.Add(o); overrides.Sort((a, b) => a.priority.CompareTo(b.priority)); Blend(); return new CameraParamsOverrideHandle { target = o };
    }
    public void RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = .2f) {
        if (handle.target == null || !overrides.Contains(handle.target)) return;
        handle.target.removing = true; handle.target.duration = transitionDuration; if (transitionDuration <= 0) overrides.Remove(handle.target); Blend();
    }
    void Update() {
        foreach (var o in overrides) o.alpha = Mathf.MoveTowards(o.alpha, o.removing ? 0 : 1, o.duration > 0 ? Time.deltaTime / o.duration : 1);
        overrides.RemoveAll(o => o.removing && o.alpha <= 0); Blend();
    }
    // Base params, then each override in rising priority, weighted by how far it has blended in.
    void Blend() {
        var data = cameraParams ? cameraParams.data : CharacterCameraParamsData.fallback;
        foreach (var o in overrides) CharacterCameraParamsData.Blend(o.data, ref data, o.alpha);
        currentCameraParamsData = data;
    }
}
// The local player's camera: sits behind the followed body along its aim and shows every model from there.
public partial class CameraRigController : MonoBehaviour {
    public GameObject target; public Camera sceneCam; public LocalUser localUserViewer;
    public CharacterBody targetBody => target ? target.GetComponent<CharacterBody>() : null;
    void Awake() {
        if (sceneCam) return;
        var cam = new GameObject("Scene Camera"); cam.transform.SetParent(transform, false); sceneCam = cam.AddComponent<Camera>();
    }
    void LateUpdate() {
        if (localUserViewer != null) target = localUserViewer.cachedBodyObject;
        if (target) {
            var body = targetBody; var p = target.GetComponent<CameraTargetParams>();
            var data = p ? p.currentCameraParamsData : CharacterCameraParamsData.fallback;
            var aim = body && body.inputBank ? body.inputBank.aimDirection : target.transform.forward;
            var rotation = Quaternion.LookRotation(aim.sqrMagnitude > 0 ? aim : Vector3.forward);
            var pivot = (body ? body.corePosition : target.transform.position) + Vector3.up * data.pivotVerticalOffset.value;
            transform.SetPositionAndRotation(pivot + rotation * data.idealLocalCameraPos.value, rotation);
        }
        foreach (var model in instancesCopy()) if (model && model.isActiveAndEnabled) { model.UpdateForCamera(this); model.UpdateOverlays(); }
    }
    static readonly List<CharacterModel> scratch = new();
    static List<CharacterModel> instancesCopy() { scratch.Clear(); scratch.AddRange(CharacterModel.readOnlyInstancesList); return scratch; }
}
}
namespace HG.BlendableTypes {
// A value with a weight: weight 0 leaves the blended value alone, 1 replaces it.
public partial struct BlendableFloat { public float value, alpha; public static implicit operator BlendableFloat(float value) => new BlendableFloat { value = value, alpha = 1 }; }
public partial struct BlendableVector3 { public UnityEngine.Vector3 value; public float alpha; public static implicit operator BlendableVector3(UnityEngine.Vector3 value) => new BlendableVector3 { value = value, alpha = 1 }; }
}
