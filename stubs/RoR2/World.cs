// Stand-in for the game's (RoR2) run, masters, summons, local users, AI data and projectiles.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
namespace RoR2 {
// The run: one per game, networked, with a stopwatch that advances each fixed step unless paused.
public partial class Run : MonoBehaviour {
    public static Run instance { get; private set; }
    public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
    public ulong seed; public bool isRunStopwatchPaused; float runStopwatch;
    public NetworkInstanceId netId { get { var id = GetComponent<NetworkIdentity>(); return id ? id.netId : NetworkInstanceId.Invalid; } }
    public float GetRunStopwatch() => runStopwatch;
    // Host entry: a run object with its network identity, spawned; the start event follows in Start.
    public static Run Create(ulong seed) {
        var go = new GameObject("Run"); go.AddComponent<NetworkIdentity>(); var run = go.AddComponent<Run>(); run.seed = seed;
        NetworkServer.Spawn(go); return run;
    }
    void Awake() { instance = this; if (seed == 0) seed = (ulong)new System.Random().NextInt64(1, long.MaxValue); }
    void Start() => onRunStartGlobal?.Invoke(this);
    void FixedUpdate() { if (!isRunStopwatchPaused) runStopwatch += Time.fixedDeltaTime; }
    void OnDestroy() { onRunDestroyGlobal?.Invoke(this); if (instance == this) instance = null; }
}
// A master owns a body: it instantiates its body prefab and spawns it.
public partial class CharacterMaster : MonoBehaviour {
    public GameObject bodyPrefab; public TeamIndex teamIndex = TeamIndex.Neutral;
    GameObject bodyInstanceObject;
    void Awake() { if (!GetComponent<Inventory>()) gameObject.AddComponent<Inventory>(); }
    public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
    public GameObject GetBodyObject() => bodyInstanceObject;
    public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
    public CharacterBody SpawnBody(Vector3 position, Quaternion rotation) {
        if (bodyInstanceObject) return GetBody();
        var go = Instantiate(bodyPrefab, position, rotation); bodyInstanceObject = go;
        var body = go.GetComponent<CharacterBody>(); body.masterObject = gameObject;
        var team = go.GetComponent<TeamComponent>(); if (team) team.teamIndex = teamIndex;
        NetworkServer.Spawn(go); return body;
    }
}
public partial class Inventory : MonoBehaviour { }
public partial class MinionOwnership : MonoBehaviour { public CharacterMaster ownerMaster; }
// Spawns a master from a prefab at a place, on a team, owned by the summoner's master, with its body.
public partial class MasterSummon {
    public GameObject masterPrefab; public Vector3 position; public Quaternion rotation; public GameObject summonerBodyObject;
    public TeamIndex? teamIndexOverride; public bool ignoreTeamMemberLimit, useAmbientLevel;
    public CharacterMaster Perform() {
        var go = UnityEngine.Object.Instantiate(masterPrefab, position, rotation); var master = go.GetComponent<CharacterMaster>();
        var summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
        var summonerTeam = summonerBodyObject ? summonerBodyObject.GetComponent<TeamComponent>() : null;
        master.teamIndex = teamIndexOverride ?? (summonerTeam ? summonerTeam.teamIndex : master.teamIndex);
        if (summoner && summoner.master) (go.GetComponent<MinionOwnership>() ?? go.AddComponent<MinionOwnership>()).ownerMaster = summoner.master;
        NetworkServer.Spawn(go); master.SpawnBody(position, rotation); return master;
    }
}
// The local player: a master, its event system and its camera.
public partial class LocalUser {
    public CharacterMaster cachedMaster; public UI.MPEventSystem eventSystem; public CameraRigController cameraRigController;
    public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    public GameObject cachedBodyObject => cachedMaster ? cachedMaster.GetBodyObject() : null;
}
public static partial class LocalUserManager {
    static readonly List<LocalUser> users = new();
    public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;
    // Host entry: the local user for a master, with an event system and a camera rig that follows its body.
    public static LocalUser AddLocalUser(CharacterMaster master) {
        var user = new LocalUser { cachedMaster = master }; users.Add(user);
        user.eventSystem = new GameObject("MPEventSystem").AddComponent<UI.MPEventSystem>(); user.eventSystem.localUser = user;
        user.cameraRigController = new GameObject("CameraRig").AddComponent<CameraRigController>(); user.cameraRigController.localUserViewer = user;
        return user;
    }
    // A user goes with its event system (e.g. when the host resets the scene).
    internal static void Forget(LocalUser user) => users.Remove(user);
}
// Moves a rigid body (a drone) by its velocity each fixed step, with a little drag, as no physics engine does it here.
public partial class RigidbodyMotor : MonoBehaviour {
    void FixedUpdate() { var rb = GetComponent<Rigidbody>(); if (!rb) return; transform.position += rb.velocity * Time.fixedDeltaTime; rb.velocity *= Mathf.Max(0, 1 - 2 * Time.fixedDeltaTime); }
}
public partial class TeamFilter : MonoBehaviour { public TeamIndex teamIndex; }
public partial class HuntressTracker : MonoBehaviour { }
public partial class FootstepHandler : MonoBehaviour { }
}
namespace RoR2.CharacterAI {
// AI data only: no decisions are made here.
public partial class BaseAI : MonoBehaviour {
    public Target currentEnemy; public float enemyAttention;
    public partial class Target { public GameObject gameObject; public HurtBox bestHurtBox; }
    void Awake() => currentEnemy = new Target();
    void FixedUpdate() => enemyAttention = Mathf.Max(0, enemyAttention - Time.fixedDeltaTime);
}
public partial class AISkillDriver : MonoBehaviour { public SkillSlot skillSlot; }
}
namespace RoR2.Projectile {
public partial class ProjectileController : MonoBehaviour { public bool cannotBeDeleted; public TeamFilter teamFilter => GetComponent<TeamFilter>(); }
}
