// Stand-in for the game's content (RoR2 assets by key, survivors, language, viewables) and the engine's addressable loading.
// Each keyed asset is built in code on first request and cached as a prefab asset.
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
namespace RoR2 {
public static partial class LegacyResourcesAPI { public static T Load<T>(string path) where T : UnityEngine.Object => GameContent.Load<T>(path); }
public partial class SurvivorDef : ScriptableObject {
    public string cachedName, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
    public GameObject bodyPrefab, displayPrefab; public Color primaryColor; public float desiredSortPosition;
}
// The token table; R2API's LanguageAPI.Add (Libs/R2API.cs) writes it through SetToken.
public partial class Language {
    /// <summary>
    /// Keeps one static table for every token and has no per-language instances, unlike the game's
    /// Language, which holds a string table for each language; text set through SetToken therefore
    /// shows whatever language is selected.
    /// </summary>
    internal static readonly Dictionary<string, string> tokens = new(); internal static void SetToken(string token, string text) => tokens[token] = text;
    public static string GetString(string token) => token != null && tokens.TryGetValue(token, out var text) ? text : token;
}
// The game's assets by key, each built once: a survivor body and its display, masters, a drone, an enemy, a reticle, a material.
internal static class GameContent {
    static readonly Dictionary<string, UnityEngine.Object> cache = new();
    static readonly Dictionary<string, Func<UnityEngine.Object>> builders = new() {
        ["RoR2/Base/Huntress/HuntressBody.prefab"] = () => Body("HuntressBody", 110, 12, 7, true),
        ["RoR2/Base/Huntress/HuntressDisplay.prefab"] = Display,
        ["Prefabs/CharacterMasters/HuntressMonsterMaster"] = () => Master("HuntressMonsterMaster", "RoR2/Base/Huntress/HuntressBody.prefab", TeamIndex.Monster),
        ["Prefabs/CharacterBodies/Drone1Body"] = () => Body("Drone1Body", 150, 10, 17, false),
        ["Prefabs/CharacterMasters/Drone1Master"] = () => Master("Drone1Master", "Prefabs/CharacterBodies/Drone1Body", TeamIndex.Player),
        ["Prefabs/CharacterBodies/LemurianBody"] = () => Body("LemurianBody", 80, 12, 8, true),
        ["Prefabs/CharacterMasters/LemurianMaster"] = () => Master("LemurianMaster", "Prefabs/CharacterBodies/LemurianBody", TeamIndex.Monster),
        ["Prefabs/HuntressTrackingIndicator"] = Indicator,
        ["RoR2/Base/Common/VFX/matTracerBrightTransparent.mat"] = () => new Material(Shader.Find("Standard")) { name = "matTracerBrightTransparent", color = new Color(1f, .9f, .6f) },
    };
    internal static T Load<T>(string key) where T : UnityEngine.Object {
        if (!cache.TryGetValue(key, out var asset) && builders.TryGetValue(key, out var build)) cache[key] = asset = build();
        return asset as T;
    }
    static GameObject Prefab(string name) { var go = new GameObject(name); go.isPrefabAsset = true; return go; }
    // Children are parented before they get components, so a prefab's parts never run lifecycle calls.
    static GameObject Child(string name, Transform parent, int layer = 0) { var go = new GameObject(name); go.transform.SetParent(parent, false); go.layer = layer; return go; }
    static EntityStateMachine Machine(GameObject go, string name, Type main) {
        var m = go.AddComponent<EntityStateMachine>(); m.customName = name; m.mainStateType = new SerializableEntityStateType(main); return m; // no initial state: the machine starts in its main state
    }
    static GenericSkill Slot(GameObject go, string name) {
        var skill = ScriptableObject.CreateInstance<SkillDef>(); skill.skillName = name; skill.activationState = new SerializableEntityStateType(typeof(Idle));
        skill.activationStateMachineName = "Weapon"; // the SkillDef defaults: one stock, recharged each second
        var family = ScriptableObject.CreateInstance<SkillFamily>(); family.variants = new[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(name, false) } };
        var slot = go.AddComponent<GenericSkill>();
        typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(slot, family);
        return slot;
    }
    // A body: stats, health, team, input, movement (walking or hovering), skills, state machines, death, camera params,
    // and a model with renderers and one hurt box on the hurt-box layer.
    static GameObject Body(string name, float health, float damage, float speed, bool walker) {
        var root = Prefab(name); root.AddComponent<NetworkIdentity>(); string shortName = name.Replace("Body", "");
        var capsule = root.AddComponent<CapsuleCollider>(); capsule.radius = walker ? .5f : .6f; capsule.height = walker ? 1.8f : 1.2f;
        var body = root.AddComponent<CharacterBody>(); body.baseNameToken = shortName.ToUpperInvariant() + "_BODY_NAME";
        body.baseMaxHealth = health; body.levelMaxHealth = health * .3f; body.baseDamage = damage; body.levelDamage = damage * .2f; body.baseMoveSpeed = speed;
        body.baseRegen = 1; body.baseJumpCount = walker ? 1 : 0; body.baseJumpPower = walker ? 15 : 0; body.autoCalculateLevelStats = true;
        root.AddComponent<HealthComponent>(); root.AddComponent<TeamComponent>(); root.AddComponent<InputBankTest>();
        if (walker) { root.AddComponent<KinematicCharacterMotor>(); root.AddComponent<CharacterMotor>(); }
        else { root.AddComponent<Rigidbody>().useGravity = false; root.AddComponent<RigidbodyMotor>(); }
        var direction = root.AddComponent<CharacterDirection>();
        var main = Machine(root, "Body", walker ? typeof(GenericCharacterMain) : typeof(Idle)); var weapon = Machine(root, "Weapon", typeof(Idle));
        typeof(NetworkStateMachine).GetField("stateMachines", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(root.AddComponent<NetworkStateMachine>(), new[] { main, weapon });
        var skills = root.AddComponent<SkillLocator>();
        skills.primary = Slot(root, name + "Primary"); skills.secondary = Slot(root, name + "Secondary"); skills.utility = Slot(root, name + "Utility"); skills.special = Slot(root, name + "Special");
        var death = root.AddComponent<CharacterDeathBehavior>(); death.deathStateMachine = main; death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath)); death.idleStateMachine = new[] { weapon };
        var hurt = root.AddComponent<SetStateOnHurt>(); hurt.targetStateMachine = main; hurt.idleStateMachine = new[] { weapon }; hurt.canBeStunned = true;
        var camera = root.AddComponent<CameraTargetParams>(); camera.cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
        camera.cameraParams.data = new CharacterCameraParamsData { idealLocalCameraPos = new Vector3(0, 0, -10), pivotVerticalOffset = 1.2f };
        if (name == "HuntressBody") root.AddComponent<HuntressTracker>();
        // Model: under a model base that the body turns, with its renderer, skins and hurt box.
        var modelBase = Child("ModelBase", root.transform); direction.targetTransform = modelBase.transform;
        var model = Child("mdl" + shortName, modelBase.transform);
        var locator = root.AddComponent<ModelLocator>(); locator.modelTransform = model.transform; locator.modelBaseTransform = modelBase.transform;
        var characterModel = Model(model, shortName); characterModel.body = body;
        Skins(model, characterModel);
        if (walker) model.AddComponent<FootstepHandler>();
        var hurtObject = Child("HurtBox", model.transform, LayerIndex.entityPrecise.intVal); hurtObject.transform.localPosition = new Vector3(0, walker ? .9f : .2f, 0);
        var box = hurtObject.AddComponent<CapsuleCollider>(); box.radius = capsule.radius; box.height = capsule.height;
        var hurtBox = hurtObject.AddComponent<HurtBox>(); var group = model.AddComponent<HurtBoxGroup>();
        hurtBox.healthComponent = root.GetComponent<HealthComponent>(); group.mainHurtBox = hurtBox;
        return root;
    }
    // A model's mesh with its own material, and the CharacterModel that shows it.
    static CharacterModel Model(GameObject model, string shortName) {
        var renderer = Child(shortName + "Mesh", model.transform).AddComponent<SkinnedMeshRenderer>(); renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = "mat" + shortName };
        var characterModel = model.AddComponent<CharacterModel>();
        characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On } };
        return characterModel;
    }
    static void Skins(GameObject model, CharacterModel characterModel) {
        var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = "skin" + model.name + "Default"; skin.rootObject = model; skin.baseSkins = Array.Empty<SkinDef>();
        skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>(); skin.skinDefParams.rendererInfos = characterModel.baseRendererInfos;
        skin.skinDefParams.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>(); skin.skinDefParams.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
        model.AddComponent<ModelSkinController>().skins = new[] { skin };
    }
    // The character-select display: the model alone.
    static GameObject Display() {
        var root = Prefab("HuntressDisplay"); var model = Child("mdlHuntress", root.transform);
        Skins(model, Model(model, "Huntress")); return root;
    }
    // A master: its body prefab, team, inventory, and AI data (a skill driver per use).
    static GameObject Master(string name, string bodyKey, TeamIndex team) {
        var root = Prefab(name); root.AddComponent<NetworkIdentity>();
        var master = root.AddComponent<CharacterMaster>(); master.bodyPrefab = Load<GameObject>(bodyKey); master.teamIndex = team;
        root.AddComponent<Inventory>(); root.AddComponent<MinionOwnership>(); root.AddComponent<BaseAI>();
        root.AddComponent<AISkillDriver>().skillSlot = SkillSlot.Primary; root.AddComponent<AISkillDriver>().skillSlot = SkillSlot.None;
        return root;
    }
    // The tracking reticle: a sprite that the Indicator places on its target.
    static GameObject Indicator() {
        var root = Prefab("HuntressTrackingIndicator"); Child("Reticle", root.transform).AddComponent<SpriteRenderer>().color = new Color(.4f, 1f, .6f); return root;
    }
}
}
namespace UnityEngine.AddressableAssets {
public static partial class Addressables { public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object => new AsyncOperationHandle<T>(RoR2.GameContent.Load<T>((string)key)); }
public partial struct AsyncOperationHandle<T> { readonly T result; internal AsyncOperationHandle(T result) => this.result = result; public T WaitForCompletion() => result; }
}
