using System;

namespace GrooveMetronom {
  /// <summary>
  /// Per-note voice state for pitch bends, Karplus-Strong string delay and sample playback. One
  /// instance holds one sounding note.
  /// </summary>
  class Pluck {
    public double Ph, Inc, Age, Amp, Rel, Lp, Env = 1, LpK = 0.12;
    public long Hold; public bool Released;
    public double ToneAge;
    public bool NoAttack;
    public bool Pure;
    public bool Guitar;
    public int Str = -1;
    public bool Preview;

    public double Start;
    public double O0, O1;    // pitch offset (semitones) before/after the first step
    public double O2;       // pitch offset after the second step
    public double S1, S2 = 1e9;   // step times: first step at S1, second step at S2
    public double D1;       // first step transition time
    public double D2 = 0.01;  // second step transition time (O1→O2)
    public double Vib;      // vibrato semitone amplitude (0 = none)
    public double Trill;    // offset added on the upper half of a ~7 Hz cycle (0 = none)
    public long Delay;      // ticks this note waits before starting
    public double KsPrev;    // previous delayed-output sample (loop filter)
    public double KsLoss = 1, KsB = 0.5;
    public double[] Buf; public int W;

    public double Offset(double t) {
      // O0 until S1, then a linear ramp to O1 over D1 seconds. With D1 = 0 the ramp branch never
      // runs, so there is no division by zero.
      double v = t < S1 ? O0 : (t < S1 + D1 ? O0 + (O1 - O0) * (t - S1) / D1 : O1);
      // The second step overrides the first. The default S2 = 1e9 keeps it from ever triggering.
      if (t >= S2) v = t < S2 + D2 ? O1 + (O2 - O1) * (t - S2) / D2 : O2;
      // The 5.5 Hz vibrato fades in linearly from 0.08 s to 0.23 s. At t = 0.155 it is at half
      // depth.
      if (Vib > 0 && t > 0.08) v += Vib * Math.Sin(2 * Math.PI * 5.5 * t) * Math.Min(1, (t - 0.08) / 0.15);
      if (Trill != 0 && Math.Sin(2 * Math.PI * 7.0 * t) > 0) v += Trill;  // fast ~7Hz pitch flutter

      return v;
    }
    public double KsStep(double period) {
      // read back (period - KsB) samples with linear interpolation; the loop filter adds KsB of delay
      int N = Buf.Length;
      // Clamped to [2, N-2] so that j and j+1 always index inside Buf.
      double back = Math.Min(N - 2, Math.Max(2.0, period - KsB));
      double bi = W - back;
      if (bi < 0) bi += N;
      int j = (int)bi, k2 = j + 1;
      if (k2 >= N) k2 = 0;
      double fr = bi - j;
      double d1 = Buf[j], d2 = Buf[k2];
      double y = d1 + (d2 - d1) * fr;
      // Written after the read at the same W. With KsB = 0.5 this is a plain two-sample average,
      // scaled by KsLoss.
      Buf[W] = ((1.0 - KsB) * y + KsB * KsPrev) * KsLoss;  // averaging loop filter with loss
      KsPrev = y;
      if (++W >= N) W = 0;
      return y;
    }
    // sample playback
    public GuitarSamples.Smp Smp; public double SPos, SK;
    public double SmpStep(double inc) {
      // linear interpolation between neighbouring samples; NaN once the sample has ended
      var d = Smp.Data;
      int p = (int)SPos;
      // Callers must treat NaN as the end of the note.
      if (p + 1 >= d.Length) return double.NaN;
      double fr = SPos - p;
      double s = d[p] + (d[p + 1] - d[p]) * fr;
      SPos += inc * SK;
      return s;
    }
  }
}
