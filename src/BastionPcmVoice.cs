/*
 * Plays one to three clips that share a rate and length, mixed with per-layer gains into an
 * interleaved stereo buffer. The controls are volatile fields read once at the start of each Mix
 * call. The fractional cursor advances by the pitch-scaled rate ratio and wraps or stops at the
 * end.
 */
using System;
namespace IvoryBastion {
sealed class BastionPcmVoice:IDisposable {
  readonly BastionPcmClip[] layers;readonly bool loop;double cursor;
  internal volatile float Volume=1,Pitch=1,Pan,GainA=1,GainB,GainC;
  internal volatile bool Paused,Stopped;
  internal BastionPcmVoice(bool looping,params BastionPcmClip[] clips) {
    if(clips==null||clips.Length<1||clips.Length>3)throw new ArgumentException("Invalid Bastion audio layers.");
    foreach(var clip in clips)
      if(clip.Rate!=clips[0].Rate||clip.Frames!=clips[0].Frames)
        throw new ArgumentException("Bastion layers must share one sample timeline.");
    layers=clips;loop=looping;
  }
  // Mixes linearly interpolated layers into an interleaved stereo buffer.
  internal void Mix(float[] output,int frames,int outputRate) {
    if(Stopped||Paused)return;
    // Pan is clamped to -1..1, and each side is cut only on the side away from the pan: pan 0.5
    // leaves right at full volume and left at half.
    float volume=Safe(Volume),pan=Math.Max(-1,Math.Min(1,Safe(Pan)));
    float left=volume*Math.Min(1,1-pan),right=volume*Math.Min(1,1+pan);
    float gainA=Safe(GainA),gainB=Safe(GainB),gainC=Safe(GainC);
    // A 22050 Hz clip played to 44100 Hz output at pitch 1 steps 0.5 source frames per output
    // frame; pitch is clamped to 0.1..4.
    double step=(double)layers[0].Rate/outputRate*Math.Max(.1f,Math.Min(4,Safe(Pitch)));
    for(int frame=0;frame<frames;frame++) {
      if(cursor>=layers[0].Frames) {
        // A one-shot voice marks itself stopped and leaves the rest of the buffer untouched.
        if(!loop){Stopped=true;break;}
        cursor%=layers[0].Frames;
      }
      int first=(int)cursor,next=first+1;
      // On the last frame, looping voices interpolate toward frame 0 and one-shot voices hold the
      // last sample.
      if(next>=layers[0].Frames)next=loop?0:first;
      float weight=(float)(cursor-first);
      float mixedLeft=Sample(layers[0],first,next,weight,0)*gainA;
      float mixedRight=Sample(layers[0],first,next,weight,1)*gainA;
      if(layers.Length>1){mixedLeft+=Sample(layers[1],first,next,weight,0)*gainB;mixedRight+=Sample(layers[1],first,next,weight,1)*gainB;}
      if(layers.Length>2){mixedLeft+=Sample(layers[2],first,next,weight,0)*gainC;mixedRight+=Sample(layers[2],first,next,weight,1)*gainC;}
      // Output is added to, not overwritten, so the caller must clear it and size it for 2*frames
      // floats.
      output[frame*2]+=mixedLeft*left;output[frame*2+1]+=mixedRight*right;
      cursor+=step;
    }
  }
  static float Sample(BastionPcmClip clip,int first,int next,float fraction,int channel) {
    // Mono clips feed the same sample to both channels.
    channel=Math.Min(channel,clip.Channels-1);
    float a=clip.Samples[first*clip.Channels+channel];
    return a+((clip.Samples[next*clip.Channels+channel]-a)*fraction);
  }
  static float Safe(float value){return float.IsNaN(value)||float.IsInfinity(value)?0:value;}
  /// <summary>
  /// Disposing only sets Stopped, so later Mix calls do nothing.
  /// </summary>
  public void Dispose(){Stopped=true;}
}
}
