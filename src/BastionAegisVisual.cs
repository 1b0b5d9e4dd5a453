/*
 * Draws a yellow hexagonal shell around the owner's body while the Aegis has charge, or while the
 * owner is sieged with defense time left. LateUpdate fades visibility, builds the mesh the first
 * time it is needed, and places and scales it around the inner shield or the body's core. It then
 * recolors every vertex each frame through Tint. Damage notifications for this object feed Impact,
 * which writes the hit direction into the next ripple slot.
 */
namespace IvoryBastion; using RoR2; using System; using UnityEngine; using UnityEngine.Rendering;
/// <summary>
/// hitTimes and hitAngles form a ring of three recent impacts; each slot stores, for every vertex,
/// the angle between its normal and the hit direction.
/// </summary>
public sealed class BastionAegisVisual:MonoBehaviour{BastionController owner;BastionShieldVisual innerShield;GameObject field;Mesh mesh;Material material;BastionAegisHexGeometry geometry;Color[] colors;float visibility,activated,impact;readonly float[] hitTimes={-99,-99,-99};readonly float[][] hitAngles=new float[3][];
 int nextHit;bool wasActive;
 void Start(){owner=GetComponent<BastionController>();innerShield=GetComponent<BastionShieldVisual>();}
 void OnEnable(){GlobalEventManager.onClientDamageNotified+=OnDamage;}
 void OnDisable(){GlobalEventManager.onClientDamageNotified-=OnDamage;}
 void OnDamage(DamageDealtMessage message){
  if(Application.isBatchMode)return;
  if(message.victim!=gameObject)return;
   // Ripples come only while sieged with defense time left and no Aegis charge. When the hit lands
   // within 0.1 of the center, the direction is taken from the attacker instead.
   if(message.damage<=0f||!owner||!owner.Alive||owner.AegisBarrier.Charge>0||!owner.Sieged||owner.Bank.DefenseTime<=0)return;
  if(!field)Build();Vector3 center=innerShield?innerShield.Center:owner.Body.corePosition;Vector3 d=message.position-center;if(d.sqrMagnitude<.01f&&message.attacker)d=message.attacker.transform.position-center;Impact(d);
 }
 internal void Impact(Vector3 direction){if(Application.isBatchMode)return;if(!owner)owner=GetComponent<BastionController>();if(!owner||!owner.Alive)return;if(!field)Build();direction=direction.sqrMagnitude>.001f?direction.normalized:Vector3.forward;int slot=nextHit++%hitTimes.Length;hitTimes[slot]=Time.time;for(int i=0;i<colors.Length;i++)hitAngles[slot][i]=Mathf.Acos(Mathf.Clamp(Vector3.Dot(geometry.Normals[i],direction),-1,1));}
 internal void Trigger() { activated=Time.time; impact=.65f; }
 void Build(){geometry=BastionAegisHexGeometry.Build();colors=new Color[geometry.Vertices.Length];for(int i=0;i<hitAngles.Length;i++)hitAngles[i]=new float[colors.Length];mesh=new Mesh{name="Seraph Aegis hexagonal outer shell",vertices=geometry.Vertices,normals=geometry.Normals,triangles=geometry.Triangles,colors=colors};mesh.MarkDynamic();mesh.RecalculateBounds();material=new Material(BastionFx.LineMaterial){name="Seraph yellow Aegis",renderQueue=3100};if(material.HasProperty("_Cull"))material.SetFloat("_Cull",(float)CullMode.Back);field=new GameObject("Seraph yellow hexagonal Aegis barrier");field.AddComponent<MeshFilter>().sharedMesh=mesh;MeshRenderer r=field.AddComponent<MeshRenderer>();r.sharedMaterial=material;r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;r.lightProbeUsage=LightProbeUsage.Off;r.reflectionProbeUsage=ReflectionProbeUsage.Off;}
 void LateUpdate(){
  if(Application.isBatchMode||!owner)return;
  // Trigger fires on the rising edge of active and restarts the reveal. Visibility fades in over
  // about 0.22 s and fades out over about 0.14 s.
  bool active=owner.Alive&&(owner.AegisBarrier.Charge>0||(owner.Sieged&&owner.Bank.DefenseTime>0));if(active&&!wasActive)Trigger();wasActive=active;visibility=Mathf.MoveTowards(visibility,active?1:0,Time.deltaTime*(active?4.5f:7));
  if(visibility<=0||!owner.Alive){if(field)field.SetActive(false);return;}
  // The field is not parented to this object, so its rotation is reset every frame to keep the
  // mesh normals lined up with world-space hit directions and the view.
  if(!field)Build();field.SetActive(true);impact=Mathf.MoveTowards(impact,0,Time.deltaTime*4);field.transform.position=innerShield?innerShield.Center:owner.Body.corePosition;field.transform.rotation=Quaternion.identity;float radius=(innerShield?innerShield.CurrentRadius:BastionShieldGeometry.SiegeRadius)+BastionShieldGeometry.FortificationGap;field.transform.localScale=Vector3.one*(radius*owner.Body.currentScale);
  Camera cam=Camera.main;Vector3 view=(cam?cam.transform.position-field.transform.position:-owner.Body.inputBank.aimDirection).normalized;float age=Time.time-activated;
  // The reveal climbs from the bottom: a vertex starts at age (y+1)*0.06 and finishes 1/6 s later,
  // so the top vertex at y=1 starts at 0.12 s.
  for(int i=0;i<colors.Length;i++){float reveal=Mathf.SmoothStep(0,1,(age-(geometry.Normals[i].y+1)*.06f)*6);float ripple=impact*.35f;for(int h=0;h<hitTimes.Length;h++)if(Time.time-hitTimes[h]<BastionShieldGeometry.RippleDuration)ripple+=BastionShieldGeometry.Ripple(hitAngles[h][i],Time.time-hitTimes[h],1f);colors[i]=BastionAegisHexGeometry.Tint(geometry.Kinds[i],geometry.Normals[i],view,age,Mathf.Clamp01(ripple),visibility*reveal);}mesh.colors=colors;
 }
 /// <summary>
 /// The mesh, the material and the unparented field are all created at runtime, so they are
 /// destroyed here.
 /// </summary>
 void OnDestroy(){if(mesh)Destroy(mesh);if(field)Destroy(field);if(material)Destroy(material);}
}
