// Stand-in for the engine's UI: RectTransform, Canvas, CanvasRenderer (UnityEngine), UnityEngine.Events and UnityEngine.UI.
// Rects follow the anchor/pivot/sizeDelta rules; dirty graphics fill a VertexHelper at willRenderCanvases time and keep the mesh.
using System;
using System.Collections.Generic;
using UnityEngine.UI;
namespace UnityEngine {
// localPosition (the engine's Transform) is the storage; anchoredPosition is read from and written into it.
// AddComponent<RectTransform>() and new GameObject(name, typeof(RectTransform)) make it the object's transform (Core.cs swaps it in).
public partial class RectTransform : Transform {
  public enum Axis { Horizontal, Vertical }
  public enum Edge { Left, Right, Top, Bottom }
  Vector2 aMin=new Vector2(.5f,.5f),aMax=new Vector2(.5f,.5f),piv=new Vector2(.5f,.5f),size=new Vector2(100,100);
  public Vector2 anchorMin { get=>aMin; set=>Edit(()=>aMin=value); }
  public Vector2 anchorMax { get=>aMax; set=>Edit(()=>aMax=value); }
  public Vector2 pivot { get=>piv; set=>Edit(()=>piv=value); }
  public Vector2 sizeDelta { get=>size; set=>Edit(()=>size=value); }
  Rect ParentRect=>parent is RectTransform p?p.rect:new Rect(0,0,0,0);
  // The point anchoredPosition is measured from: between the anchors, weighted by the pivot, in the parent's rect.
  Vector2 AnchorRef { get { var r=ParentRect; return new Vector2(r.xMin+r.width*Mathf.Lerp(aMin.x,aMax.x,piv.x),r.yMin+r.height*Mathf.Lerp(aMin.y,aMax.y,piv.y)); } }
  public Vector2 anchoredPosition {
    get { var l=localPosition; var a=AnchorRef; return new Vector2(l.x-a.x,l.y-a.y); }
    set { var a=AnchorRef; localPosition=new Vector3(a.x+value.x,a.y+value.y,localPosition.z); } }
  public Rect rect { get { var r=ParentRect; float w=r.width*(aMax.x-aMin.x)+size.x,h=r.height*(aMax.y-aMin.y)+size.y; return new Rect(-piv.x*w,-piv.y*h,w,h); } }
  public Vector2 offsetMin {
    get { var p=anchoredPosition; return new Vector2(p.x-size.x*piv.x,p.y-size.y*piv.y); }
    set { var o=offsetMin; float dx=value.x-o.x,dy=value.y-o.y; var p=anchoredPosition;
      Edit(()=>size=new Vector2(size.x-dx,size.y-dy),new Vector2(p.x+dx*(1-piv.x),p.y+dy*(1-piv.y))); } }
  public Vector2 offsetMax {
    get { var p=anchoredPosition; return new Vector2(p.x+size.x*(1-piv.x),p.y+size.y*(1-piv.y)); }
    set { var o=offsetMax; float dx=value.x-o.x,dy=value.y-o.y; var p=anchoredPosition;
      Edit(()=>size=new Vector2(size.x+dx,size.y+dy),new Vector2(p.x+dx*piv.x,p.y+dy*piv.y)); } }
  public void SetSizeWithCurrentAnchors(Axis axis,float value) { var r=ParentRect;
    if(axis==Axis.Horizontal)sizeDelta=new Vector2(value-r.width*(aMax.x-aMin.x),size.y); else sizeDelta=new Vector2(size.x,value-r.height*(aMax.y-aMin.y)); }
  public void SetInsetAndSizeFromParentEdge(Edge edge,float inset,float value) {
    bool y=edge==Edge.Top||edge==Edge.Bottom,end=edge==Edge.Top||edge==Edge.Right; float a=end?1:0,pv=y?piv.y:piv.x;
    float pos=end?-inset-value*(1-pv):inset+value*pv; var p=anchoredPosition;
    if(y)p.y=pos; else p.x=pos; Edit(()=>{ if(y){aMin.y=aMax.y=a;size.y=value;} else {aMin.x=aMax.x=a;size.x=value;} },p); }
  // Corners in world space: bottom left, top left, top right, bottom right.
  public void GetWorldCorners(Vector3[] corners) { var r=rect;
    corners[0]=TransformPoint(new Vector3(r.xMin,r.yMin,0));corners[1]=TransformPoint(new Vector3(r.xMin,r.yMax,0));
    corners[2]=TransformPoint(new Vector3(r.xMax,r.yMax,0));corners[3]=TransformPoint(new Vector3(r.xMax,r.yMin,0)); }
  // A rect change keeps every descendant's anchoredPosition (their localPositions follow the new parent rect, as the engine's
  // driven layout does) and dirties the graphics whose rect changed.
  void Edit(Action change,Vector2? moveTo=null) {
    var nodes=new List<(RectTransform t,Vector2 pos,Rect r)>(); Collect(this,nodes); change();
    foreach(var n in nodes){ n.t.anchoredPosition=n.t==this&&moveTo.HasValue?moveTo.Value:n.pos; var r=n.t.rect;
      if(!r.Equals(n.r))foreach(var g in n.t.GetComponents<Graphic>())g.SetVerticesDirty(); } }
  static void Collect(RectTransform t,List<(RectTransform,Vector2,Rect)> into) {
    into.Add((t,t.anchoredPosition,t.rect)); for(int i=0;i<t.childCount;i++)if(t.GetChild(i) is RectTransform c)Collect(c,into); }
}
public sealed partial class Canvas : Behaviour {
  public delegate void WillRenderCanvases();
  public static event WillRenderCanvases willRenderCanvases;
  // Called once per frame by EngineLoop.Frame after LateUpdate: subscribers, then pending layouts, then dirty graphics' meshes.
  // A throwing subscriber is logged and the others still run, as with the engine's other callbacks.
  internal static void RaiseWillRender() {
    if(willRenderCanvases!=null)foreach(WillRenderCanvases d in willRenderCanvases.GetInvocationList())try{d();}catch(Exception e){Debug.LogException(e);}
    LayoutRebuilder.RunPending(); Graphic.RebuildDirty(); }
}
public sealed partial class CanvasRenderer : Component {
  [NonSerialized] Mesh mesh;
  public void SetMesh(Mesh value) { mesh=value; }
  public Mesh GetMesh() => mesh;
}
}
namespace UnityEngine.Events {
public delegate void UnityAction();
public partial class UnityEvent {
  readonly List<UnityAction> calls=new List<UnityAction>();
  public void AddListener(UnityAction call) { calls.Add(call); }
  public void Invoke() { foreach(var c in calls.ToArray())c(); }
}
}
namespace UnityEngine.UI {
public partial class Graphic : MonoBehaviour {
  static readonly HashSet<Graphic> dirty=new HashSet<Graphic>(ReferenceEqualityComparer.Instance);
  static readonly VertexHelper helper=new VertexHelper();
  Color tint=Color.white;
  public bool raycastTarget=true;
  public Color color { get=>tint; set { if(tint==value)return; tint=value; SetVerticesDirty(); } }
  public RectTransform rectTransform=>transform as RectTransform;
  public CanvasRenderer canvasRenderer { get { var c=GetComponent<CanvasRenderer>(); return c?c:gameObject.AddComponent<CanvasRenderer>(); } }
  public void SetVerticesDirty() { dirty.Add(this); }
  public Rect GetPixelAdjustedRect() => rectTransform?rectTransform.rect:new Rect(0,0,0,0);
  void OnEnable() { SetVerticesDirty(); }
  // The plain graphic is one quad over its rect in its colour.
  protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); Quad(vh,GetPixelAdjustedRect(),color); }
  internal static void Quad(VertexHelper vh,Rect r,Color32 c) { int i=vh.currentVertCount;
    vh.AddVert(new Vector3(r.xMin,r.yMin),c,new Vector2(0,0));vh.AddVert(new Vector3(r.xMin,r.yMax),c,new Vector2(0,1));
    vh.AddVert(new Vector3(r.xMax,r.yMax),c,new Vector2(1,1));vh.AddVert(new Vector3(r.xMax,r.yMin),c,new Vector2(1,0));
    vh.AddTriangle(i,i+1,i+2);vh.AddTriangle(i+2,i+3,i); }
  // Builds the mesh of every dirty graphic that is live and active; inactive ones are dirtied again by OnEnable.
  internal static void RebuildDirty() {
    var list=new Graphic[dirty.Count]; dirty.CopyTo(list); dirty.Clear();
    foreach(var g in list){ if(!g||!g.isActiveAndEnabled)continue;
      helper.Clear(); try{g.OnPopulateMesh(helper);}catch(Exception e){Debug.LogException(e);continue;} var cr=g.canvasRenderer; var m=cr.GetMesh()??new Mesh{name=g.name};
      helper.FillMesh(m); cr.SetMesh(m); } }
}
public partial class MaskableGraphic : Graphic { }
public partial class Image : MaskableGraphic {
  Sprite art; bool keepAspect;
  public Sprite sprite { get=>art; set { if(art==value)return; art=value; SetVerticesDirty(); } }
  public bool preserveAspect { get=>keepAspect; set { if(keepAspect==value)return; keepAspect=value; SetVerticesDirty(); } }
  protected override void OnPopulateMesh(VertexHelper vh) {
    vh.Clear(); var r=GetPixelAdjustedRect();
    // Preserve aspect fits the sprite's shape inside the rect around the pivot, as the engine's simple image does.
    if(keepAspect&&art&&art.texture&&art.texture.height>0&&r.height>0) { float a=(float)art.texture.width/art.texture.height,pa=r.width/r.height; var pv=rectTransform.pivot;
      if(a>pa){float h=r.width/a;r=new Rect(r.x,r.y+(r.height-h)*pv.y,r.width,h);} else {float w=r.height*a;r=new Rect(r.x+(r.width-w)*pv.x,r.y,w,r.height);} }
    Quad(vh,r,color); }
}
public struct ColorBlock { public Color highlightedColor,pressedColor,disabledColor; }
public partial class Selectable : MonoBehaviour {
  public Graphic targetGraphic;
  public bool interactable=true;
  public ColorBlock colors=new ColorBlock{highlightedColor=new Color(.96f,.96f,.96f),pressedColor=new Color(.78f,.78f,.78f),disabledColor=new Color(.78f,.78f,.78f,.5f)};
}
public partial class Button : Selectable {
  public class ButtonClickedEvent : Events.UnityEvent { }
  public ButtonClickedEvent onClick=new ButtonClickedEvent();
}
public partial class LayoutElement : MonoBehaviour { public bool ignoreLayout; }
// Stacks the active, non-ignored child rects from the top edge down (bottom up when reversed), each keeping its height.
public partial class VerticalLayoutGroup : MonoBehaviour {
  float gap; public bool reverseArrangement;
  public float spacing { get=>gap; set { gap=value; LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); } }
  void OnEnable() { LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }
  internal void Arrange(RectTransform r) {
    var kids=new List<RectTransform>();
    for(int i=0;i<r.childCount;i++)if(r.GetChild(i) is RectTransform c&&c.gameObject.activeSelf){var e=c.GetComponent<LayoutElement>();if(!e||!e.ignoreLayout)kids.Add(c);}
    if(reverseArrangement)kids.Reverse(); float y=0;
    foreach(var c in kids){ float h=c.rect.height; c.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top,y,h); y+=h+gap; } }
}
public static partial class LayoutRebuilder {
  static readonly List<RectTransform> pending=new List<RectTransform>();
  public static void MarkLayoutForRebuild(RectTransform rect) { if(rect&&!pending.Contains(rect))pending.Add(rect); }
  public static void ForceRebuildLayoutImmediate(RectTransform rect) { if(!rect)return;
    var g=rect.GetComponent<VerticalLayoutGroup>(); if(g&&g.isActiveAndEnabled)g.Arrange(rect);
    for(int i=0;i<rect.childCount;i++)if(rect.GetChild(i) is RectTransform c)ForceRebuildLayoutImmediate(c); }
  internal static void RunPending() { var list=pending.ToArray(); pending.Clear(); foreach(var r in list)ForceRebuildLayoutImmediate(r); }
}
// Collects what a graphic's OnPopulateMesh adds; FillMesh hands it to the graphic's mesh.
public partial class VertexHelper {
  readonly List<Vector3> positions=new List<Vector3>(); readonly List<Color32> colors=new List<Color32>();
  readonly List<Vector2> uvs=new List<Vector2>(); readonly List<int> indices=new List<int>();
  public int currentVertCount=>positions.Count;
  public void Clear() { positions.Clear(); colors.Clear(); uvs.Clear(); indices.Clear(); }
  public void AddVert(Vector3 position,Color32 color,Vector2 uv0) { positions.Add(position); colors.Add(color); uvs.Add(uv0); }
  public void AddTriangle(int a,int b,int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
  public void FillMesh(Mesh mesh) {
    mesh.Clear(); mesh.vertices=positions.ToArray(); mesh.colors=colors.ConvertAll(c=>(Color)c).ToArray(); mesh.uv=uvs.ToArray(); mesh.triangles=indices.ToArray(); }
}
}
