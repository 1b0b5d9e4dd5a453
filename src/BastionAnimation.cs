/*
 * Poses a character built from two child rigs, Mobile and Siege, by procedural animation instead
 * of its original renderers. Cue records firing and transform events as timestamps and kick
 * values, and CancelTransform clears a transform in progress. Each LateUpdate turns those values,
 * plus motor velocity, yaw rate and aim pitch, into damped inputs and blends between the rigs by a
 * transform progress. It then asks BastionChoreography for bone targets and eases the bones toward
 * them. Muzzle, MissilePort and SkyfallPort give world spawn points, falling back to offsets from
 * carrier bones when named bones are absent; while the owner is dead the rigs tumble, shrink and
 * dim instead.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace IvoryBastion;

/// <summary>
/// The high execution order runs this LateUpdate after scripts with lower order values, so the
/// pose, scale and renderer toggles written here are applied last.
/// </summary>
[DefaultExecutionOrder(12000)]
public sealed class BastionAnimation : MonoBehaviour
{
    public CharacterBody Owner;
    public Transform Mobile,Siege;
    public Transform[] MobileBones,SiegeBones;
    public Renderer[] Original;
    public CharacterModel.RendererInfo[] MobileRenderers,SiegeRenderers;
    /// <summary>
    /// Rest positions and smoothed rotations are index-aligned with MobileBones and SiegeBones;
    /// Apply eases from these stored rotations rather than from whatever localRotation currently
    /// holds.
    /// </summary>
    private Vector3[] mobileRest,siegeRest;Quaternion[] mobilePose,siegePose;Light[] lights;Renderer[] emissive;
    /// <summary>
    /// A transformTime of -99 means no transform is running; the sign of transformSpan gives the
    /// direction (positive toward siege) and its magnitude the duration in seconds.
    /// </summary>
    float shootUntil,leftKick,rightKick,laserKick,missileKick,deathAge,transformTime=-99,transformSpan;
    float powerStarted=-99,salvoUntil,leftSkyfallKick,rightSkyfallKick;
    float aim,boost,forward,strafe,vertical,brake,turn,pitch,lastSpeed,lastYaw,defense,overdrive,nextDisplays,haloPhase;
    private readonly BastionPoseInput input=new();
    private readonly BastionPoseFrame mobileFrame=new();private readonly BastionPoseFrame siegeFrame=new();
    /// <summary>
    /// 72 slots cover every hatch index a + b*4 + c*24 for a &lt; 4, b &lt; 6, c &lt; 3; starting
    /// at -100 makes every hatch look long since fired.
    /// </summary>
    private readonly float[] hatchTimes=Enumerable.Repeat(-100f,72).ToArray(),hatchAges=new float[72];
    private readonly MaterialPropertyBlock properties=new();
    private void Start()
    {
        // Rest poses are captured once here; LateUpdate does nothing until this has run, since it
        // checks mobileRest for null first.
        mobileRest=MobileBones.Select(b=>b.localPosition).ToArray();siegeRest=SiegeBones.Select(b=>b.localPosition).ToArray();mobilePose=MobileBones.Select(b=>b.localRotation).ToArray();siegePose=SiegeBones.Select(b=>b.localRotation).ToArray();lights=GetComponentsInChildren<Light>(true);emissive=MobileRenderers.Concat(SiegeRenderers).Where(i=>i.renderer.name.EndsWith("_Blue")||i.renderer.name.EndsWith("_Core")||i.renderer.name.EndsWith("_Reconstructed")).Select(i=>i.renderer).ToArray();lastYaw=transform.eulerAngles.y;
    }
    internal Vector3 Muzzle(bool laser,int sequence)
    {
        // Even sequences fire from the left muzzle and odd ones from the right, so consecutive
        // shots alternate sides.
        var found=(laser?SiegeBones:MobileBones).FirstOrDefault(b=>b.name==(laser?"cannon_muzzle":sequence%2==0?"muzzle_l":"muzzle_r"));
        if(found)return found.position;
        if(laser)
        {
            var cannon=SiegeBones.FirstOrDefault(b=>b.name=="cannon");
            if(cannon)return cannon.TransformPoint(new Vector3(0,0,1.81f));
        }
        int sign=sequence%2==0?-1:1;
        Transform fore=MobileBones.FirstOrDefault(b=>b.name==(sign<0?"fore_l":"fore_r"));
        if(!fore)return transform.position;
        // The cannon bay is immediately below the fore armour shells; nozzles
        // must begin inside the bay, not float out of the exterior of the hull.
        return fore.TransformPoint(new Vector3(sign*0.023f,-0.251f,0.07f));
    }
    /// <summary>
    /// The sequence wraps every 72: sequence%4, (sequence/4)%6 and (sequence/24)%3 pick the hatch,
    /// and the same three values drive the fallback curve below. Named hatches are used only when
    /// the siege rig has a cannon_muzzle bone.
    /// </summary>
    internal Vector3 MissilePort(uint sequence)
    {
        if(SiegeBones.Any(b=>b.name=="cannon_muzzle"))
        {
            string portName=$"hatch_{sequence%4}_{(sequence/4)%6}_{(sequence/24)%3}";
            var port=SiegeBones.FirstOrDefault(b=>b.name==portName);
            if(port)return port.TransformPoint(new Vector3(0f,0f,0.04f));
        }
        // sequence%4 values 0 and 1 use the racks and 2 and 3 the shields, while parity picks the
        // side.
        bool shield=sequence%4>=2;
        int sign=sequence%2==0?-1:1;
        string name=(shield?"shield_":"rack_")+(sign<0?"l":"r");
        var carrier=SiegeBones.FirstOrDefault(b=>b.name==name);
        if(!carrier)return transform.position;
        float depth=shield?-0.59f:0.28f,inset=shield?-0.17f:0f,lift=shield?0.16f:0f;
        Vector3[] curve={new(sign*(0.79f+inset),0.46f,depth),new(sign*(1.16f+inset),0.85f,depth-0.04f),new(sign*(1.36f+inset),1.5f,depth-0.12f),new(sign*(1.2f+inset),2.18f+lift,depth-0.22f),new(sign*(0.97f+inset),2.59f+lift,depth-0.26f)};
        // Example, sequence 5: rack_r, row 1, column -1, so along = 1 + 1.6/6.9*2.4 ≈ 1.557,
        // giving segment 1 and t ≈ 0.557.
        int row=(int)(sequence/4%6),column=(int)(sequence/24%3)-1;
        float along=1+(row+0.6f)/6.9f*2.4f;
        // Capping the segment at 3 keeps p2 within the five curve points; p0 and p3 are clamped at
        // the ends.
        int segment=Mathf.Min(3,(int)along);float t=along-segment;
        Vector3 p0=curve[Mathf.Max(0,segment-1)],p1=curve[segment],p2=curve[segment+1],p3=curve[Mathf.Min(4,segment+2)];
        // Catmull-Rom interpolation between p1 and p2, so ports on neighbouring rows lie on one
        // smooth arc.
        Vector3 point=0.5f*(2f*p1+(-p0+p2)*t+(2f*p0-5f*p1+4f*p2-p3)*t*t+(-p0+3f*p1-3f*p2+p3)*t*t*t);
        point+=new Vector3(column*(row<4?0.145f:0.12f),0f,0.23f);
        return carrier.TransformPoint(point-new Vector3(sign*0.8f,0.47f,depth));
    }
    internal Vector3 SkyfallPort(int sequence)
    {
        string suffix=sequence%2==0?"l":"r";
        var port=SiegeBones.FirstOrDefault(b=>b.name=="skyfall_muzzle_"+suffix);
        return port?port.position:
            Siege.TransformPoint(new Vector3(sequence%2==0?-.78f:.78f,2.6f,-1.94f));
    }
    internal void Cue(BastionFxKind kind,float value=0,Vector3 source=default,uint id=0)
    {
        if(kind==BastionFxKind.Pistol)
        {
            // Pistol cues whose source is more than 5 units from the owner's core are ignored.
            if(Owner&&(source-Owner.corePosition).sqrMagnitude>25f)return;
            shootUntil=Time.time+.28f;
            // Whichever muzzle is nearer to the projectile source decides which arm recoils.
            if((Muzzle(false,0)-source).sqrMagnitude<(Muzzle(false,1)-source).sqrMagnitude)leftKick=1;else rightKick=1;
        }
        if(kind==BastionFxKind.Laser)
        {
            laserKick=1;
            shootUntil=Time.time+.5f;
        }
        if(kind==BastionFxKind.Missile||kind==BastionFxKind.HeavyMissile)
        {
            missileKick=1;
            int hatch=0;float best=float.PositiveInfinity;
            // The nearest hatch bone is decoded back to its slot from the digits at name positions
            // 6, 8 and 10, the inverse of MissilePort's naming; with no hatch bones, slot 0 is
            // stamped.
            foreach(var port in SiegeBones)if(port.name.StartsWith("hatch_")&&(port.position-source).sqrMagnitude<best)
            {best=(port.position-source).sqrMagnitude;hatch=port.name[6]-'0'+(port.name[8]-'0')*4+(port.name[10]-'0')*24;}
            hatchTimes[hatch]=Time.time;
        }
        if(kind==BastionFxKind.SiegeWarhead)
        {
            missileKick=.8f;
            if((SkyfallPort(0)-source).sqrMagnitude<(SkyfallPort(1)-source).sqrMagnitude)leftSkyfallKick=1;else rightSkyfallKick=1;
        }
        if(kind==BastionFxKind.Saturation)
            salvoUntil=Time.time+4.5f;
        if(kind==BastionFxKind.Redline)
            powerStarted=Time.time;
        // A value of 0 means the default 0.8 s span; callers pass a negative value to animate back
        // toward mobile.
        if(kind==BastionFxKind.Transform){transformTime=Time.time;transformSpan=value==0?.8f:value;}
    }
    /// <summary>
    /// With a span of 0 the animating test in LateUpdate fails, so the pose snaps to the
    /// controller's current sieged state.
    /// </summary>
    internal void CancelTransform(){transformTime=-99;transformSpan=0;}
    /// <summary>
    /// Exponential smoothing that does not depend on frame rate: at rate 20 and dt 0.05, 1 - e^-1 ≈
    /// 63% of the gap is closed.
    /// </summary>
    static float Damp(float a,float b,float rate,float dt)=>Mathf.Lerp(a,b,1-Mathf.Exp(-rate*dt));
    static Vector3 U(System.Numerics.Vector3 v)=>new(v.X,v.Y,v.Z);
    private void Apply(Transform[] bones,Vector3[] rest,Quaternion[] previous,BastionPoseFrame frame,float dt)
    {
        for(int i=0;i<bones.Length;i++)if(frame.Bones.TryGetValue(bones[i].name,out var q))
        {
            string n=bones[i].name;
            // Smoothing rate chosen by bone-name prefix, so hatches snap quickly while legs and
            // boots settle slowly.
            float rate=n.StartsWith("hatch_")?32:n.StartsWith("wing_")||n.StartsWith("vane_")?14:n.StartsWith("leg_")||n.StartsWith("boot_")?11:n=="torso"?16:24;
            var target=Quaternion.Euler(U(q.Rotation));previous[i]=Quaternion.Slerp(previous[i],target,1-Mathf.Exp(-rate*dt));bones[i].localRotation=previous[i];
            bones[i].localPosition=Vector3.Lerp(bones[i].localPosition,rest[i]+U(q.Offset),1-Mathf.Exp(-rate*dt));
        }
    }
    private void LateUpdate()
    {
        // Capping dt at 0.05 keeps a frame hitch from jumping every damped value at once.
        if(mobileRest is null)return;float dt=Mathf.Min(.05f,Time.deltaTime);
        foreach(var r in Original)if(r)r.enabled=false;
        // Item displays are suppressed every half second of unscaled time, so displays that
        // reappear stay hidden.
        if(Time.unscaledTime>=nextDisplays)
        {
            nextDisplays=Time.unscaledTime+.5f;
            var model=GetComponent<CharacterModel>();
            if(model){model.itemDisplayRuleSet=null;model.DisableAllItemDisplays();}
            foreach(var display in GetComponentsInChildren<ItemDisplay>(true))if(display.gameObject.activeSelf)display.gameObject.SetActive(false);
        }
        // While dead, lights fade over 0.6 s and both rigs shrink to nothing between 0.6 and 1.6
        // s; the return skips normal posing.
        if(Owner&&Owner.healthComponent&&!Owner.healthComponent.alive)
        {
            deathAge+=dt;
            foreach(var light in lights)if(light)light.intensity=Mathf.Max(0,1.2f-deathAge*2);
            float scalesRemain=1-Mathf.Clamp01((deathAge-.6f)/1.0f);
            Mobile.localRotation=Quaternion.Euler(15+deathAge*35,0,deathAge*20);
            Mobile.localScale=Vector3.one*.78f*scalesRemain;
            Siege.localScale=Vector3.one*1.45f*scalesRemain;return;
        }
        // The first living frame after a death clears the death state, transform and kicks, and
        // restores the rig rotations.
        if(deathAge>0){deathAge=0;powerStarted=-99;transformTime=-99;transformSpan=0;leftKick=rightKick=laserKick=missileKick=leftSkyfallKick=rightSkyfallKick=0;Mobile.localRotation=Siege.localRotation=Quaternion.identity;}
        var c=Owner?Owner.GetComponent<BastionController>():null;bool sieged=c&&c.Sieged;float now=Time.time;
        // Posing keeps animating past the span while the controller is still deploying toward the
        // same target as the span's sign.
        bool animating=transformSpan!=0&&(now-transformTime<Mathf.Abs(transformSpan)||c&&c.Deploying&&c.TransformTargetSiege==transformSpan>0);
        // Example: span -0.8, 0.2 s in, gives 0.25, reversed to t = 0.75.
        float t=animating?Mathf.Clamp01((now-transformTime)/Mathf.Abs(transformSpan)):sieged?1:0;if(animating&&transformSpan<0)t=1-t;
        // Between t 0.015 and 0.87 both rigs are active, so they overlap during the swap.
        Mobile.gameObject.SetActive(t<.87f);Siege.gameObject.SetActive(t>.015f);
        BastionVisualSizing.SetRenderers(GetComponent<CharacterModel>(),t >= .5f ? SiegeRenderers : MobileRenderers);
        var v=Owner&&Owner.characterMotor?Owner.characterMotor.velocity:Vector3.zero;var local=transform.InverseTransformDirection(v);float speed=v.magnitude;
        float yaw=transform.eulerAngles.y;float yawVelocity=Mathf.DeltaAngle(lastYaw,yaw)/Mathf.Max(.001f,dt);lastYaw=yaw;
        forward=Damp(forward,Mathf.Clamp(local.z/14,-1,1),7,dt);strafe=Damp(strafe,Mathf.Clamp(local.x/14,-1,1),7,dt);vertical=Damp(vertical,Mathf.Clamp(local.y/14,-1,1),6,dt);
        // Deceleration is normalised by 55 units/s²; brake rises at rate 14 and falls at 4.5, so
        // it spikes fast and releases slowly.
        float decel=Mathf.Clamp01((lastSpeed-speed)/Mathf.Max(.001f,dt)/55);brake=Damp(brake,decel,decel>brake?14:4.5f,dt);lastSpeed=speed;turn=Damp(turn,Mathf.Clamp(yawVelocity/180,-1,1),6,dt);
        aim=Damp(aim,now<shootUntil?1:0,18,dt);boost=Damp(boost,c&&c.Boosting?1:0,10,dt);
        defense=Damp(defense,c&&c.Bank.DefenseTime>0?1:0,8,dt);
        overdrive=Damp(overdrive,c&&c.Bank.RedlineTime>0?1:0,8,dt);
        leftKick=Damp(leftKick,0,20,dt);rightKick=Damp(rightKick,0,20,dt);laserKick=Damp(laserKick,0,6,dt);missileKick=Damp(missileKick,0,12,dt);leftSkyfallKick=Damp(leftSkyfallKick,0,14,dt);rightSkyfallKick=Damp(rightSkyfallKick,0,14,dt);
        input.LeftSkyfallKick=leftSkyfallKick;input.RightSkyfallKick=rightSkyfallKick;input.PowerAge=now-powerStarted;
        input.Time=now;input.Forward=forward;input.Strafe=strafe;input.Vertical=vertical;input.Brake=brake;input.Turn=turn;input.Aim=aim;input.Boost=boost;input.Defense=defense;input.Overdrive=overdrive;input.Unfold=t;
        // Pitch comes from the aim direction's vertical component; aiming up with y = 0.5 gives
        // -30 degrees.
        float targetPitch=Owner&&Owner.inputBank?-Mathf.Asin(Mathf.Clamp(Owner.inputBank.aimDirection.y,-1,1))*Mathf.Rad2Deg:0;
        // Salvo stays at 1 until the final third of a second before salvoUntil, then falls
        // linearly to 0.
        pitch=Damp(pitch,targetPitch,20,dt);input.Pitch=pitch;input.LeftKick=leftKick;input.RightKick=rightKick;input.LaserKick=laserKick;input.MissileKick=missileKick;input.Salvo=Mathf.Clamp01((salvoUntil-now)*3);
        haloPhase=Mathf.Repeat(haloPhase+dt*(4+defense*6+input.Salvo*4),360);input.HaloPhase=haloPhase;
        for(int i=0;i<hatchTimes.Length;i++)hatchAges[i]=now-hatchTimes[i];input.HatchAges=hatchAges;
        // The mobile root eases toward its frame, while the siege root below is set directly each
        // frame.
        if(Mobile.gameObject.activeSelf){BastionChoreography.Mobile(input,mobileFrame);float k=1-Mathf.Exp(-12*dt);Mobile.localPosition=Vector3.Lerp(Mobile.localPosition,U(mobileFrame.Offset),k);Mobile.localRotation=Quaternion.Slerp(Mobile.localRotation,Quaternion.Euler(U(mobileFrame.Rotation)),k);Mobile.localScale=Vector3.one*.78f*mobileFrame.Scale;Apply(MobileBones,mobileRest,mobilePose,mobileFrame,dt);}
        if(Siege.gameObject.activeSelf){BastionChoreography.Siege(input,siegeFrame);Siege.localPosition=U(siegeFrame.Offset);Siege.localRotation=Quaternion.identity;Siege.localScale=Vector3.one*1.45f*siegeFrame.Scale;Apply(SiegeBones,siegeRest,siegePose,siegeFrame,dt);}
        // Power sums resting brightness with boost, defence, overdrive, laser kick and the charge
        // and release of a Redline cue.
        float power=1+boost*.18f+defense*.12f+overdrive*.18f+laserKick*.25f+BastionChoreography.PowerCharge(input.PowerAge)*.65f+BastionChoreography.PowerRelease(input.PowerAge)*.8f;
        foreach(var light in lights)if(light)light.intensity=1.1f*power;
        // A shared property block sets _EmPower per renderer, with _Core renderers driven harder
        // than the others.
        foreach(var renderer in emissive)if(renderer){renderer.GetPropertyBlock(properties);properties.SetFloat("_EmPower",(renderer.name.EndsWith("_Core")?2.1f:1.35f)*power);renderer.SetPropertyBlock(properties);}
    }
}
