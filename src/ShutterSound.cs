/*
 * Synthesizes a 0.32-second mono clip at 44.1 kHz from seeded noise, a sine tone and a
 * falling-pitch body, each shaped by its own envelope, and uploads it to an AudioClip.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Linq;
using UnityEngine;

namespace Viewfinder;

internal static class ShutterSound
{
    // Synthesized shutter: a filtered-noise tick, a second tick, and a low return actuator.
    public static AudioClip Create()
    {
        const int Rate = 44100;
        // 44100 * 320 / 1000 = 14112 samples.
        float[] pcm = new float[Rate * 320 / 1000];
        // A fixed seed gives the same clip on every call.
        var random = new System.Random(613);
        double filtered = 0;
        for (int sample = 0; sample < pcm.Length; sample++)
        {
            double time = sample / (double)Rate;
            double white = random.NextDouble() * 2 - 1;
            // One-pole low-pass of the noise, mixed in only under the second tick's envelope.
            filtered += (white - filtered) * 0.32;
            double firstEnvelope = Math.Exp(-time * 130) * Math.Min(1, time * 1800);
            double secondTime = Math.Max(0, time - 0.058);
            double secondEnvelope = time >= .058
                ? Math.Exp(-secondTime * 95) * Math.Min(1, secondTime * 1800) : 0;
            double tick = (white * .7 + Math.Sin(2 * Math.PI * 1850 * time) * .3)
                          * (firstEnvelope * .7 + secondEnvelope * .9);
            double returnTime = Math.Max(0, time - .090);
            double body = time >= .090
                ? Math.Sin(2 * Math.PI * (165 - returnTime * 240) * time)
                  * Math.Sin(Math.Min(1, returnTime / .21) * Math.PI) * Math.Exp(-returnTime * 8) * .09 : 0;
            // Linear fade over the final 2 ms, reaching 1 at time 0.318, so the clip ends in
            // silence.
            double fade = Math.Min(1, (.32 - time) * 500);
            pcm[sample] = (float)Math.Clamp((tick + filtered * secondEnvelope * .25 + body) * fade, -1, 1);
        }
        var clip = AudioClip.Create("Viewfinder.Shutter", pcm.Length, 1, Rate, false);
        try
        {
            if (!clip.SetData(pcm, 0))
                throw new InvalidOperationException("Shutter samples could not be uploaded.");
            return clip;
        }
        catch { UnityEngine.Object.Destroy(clip); throw; }
    }
}
