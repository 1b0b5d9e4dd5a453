/*
 * Turns binary mesh resources embedded in the assembly into skinned two-form character rigs and
 * installs them on a character model. Build calls Rig once per form. Rig reads bones and meshes
 * from the stream, builds the bone hierarchy and bind poses, and creates renderers whose materials
 * come from Material. Materials and meshes are cached in static dictionaries shared by every
 * build, so later models reuse the first objects made for a key. Build then hides the model's
 * original renderers, rewires its CharacterModel and skins, adds reactor lights, and hands every
 * form, bone and renderer to a new BastionAnimation.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using static RoR2.CharacterModel;

namespace IvoryBastion {
static class BastionModel {
  internal static readonly Color Blue=new(.16f,.58f,1f),White=new(.87f,.94f,1f),Black=new(.025f,.035f,.055f);
  /// <summary>
  /// Keyed by texture (or "plain") and name, so the first call's colour, glow and smoothness win:
  /// Material("Frame",Blue) followed by Material("Frame",White) returns the blue material both
  /// times.
  /// </summary>
  static readonly Dictionary<string,Material> materials=new();
  /// <summary>
  /// Keyed by asset and material name; once a mesh is cached, later Rig calls still read its record
  /// from the stream but discard the vertex data.
  /// </summary>
  static readonly Dictionary<string,Mesh> meshes=new();

  internal static Material Material(string name,Color color,float glow=0,float smooth=.3f,string texture=null){
    // With no texture, "Glass" becomes "plain:Glass"; with texture "mobile_surface" it becomes
    // "mobile_surface:Glass".
    string key=(texture ?? "plain")+":"+name;
    if(materials.TryGetValue(key,out Material m))return m;
    // Falls back to Unity's built-in Standard shader when the game shader is not found.
    var standard=Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard");
    m=new Material(standard){name="Ivory_"+name,color=color};
    m.EnableKeyword("DITHER");
    if(m.HasProperty("_Fade"))m.SetFloat("_Fade",1f);
    if(m.HasProperty("_FadeBias"))m.SetFloat("_FadeBias",0f);
    // An explicit texture wins; otherwise ceramic and alloy names get a repeating surface, and
    // every other name gets plain white.
    if(m.HasProperty("_MainTex"))
      m.SetTexture("_MainTex",texture!=null?BastionContent.Icon(texture).texture:
        name=="Ceramic"||name=="Porcelain"?Surface("ceramic_surface"):
        name=="Frame"||name=="Joint"||name=="Edge"?Surface("alloy_surface"):Texture2D.whiteTexture);
    // Clear the normal, splat and flow variants so shading follows the mesh normals.
    foreach(var y in new[]{"LIMBREMOVAL","FRESNEL_EMISSION","FLOWMAP","SPLATMAP","NORMALMAP","_NORMALMAP"})
      m.DisableKeyword(y);
    if(m.HasProperty("_NormalStrength"))m.SetFloat("_NormalStrength",0f);
    if(m.HasProperty("_LimbRemovalOn"))m.SetFloat("_LimbRemovalOn",0f);
    if(m.HasProperty("_RimStrength"))m.SetFloat("_RimStrength",.14f);
    if(m.HasProperty("_RimPower"))m.SetFloat("_RimPower",3f);
    if(m.HasProperty("_RimTint"))m.SetColor("_RimTint",new Color(.72f,.82f,1));
    // Reconstructed blocks carry their own emission surface; everything else emits uniformly.
    var emission=
      name=="Reconstructed"&&texture!=null?BastionContent.Icon(texture.Replace("_surface","_emission")).texture
        :Texture2D.whiteTexture;
    if(m.HasProperty("_EmTex"))m.SetTexture("_EmTex",emission);
    if(m.HasProperty("_EmissionMap"))m.SetTexture("_EmissionMap",emission);
    if(m.HasProperty("_EmColor"))m.SetColor("_EmColor",color);
    if(m.HasProperty("_EmPower"))m.SetFloat("_EmPower",glow);
    // The emission colour is scaled by glow, so the default glow of 0 gives no emission on this
    // path.
    if(m.HasProperty("_EmissionColor")){m.EnableKeyword("_EMISSION");m.SetColor("_EmissionColor",color*glow);}
    foreach(var n in new[]{"_Smoothness","_Glossiness"}) if(m.HasProperty(n))m.SetFloat(n,smooth);
    // Metal is chosen by suffix: "Glass" gets specular 0.5, names ending in "Edge" or "Joint" get
    // 0.32, and all others, such as "Frame", get 0.14.
    bool metallic=name.EndsWith("Edge")||name.EndsWith("Joint");
    float spec=name=="Glass"?.50f:metallic?.32f:.14f;
    if(m.HasProperty("_SpecularStrength"))m.SetFloat("_SpecularStrength",spec);
    if(m.HasProperty("_SpecularExponent"))m.SetFloat("_SpecularExponent",smooth>.5f?36:24);
    if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",metallic?.45f:.02f);
    materials[key]=m;
    return m;
  }

  static Texture2D Surface(string name) {
    var texture=BastionContent.Icon(name).texture;
    texture.wrapMode=TextureWrapMode.Repeat;
    texture.anisoLevel=4;
    return texture;
  }
  /// <summary>
  /// Projects each vertex onto the plane facing its dominant normal axis, with ties favouring z and
  /// then x, and repeats the texture three times per unit; a normal of (0,1,0) takes (x,z)*3.
  /// </summary>
  static Vector2[] SurfaceUV(Vector3[] vertices,Vector3[] normals){
    var uvs=new Vector2[vertices.Length];
    for(int i=0;i<uvs.Length;i++){
      var v=vertices[i];var n=normals[i];
      float ax=Mathf.Abs(n.x),ay=Mathf.Abs(n.y),az=Mathf.Abs(n.z);
      uvs[i]=(az>=ax&&az>=ay?new Vector2(v.x,v.y):ax>=ay?new Vector2(v.z,v.y):new Vector2(v.x,v.z))*3f;
    }
    return uvs;
  }
  static Vector3 V(BinaryReader r)=>new(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());

  // Returns the rig root.
  internal static Transform Rig(GameObject model,string asset,float scale,List<RendererInfo> infos,out Transform[] bones){
    // The rig starts at unit local scale so bone positions and bind poses are computed unscaled;
    // the form's scale is applied only at the end.
    var rig=new GameObject("Ivory_"+asset).transform;rig.SetParent(model.transform,false);
    // A missing resource throws FileNotFoundException carrying the asset name.
    using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("IvoryBastion.assets."+asset+".meshbin")
      ??throw new FileNotFoundException(asset))using(var r=new BinaryReader(stream)){
      string format=new(r.ReadChars(5));
      // BAST1 has no UVs and two bone weights per vertex, BAST2 adds UVs, and BAST3 adds four
      // weights and the detail-level path.
      bool detailed=format=="BAST3",hasUv=detailed||format=="BAST2";
      if(!hasUv&&format!="BAST1")throw new InvalidDataException(asset);
      int nbones=r.ReadInt32();bones=new Transform[nbones];
      var pos=new Vector3[nbones];var names=new string[nbones];
      // The trailing integer of each bone record is read only to keep the stream aligned.
      // Each bone starts under the rig at its rest pose, so a parent later in the list exists
      // before any bone is moved under it.
      for(int i=0;i<nbones;i++){names[i]=r.ReadString();pos[i]=V(r);r.ReadInt32();
        bones[i]=new GameObject(names[i]).transform;bones[i].SetParent(rig,false);
        bones[i].position=rig.TransformPoint(pos[i]);bones[i].rotation=rig.rotation;}
      // Parents are resolved by name, and a bone whose parent name is absent stays on the rig
      // root; reparenting keeps the world pose set above.
      for(int b=0;b<nbones;b++){
        string name=names[b],parent=BastionChoreography.Parent(name);
        int p=System.Array.IndexOf(names,parent);
        if(p>=0)bones[b].SetParent(bones[p],true);
      }
      // Bind poses are taken after parenting and before scaling; each maps rig-space rest vertices
      // into that bone's space.
      var bind=bones.Select(b=>b.worldToLocalMatrix*rig.localToWorldMatrix).ToArray();
      int nm=r.ReadInt32();var highDetailMeshes=new List<Mesh>();
      for(int mi=0;mi<nm;mi++){
        // Each mesh record holds material name, RGB, smoothness, glow, vertex and index counts,
        // the vertices, and then the indices.
        string mat=r.ReadString();var color=new Color(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
        float smooth=r.ReadSingle(),glow=r.ReadSingle();int nv=r.ReadInt32(),ni=r.ReadInt32();
        var verts=new Vector3[nv];var normals=new Vector3[nv];var uvs=hasUv?new Vector2[nv]:null;
        var weights=new BoneWeight[nv];var tris=new int[ni];
        for(int i=0;i<nv;i++){
          verts[i]=V(r);normals[i]=V(r);
          if(hasUv)uvs[i]=new(r.ReadSingle(),r.ReadSingle());
          int bone0=r.ReadInt32(),bone1=r.ReadInt32();
          if(detailed){int bone2=r.ReadInt32(),bone3=r.ReadInt32();
            weights[i]=new BoneWeight{boneIndex0=bone0,boneIndex1=bone1,boneIndex2=bone2,boneIndex3=bone3,
              weight0=r.ReadSingle(),weight1=r.ReadSingle(),weight2=r.ReadSingle(),weight3=r.ReadSingle()};}
          else {float w=r.ReadSingle();weights[i]=new BoneWeight{boneIndex0=bone0,boneIndex1=bone1,weight0=w,weight1=1-w};}
        }
        for(int i=0;i<ni;i++)tris[i]=r.ReadInt32();
        string meshKey=asset+":"+mat;
        if(!meshes.TryGetValue(meshKey,out Mesh mesh)){
          meshes[meshKey]=mesh=new Mesh{name="Ivory_"+asset+"_"+mat,
            indexFormat=UnityEngine.Rendering.IndexFormat.UInt32,vertices=verts,normals=normals,
            triangles=tris,boneWeights=weights,bindposes=bind};
          // Meshes without stored UVs get the projected surface UVs.
          mesh.uv=uvs??SurfaceUV(verts,normals);mesh.RecalculateTangents();mesh.RecalculateBounds();
        }
        // Siege meshes are passed to the camera fade on every build, including when the mesh came
        // from the cache.
        if(asset=="siege")BastionCameraFade.Prepare(mesh,verts,weights,bind);

        // Detail meshes get no renderer here; they are gathered for the detail-level block after
        // the loop.
        if(detailed){highDetailMeshes.Add(mesh);continue;}
        var go=new GameObject(mesh.name);go.transform.SetParent(rig,false);
        var s=go.AddComponent<SkinnedMeshRenderer>();s.sharedMesh=mesh;s.bones=bones;s.rootBone=bones[0];
        s.quality=SkinQuality.Bone2;
        // Bounds grow by 1.6 for siege, 1 for mobile and 0.3 otherwise, so culling still covers
        // poses beyond the rest shape.
        var bounds=mesh.bounds;bounds.Expand(asset=="siege"?1.6f:asset=="mobile"?1f:.3f);
        s.localBounds=bounds; // skinned pose exceeds rest
        // Surface textures are used only when the file carries UVs.
        s.updateWhenOffscreen=false;s.sharedMaterial=Material(mat,color,glow,smooth,hasUv?asset+"_surface":null);
        infos.Add(new RendererInfo{renderer=s,defaultMaterial=s.sharedMaterial,
          defaultShadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On,ignoreOverlays=false});
      }
      if(detailed) {
        // BAST3 files must hold exactly three detail meshes.
        if(highDetailMeshes.Count!=3)throw new InvalidDataException("Reconstructed Seraph requires three detail levels.");
        var reconstructedRoot=new GameObject("Ivory_"+asset+"_Reconstructed");
        reconstructedRoot.transform.SetParent(rig,false);
        var firstBounds=highDetailMeshes[0].bounds;
        // Every detail level shares the first level's bounds, expanded like the basic renderers.
        firstBounds.Expand(asset=="siege"?1.6f:1f);
        var reconstructed=Material("Reconstructed",Color.white,1.35f,.30f,asset+"_surface");
        foreach(var detailRenderer in BastionMeshDetail.Create(reconstructedRoot,highDetailMeshes.ToArray(),bones,reconstructed,firstBounds)) {
          infos.Add(new RendererInfo{renderer=detailRenderer,defaultMaterial=detailRenderer.sharedMaterial,
            defaultShadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On,ignoreOverlays=false});
        }
      }
      // Any unread bytes mean the layout did not match the format, so the asset is rejected.
      if(stream.Position!=stream.Length)throw new InvalidDataException("Trailing mesh data");
    }
    rig.localScale=Vector3.one*scale;return rig;
  }

  // Builds both forms under the model root; the siege form starts inactive.
  internal static void Build(GameObject model,CharacterBody owner=null) {
    // A model that already has BastionAnimation is left as it is, so repeated calls do not stack
    // rigs.
    if(model.GetComponent<BastionAnimation>())return;
    var source=model.GetComponentsInChildren<Renderer>(true);
    // The originals are only disabled, not destroyed; the list is kept for the animation
    // component.
    foreach(var r in source)r.enabled=false;
    foreach(var l in model.GetComponentsInChildren<UnityEngine.LODGroup>(true))
      l.enabled=false; // placeholder levels must not replace the reconstruction
    var infos=new List<RendererInfo>();
    var mobile=Rig(model,"mobile",.78f,infos,out var mobileBones);
    var siege=Rig(model,"siege",1.45f,infos,out var siegeBones);
    siege.gameObject.SetActive(false);
    // Renderer infos are split by which rig they sit under.
    var mobileInfos=infos.Where(i=>i.renderer.transform.IsChildOf(mobile)).ToArray();
    var siegeInfos=infos.Where(i=>i.renderer.transform.IsChildOf(siege)).ToArray();
    var cm=model.GetComponent<CharacterModel>();
    if(cm) {
      // CharacterModel only sees the mobile renderers; item displays are cleared and turned off.
      cm.baseRendererInfos=mobileInfos;cm.body=owner;cm.itemDisplayRuleSet=null;cm.DisableAllItemDisplays();
    }
    if(cm)model.AddComponent<BastionCameraFadeState>();
    // Replace the authored skins with one default skin covering both forms.
    var skinController=model.GetComponent<ModelSkinController>();
    if(skinController) {
      var defaultSkin=ScriptableObject.CreateInstance<SkinDef>();
      defaultSkin.name="IvoryDefault";defaultSkin.nameToken="BASTION_NAME";
      defaultSkin.icon=BastionContent.Portrait;defaultSkin.rootObject=model;
      defaultSkin.baseSkins=System.Array.Empty<SkinDef>();
      defaultSkin.skinDefParams=ScriptableObject.CreateInstance<SkinDefParams>();
      // The skin lists the renderers of both forms, unlike baseRendererInfos.
      defaultSkin.skinDefParams.rendererInfos=infos.ToArray();
      defaultSkin.skinDefParams.gameObjectActivations=System.Array.Empty<SkinDefParams.GameObjectActivation>();
      defaultSkin.skinDefParams.meshReplacements=System.Array.Empty<SkinDefParams.MeshReplacement>();
      skinController.skins=new[]{defaultSkin};
    }
    // Reactor lights: two on the mobile form, two on the siege form
    foreach(var (under,at,range) in new[]{(mobile,new Vector3(0,1.12f,.22f),1.6f),(mobile,new Vector3(0,.85f,-.34f),1.2f),
                                          (siege,new Vector3(0,.85f,1.4f),3f),(siege,new Vector3(0,1.25f,-.35f),2f)}){
      // Positions are in rig local space, so they are scaled with the form.
      var lg=new GameObject("Blue reactor light");lg.transform.SetParent(under,false);lg.transform.localPosition=at;
      var light=lg.AddComponent<Light>();light.type=LightType.Point;light.color=Blue;light.intensity=1.3f;
      light.range=range;light.shadows=LightShadows.None;
    }
    var anim=model.AddComponent<BastionAnimation>();
    // BastionAnimation receives everything it needs to switch between forms.
    anim.Owner=owner;anim.Mobile=mobile;anim.Siege=siege;anim.MobileBones=mobileBones;anim.SiegeBones=siegeBones;
    anim.Original=source;anim.MobileRenderers=mobileInfos;anim.SiegeRenderers=siegeInfos;
  }
}
}
