/*
 * Builds every game sound procedurally at run time, with no audio assets, and plays it through one
 * shared 2D source or a pool of reusable one-shot sources. Prepare runs first on every public
 * path: it creates a hidden host object, the 2D source and the fixed combat and tractor clips made
 * by Synth, or returns false for good in batch mode. The property clips call Make, which fills a
 * buffer through a lambda built from the Noise, OnePole, Svf, Brown and Osc generators, crossfades
 * or edge-fades it, normalises it and caches it by name. All playback volumes are scaled by
 * Volume, and ResetStatics clears the shared state before each run.
 */
using System;
using System.Collections.Generic;
using Tellatia.UI;
using UnityEngine;
using UnityEngine.Audio;
namespace Tellatia
{
    public static class GameAudio
    {
        /// <summary>
        /// Cache of clips built by Make, keyed by the name passed to Make. A repeat request returns
        /// the cached clip unless Unity has destroyed it.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Made = new();
        /// <summary>
        /// Names of cached clips built with loop set, exposed read-only through LoopClips.
        /// </summary>
        private static readonly HashSet<string> LoopNames = new();
        /// <summary>
        /// One-shot sources handed out by Rent, capped at 24. They are children of _host and are
        /// dropped whenever Prepare builds a new host.
        /// </summary>
        private static readonly List<AudioSource> Pool = new();
        /// <summary>
        /// Master multiplier applied to every play call. The product with each call's own volume is
        /// clamped to [0, 1] except for the PlayOneShot calls on _ui.
        /// </summary>
        public static float Volume = 0.6f;
        const int AmbienceRate = 22050;
        const int Rate = 44100;
        private static bool _ready;
        private static bool _disabled;
        private static AudioClip _shot;
        private static AudioClip _hit;
        private static AudioClip _kill;
        private static AudioClip _hurt;
        private static AudioClip _tractorHum;
        private static AudioClip _tractorGrab;
        private static AudioClip _tractorRelease;
        private static AudioClip _crateSnap;
        private static AudioClip _crateFreed;
        private static AudioSource _ui;
        private static GameObject _host;
        /// <summary>
        /// Index at which Rent's next round-robin search starts, and the slot it takes over when
        /// every pooled source is busy.
        /// </summary>
        private static int _poolNext;
        private static AudioMixerGroup _sfx;
        /// <summary>
        /// Set once Sfx has looked up the mixer group, so a missing group is cached as null rather
        /// than searched for again.
        /// </summary>
        private static bool _sfxLooked;
        /// <summary>
        /// Twelve-second looping wind sampled at 22050 Hz. The band-pass centre moves with a gust
        /// curve made of a 12 s and a 4 s sine, and the same gust scales the output. Brown noise
        /// adds low weight and a one-pole low-pass adds a soft rumble. The 1.5 s tail rendered past
        /// the end is crossfaded into the start by Make.
        /// </summary>
        public static AudioClip WindSoft => Make("wind soft", 12f, delegate (float[] b, int r)
        {
            Noise n = new Noise(211);
            Brown low = new Brown(223);
            Svf band = new Svf(500f, 0.9f, r);
            OnePole bass = new OnePole(1400f, r);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float gust = 0.55f + 0.25f * Mathf.Sin(6.2831855f * t / 12f) + 0.2f * Mathf.Sin(6.2831855f * t / 4f + 1.3f);
                band.Set(380f + 260f * gust, 0.9f, r);
                float x = n.Next();
                band.Process(x * 0.6f + low.Next() * 0.8f);
                float rumble = bass.Low(x) * 0.25f;
                b[i] = (band.Band * 1.2f + rumble) * gust;
            }
        }, loop: true, 1.5f, 22050);
        /// <summary>
        /// Harsher looping wind. The gust adds brown noise to two sines and is clamped to [0, 1].
        /// It drives the centre of a resonant band-pass (600 to 1500 Hz) and the level of
        /// high-passed hiss. A 90 Hz low-pass on brown noise adds a slow throb.
        /// </summary>
        public static AudioClip WindHarsh => Make("wind harsh", 12f, delegate (float[] b, int r)
        {
            Noise n = new Noise(227);
            Brown swirl = new Brown(229);
            Brown dust = new Brown(233);
            Svf band = new Svf(900f, 3.5f, r);
            OnePole wash = new OnePole(3500f, r);
            OnePole throb = new OnePole(90f, r);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float gust = Mathf.Clamp01(0.45f + 0.3f * Mathf.Sin(6.2831855f * t / 6f) + 0.25f * Mathf.Sin(6.2831855f * t / 2f + 0.7f) + dust.Next() * 0.8f);
                band.Set(600f + 900f * gust, 3.5f, r);
                float x = n.Next();
                band.Process(x);
                float hiss = wash.High(x) * (0.15f + 0.35f * gust);
                float thud = throb.Low(swirl.Next() * 3f);
                b[i] = band.Band * (0.35f + 0.8f * gust) + hiss + thud * 1.3f;
            }
        }, loop: true, 1.5f, 22050);
        /// <summary>
        /// Short bird call with 2 + variant chirps, each cached under its own name. For example,
        /// variant 1 gives 3 notes with a 0.7 / 3.5 = 0.2 s period. Each note sings for the first
        /// 55% (0.11 s) and is silent for the rest. Pitch starts at 3100 Hz, bends up to 45% in the
        /// middle of each note and rises 8% per later note.
        /// </summary>
        public static AudioClip Bird(int variant) => Make("bird " + variant, 0.7f, delegate (float[] b, int r)
        {
            Noise n = new Noise((uint)(307 + variant * 17));
            int num = 2 + variant;
            float period = 0.7f / (num + 0.5f);
            float baseHz = 2600f + 500f * variant;
            var osc = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                // Index of the current note, capped at the last one so that the extra half period
                // at the end of the clip stays silent.
                int notes = Mathf.Min(num - 1, (int)(t / period));
                float within = t - notes * period;
                float sing = period * 0.55f;
                if (within > sing)
                {
                    b[i] = 0f;
                    // The oscillator still advances while silent, so the next note starts from a
                    // running phase rather than from zero.
                    osc.Sine(baseHz, r);
                }
                else
                {
                    float u = within / sing;
                    float hz = baseHz * (1f + 0.45f * Mathf.Sin(MathF.PI * u)) * (1f + 0.08f * notes) + 60f * Mathf.Sin(Mathf.PI * 76 * within);
                    float shape = Mathf.Sin(MathF.PI * u);
                    // The squared sine window fades each chirp in and out without clicks. The
                    // faint noise keeps the sound from being a pure tone.
                    b[i] = osc.Sine(hz, r) * shape * shape + n.Next() * 0.01f;
                }
            }
        }, loop: false, 0.3f, 44100);
        /// <summary>
        /// Creature groan lasting 2.4 s. A band-limited saw slides from 95 Hz up to 125 Hz and back
        /// with a small vibrato. It is fed through a resonant band-pass tuned to three times the
        /// pitch, and the swell rises over 0.6 s and fades out between 1.4 and 2.4 s.
        /// </summary>
        public static AudioClip Groan => Make("groan", 2.4f, delegate (float[] b, int r)
        {
            Noise n = new Noise(401);
            Svf mouth = new Svf(300f, 6f, r);
            var osc = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float hz = 95f + 30f * Mathf.Sin(MathF.PI * t / 2.4f) + 6f * Mathf.Sin(Mathf.PI * 6 * t);
                float src = osc.Saw(hz, r, 8);
                mouth.Set(hz * 3f, 6f, r);
                mouth.Process(src + n.Next() * 0.3f);
                float swell = Smooth(0f, 0.6f, t) * (1f - Smooth(1.4f, 2.4f, t));
                b[i] = mouth.Band * swell;
            }
        }, loop: false, 0.3f, 22050);
        /// <summary>
        /// Engine spin-up. The base frequency eases from 70 to 290 Hz over 1.5 s, with sines at 2x
        /// and 3.5x. Band-passed noise opens from 250 to 1800 Hz as it goes. The flutter envelope
        /// fades in over 0.25 s and drops to 55% in the last half second.
        /// </summary>
        public static AudioClip EngineStart => Make("engine start", 1.8f, delegate (float[] b, int r)
        {
            Noise n = new Noise(101);
            Svf fire = new Svf(400f, 1.4f, r);
            var osc = default(Osc);
            var osc2 = default(Osc);
            var osc3 = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float phase = Smooth(0f, 1.5f, t);
                float rpm = Mathf.Lerp(70f, 290f, Mathf.Pow(phase, 0.8f));
                float body = osc.Sine(rpm, r) * 0.45f + osc2.Sine(rpm * 2f, r) * 0.25f + osc3.Sine(rpm * 3.5f, r) * 0.12f;
                fire.Set(Mathf.Lerp(250f, 1800f, phase), 1.4f, r);
                fire.Process(n.Next());
                float flutter = Smooth(0f, 0.25f, t) * Mathf.Lerp(1f, 0.55f, Smooth(1.3f, 1.8f, t));
                b[i] = (body * 0.6f + fire.Band * 0.8f) * flutter;
            }
        }, loop: false, 0.3f, 44100);
        /// <summary>
        /// Engine spin-down, the reverse of EngineStart. The frequency falls from 280 to 55 Hz and
        /// the noise band closes from 1600 to 200 Hz. A 30 ms fade-in avoids a click, and the level
        /// fades out between 0.6 and 1.6 s.
        /// </summary>
        public static AudioClip EngineStop => Make("engine stop", 1.6f, delegate (float[] b, int r)
        {
            Noise n = new Noise(103);
            Svf fire = new Svf(1500f, 1.4f, r);
            var osc = default(Osc);
            var osc2 = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float fall = Smooth(0f, 1.5f, t);
                float rpm = Mathf.Lerp(280f, 55f, Mathf.Pow(fall, 0.7f));
                fire.Set(Mathf.Lerp(1600f, 200f, fall), 1.4f, r);
                fire.Process(n.Next());
                float gain = Smooth(0f, 0.03f, t) * (1f - Smooth(0.6f, 1.6f, t));
                b[i] = (osc.Sine(rpm, r) * 0.45f + osc2.Sine(rpm * 2f, r) * 0.2f + fire.Band * 0.7f) * gain;
            }
        }, loop: false, 0.3f, 44100);
        /// <summary>
        /// Landing impact made of several layers: a sine thump falling from 75 to 38 Hz, a fast
        /// low-passed crunch, and three inharmonic sines (a creak) that start at 20 ms. Gravel hiss
        /// swells from 0.08 to 0.2 s and then decays.
        /// </summary>
        public static AudioClip Touchdown => Make("touchdown", 0.9f, delegate (float[] b, int r)
        {
            Noise n = new Noise(107);
            OnePole sub = new OnePole(260f, r);
            OnePole hiss = new OnePole(3000f, r);
            var osc = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float thump = osc.Sine(Mathf.Lerp(75f, 38f, Smooth(0f, 0.3f, t)), r) * Env(t, 0.004f, 7f);
                float x = n.Next();
                float crunch = sub.Low(x) * 3f * Env(t, 0.002f, 12f);
                // Uses the absolute-time Sine helper because these partials have fixed
                // frequencies. Swept tones elsewhere use Osc, which keeps the phase continuous.
                float creak = ((t > 0.02f) ? (Sine(310f, t) * 0.5f + Sine(467f, t) * 0.35f + Sine(821f, t) * 0.2f) * Mathf.Exp(-(t - 0.02f) * 24f) : 0f);
                float gravel = hiss.High(x) * Smooth(0.08f, 0.2f, t) * Mathf.Exp(-Mathf.Max(0f, t - 0.2f) * 4f) * 0.25f;
                b[i] = thump * 0.9f + crunch * 0.5f + creak * 0.35f + gravel;
            }
        }, loop: false, 0.3f, 44100);
        /// <summary>
        /// Looping re-entry roar at 22050 Hz. Low-passed brown noise gives the rumble, and slowly
        /// wandering brown noise sets a 0.3 to 1.0 gust level. Random crackle bursts ride on the
        /// band-passed hiss.
        /// </summary>
        public static AudioClip ReEntryRoar => Make("re-entry roar", 3f, delegate (float[] b, int r)
        {
            Brown swell = new Brown(109);
            Noise dust = new Noise(113);
            OnePole thunder = new OnePole(420f, r);
            Svf crackle = new Svf(900f, 0.8f, r);
            Brown burner = new Brown(127);
            float spike = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float hiss = dust.Next();
                float rumble = thunder.Low(swell.Next() * 2.5f + hiss * 0.3f);
                crackle.Process(hiss);
                float gust = 0.65f + 0.35f * Mathf.Clamp(burner.Next() * 4f, -1f, 1f);
                // A burst fires with probability 14/r per sample, about 14 per second on average.
                // Each sets a spike level between 0.6 and 1.2.
                if (dust.Unit() < 14f / r)
                {
                    spike = 0.6f + dust.Unit() * 0.6f;
                }
                // Per-sample decay of the burst. At 22050 Hz, 0.998 per sample halves the level in
                // about 350 samples, roughly 16 ms.
                spike *= 0.998f;
                b[i] = rumble * gust * 1.6f + crackle.Band * 0.25f * gust + crackle.Band * spike * 0.5f;
            }
        }, loop: true, 0.5f, 22050);
        /// <summary>
        /// Deep boom with a 15 ms attack and an exp(-2.6 t) decay. It mixes 180 Hz low-passed brown
        /// noise with a sine sliding from 52 to 34 Hz over the first second.
        /// </summary>
        public static AudioClip ReEntryBoom => Make("re-entry boom", 1.6f, delegate (float[] b, int r)
        {
            Brown throat = new Brown(131);
            OnePole smoke = new OnePole(180f, r);
            var osc = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float env = Env(t, 0.015f, 2.6f);
                b[i] = (smoke.Low(throat.Next() * 3f) * 1.4f + osc.Sine(Mathf.Lerp(52f, 34f, Smooth(0f, 1f, t)), r) * 0.6f) * env;
            }
        }, loop: false, 0.3f, 22050);
        /// <summary>
        /// Empties the synthesised-clip cache and loop list so that the next Make calls rebuild
        /// their clips.
        /// </summary>
        private static void ResetSynthesised()
        {
            Made.Clear();
            LoopNames.Clear();
        }
        public static IReadOnlyCollection<string> LoopClips => LoopNames;
        /// <summary>
        /// Renders and caches a clip. It returns null when Prepare fails, and returns the cached
        /// clip when its name was built before. fill receives a buffer and the sample rate and must
        /// write every sample, because the buffer holds one extra crossfade span when loop is set.
        /// Names must be unique, since a second request under the same name returns the first clip
        /// whatever fill it passes.
        /// </summary>
        private static AudioClip Make(string name, float seconds, Action<float[], int> fill, bool loop = false, float crossfade = 0.3f, int rate = Rate)
        {
            if (!Prepare())
            {
                return null;
            }

            if (Made.TryGetValue(name, out AudioClip cached) && cached != null)
            {
                return cached;
            }

            // At least 8 samples, so that very short durations still give a valid clip. For
            // example, 0.14 s at 44100 Hz gives 6174 samples.
            int length = Mathf.Max(8, Mathf.CeilToInt(seconds * rate));
            // For looping clips, the extra audio rendered past the end. For example, WindSoft gets
            // ceil(1.5 * 22050) = 33075 samples. It is clamped to [1, length/2] so the blend never
            // covers more than half the clip.
            int overlap = loop ? Mathf.Clamp(Mathf.CeilToInt(crossfade * rate), 1, length / 2) : 0;
            float[] raw = new float[length + overlap];
            fill(raw, rate);
            float[] data = new float[length];
            Array.Copy(raw, data, length);
            if (loop)
            {
                // Equal-power crossfade. At i = 0 the sample is raw[length], which continues
                // straight on from data[length - 1], so the wrap from end to start is seamless. By
                // i = overlap - 1 it is almost all raw[i]. The square-root weights keep the level
                // steady through the blend.
                for (int i = 0; i < overlap; i++)
                {
                    float k = i / (float)overlap;
                    data[i] = raw[i] * Mathf.Sqrt(k) + raw[length + i] * Mathf.Sqrt(1f - k);
                }
            }
            else
            {
                // One-shots get a linear fade over the first and last 2 ms: ceil(0.002 * 44100) =
                // 89 samples, or 45 at 22050 Hz. This removes clicks at the clip edges.
                int fade = Mathf.Max(1, Mathf.CeilToInt(0.002f * rate));
                for (int i = 0; i < fade && i < length; i++)
                {
                    float k = i / (float)fade;
                    data[i] *= k;
                    data[length - 1 - i] *= k;
                }
            }

            float peak = 0f;
            for (int i = 0; i < length; i++)
            {
                peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            }

            // Normalises the peak to 0.9. For example, a peak of 0.3 gives a gain of 3.
            // Near-silent buffers are left alone to avoid a huge gain.
            if (peak > 1e-05f)
            {
                float gain = 0.9f / peak;
                for (int i = 0; i < length; i++)
                {
                    data[i] *= gain;
                }
            }

            AudioClip clip = AudioClip.Create(name, length, 1, rate, stream: false);
            clip.SetData(data, 0);
            Made[name] = clip;
            if (loop)
            {
                LoopNames.Add(name);
            }

            return clip;
        }
        private static float Sine(float hz, float t) => Mathf.Sin(6.2831855f * hz * t);
        /// <summary>
        /// Linear rise from 0 to 1 over attack seconds, then exponential decay at the given rate.
        /// The Max keeps a zero attack from dividing by zero.
        /// </summary>
        private static float Env(float t, float attack, float decay)
        {
            if (t < attack)
            {
                return t / Mathf.Max(0.0001f, attack);
            }

            return Mathf.Exp(-(t - attack) * decay);
        }
        /// <summary>
        /// Smoothstep. x is clamped to the span from a to b and eased as 3k² − 2k³. For example,
        /// Smooth(0, 1.5, 0.75) is 0.5.
        /// </summary>
        private static float Smooth(float a, float b, float x)
        {
            float k = Mathf.Clamp01((x - a) / (b - a));
            return k * k * (3f - 2f * k);
        }
        /// <summary>
        /// Tool-change click: high-passed noise dying at exp(-400 t), then from 12 ms a short sine
        /// chirp from 1100 to 1750 Hz.
        /// </summary>
        public static AudioClip ToolSwitch => Make("tool switch", 0.14f, delegate (float[] b, int r)
        {
            Noise n = new(11);
            OnePole tick = new(2500, r);
            var osc = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float click = tick.High(n.Next()) * Mathf.Exp(-t * 400f);
                float body = t > 0.012f ? osc.Sine(Mathf.Lerp(1100f, 1750f, Smooth(0.012f, 0.07f, t)), r) * Env(t - 0.012f, 0.004f, 38f): 0f;
                b[i] = click * 0.8f + body * 0.5f;
            }
        }, false);
        /// <summary>
        /// Looping mining hum at the default 44100 Hz. It has seven harmonics of 118 Hz weighted
        /// 1/(1.1h) with a 6 Hz breathing wobble, a 1416 Hz (12 × 118) tone with a 3 Hz wobble, and
        /// band-passed noise near 2400 Hz.
        /// </summary>
        public static AudioClip MiningHum => Make("mining hum", 2f, delegate (float[] b, int r)
        {
            Noise n = new(23);
            Svf rock = new(2400f, 2f, r);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float breathing = 1f + 0.12f * Sine(6f, t);
                float pump = 0f;
                for (int h = 1; h <= 7; h++) 
                    pump += Sine(118 * h, t) / (h * 1.1f);
                float plume = Sine(1416, t) * 0.18f * (0.8f + 0.2f * Sine(3f, t));
                rock.Process(n.Next());
                b[i] = pump * 0.32f * breathing + plume + rock.Band * 0.35f;
            }
        }, true, 0.2f);
        /// <summary>
        /// Looping sizzle: steady high-passed hiss plus random grains at about 60 per second. Each
        /// grain sets a level between 0.5 and 1.3 and decays by 0.9975 per sample, about 6 ms to
        /// half at 44100 Hz.
        /// </summary>
        public static AudioClip MiningSizzle => Make("mining sizzle", 1.5f, delegate (float[] b, int r)
        {
            Noise n = new(37);
            OnePole highpass = new(1800, r);
            Svf floor = new(4200f, 1.5f, r);
            float grain = 0f;
            for (int i = 0; i < b.Length; i++)
            {
                float x = n.Next();
                if (n.Unit() < 60f / r) 
                    grain = 0.5f + n.Unit() * 0.8f;
                grain *= 0.9975f;
                floor.Process(x);
                b[i] = highpass.High(x) * 0.25f + floor.Band * grain * 0.9f;
            }
        }, true, 0.25f);
        /// <summary>
        /// Beam start. A five-harmonic saw sweeps from 180 to 950 Hz over 0.14 s, mixed with noise
        /// under a 10 ms attack and a 16/s decay.
        /// </summary>
        public static AudioClip MiningStart => Make("mining start", 0.2f, delegate (float[] b, int r)
        {
            Noise n = new(41);
            var laser = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float buzz = laser.Saw(Mathf.Lerp(180f, 950f, Smooth(0f, 0.14f, t)), r, 5);
                b[i] = (buzz * 0.7f + n.Next() * 0.25f) * Env(t, 0.01f, 16f);
            }
        }, false);
        /// <summary>
        /// Beam stop. A four-harmonic saw falls from 760 to 140 Hz under a 3 ms attack and a fast
        /// 22/s decay.
        /// </summary>
        public static AudioClip MiningStop => Make("mining stop", 0.16f, delegate (float[] b, int r)
        {
            var click = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                b[i] = click.Saw(Mathf.Lerp(760f, 140f, Smooth(0f, 0.14f, t)), r, 4) * Env(t, 0.003f, 22);
            }
        }, false);
        /// <summary>
        /// Bolt hit: low-passed noise crack at exp(-55 t) over a sine pop falling from 1300 to 260
        /// Hz in 0.1 s.
        /// </summary>
        public static AudioClip BoltImpact => Make("bolt impact", 0.16f, delegate (float[] b, int r)
        {
            Noise n = new(53);
            OnePole strike = new(3500, r);
            var pop = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float crack = strike.Low(n.Next()) * Mathf.Exp(-t * 55f);
                float body = pop.Sine(Mathf.Lerp(1300f, 260f, Smooth(0f, 0.1f, t)), r) * Mathf.Exp(-t * 30);
                b[i] = crack * 0.9f + body * 0.45f;
            }
        }, false);
        /// <summary>Three harmonics (f, 1.5f, 2.01f) at amplitude 0.5/0.3/0.2 over 0.4 s plus a 150 Hz thump.</summary>
        public static AudioClip BuildPlace => Make("build place", 0.6f, delegate (float[] b, int r)
        {
            var fundamental = default(Osc);
            var fifth = default(Osc);
            var over = default(Osc);
            var thud = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float f = Mathf.Lerp(520f, 1250f, Smooth(0f, 0.4f, t));
                // Amplitude wobble at 28 Hz between 0.5 and 1.0.
                float shimmer = 0.75f 
                              + 0.25f *Mathf.Sin(MathF.PI * 2f * 28 * t);
                // The tone fades in over 50 ms and is gone by 0.46 s, just after the thump starts
                // at 0.4 s.
                float note = Smooth(0f, 0.05f, t) * (1f - Smooth(0.34f, 0.46f, t));
                float tone = (fundamental.Sine(f, r) * 0.5f + fifth.Sine(f * 1.5f, r) * 0.3f + over.Sine(f * 2.01f, r) * 0.2f) * shimmer * note;
                float drop = t > 0.4f ? thud.Sine(Mathf.Lerp(150f, 70f, Smooth(0.4f, 0.55f, t)), r) * Env(t - 0.4f, 0.004f, 18f) : 0f;
                b[i] = tone * 0.6f + drop * 0.9f;
            }
        }, false);
        /// <summary>
        /// Removal sound: two sines a ratio of 1.33 apart fall from 1150 to 260 Hz. Band-passed
        /// noise, swept from 3000 down to 600 Hz across the whole 0.55 s, swells in from 0.05 s and
        /// out by 0.55 s.
        /// </summary>
        public static AudioClip BuildRemove => Make("build remove", 0.55f, delegate (float[] b, int r)
        {
            Noise n = new(67);
            Svf plasma = new(1500f, 1.2f, r);
            var peel = default(Osc);
            var peel2 = default(Osc);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                float f = Mathf.Lerp(1150f, 260f, Smooth(0f, 0.45f, t));
                float tone = (peel.Sine(f, r) * 0.6f + peel2.Sine(f * 1.33f, r) * 0.3f) * Env(t, 0.01f, 5f);
                plasma.Set(Mathf.Lerp(3000f, 600f, t / 0.55f), 1.2f, r);
                plasma.Process(n.Next());
                float burn = plasma.Band * Smooth(0.05f, 0.2f, t) * (1f - Smooth(0.3f, 0.55f, t));
                b[i] = tone * 0.55f + burn * 0.7f;
            }
        }, false);
        /// <summary>
        /// Toggle tick of band-passed noise. It has a 220/s decay from the start and a second,
        /// 0.6-level burst at 35 ms, so it sounds as two quick ticks.
        /// </summary>
        public static AudioClip BuildToggle => Make("build toggle", 0.09f, delegate (float[] b, int r)
        {
            Noise n = new(71);
            Svf hiss = new(2200f, 3f, r);
            for (int i = 0; i < b.Length; i++)
            {
                float t = i / (float)r;
                hiss.Process(n.Next());
                float peak = t > 0.035f ? Mathf.Exp(-(t - 0.035f) * 180f) * 0.6f : 0f;
                b[i] = hiss.Band * (Mathf.Exp(-t * 220f) + peak);
            }
        }, false);

        /// <summary>
        /// Runs at subsystem registration before each play session, so that no host, source, mixer
        /// group or clip from an earlier session is kept when Unity skips the domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _ready = false;
            _disabled = false;
            _ui = null;
            _host = null;
            Pool.Clear();
            _poolNext = 0;
            _sfx = null;
            _sfxLooked = false;
            _crateFreed = _crateSnap = _tractorRelease = _tractorGrab = _tractorHum = _hurt = _kill = _hit = _shot = null;
            ResetSynthesised();
        }
        /// <summary>
        /// Calling this triggers the full setup on first use and reports whether audio can play.
        /// </summary>
        public static bool Available => Prepare();

        /// <summary>
        /// Resolved once: the first group matching "SFX" in the mixer behind UISound.bank's output.
        /// Any missing link along the way gives null, and null is cached until ResetStatics.
        /// </summary>
        public static UnityEngine.Audio.AudioMixerGroup Sfx
        {
            get
            {
                if (!_sfxLooked)
                {
                    _sfxLooked = true;
                    var mixer = UISound.bank != null && UISound.bank.output != null ? UISound.bank.output.audioMixer : null;
                    var groups = mixer != null ? mixer.FindMatchingGroups("SFX") : null;
                    _sfx = groups != null && groups.Length > 0 ? groups[0] : null;
                }

                return _sfx;
            }
        }
        /// <summary>
        /// The shooter's own shots play unpositioned on the shared 2D source at half volume. Other
        /// shots play in the world from the pool, audible out to 60 m.
        /// </summary>
        public static void Shot(Vector3 at, bool own)
        {
            if (!Prepare())
            {
                return;
            }

            if (own)
            {
                _ui.PlayOneShot(_shot, Volume * 0.5f);
                return;
            }

            PlayAt(_shot, at, 0.8f, 3f, 60f);
        }
        public static void Hit()
        {
            if (Prepare())
            {
                _ui.PlayOneShot(_hit, Volume * 0.7f);
            }
        }
        public static void Kill()
        {
            if (Prepare())
            {
                _ui.PlayOneShot(_kill, Volume * 0.8f);
            }
        }
        public static void Hurt()
        {
            if (Prepare())
            {
                _ui.PlayOneShot(_hurt, Volume * 0.9f);
            }
        }
        /// <summary>
        /// Returns the clip rather than playing it, so the caller can attach and loop it. It is
        /// null when audio is unavailable.
        /// </summary>
        public static AudioClip TractorHum()
        {
            if (!Prepare())
            {
                return null;
            }

            return _tractorHum;
        }
        public static void TractorGrab()
        {
            if (Prepare())
            {
                _ui.PlayOneShot(_tractorGrab, Volume * 0.5f);
            }
        }
        public static void TractorRelease()
        {
            if (Prepare())
            {
                _ui.PlayOneShot(_tractorRelease, Volume * 0.45f);
            }
        }
        public static void TractorGrabAt(Vector3 at)
        {
            if (Prepare())
            {
                PlayAt(_tractorGrab, at, 0.5f, 2f, 25f);
            }
        }
        public static void TractorReleaseAt(Vector3 at)
        {
            if (Prepare())
            {
                PlayAt(_tractorRelease, at, 0.45f, 2f, 25f);
            }
        }
        public static void CrateSnap(Vector3 at)
        {
            if (Prepare())
            {
                PlayAt(_crateSnap, at, 0.55f, 2f, 30f);
            }
        }
        public static void CrateFreed(Vector3 at)
        {
            if (Prepare())
            {
                PlayAt(_crateFreed, at, 0.4f, 2f, 25f);
            }
        }
        /// <summary>
        /// Plays a positioned one-shot on a pooled source. Rent may stop the oldest sound if all 24
        /// are busy. For example, Volume 0.6 and a volume of 0.8 give a source volume of 0.48.
        /// </summary>
        public static void PlayAt(AudioClip clip, Vector3 at, float volume, float minDistance = 2f, float maxDistance = 40f, float pitch = 1f)
        {
            if (clip == null || !Prepare())
            {
                return;
            }

            AudioSource audioSource = Rent();
            Configure(audioSource, spatial: true, minDistance, maxDistance);
            audioSource.transform.position = at;
            audioSource.clip = clip;
            audioSource.pitch = pitch;
            audioSource.volume = Mathf.Clamp01(Volume * volume);
            audioSource.Play();
        }
        /// <summary>
        /// Same as PlayAt but unpositioned. The 1 to 500 m distances have no effect, because
        /// spatialBlend is 0.
        /// </summary>
        public static void Play2D(AudioClip clip, float volume, float pitch = 1f)
        {
            if (clip == null || !Prepare())
            {
                return;
            }

            AudioSource audioSource = Rent();
            Configure(audioSource, spatial: false, 1f, 500f);
            audioSource.clip = clip;
            audioSource.pitch = pitch;
            audioSource.volume = Mathf.Clamp01(Volume * volume);
            audioSource.Play();
        }
        public static void Play(AudioClip clip, Vector3 at, bool own, float volume, float minDistance = 2f, float maxDistance = 40f, float pitch = 1f)
        {
            if (own)
            {
                Play2D(clip, volume, pitch);
            }
            else
            {
                PlayAt(clip, at, volume, minDistance, maxDistance, pitch);
            }
        }
        /// <summary>
        /// Adds a source that the host owns, outside the pool. It is not started here (playOnAwake
        /// is false), so the caller must call Play and remove the source itself. Volume is set
        /// once, so later changes to Volume do not reach it.
        /// </summary>
        public static AudioSource AddSource(GameObject host, AudioClip clip, float volume, bool spatial, float minDistance = 2f, float maxDistance = 40f, bool loop = true)
        {
            if (host == null || clip == null || !Prepare())
            {
                return null;
            }

            AudioSource audioSource = host.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.loop = loop;
            audioSource.clip = clip;
            Configure(audioSource, spatial, minDistance, maxDistance);
            audioSource.volume = Mathf.Clamp01(Volume * volume);
            return audioSource;
        }
        /// <summary>
        /// Null sources are ignored. An existing mixer group is kept, and Sfx fills it only when
        /// none is set. maxDistance is forced to at least minDistance + 0.1.
        /// </summary>
        public static void Configure(AudioSource source, bool spatial, float minDistance, float maxDistance)
        {
            if (!(source == null))
            {
                if (source.outputAudioMixerGroup == null)
                {
                    source.outputAudioMixerGroup = Sfx;
                }

                source.spatialBlend = (spatial ? 1f : 0f);
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = minDistance;
                source.maxDistance = Mathf.Max(minDistance + 0.1f, maxDistance);
                source.dopplerLevel = 0f;
                source.spread = 0f;
            }
        }
        /// <summary>
        /// Round-robin search from _poolNext for a source that still exists and is idle. If none is
        /// found and the pool is below 24, a new child source is created under _host. At the cap,
        /// the source at _poolNext is stopped and reused.
        /// </summary>
        private static AudioSource Rent()
        {
            for (int i = 0; i < Pool.Count; i++)
            {
                int num = (_poolNext + i) % Pool.Count;
                if (Pool[num] != null && !Pool[num].isPlaying)
                {
                    _poolNext = (num + 1) % 24;
                    return Pool[num];
                }
            }

            if (Pool.Count < 24)
            {
                GameObject gameObject = new GameObject("One-shot");
                gameObject.transform.SetParent(_host.transform, worldPositionStays: false);
                AudioSource audioSource = gameObject.AddComponent<AudioSource>();
                audioSource.playOnAwake = false;
                Pool.Add(audioSource);
                return audioSource;
            }

            AudioSource audioSource2 = Pool[_poolNext];
            _poolNext = (_poolNext + 1) % 24;
            audioSource2.Stop();
            return audioSource2;
        }
        /// <summary>
        /// Sets up audio on first call and rebuilds it whenever the 2D source has been destroyed,
        /// since _ready alone is not enough. _ready is set before the batch-mode check, so batch
        /// mode ends with _disabled set and every later call returns false at once.
        /// </summary>
        private static bool Prepare()
        {
            if (_ready && _ui != null)
            {
                return true;
            }

            if (_disabled)
            {
                return false;
            }

            _ready = true;
            if (Application.isBatchMode)
            {
                _disabled = true;
                return false;
            }

            _host = new GameObject("GameAudio");
            // In play mode the host survives scene loads. In edit mode it is hidden and not saved
            // with the scene.
            if (Application.isPlaying)
            {
                UnityEngine.Object.DontDestroyOnLoad(_host);
            }
            else
            {
                _host.hideFlags = HideFlags.HideAndDontSave;
            }

            _ui = _host.AddComponent<AudioSource>();
            _ui.spatialBlend = 0f;
            _ui.playOnAwake = false;
            _ui.outputAudioMixerGroup = Sfx;
            // Old pooled sources belonged to an earlier host, so the pool starts empty under the
            // new one.
            Pool.Clear();
            _poolNext = 0;
            _shot = Synth("laser", 0.16f, delegate (float t, float d)
            {
                float hz = Mathf.Lerp(1900f, 320f, Mathf.Pow(t / d, 0.55f));
                float fade = Mathf.Exp(-t * 22f);
                float tone = Mathf.Sin(Mathf.PI * 2f * hz * t);
                tone = Mathf.Sign(tone) * Mathf.Pow(Mathf.Abs(tone), 0.6f);
                return tone * fade;
            });
            // Math.PI * 4800 * t is a 2400 Hz sine and 7200 gives 3600 Hz, under a very fast 70/s
            // decay.
            _hit = Synth("hit", 0.07f, delegate (float t, float d)
            {
                float fade = Mathf.Exp(-t * 70f);
                return (Mathf.Sin(Mathf.PI * 4800f * t) * 0.7f + Mathf.Sin(Mathf.PI * 7200f * t) * 0.3f) * fade;
            });
            // Two-note ding: 880 Hz until 0.12 s, then 1318 Hz, with the decay restarting at the
            // change.
            _kill = Synth("kill", 0.32f, delegate (float t, float d)
            {
                float hz = ((t < 0.12f) ? 880f : 1318f);
                float fade = Mathf.Exp(-((t < 0.12f) ? t : (t - 0.12f)) * 14f);
                return Mathf.Sin(Mathf.PI * 2f * hz * t) * fade * 0.8f;
            });
            _hurt = Synth("hurt", 0.18f, delegate (float t, float d)
            {
                float fade = Mathf.Exp(-t * 18f);
                // Perlin noise sampled along a moving x and mapped to [-1, 1] gives a rough
                // texture under the 140 Hz sine.
                float noise = Mathf.PerlinNoise(t * 900f, 0.37f) * 2f - 1f;
                return (Mathf.Sin(Mathf.PI * 280f * t) * 0.6f + noise * 0.4f) * fade;
            });
            // Edge fades are turned off because this clip is meant to loop. Every term completes a
            // whole number of cycles in one second (110, 221, 330 Hz and a 3 Hz wobble), so the
            // 44100-sample clip joins end to start.
            _tractorHum = Synth("tractor hum", 1f, delegate (float t, float d)
            {
                float wobble = 1f + 0.25f * Mathf.Sin(Mathf.PI * 6f * t);
                return (Mathf.Sin(Mathf.PI * 220f * t) * 0.5f + Mathf.Sin(Mathf.PI * 442f * t) * 0.25f + Mathf.Sin(Mathf.PI * 660f * t) * 0.1f) * wobble * 0.6f;
            }, fadeEdges: false);
            _tractorGrab = Synth("tractor grab", 0.12f, delegate (float t, float d)
            {
                float hz = Mathf.Lerp(420f, 880f, t / d);
                return Mathf.Sin(Mathf.PI * 2f * hz * t) * Mathf.Exp(-t * 20f) * 0.7f;
            });
            _tractorRelease = Synth("tractor release", 0.14f, delegate (float t, float d)
            {
                float hz = Mathf.Lerp(760f, 300f, t / d);
                return Mathf.Sin(Mathf.PI * 2f * hz * t) * Mathf.Exp(-t * 18f) * 0.7f;
            });
            _crateSnap = Synth("crate snap", 0.22f, delegate (float t, float d)
            {
                float thump = Mathf.Sin(Mathf.PI * 2f * Mathf.Lerp(150f, 70f, t / d) * t) * Mathf.Exp(-t * 26f);
                float click = ((t > 0.035f) ? (Mathf.Sin(Mathf.PI * 3000f * t) * Mathf.Exp(-(t - 0.035f) * 90f) * 0.3f) : 0f);
                return (thump * 0.8f + click) * 0.8f;
            });
            _crateFreed = Synth("crate freed", 0.1f, delegate (float t, float d)
            {
                float hz = Mathf.Lerp(900f, 1300f, t / d);
                return Mathf.Sin(Mathf.PI * 2f * hz * t) * Mathf.Exp(-t * 45f) * 0.5f;
            });
            return true;
        }
        /// <summary>
        /// Simpler renderer used by Prepare. It samples wave at 44100 Hz, clamps each value to [-1,
        /// 1] and by default ramps the first and last 88.2 samples (2 ms). The clip is neither
        /// normalised nor added to Made.
        /// </summary>
        private static AudioClip Synth(string name, float seconds, Func<float, float, float> wave, bool fadeEdges = true)
        {
            int samples = Mathf.CeilToInt(seconds * 44100f);
            float[] data = new float[samples];

            for (int i = 0; i < samples; i++)
            {
                float t = i / 44100f;
                float edge = (fadeEdges ? Mathf.Min(1f, Mathf.Min(i, samples - 1 - i) / 88.2f) : 1f);
                data[i] = Mathf.Clamp(wave(t, seconds), -1f, 1f) * edge;
            }

            AudioClip clip = AudioClip.Create(name, samples, 1, 44100, stream: false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Xorshift32 generator giving the same sequence for the same seed, so the same seed
        /// rebuilds the same clip.
        /// </summary>
        private sealed class Noise
        {
            private uint _state;

            public Noise(uint seed)
            {
                // A state of zero would stay zero under xorshift forever, so seed zero is replaced
                // with a fixed non-zero value.
                _state = seed == 0u ? 2654435769u : seed;
            }

            public float Next()
            {
                _state ^= _state << 13;
                _state ^= _state >> 17;
                _state ^= _state << 5;
                // The low 24 bits divided by 2^23, minus 1, give a value in [-1, 1).
                return (_state & 0xFFFFFFu) / 8388608f - 1f;
            }

            public float Unit() => (Next() + 1f) * 0.5f;
        }

        /// <summary>
        /// One-pole filter whose state is shared by Low and High. Each instance should be stepped
        /// by only one call per sample. For example, 1400 Hz at 22050 gives _a ≈ 1 − e^−0.399 ≈
        /// 0.33.
        /// </summary>
        private sealed class OnePole
        {
            private float _a;
            private float _y;

            public OnePole(float cutoffHz, int rate)
            {
                SetCutoff(cutoffHz, rate);
            }

            public void SetCutoff(float cutoffHz, int rate)
            {
                _a = 1f - Mathf.Exp(-6.2831855f * Mathf.Max(1f, cutoffHz) / rate);
            }

            public float Low(float x) => _y += _a * (x - _y);

            public float High(float x) => x - Low(x);
        }

        /// <summary>
        /// State-variable filter with low, band and high outputs updated together by Process. The
        /// cutoff is clamped to [10 Hz, 0.2 × rate] and the resonance to at least 0.5, which keeps
        /// the recursion stable. For example, 500 Hz at 22050 gives _f ≈ 0.142.
        /// </summary>
        private sealed class Svf
        {
            private float _low;
            private float _band;
            private float _f;
            private float _q;

            public float Band => _band;
            public float Low => _low;
            public float High { get; private set; }

            public Svf(float cutoffHz, float resonance, int rate)
            {
                Set(cutoffHz, resonance, rate);
            }

            public void Set(float cutoffHz, float resonance, int rate)
            {
                _f = 2f * Mathf.Sin(MathF.PI * Mathf.Clamp(cutoffHz, 10f, rate * 0.2f) / rate);
                _q = 1f / Mathf.Max(0.5f, resonance);
            }

            /// <summary>
            /// The order matters: low integrates the previous band, high is taken from the new low,
            /// then band integrates the new high.
            /// </summary>
            public void Process(float x)
            {
                _low += _f * _band;
                High = x - _low - _q * _band;
                _band += _f * High;
            }
        }

        /// <summary>
        /// Brown-like noise: white steps of ±0.04 summed, leaked by 0.998 per sample and clamped to
        /// [-1, 1], so it drifts slowly around zero.
        /// </summary>
        private sealed class Brown
        {
            private readonly Noise _white;
            private float _y;

            public Brown(uint seed)
            {
                _white = new Noise(seed);
            }

            public float Next() => _y = Mathf.Clamp((_y + _white.Next() * 0.04f) * 0.998f, -1f, 1f);
        }

        /// <summary>
        /// Phase accumulator in cycles. Because frequency is added per sample, sweeps stay
        /// continuous. A struct, so each local copy keeps its own phase.
        /// </summary>
        private struct Osc
        {
            public float Phase;

            public float Sine(float hz, int rate)
            {
                Phase += hz / rate;
                if (Phase > 1f)
                {
                    Phase -= Mathf.Floor(Phase);
                }

                return Mathf.Sin(6.2831855f * Phase);
            }

            /// <summary>
            /// Sums sine harmonics 1 to harmonics at 1/h amplitude, a saw wave with no partials
            /// above the chosen count. The result is scaled by 0.6.
            /// </summary>
            public float Saw(float hz, int rate, int harmonics = 6)
            {
                Phase += hz / rate;
                if (Phase > 1f)
                {
                    Phase -= Mathf.Floor(Phase);
                }

                float sum = 0f;
                for (int h = 1; h <= harmonics; h++)
                {
                    sum += Mathf.Sin(6.2831855f * Phase * h) / h;
                }

                return sum * 0.6f;
            }
        }
    }
}
