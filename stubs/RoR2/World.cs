// Stand-in for the game's (RoR2, RoR2.UI) run, camera, model and HUD.
using System;
using UnityEngine;
namespace RoR2 {
public partial class Run : MonoBehaviour { }
public partial class CharacterModel : MonoBehaviour { public partial struct RendererInfo { } }
public partial class CameraRigController : MonoBehaviour { }
public partial class CameraTargetParams : MonoBehaviour { public partial struct CameraParamsOverrideHandle { } }
public partial class Indicator { }
}
namespace RoR2.UI {
public partial class HUD : MonoBehaviour { }
public partial class HealthBar : MonoBehaviour { }
public partial class MPEventSystem : MonoBehaviour { }
}
