/*
 * Rebuilds the panel mesh from scratch on each UGUI rebuild: OnPopulateMesh clears the
 * VertexHelper and appends slanted quads and hexagonal rings sized from the RectTransform rect,
 * later shapes drawn over earlier ones. SetAccent recolours and marks the mesh dirty only when the
 * colour actually changes.
 */
namespace IvoryBastion;

// Angled UGUI chrome for the HUD, drawn as a single mesh.
public sealed class BastionChrome:UnityEngine.UI.MaskableGraphic
{
    internal UnityEngine.Color Accent=new(.2f,.6f,1f);
    internal bool Angled=true;
    internal void SetAccent(UnityEngine.Color color){if(Accent==color)return;Accent=color;SetVerticesDirty();}
    /// <summary>
    /// Bottom edge runs x..x+w-cut and top edge x+cut..x+w, so w=100, cut=14 spans 0..86 below and
    /// 14..100 above; cut 0 gives a plain rectangle, and the left and right colours make a
    /// horizontal gradient.
    /// </summary>
    static void Quad(UnityEngine.UI.VertexHelper m,float x,float y,float w,float h,float cut,UnityEngine.Color left,UnityEngine.Color right)
    {
        int i=m.currentVertCount;
        m.AddVert(new(x,y),left,UnityEngine.Vector2.zero);m.AddVert(new(x+w-cut,y),right,UnityEngine.Vector2.zero);
        m.AddVert(new(x+w,y+h),right,UnityEngine.Vector2.zero);m.AddVert(new(x+cut,y+h),left,UnityEngine.Vector2.zero);
        m.AddTriangle(i,i+1,i+2);m.AddTriangle(i,i+2,i+3);
    }
    /// <summary>
    /// Each of six passes adds a quad spanning 60° between radius and radius-stroke, forming a
    /// hexagonal outline rather than a filled hex.
    /// </summary>
    static void Hex(UnityEngine.UI.VertexHelper m,float x,float y,float radius,float stroke,UnityEngine.Color tint)
    {
        for(int a=0;a<6;a++)
        {
            float p=a*UnityEngine.Mathf.PI/3,q=(a+1)*UnityEngine.Mathf.PI/3;int i=m.currentVertCount;
            m.AddVert(new(x+UnityEngine.Mathf.Cos(p)*radius,y+UnityEngine.Mathf.Sin(p)*radius),tint,UnityEngine.Vector2.zero);
            m.AddVert(new(x+UnityEngine.Mathf.Cos(q)*radius,y+UnityEngine.Mathf.Sin(q)*radius),tint,UnityEngine.Vector2.zero);
            m.AddVert(new(x+UnityEngine.Mathf.Cos(q)*(radius-stroke),y+UnityEngine.Mathf.Sin(q)*(radius-stroke)),tint,UnityEngine.Vector2.zero);
            m.AddVert(new(x+UnityEngine.Mathf.Cos(p)*(radius-stroke),y+UnityEngine.Mathf.Sin(p)*(radius-stroke)),tint,UnityEngine.Vector2.zero);
            m.AddTriangle(i,i+1,i+2);m.AddTriangle(i,i+2,i+3);
        }
    }
    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper m)
    {
        m.Clear();var r=rectTransform.rect;float cut=Angled?14:0;
        Quad(m,r.xMin,r.yMin,r.width,r.height,cut,new(.72f,.83f,.94f,.8f),new(.21f,.37f,.57f,.8f));
        // Inset one unit inside the first quad, leaving a one-unit light border around the dark
        // fill.
        Quad(m,r.xMin+1,r.yMin+1,r.width-2,r.height-2,cut,new(.027f,.046f,.070f,.97f),new(.010f,.021f,.037f,.97f));
        Quad(m,r.xMin+cut+3,r.yMax-4,UnityEngine.Mathf.Min(92,r.width*.23f),3,2,new(.84f,.9f,.96f,.95f),new(.53f,.66f,.78f,.85f));
        Quad(m,r.xMin+cut+100,r.yMax-3,r.width-cut-114,2,0,Accent,new(Accent.r,Accent.g,Accent.b,.07f));
        Quad(m,r.xMin+cut+3,r.yMax-15,r.width-cut-20,10,0,new(Accent.r,Accent.g,Accent.b,.025f),new(Accent.r,Accent.g,Accent.b,0));
        // A fixed, low-alpha hexagonal matrix.
        for(int col=0;col<3;col++)for(int i=0;i<3;i++)Hex(m,r.xMin+24+col*13,r.yMin+24+i*15+(col%2)*7.5f,8,.7f,new(.36f,.65f,1,.045f));
        Hex(m,r.xMax-13,r.yMax-13,4.5f,.85f,new(.86f,.95f,1,.75f));
        Quad(m,r.xMin+6,r.yMin+12,1,r.height-31,0,new(.38f,.55f,.72f,.55f),new(.38f,.55f,.72f,.55f));
        Quad(m,r.xMax-7,r.yMin+cut+4,1,24,0,Accent,Accent);Quad(m,r.xMax-cut-31,r.yMin+4,24,1,0,Accent,Accent);
        for(int i=0;i<3;i++)Quad(m,r.xMin+cut+7+i*7,r.yMin+4,4,1,0,new(.53f,.66f,.78f,.6f),new(.53f,.66f,.78f,.6f));
    }
}
