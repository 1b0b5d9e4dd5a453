/*
 * Plays positional sound effects by software mixing: WAV clips embedded as manifest resources are
 * read on first use, cached by name and added to one mixer whose output is created lazily. Cue
 * gives up when the sound is out of range of the local player's body, scales gain by squared
 * distance falloff, pans by side and ducks most cues while a voice line plays. Any exception while
 * loading or playing sets failed, after which Cue and Engine return null. Only one shield-recharge
 * voice is kept, and a new one replaces the old.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace IvoryBastion;

internal static class BastionAudio
{
    /// <summary>
    /// speaking holds the most recent voice cue so later cues can be ducked while it is still
    /// playing.
    /// </summary>
    private static readonly Dictionary<string,BastionPcmClip> clips=new();private static readonly BastionPcmMixer mixer=new();private static BastionWaveOut output;private static bool failed;private static float nextHit;private static BastionPcmVoice speaking;
    private static BastionPcmVoice shieldRecharge;
    internal static void SetEnabled(bool enabled)=>mixer.Muted=!enabled;
    internal static void SetPaused(bool paused)=>mixer.Paused=paused;
    internal static void Shutdown() {StopShieldRecharge();output?.Dispose();output=null;}
    internal static void StopShieldRecharge()
    {
        shieldRecharge?.Dispose();
        shieldRecharge=null;
    }
    internal static void BeginShieldRecharge(Vector3 position)
    {
        StopShieldRecharge();
        shieldRecharge=Cue("shieldrecharge",position,.48f,1);
    }

    /// <summary>
    /// Volume falls off quadratically to silence at 90 units and is zero with no local body; pan is
    /// clamped to ±0.8.
    /// </summary>
    internal static void PositionVoice(BastionPcmVoice voice,Vector3 at)
    {
        if(voice==null||voice.Stopped)return;
        var body=LocalUserManager.GetFirstLocalUser()?.cachedBody;
        if(!body){voice.Volume=0;return;}
        var delta=at-body.corePosition;
        voice.Volume=BastionPlugin.AudioVolume.Value*Mathf.Pow(Mathf.Clamp01(1-delta.magnitude/90),2f);
        voice.Pan=Mathf.Clamp(Vector3.Dot(body.transform.right,delta.normalized),-.8f,.8f);
    }

    internal static BastionPcmVoice Engine()
    {
        if(Application.isBatchMode||failed)return null;
        try
        {
            output??=new BastionWaveOut(mixer,message=>BastionPlugin.Log.LogError(message));
            if(!clips.TryGetValue("engine",out var clip))
            {
                using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("IvoryBastion.assets.sfx_engine.wav");
                clip=BastionPcmClip.Read(stream!);clips["engine"]=clip;
            }
            // The engine voice starts at zero gain and centre pan; PositionVoice sets both
            // afterward.
            return mixer.Add(true,0,0,clip);
        }
        catch(System.Exception error){failed=true;BastionPlugin.Log.LogError(error.Message);return null;}
    }

    internal static BastionPcmVoice Cue(string name,Vector3 position,float gain=1,float pitch=1,bool voice=false)
    {
        if(Application.isBatchMode||failed||mixer.Muted||BastionPlugin.AudioVolume.Value<=0)return null;
        var body=LocalUserManager.GetFirstLocalUser()?.cachedBody;
        if(!body)return null;
        float distance=Vector3.Distance(position,body.corePosition);
        // Example: a plain cue 30 units away has range 60, so its falloff below is gain × volume ×
        // 0.5² = 0.25 of full.
        float range=voice?90:name is "siege_impact" ? 140 : name is "siege_launch" ? 100 : name is "explosion" ? 100 : name is "impact" ? 75 : 60;
        if(distance>=range)return null;
        if(name=="hit")
        {
            // Hit sounds are throttled to one every 0.065 s of unscaled time.
            if(Time.unscaledTime<nextHit)return null;
            nextHit=Time.unscaledTime+.065f;
        }
        try
        {
            output??=new BastionWaveOut(mixer,message=>BastionPlugin.Log.LogError(message));
            if(!clips.TryGetValue(name,out var clip))
            {
                using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("IvoryBastion.assets.sfx_"+name+".wav")??throw new FileNotFoundException("Missing Ivory Bastion cue "+name);
                clip=BastionPcmClip.Read(stream);clips[name]=clip;
            }
            float falloff=Mathf.Clamp01(gain)*BastionPlugin.AudioVolume.Value*Mathf.Pow(1-distance/range,2f);
            if(name=="hook")falloff*=.55f;
            // Other cues drop to 48% while a voice line is still playing; shield breaks are
            // exempt.
            if(!voice&&name!="shieldbreak"&&speaking!=null&&!speaking.Stopped)falloff*=.48f;
            float pan=Mathf.Clamp(Vector3.Dot(body.transform.right,(position-body.corePosition).normalized),-.8f,.8f);
            var playing=mixer.Add(false,falloff,pan,clip);
            playing.Pitch=Mathf.Clamp(pitch,.5f,3f);
            if(voice)speaking=playing;
            return playing;
        }
        catch(Exception error){failed=true;BastionPlugin.Log.LogError("Ivory Bastion audio: "+error.Message);}
        return null;
    }
}
