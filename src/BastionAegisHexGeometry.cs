/*
 * Builds a sphere shell made of hexagonal and pentagonal cells, and gives each vertex a color.
 * Build splits an icosahedron twice and takes its dual, so each sphere point becomes one cell
 * whose outline runs through the centroids of the triangles around it. Each cell gets three vertex
 * layers, tagged by Kinds as 0 fill, 1 border and 2 mark. Tint turns a vertex's kind and normal,
 * plus the view, age, impact and visibility, into a color.
 */
namespace IvoryBastion; using System; using System.Collections.Generic; using UnityEngine;
internal sealed class BastionAegisHexGeometry{
 internal Vector3[] Vertices;internal Vector3[] Normals;internal int[] Triangles;internal byte[] Kinds;internal int Hexagons;internal int Pentagons;
 internal static BastionAegisHexGeometry Build(){
  float phi=(1f+(float)Math.Sqrt(5d))*.5f;
  var points=new List<Vector3>{new Vector3(-1,phi,0),new Vector3(1,phi,0),new Vector3(-1,-phi,0),new Vector3(1,-phi,0),new Vector3(0,-1,phi),new Vector3(0,1,phi),new Vector3(0,-1,-phi),new Vector3(0,1,-phi),new Vector3(phi,0,-1),new Vector3(phi,0,1),new Vector3(-phi,0,-1),new Vector3(-phi,0,1)};
  for(int i=0;i<points.Count;i++)points[i]=points[i].normalized;
  var faces=new List<int[]>{new[]{0,11,5},new[]{0,5,1},new[]{0,1,7},new[]{0,7,10},new[]{0,10,11},new[]{1,5,9},new[]{5,11,4},new[]{11,10,2},new[]{10,7,6},new[]{7,1,8},new[]{3,9,4},new[]{3,4,2},new[]{3,2,6},new[]{3,6,8},new[]{3,8,9},new[]{4,9,5},new[]{2,4,11},new[]{6,2,10},new[]{8,6,7},new[]{9,8,1}};
  // Each pass splits every triangle into four, so 20 faces become 80 and then 320, while the 12
  // points become 42 and then 162.
  for(int pass=0;pass<2;pass++){
   var midpoints=new Dictionary<long,int>();
   // The smaller index goes in the high 32 bits, so edges a-b and b-a share one key and one new
   // point instead of making duplicates along the seam.
   int Midpoint(int from,int to){long key=(long)Math.Min(from,to)<<32|(uint)Math.Max(from,to);if(midpoints.TryGetValue(key,out int index))return index;index=points.Count;points.Add((points[from]+points[to]).normalized);midpoints[key]=index;return index;}
   var next=new List<int[]>();
   foreach(int[] face in faces){int a=face[0],b=face[1],c=face[2];int ab=Midpoint(a,b),bc=Midpoint(b,c),ca=Midpoint(c,a);next.Add(new[]{a,ab,ca});next.Add(new[]{b,bc,ab});next.Add(new[]{c,ca,bc});next.Add(new[]{ab,bc,ca});}
   faces=next;
  }
  var corners=new List<Vector3>[points.Count];for(int i=0;i<corners.Length;i++)corners[i]=new List<Vector3>();
  // Each point collects the centroids of the triangles touching it; the 12 icosahedron points
  // touch five and become pentagons, and the rest touch six and become hexagons.
  foreach(int[] face in faces){Vector3 centroid=(points[face[0]]+points[face[1]]+points[face[2]]).normalized;foreach(int v in face)corners[v].Add(centroid);}
  var vertices=new List<Vector3>();var normals=new List<Vector3>();var triangles=new List<int>();var kinds=new List<byte>();int hexagons=0,pentagons=0;
  int Add(Vector3 point,byte kind){int index=vertices.Count;vertices.Add(point);normals.Add(point.normalized);kinds.Add(kind);return index;}
  for(int p=0;p<points.Count;p++){
   // Near the poles the helper axis switches to right, so its cross product with the center never
   // gets close to zero.
   Vector3 center=points[p];Vector3 tangent=Vector3.Cross(Math.Abs(center.y)>.9f?Vector3.right:Vector3.up,center).normalized;Vector3 bitangent=Vector3.Cross(center,tangent);
   var ring=corners[p];ring.Sort((x,y)=>Math.Atan2(Vector3.Dot(x,bitangent),Vector3.Dot(x,tangent)).CompareTo(Math.Atan2(Vector3.Dot(y,bitangent),Vector3.Dot(y,tangent))));
   if(ring.Count==6)hexagons++;else if(ring.Count==5)pentagons++;
   int hub=Add(center,0);
   for(int k=0;k<ring.Count;k++){
    Vector3 c0=Vector3.Lerp(center,ring[k],.94f).normalized,c1=Vector3.Lerp(center,ring[(k+1)%ring.Count],.94f).normalized;
    int v0=Add(c0,0),v1=Add(c1,0);triangles.AddRange(new[]{hub,v0,v1});
    // The border quad runs between the shrunk corners and points 94% of the way out to them. It is
    // pushed out by 0.1% so it sits just above the fill layer instead of lying in the same plane.
    int edge=Add(c0*1.001f,1);Add(c1*1.001f,1);Add(Vector3.Lerp(center,c1,.94f).normalized*1.001f,1);Add(Vector3.Lerp(center,c0,.94f).normalized*1.001f,1);
    triangles.AddRange(new[]{edge,edge+1,edge+2,edge,edge+2,edge+3});
    Vector3 i0=Vector3.Lerp(center,c0,.82f).normalized,i1=Vector3.Lerp(center,c1,.82f).normalized,mid=Vector3.Lerp(i0,i1,.24f).normalized;
    int mark=Add(i0*1.002f,2);Add(mid*1.002f,2);Add(Vector3.Lerp(center,mid,.96f).normalized*1.002f,2);Add(Vector3.Lerp(center,i0,.96f).normalized*1.002f,2);
    triangles.AddRange(new[]{mark,mark+1,mark+2,mark,mark+2,mark+3});
   }
  }
  return new BastionAegisHexGeometry{Vertices=vertices.ToArray(),Normals=normals.ToArray(),Triangles=triangles.ToArray(),Kinds=kinds.ToArray(),Hexagons=hexagons,Pentagons=pentagons};
 }
 internal static Color Tint(byte kind,Vector3 normal,Vector3 view,float age,float impact,float visibility){
  // Rim grows toward the silhouette. Band is 1 where normal.y equals the sine sweep and drops to 0
  // at a distance of 0.12: for example, normal.y 0.5 with sweep 0.44 gives 0.5.
  float rim=(float)Math.Pow(1f-Math.Abs(Vector3.Dot(normal,view)),2.5);float sweep=(float)Math.Sin(age*1.7f-.8f);float band=Math.Max(0f,1f-Math.Abs(normal.y-sweep)/.12f);
  float alpha=kind==0?.009f+.021f*rim+.065f*impact+.005f*band:kind==1?.2f+.19f*rim+.36f*impact+.08f*band:.31f+.18f*rim+.34f*impact+.15f*band;
  Color color=kind==0?new Color(1f,.72f,.07f):kind==1?new Color(1f,.82f+.12f*impact,.12f+.52f*impact):new Color(1f,.91f+.08f*impact,.48f+.38f*impact);
  color.a=alpha*visibility;return color;
 }
}
