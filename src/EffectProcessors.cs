/*
 * Provides per-sample audio processors that keep their own history, so each instance should serve
 * one signal stream. Biquad turns a corner frequency and Q into normalised low-pass, high-pass or
 * band-pass coefficients using Engine.SR at creation time. Room sums four damped feedback combs
 * and passes the result through two all-passes.
 */
using System;

namespace GrooveMetronom
{
    // A biquad filter, mapped from a corner frequency + Q.
    internal class Biquad
    {
        /// <summary>
        /// Normalised coefficients, plus the last two inputs (x1, x2) and outputs (y1, y2). The
        /// history starts at zero.
        /// </summary>
        double b0, b1, b2, a1, a2, x1, x2, y1, y2;
        /// <summary>
        /// Dividing every coefficient by a0 lets P omit the output's own coefficient.
        /// </summary>
        static Biquad Make(double b0, double b1, double b2, double a0, double a1, double a2)
        {
            Biquad f = new Biquad();
            f.b0 = b0 / a0; f.b1 = b1 / a0; f.b2 = b2 / a0; f.a1 = a1 / a0; f.a2 = a2 / a0;
            return f;
        }
        public static Biquad LP(double fc, double q)
        {
            // Example: with fc at a quarter of SR, w0 = π/2 and cos = 0, so the numerator becomes
            // (0.5, 1, 0.5). With q = 0.707, al ≈ 0.707.
            double Fs = Engine.SR, w0 = 2 * Math.PI * fc / Fs, cos = Math.Cos(w0), al = Math.Sin(w0) / (2 * q);
            return Make((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + al, -2 * cos, 1 - al);
        }
        public static Biquad HP(double fc, double q)
        {
            double Fs = Engine.SR, w0 = 2 * Math.PI * fc / Fs, cos = Math.Cos(w0), al = Math.Sin(w0) / (2 * q);
            return Make((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + al, -2 * cos, 1 - al);
        }
        public static Biquad BP(double fc, double q)
        {
            double Fs = Engine.SR, w0 = 2 * Math.PI * fc / Fs, cos = Math.Cos(w0), al = Math.Sin(w0) / (2 * q);
            // With numerator (al, 0, -al), the gain at fc is 1 regardless of Q.
            return Make(al, 0, -al, 1 + al, -2 * cos, 1 - al);
        }
        public double P(double x)
        {
            // Direct-form-I difference equation, applied to one sample per call.
            double o = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1; x1 = x; y2 = y1; y1 = o;
            return o;
        }
    }

    // A freeverb-style room reverb: four parallel damped comb filters feeding two series
    // all-passes. Mono in, mono tail out.
    internal class Room
    {
        readonly double[][] comb;
        readonly int[] ci;
        readonly double[] cl;
        readonly double[][] ap;
        readonly int[] ai;
        public Room()
        {
            // Delay lengths are given in samples, so the reverb time changes with the sample rate.
            int[] L = { 701, 743, 797, 851 }, A = { 347, 263 };
            comb = new double[4][];
            ci = new int[4];
            cl = new double[4];
            for (int i = 0; i < 4; i++) comb[i] = new double[L[i]];
            ap = new double[2][];
            ai = new int[2];
            for (int j = 0; j < 2; j++) ap[j] = new double[A[j]];
        }
        public double P(double x)
        {
            double s = 0;
            for (int i = 0; i < 4; i++)
            {
                double[] b = comb[i]; double o = b[ci[i]];
                // One-pole low-pass in the feedback path that damps high frequencies. Feedback of
                // 0.72, below 1, makes the tail decay.
                cl[i] = o * 0.6 + cl[i] * 0.4;
                b[ci[i]] = x + cl[i] * 0.72; if (++ci[i] >= b.Length) ci[i] = 0;
                s += o;
            }
            // Averages the four comb outputs.
            s *= 0.25;
            for (int i = 0; i < 2; i++)
            {
                double[] b = ap[i]; double o = b[ai[i]];
                // All-pass with gain 0.5: it stores the input plus half the delayed value and
                // outputs the delayed value minus half the input.
                b[ai[i]] = s + o * 0.5; s = o - s * 0.5;
                if (++ai[i] >= b.Length) ai[i] = 0;
            }
            // Only the wet signal is returned; no dry signal is added here.
            return s;
        }
    }
}
