// Stand-in for the game's (RoR2) bodies: CharacterBody, HealthComponent, damage, teams, buffs.
using System;
using UnityEngine;
namespace RoR2 {
public partial class CharacterBody : MonoBehaviour { }
public partial class HealthComponent : MonoBehaviour { }
public partial class DamageInfo { }
public partial class DamageReport { }
public partial class DamageDealtMessage { }
public partial class BuffDef : ScriptableObject { }
public partial class TemporaryVisualEffect : MonoBehaviour { }
}
