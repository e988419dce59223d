/*
 * Turns a set of named numeric voice parameters into a mono float buffer at 44.1 kHz. Params
 * starts from its own copy of Defaults and takes overrides from a character's json. Render lays
 * out the syllables in time, picks each one's pitch (optionally snapped to a scale by InScale) and
 * adds each Syllable into one shared buffer, then compresses and peak-limits it. Syllable takes
 * its pitch curve from BendAt and its vowel position from VowelAt and Formant, and filters through
 * Biquad structs whose state carries from sample to sample.
 */
using System;
using System.Collections.Generic;

namespace MakerFriends
{
    /// <summary>
    /// Procedural single-character voice, synthesized from oscillators, noise and
    /// vowel formant filters instead of cut from recordings.
    /// </summary>
    internal static class VoiceSynth
    {
        public const int SampleRate = 44100;
        /// <summary>
        /// Every parameter a voice can use; From ignores keys not listed here, and reading one
        /// through the Params indexer throws.
        /// </summary>
        public static readonly Dictionary<string, double> Defaults = new Dictionary<string, double>
        {
            {"pitch",520}, {"pStart",0}, {"pMid",3}, {"pEnd",-2}, {"pMidAt",0.35}, {"glide",1}, {"jitter",0},
            {"vStart",0}, {"vEnd",0}, {"vAt",0.30}, {"size",1.5}, {"focus",7}, {"mouth",0.80},
            {"vibRate",6}, {"vibDepth",30}, {"vibAt",0.30}, {"tremRate",0}, {"tremDepth",0},
            {"growl",0}, {"growlRate",38}, {"growlAt",0.5}, {"growlDrop",0},
            {"tone",0.40}, {"twin",0}, {"twinDetune",12}, {"breath",0.05}, {"bright",4500},
            {"dur",0.35}, {"attack",15}, {"decay",80}, {"sustain",0.7}, {"release",120},
            {"count",1}, {"gap",60}, {"step",0}, {"lastLong",1}, {"volume",0.7},
            {"scale",0}, {"key",0}
        };

        /// <summary>Vowel targets, formants F1-F3 in Hz.</summary>
        static readonly double[][] Vowels =
        {
            new[] {270.0, 2290.0, 3010.0}, new[] {390.0, 1990.0, 2550.0}, new[] {530.0, 1840.0, 2480.0},
            new[] {730.0, 1090.0, 2440.0}, new[] {570.0,  840.0, 2410.0}, new[] {300.0,  870.0, 2240.0},
            new[] {490.0, 1350.0, 1690.0}
        };

        /// <summary>
        /// Scale degrees in semitones above the key: index 0 means no quantizing, 1 is major
        /// pentatonic, 2 minor pentatonic.
        /// </summary>
        static readonly int[][] Scales = { null,
            new[] {0,2,4,7,9}, new[] {0,3,5,7,10} };

        /// <summary>Quantize pitch (Hz) to the selected scale and key, then transpose
        /// by the given number of scale steps.</summary>
        static double InScale(double f, Params p, int steps)
        {
            int sel = (int)Math.Round(p["scale"]);
            if (sel <= 0 || sel >= Scales.Length) return f;
            var sc = Scales[sel];
            int key = (int)Math.Round(p["key"]);
            // MIDI note number relative to the key; for example f = 440 with key 0 gives 69, in
            // octave 5.
            double midi = 69 + 12 * Math.Log(f / 440, 2) - key;
            int oct = (int)Math.Floor(midi / 12);
            int idx = 0; double best = double.MaxValue;
            // The nearest scale note is searched in the octave below, the same octave and the one
            // above, so notes near an octave boundary still match; idx counts scale notes from
            // octave 0.
            for (int d = -1; d <= 1; d++)
                for (int i = 0; i < sc.Length; i++)
                {
                    double m = Math.Abs(midi - ((oct + d) * 12 + sc[i]));
                    if (m < best) { best = m; idx = (oct + d) * sc.Length + i; }
                }
            // Worked example: f = 440, key 0 and the major pentatonic give idx 5*5+4 = 29; one
            // step up is n = 30, so j = 0, o = 6, note 72, about 523.25 Hz. The double modulo
            // keeps j in range when n is negative.
            int n = idx + steps;
            int j = ((n % sc.Length) + sc.Length) % sc.Length;
            int o = (int)Math.Floor((double)n / sc.Length);
            return 440 * Math.Pow(2, (o * 12 + sc[j] + key - 69) / 12.0);
        }

        public sealed class Params
        {
            public double this[string k] { get { return v[k]; } set { v[k] = value; } }
            /// <summary>
            /// Each instance gets its own copy, so setting a value never changes Defaults.
            /// </summary>
            readonly Dictionary<string, double> v = new Dictionary<string, double>(Defaults);

            /// <summary>A character json's voice: { "params": { ... } } or the bare object. Unknown
            /// keys are ignored and missing ones fall back to the defaults above.</summary>
            public static Params From(Json json)
            {
                var p = new Params();
                var src = json.Has("params") ? json["params"] : json;
                // Values that aren't numbers are skipped and keep their default.
                foreach (var kv in src.Props)
                    if (p.v.ContainsKey(kv.Key) && kv.Value.IsNumber) p.v[kv.Key] = kv.Value.Num();
                return p;
            }
        }

        /// <summary>Render "count" syllables separated by "gap" ms, then run the result through
        /// a simple compressor with makeup gain and a final peak limit.
        /// mouthMul/pitchMul scale the formants and the pitch.</summary>
        public static float[] Render(Params p, double pitchMul, double mouthMul, Random rng)
        {
            int n = Math.Max(1, (int)Math.Round(p["count"]));
            var starts = new List<(double t, double D, double pBase, int steps)>();
            bool useScale = p["scale"] > 0;
            double cursor = 0;
            for (int k = 0; k < n; k++)
            {
                // Only the last syllable is stretched by lastLong.
                double D = p["dur"] * (k == n - 1 ? p["lastLong"] : 1);
                // With a scale, step and jitter move by whole scale steps through InScale; without
                // one, they are semitone offsets applied as 2^(pBase/12).
                double j = rng.NextDouble() * 2 - 1;
                starts.Add((cursor, D,
                    useScale ? 0 : p["step"] * k + j * p["jitter"],
                    useScale ? (int)Math.Round(p["step"] * k) + (int)Math.Round(j * p["jitter"]) : 0));
                cursor += D + p["gap"] / 1000.0;
            }
            // Length is the end of the last syllable (the trailing gap taken off) plus 0.1 s;
            // count 1, dur 0.35 and gap 60 ms give 0.45 s, about 19846 samples.
            var buf = new float[(int)((cursor - p["gap"] / 1000.0 + 0.1) * SampleRate) + 1];
            foreach (var (t, D, pBase, steps) in starts)
                Syllable(buf, (int)(t * SampleRate), D, p,
                    InScale(p["pitch"] * pitchMul * Math.Pow(2, pBase / 12), p, steps),
                    mouthMul, rng);

            // Compressor: envelope follower (fast attack, ~250 ms release), 6:1 above the
            // threshold, fixed makeup gain.
            double pre = p["volume"] * 0.5;
            // att and rel are one-pole coefficients for time constants of about 3 ms and 250 ms.
            double env = 0, att = Math.Exp(-1 / (0.003 * SampleRate)), rel = Math.Exp(-1 / (0.25 * SampleRate));
            double thresh = -14;
            for (int i = 0; i < buf.Length; i++)
            {
                double v = buf[i] * pre, a = Math.Abs(v);
                env = a > env ? att * env + (1 - att) * a : rel * env + (1 - rel) * a;
                // Level above the -14 dB threshold; for example env 0.5 is -6.0 dB, which is 8.0
                // dB over.
                double dB = 20 * Math.Log10(Math.Max(1e-6, env)) - thresh;
                // At 6:1, five sixths of the overshoot is removed, so 8.0 dB over gives 6.7 dB of
                // reduction.
                double red = dB > 0 ? dB - dB / 6 : 0;
                // Gain is 7 dB of makeup minus the reduction, so quiet samples are raised about
                // 2.24x.
                buf[i] = (float)(v * Math.Pow(10, (7 - red) / 20));
            }
            float peak = 0;
            foreach (var s in buf) peak = Math.Max(peak, Math.Abs(s));
            // Scaling the whole buffer by one factor keeps its shape while capping the peak at
            // 0.95.
            if (peak > 0.95f) for (int i = 0; i < buf.Length; i++) buf[i] *= 0.95f / peak;
            return buf;
        }

        enum Wave { Sine, Triangle, Saw }

        /// <summary>One syllable. The "tone" axis mixes sine, triangle and saw; "twin" adds
        /// detuned saw and sine partials. Pitch follows the bend curve plus vibrato; breath is
        /// highpassed noise. The source goes through three parallel formant bandpasses blended
        /// with the direct signal by "mouth", then a lowpass, tremolo and an ADSR envelope.</summary>
        static void Syllable(float[] buf, int start, double D, Params p, double f0, double mouthMul, Random rng)
        {
            double nyq = SampleRate * 0.5 - 100;
            int len = (int)((D + 0.06) * SampleRate);
            double tone = p["tone"], twin = p["twin"];

            var waves = new List<(Wave kind, double amp, double det)>();
            // tone 0 gives pure sine at 0.9 and tone 1 gives saw at 0.45; the triangle peaks at
            // tone 0.5 with 0.4.
            waves.Add((Wave.Sine, (1 - tone) * 0.9, 0));
            waves.Add((Wave.Triangle, Math.Sin(tone * Math.PI) * 0.4, 0));
            waves.Add((Wave.Saw, tone * 0.45, 0));
            // twin adds a saw detuned up and a sine detuned down by twinDetune cents.
            if (twin > 0) { waves.Add((Wave.Saw, twin * tone * 0.35 + twin * 0.1, p["twinDetune"])); waves.Add((Wave.Sine, twin * (1 - tone) * 0.5, -p["twinDetune"])); }
            var ph = new double[waves.Count];

            double breath = p["breath"];
            // A qDb of 1 is a Q of about 1.12; the lowpass below uses the same form, where 0.5
            // gives about 1.06.
            var hp = default(Biquad); hp.HighPass(600, 1);

            var bands = new Biquad[3];
            double[] weights = { 1.0, 0.55, 0.28 };
            double focus = p["focus"], mouth = p["mouth"], size = p["size"];
            var lp = default(Biquad); lp.LowPass(Math.Min(nyq, p["bright"]), 0.5);

            // Vibrato starts at vibAt of the syllable and fades in over 80 ms, with the ramp end
            // capped at D.
            double vibRate = p["vibRate"], vibDepth = p["vibDepth"], vibStart = D * p["vibAt"], vibRamp = Math.Min(D, D * p["vibAt"] + 80 / 1000.0);
            double growl = p["growl"], growlRate = p["growlRate"], growlStart = D * p["growlAt"];
            double tremRate = p["tremRate"], tremDepth = p["tremDepth"];

            double at = p["attack"] / 1000, dt = p["decay"] / 1000, rt = p["release"] / 1000;
            // When attack, decay and release don't fit in D, they shrink in proportion to 98% of
            // it; the default 215 ms in a 0.1 s syllable scales by about 0.456.
            double arF = at + dt + rt > D ? D / (at + dt + rt) * 0.98 : 1;
            at *= arF; dt *= arF; rt *= arF;
            double sus = Math.Max(0.001, p["sustain"]);

            // rate must be a power of two for the mask test below.
            int rate = 16; // formant re-tune every 16 samples (~0.4 ms)
            for (int j = 0; j < len; j++)
            {
                int i = start + j; if (i >= buf.Length) break;
                double tt = (double)j / SampleRate, u = Math.Min(1.0, tt / D);
                if ((j & (rate - 1)) == 0)
                {
                    double v = VowelAt(p, u);
                    // Retuning changes only the coefficients; the biquads keep their history, so
                    // the sweep doesn't reset the filters.
                    for (int k = 0; k < 3; k++)
                        bands[k].BandPass(Math.Min(nyq, Formant(v, k) * size * mouthMul), focus);
                }

                double f = Math.Min(nyq, f0 * Math.Pow(2, BendAt(p, u) / 12));

                double cents = 0;
                if (vibDepth > 0 && vibRate > 0 && tt >= vibStart)
                    cents = (vibRamp > vibStart ? Math.Min(1.0, (tt - vibStart) / (vibRamp - vibStart)) * vibDepth : vibDepth)
                            * Math.Sin(2 * Math.PI * vibRate * tt);

                double o = 0;
                for (int k = 0; k < waves.Count; k++)
                {
                    var (kind, amp, det) = waves[k];
                    double fk = Math.Min(nyq, f * Math.Pow(2, (det + cents) / 1200));
                    // Phase wraps into [0,1); inc is the per-sample phase step, which PolyBlep
                    // also uses.
                    double inc = fk / SampleRate; ph[k] += inc; if (ph[k] >= 1) ph[k] -= Math.Floor(ph[k]);
                    double s;
                    switch (kind)
                    {
                        case Wave.Sine: s = Math.Sin(2 * Math.PI * ph[k]); break;
                        case Wave.Triangle: s = ph[k] < .25 ? 4 * ph[k] : ph[k] < .75 ? 2 - 4 * ph[k] : 4 * ph[k] - 4; break;
                        default: s = 2 * ph[k] - 1 - PolyBlep(ph[k], inc); break; // saw + BLEP anti-aliasing
                    }
                    o += s * amp;
                }
                if (breath > 0) o += hp.Run(rng.NextDouble() * 2 - 1) * breath * 0.5;

                double gW = 1; // optional growl applied before formants
                if (growl > 0 && tt >= growlStart)
                {
                    double gEnv = Math.Min(1, (tt - growlStart) / 0.04);
                    double gPh = (growlRate * tt) % 1;
                    // growl multiplies the signal by a triangle LFO at growlRate, faded in over 40
                    // ms, so gW swings between 1 - growl and 1.
                    double gS = gPh < 0.25 ? 4 * gPh : gPh < 0.75 ? 2 - 4 * gPh : 4 * gPh - 4;
                    gW = 1 - growl * 0.5 * gEnv + growl * 0.5 * gEnv * gS;
                }
                double x = o * gW;

                // mouth 0 is the dry source only and mouth 1 the resonators only; F1 to F3 are
                // weighted 1, 0.55 and 0.28 and scaled by sqrt(focus)*0.9.
                double y = x * (1 - mouth); // direct path blended with the 3 parallel resonators
                for (int k = 0; k < 3; k++) y += bands[k].Run(x) * mouth * weights[k] * Math.Sqrt(focus) * 0.9;
                y = lp.Run(y);

                double mod = 1 - tremDepth * 0.5; // tremolo
                if (tremDepth > 0 && tremRate > 0) mod += tremDepth * 0.5 * Math.Sin(2 * Math.PI * tremRate * tt);

                // ADSR: a linear rise to 1, a fall to sus, a hold, then a linear release that ends
                // at D, and 0 after that.
                double g = tt < at ? tt / at : tt < at + dt ? 1 + (sus - 1) * (tt - at) / dt
                         : tt < D - rt ? sus : tt < D ? sus * (D - tt) / rt : 0;
                buf[i] += (float)(y * mod * g);
            }
        }

        /// <summary>Pitch bend in semitones: pStart -> pMid at pMidAt -> pEnd, each segment eased
        /// by "glide", minus an optional growl drop.</summary>
        static double BendAt(Params p, double u)
        {
            double at = p["pMidAt"], n;
            // Traced with the defaults: the bend rises from 0 to 3 semitones at u = 0.35 (1.5 at u
            // = 0.175 with glide 1), then falls to -2 at u = 1.
            if (u < at) n = p["pStart"] + (p["pMid"] - p["pStart"]) * Ease(u / at, p["glide"]);
            else n = p["pMid"] + (p["pEnd"] - p["pMid"]) * Ease((u - at) / (1 - at), p["glide"]);
            // The growl drop eases in from growlAt to the end, over a span of at least 0.05.
            if (p["growl"] > 0 && p["growlDrop"] > 0 && u > p["growlAt"])
                n -= p["growlDrop"] * Ease((u - p["growlAt"]) / Math.Max(0.05, 1 - p["growlAt"]), 0.6);
            return n;
        }

        /// <summary>
        /// Clamps a to [0,1], then raises it to g: a g below 1 moves fast early, and a g above 1
        /// moves late.
        /// </summary>
        static double Ease(double a, double g) => Math.Pow(Math.Min(1, Math.Max(0, a)), g);

        /// <summary>Vowel position: holds vStart until vAt, then moves to vEnd along a
        /// smoothstep curve.</summary>
        static double VowelAt(Params p, double u)
        {
            if (u <= p["vAt"]) return p["vStart"];
            // Smoothstep e*e*(3-2e); the span has a floor of 0.02 so that a vAt of 1 doesn't
            // divide by zero.
            double e = Math.Min(1, Math.Max(0, (u - p["vAt"]) / Math.Max(0.02, 1 - p["vAt"])));
            return p["vStart"] + (p["vEnd"] - p["vStart"]) * (e * e * (3 - 2 * e));
        }

        static double Formant(double v, int j)
        {
            v = Math.Max(0, Math.Min(6, v));
            // The row index is capped at 5 so that i+1 stays inside the 7-row table; v = 2.5 gives
            // F1 = 530 + 200*0.5 = 630 Hz.
            int i = Math.Min(5, (int)Math.Floor(v)); double fr = v - i;
            return Vowels[i][j] + (Vowels[i + 1][j] - Vowels[i][j]) * fr;
        }

        static double PolyBlep(double t, double dt)
        {
            // Polynomial correction for the saw's jump, applied only within one phase step on
            // either side of the wrap.
            if (t < dt) { t /= dt; return t + t - t * t - 1; }
            if (t > 1 - dt) { t = (t - 1) / dt; return t * t + t + t + 1; }
            return 0;
        }

        /// <summary>Direct-form-1 biquad.</summary>
        struct Biquad
        {
            double b0, b1, b2, a1, a2, x1, x2, y1, y2;
            /// <summary>
            /// q is used as given here, while LowPass and HighPass take it in dB and convert it
            /// with 10^(q/20); all coefficients are divided by a0.
            /// </summary>
            public void BandPass(double f, double q)
            {
                double w = 2 * Math.PI * f / SampleRate, al = Math.Sin(w) / (2 * q), den = 1 + al;
                b0 = al / den; b1 = 0; b2 = -al / den; a1 = -2 * Math.Cos(w) / den; a2 = (1 - al) / den;
            }
            public void LowPass(double f, double qDb)
            {
                double w = 2 * Math.PI * f / SampleRate, al = Math.Sin(w) / (2 * Math.Pow(10, qDb / 20)), c = Math.Cos(w), den = 1 + al;
                b0 = (1 - c) / 2 / den; b1 = (1 - c) / den; b2 = b0; a1 = -2 * c / den; a2 = (1 - al) / den;
            }
            public void HighPass(double f, double qDb)
            {
                double w = 2 * Math.PI * f / SampleRate, al = Math.Sin(w) / (2 * Math.Pow(10, qDb / 20)), c = Math.Cos(w), den = 1 + al;
                b0 = (1 + c) / 2 / den; b1 = -(1 + c) / den; b2 = b0; a1 = -2 * c / den; a2 = (1 - al) / den;
            }
            /// <summary>
            /// Direct form 1, keeping the last two inputs and outputs; because Biquad is a struct,
            /// state persists only when Run is called on the array element or local itself, not on
            /// a copy.
            /// </summary>
            public double Run(double x)
            {
                double y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y; return y;
            }
        }
    }
}
