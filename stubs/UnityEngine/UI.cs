// Stand-in for the engine's UI (UnityEngine.UI, UnityEngine.Events, RectTransform) and TextMeshPro (TMPro).
// Graphics only hold what is set on them; OnPopulateMesh fills a VertexHelper when a graphic is dirty.
using System;
namespace UnityEngine {
public partial class RectTransform : Transform { }
}
namespace UnityEngine.Events {
public delegate void UnityAction();
}
namespace UnityEngine.UI {
public partial class Graphic : Behaviour { protected virtual void OnPopulateMesh(VertexHelper vh) { } }
public partial class MaskableGraphic : Graphic { }
public partial class Image : MaskableGraphic { }
public partial class Button : Behaviour { }
public partial class VerticalLayoutGroup : Behaviour { }
public partial class VertexHelper { }
}
namespace TMPro {
public partial class TMP_Text : UnityEngine.UI.MaskableGraphic { }
public partial class TMP_FontAsset : UnityEngine.ScriptableObject { }
}
