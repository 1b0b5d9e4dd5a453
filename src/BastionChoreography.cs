/*
 * Turns a BastionPoseInput into per-bone poses on a BastionPoseFrame for two modes. Mobile is a
 * flying stance driven by stick, boost, brake, aim and power timing, and Siege is a deployed
 * stance whose parts open in staggered windows of Unfold. Both build every value from Stage, a
 * clamped smoothstep, and from Sin of Time, and keep no state between calls. Parent gives the
 * hierarchy those bone names hang from, with root at the top.
 */
namespace IvoryBastion; internal static class BastionChoreography

{
    static System.Numerics.Vector3 V(float x, float y, float z) => new(x, y, z);
    static float Clamp(float x, float a=0, float b=1) => System.Math.Max(a, System.Math.Min(b,x));
    static float Sin(float x) => (float)System.Math.Sin(x);
    /// <summary>
    /// Smoothstep: (t-a)/(b-a) is clamped to 0..1 and eased as u²(3-2u), giving 0 at or before a
    /// and 1 at or after b; t halfway gives 0.5.
    /// </summary>
    internal static float Stage(float t,float a,float b) { float u=Clamp((t-a)/(b-a)); return u*u*(3-2*u); }
    /// <summary>
    /// Zero for negative age or age of 0.72 and over; otherwise it reaches 1 by 0.065, holds, then
    /// eases out between 0.24 and 0.72, so age 0.1 gives 1·(1-0)=1.
    /// </summary>
    internal static float Hatch(float age) => age < 0 || age >= 0.72f ? 0 : Stage(age,0,0.065f)*(1-Stage(age,0.24f,0.72f));
    /// <summary>
    /// Charge rises over 0..0.22 and is gone by 0.5, while release starts at 0.24 and fades between
    /// 0.64 and 1.25, so the two overlap only within 0.24..0.5.
    /// </summary>
    internal static float PowerCharge(float age)=>Stage(age,0,0.22f)*(1-Stage(age,0.24f,0.5f));
    internal static float PowerRelease(float age)=>Stage(age,0.24f,0.42f)*(1-Stage(age,0.64f,1.25f));

    internal static void Mobile(BastionPoseInput p, BastionPoseFrame f)
    {
        // speed is the stick length capped at 1, so a diagonal F=S=1 gives 1, not 1.41.
        float F=Clamp(p.Forward,-1,1),S=Clamp(p.Strafe,-1,1),U=Clamp(p.Vertical,-1,1),boost=Clamp(p.Boost),brake=Clamp(p.Brake),aim=Clamp(p.Aim),turn=Clamp(p.Turn,-1,1),unfold=Clamp(p.Unfold),phase=Sin(p.Time*1.65f),speed=Clamp((float)System.Math.Sqrt(F*F+S*S));
        float rise=System.Math.Max(0,U),fall=System.Math.Max(0,-U);
        float charge=PowerCharge(p.PowerAge),release=PowerRelease(p.PowerAge),ground=1-aim;
        // Angles in degrees, clamped before unfold and aim damp them: S=1, boost=1, turn=1 gives
        // -29-13=-42, clamped to -36, and full unfold keeps 45% of that.
        float roll=Clamp(-S*(23+boost*6)-turn*13,-36,36)*(1-unfold*.55f)*(1-aim*.12f);
        float pitch=Clamp(F*(25+boost*9)-brake*21-rise*7+fall*7-charge*3-release*6,-29,40)*(1-unfold*.55f)*(1-aim*.3f);
        float look=Clamp(p.Pitch,-65,65),sway=-S*5-turn*4;
        float body=-pitch*.24f+look*.14f*aim+charge*7-release*7,balance=-roll*.32f+phase*.45f*(1-speed);
        float torsoPitch=pitch+body,torsoRoll=roll+balance;
        f.Scale=1-.12f*unfold;f.Rotation=V(pitch,0,roll);
        // degree converts degrees to radians; cq shrinks with Scale, and the cq terms of Offset
        // vanish at zero pitch and roll because sin 0 = 0 and 1-cos0·cos0 = 0.
        float degree=1/57.2957795f,a=pitch*degree,o=roll*degree,cq=0.93f*f.Scale;
        f.Offset=V(-S*.025f+Sin(o)*cq,.075f+phase*.013f*(1-speed*.65f)-unfold*.07f+release*.025f+cq*(1-(float)System.Math.Cos(a)*(float)System.Math.Cos(o)),-Sin(a)*(float)System.Math.Cos(o)*cq);
        f.Set("root",V(0,sway,0),System.Numerics.Vector3.Zero);
        f.Set("torso",V(body,-sway*.65f,balance),System.Numerics.Vector3.Zero);
        // Subtracting most of torso pitch and roll keeps the head nearer level than the body.
        f.Set("head",V(Clamp(p.Pitch,-65,65)*.64f-torsoPitch*.83f-release*3,sway*-.35f,-torsoRoll*.65f),System.Numerics.Vector3.Zero);
        for(int pair=0;pair<2;pair++)
        {
            // Pass 0 is left with sideSign -1 and pass 1 right with +1; multiplying y and z terms
            // by sideSign mirrors them.
            string side=pair==0?"l":"r";float sideSign=pair==0?-1:1,kick=pair==0?p.LeftKick:p.RightKick,sinkick=Sin(p.Time*1.65f+sideSign*.75f);
            // With no strafe or turn, fore is 0.38 on the left and 0.62 on the right; strafe
            // shifts it, clamped to 0..1.
            float fore=Clamp(.5f+sideSign*(.12f+S*.45f+turn*.2f),0,1),step=brake*22+System.Math.Abs(S)*7,swing=sinkick*(1-speed)*1.7f;
            f.Set("arm_"+side,V(-6-aim*35+look*.55f*aim-torsoPitch*.6f*aim-kick*5+ground*(F*7+boost*9-charge*15-release*19),sideSign*(-5+aim*4)-sway*.12f,sideSign*(-4-brake*12-aim*16+ground*(release*33-charge*6))-torsoRoll*.24f*aim),V(0,0,-kick*.012f));
            f.Set("fore_"+side,V(-8-aim*16+look*.4f*aim-torsoPitch*.4f*aim-kick*8-ground*(charge*21+release*8+brake*9),0,-sideSign*aim*4),System.Numerics.Vector3.Zero);
            f.Set("hand_"+side,V(-aim*7+kick*6-release*7*ground,0,sideSign*3),System.Numerics.Vector3.Zero);
            float extend=fore*(7+speed*13+boost*9)+rise*(9+fore*8);
            // extend pulls the hip negative and adds to the knee, so one value drives both joints;
            // they are clamped to -49..12 and 5..62 below.
            float hip=-6-extend-F*5-brake*(21+fore*7)+fall*10+swing-unfold*18;
            float knee=10+extend*(1.15f+boost*.22f)+boost*speed*10+brake*(17-fore*3)-fall*6-swing+unfold*12;
            f.Set("leg_"+side,V(Clamp(hip,-49,12),-S*6+sideSign*(2+speed*2),sideSign*(4+System.Math.Abs(S)*5+brake*4)+S*3),System.Numerics.Vector3.Zero);
            f.Set("boot_"+side,V(Clamp(knee,5,62),sideSign*2,sideSign*(1+brake*2)),System.Numerics.Vector3.Zero);
            f.Set("wing_"+side,V(F*7-U*10+brake*6,sideSign*(11+boost*17+p.Overdrive*5+step+unfold*25-charge*11+release*14),sideSign*(-6+S*sideSign*11+phase*.5f-unfold*16-release*23+charge*7)-turn*4),System.Numerics.Vector3.Zero);
            f.Set("vane_"+side,V(-F*9+U*12-brake*11,sideSign*(-7+boost*19+brake*25+unfold*26-charge*12+release*16),sideSign*(4+S*sideSign*8+Sin(p.Time*1.65f+.65f)*.65f+boost*6+release*23)-turn*6),System.Numerics.Vector3.Zero);
        }
    }

    internal static void Siege(BastionPoseInput p,BastionPoseFrame f)
    {
        // Overlapping windows of u: pod over 0..0.4, shield over 0.18..0.76, guns over 0.32..0.87,
        // so at u=0.5 the pod is full while guns are near 0.25.
        float u=Clamp(p.Unfold),pod=Stage(u,0,.4f),guns=Stage(u,.32f,.87f),shield=Stage(u,.18f,.76f),salvo=Clamp(p.Salvo),defense=Clamp(p.Defense);
        f.Scale=.3f+.7f*pod;f.Rotation=System.Numerics.Vector3.Zero;f.Offset=V(0,-.04f*(1-pod),0);
        f.Set("root",System.Numerics.Vector3.Zero,System.Numerics.Vector3.Zero);
        float couple=-.5f*(1-shield);
        f.Set("throne",System.Numerics.Vector3.Zero,V(0,couple,0));
        f.Set("torso",V(-p.LaserKick*3+defense*2-salvo,0,Sin(p.Time*1.2f)*.12f),V(0,couple,-p.LaserKick*.012f));
        f.Set("head",V(Clamp(p.Pitch,-40,50)*.35f+p.LaserKick*2-defense*3,Sin(p.Time*.31f)*1.2f,0),System.Numerics.Vector3.Zero);
        f.Set("cannon",V(Clamp(p.Pitch,-40,50),0,0),V(0,-.1f*(1-guns),-.55f*(1-guns)-p.LaserKick*.24f));
        f.Set("halo",V(0,0,p.HaloPhase),V(0,-.62f*(1-Stage(u,.18f,.84f)),0));f.Set("radar",V(0,Sin(p.Time*.45f)*24,0),System.Numerics.Vector3.Zero);
        for(int side=0;side<2;side++)
        {
            // The right side's windows start and end 0.025 later than the left's, so the sides
            // open out of step.
            string z=side==0?"l":"r";float s=side==0?-1:1,bank=Stage(u,.12f+side*.025f,.72f+side*.025f),panel=Stage(u,.29f+side*.025f,.96f+side*.025f);
            f.Set("rack_"+z,V(-68*(1-bank)+Clamp(p.Pitch*.16f,-10,10)-p.MissileKick*1.5f,s*(1-bank)*37,s*defense*2.5f),V(-s*.5f*(1-bank),-.3f*(1-bank),-.2f*(1-bank)-p.MissileKick*.038f));
            f.Set("shield_"+z,V(-59*(1-panel),s*(1-panel)*45,s*defense*3.5f),V(-s*.6f*(1-panel),-.3f*(1-panel),.2f*(1-panel)));
            f.Set("arm_"+z,V(-salvo*10+defense*7-p.LaserKick*3,0,s*(-salvo*6+defense*4)),System.Numerics.Vector3.Zero);
            f.Set("fore_"+z,V(salvo*11-defense*9,0,s*defense*3),System.Numerics.Vector3.Zero);
            f.Set("hand_"+z,V(-defense*4,0,s*(Sin(p.Time*1.2f+side)*.6f+salvo*5)),System.Numerics.Vector3.Zero);
            float kick=side==0?p.LeftSkyfallKick:p.RightSkyfallKick;
            f.Set("skyfall_"+z,System.Numerics.Vector3.Zero,V(0,-kick*.035f,0));
        }
        // Six anchors at 30°, 90°, ... 330°, each window 0.025 later than the previous; the
        // (1-c)*38 spread is gone once its stage completes.
        for(int a=0;a<6;a++){float t=(a+.5f)*3.1415927f/3,c=Stage(u,.025f*a,.4f+.025f*a);f.Set("anchor_"+a,V((1-c)*38*(float)System.Math.Cos(t),0,-(1-c)*38*Sin(t)),V(0,.035f*(1-c),0));}
        for(int a=0;a<4;a++){float t=(a+.5f)*3.1415927f/2,kick=Clamp(p.LaserKick*1.4f+salvo*.35f);f.Set("vent_"+a,V(kick*Sin(t)*13,-kick*(float)System.Math.Cos(t)*13,0),V(kick*(float)System.Math.Cos(t)*.045f,kick*Sin(t)*.045f,0));}
        // Hatches form a 4 x 6 x 3 grid, indexed bay-first.
        for(int by=0;by<4;by++)for(int row=0;row<6;row++)for(int deep=0;deep<3;deep++){
            // index covers 0..71; a null or short HatchAges leaves the rest at 0. Even bays swing
            // negative, odd bays positive, up to 86.
            int index=by+row*4+deep*24;float hatch=p.HatchAges!=null&&index<p.HatchAges.Length?Hatch(p.HatchAges[index]):0;
            f.Set("hatch_"+by+"_"+row+"_"+deep,V(0,(by%2==0?-1:1)*hatch*86,0),System.Numerics.Vector3.Zero);
        }
    }
    /// <summary>
    /// Prefixes are tested in order, any unmatched name falls back to root, and only root gets
    /// null. A hatch's bay digit picks its parent: name[6]-48 turns '0'..'3' into 0..3, so
    /// hatch_2_5_1 goes under shield_l. tip_ strips the prefix (tip_wing_l gives wing_l) and
    /// skyfall_muzzle_ takes its side from the last character.
    /// </summary>
    internal static string? Parent(string name) => name=="root"? null: name.StartsWith("skyfall_muzzle_")? "skyfall_"+name[^1] : name=="cannon_muzzle"? "cannon" : name.StartsWith("muzzle_") ? name.Replace("muzzle_","fore_") : name.StartsWith("tip_") ? name[4..] : name.StartsWith("hatch_") ? new[]{"rack_l","rack_r","shield_l","shield_r"}[name[6]-48] : name.StartsWith("vent_") ? "cannon" : name=="head"||name.StartsWith("arm_")||name.StartsWith("wing_")||name.StartsWith("vane_")?"torso": name.StartsWith("fore_") ? name.Replace("fore_","arm_") : name.StartsWith("hand_") ? name.Replace("hand_","fore_") : name.StartsWith("boot_") ? name.Replace("boot_","leg_") : "root";
}
