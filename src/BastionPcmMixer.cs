/*
 * Mixes a capped set of looping or one-shot PCM voices into an interleaved stereo float buffer at
 * 44100 Hz, then runs the result through a peak limiter with a slow release. Add and Render share
 * the voice list under one lock, so voices can be started on one thread while another renders.
 * Paused and Muted are volatile flags read during each Render.
 */
using System;
using System.Collections.Generic;

namespace IvoryBastion {
// No Unity types here.
internal sealed class BastionPcmMixer {
    internal const int Rate = 44100;
    internal volatile bool Paused, Muted;
    private readonly object gate = new object();
    private readonly List<BastionPcmVoice> voices = new List<BastionPcmVoice>();
    private readonly BastionPeakLimiter limiter = new BastionPeakLimiter();
    internal BastionPcmVoice Add(bool loop, float volume, float pan,
        params BastionPcmClip[] layers) {
        var voice = new BastionPcmVoice(loop, layers) { Volume = volume, Pan = pan };
        lock (gate) {
            voices.RemoveAll(v => v.Stopped); // clean up finished ones
            // At 64 live voices the oldest entry is disposed and dropped, so a 65th Add evicts the
            // earliest voice that is still playing.
            if (voices.Count >= 64) { voices[0].Dispose(); voices.RemoveAt(0); }
            voices.Add(voice);
        }
        return voice;
    }
    internal void Render(float[] buffer, int frames) {
        // The buffer holds two floats per frame (left, right), so 512 frames need at least 1024
        // elements.
        if (frames < 0 || buffer.Length < frames*2)
            throw new ArgumentException("Invalid Bastion output buffer.");
        Array.Clear(buffer, 0, frames*2);
        if (Paused) return;
        lock (gate) {
            foreach (var voice in voices) voice.Mix(buffer, frames, Rate);
            // Finished one-shots leave the list promptly, before caps/eviction.
            voices.RemoveAll(v => v.Stopped);
        }
        // Mixing still runs while muted; the limiter is skipped then, so its gain stays as it was.
        if (Muted) Array.Clear(buffer, 0, frames*2); else limiter.Process(buffer, frames);
    }
}

internal sealed class BastionPeakLimiter {
    private float gain = 1f;
    internal void Process(float[] buffer, int frames) {
        float peak = 0f;
        for (int i = 0; i < frames*2; i++) {
            if (float.IsNaN(buffer[i]) || float.IsInfinity(buffer[i])) buffer[i] = 0f;
            peak = Math.Max(peak, Math.Abs(buffer[i]));
        }
        // Scales the loudest sample down to 0.92: a peak of 1.84 gives a target of 0.5. A lower
        // target takes effect at once.
        float target = peak > 0.92f ? 0.92f / peak : 1f;
        if (target < gain) gain = target;
        const double releaseSeconds = 0.18;
        // Per-frame release step: 44100 × 0.18 ≈ 7938 frames, so a ≈ 1/7938. The gain closes about
        // 63% of its gap to 1 in 0.18 s.
        float a = 1f - (float)Math.Exp(-1.0 / (BastionPcmMixer.Rate*releaseSeconds));
        for (int f = 0; f < frames; f++) {
            // The gain recovers toward 1 but is capped at this block's target, so a loud block is
            // never pushed past a 0.92 peak.
            gain = Math.Min(target, gain + (1f - gain)*a);
            buffer[f*2] *= gain; buffer[f*2 + 1] *= gain;
        }
    }
}
}
