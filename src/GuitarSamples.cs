/*
 * Loads mono 16-bit note samples once, from the embedded resource "guitar.bin", when All is
 * initialised, and lets callers pick the sample whose Key is nearest a MIDI pitch. Any read
 * failure leaves All null.
 */
using System;
using System.IO;
using System.Reflection;

namespace GrooveMetronom
{
    // Guitar samples: single notes read from an embedded resource, mono 16-bit,
    // normalised to the loudest peak across all samples.
    internal static class GuitarSamples
    {
        public class Smp { public int Key; public double Rate; public float[] Data; }

        static Smp[] Load()
        {
            try
            {
                // Layout: a count, then per sample a key, one skipped int, a rate, a sample count
                // and that many 16-bit values.
                Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("guitar.bin");
                if (st == null) return null;
                using (BinaryReader r = new BinaryReader(st))
                {
                    int n = r.ReadInt32();
                    Smp[] all = new Smp[n];
                    // Starting just above zero keeps the later division finite even for all-silent
                    // data.
                    float peak = 1e-6f;
                    for (int i = 0; i < n; i++)
                    {
                        Smp sa = new Smp();
                        sa.Key = r.ReadInt32(); r.ReadInt32();
                        sa.Rate = r.ReadInt32();
                        int len = r.ReadInt32();
                        byte[] raw = r.ReadBytes(len * 2);
                        sa.Data = new float[len];
                        for (int j = 0; j < len; j++)
                        {
                            float v = BitConverter.ToInt16(raw, j * 2);
                            sa.Data[j] = v;
                            peak = Math.Max(peak, Math.Abs(v));
                        }
                        all[i] = sa;
                    }
                    // Runs only after every sample is read, so all share one peak and keep their
                    // relative loudness. For example, with peak 16000 a value of 8000 becomes 0.5.
                    foreach (Smp sa in all)
                        for (int j = 0; j < sa.Data.Length; j++) sa.Data[j] /= peak;
                    return all;
                }
            }
            catch { return null; }
        }

        public static readonly Smp[] All = Load();

        public static Smp Nearest(double midi)
        {
            Smp best = null;
            if (All == null) return null;
            // A strict < keeps the earlier sample on ties. The result is null when All is null or
            // empty.
            foreach (Smp sa in All) if (best == null || Math.Abs(sa.Key - midi) < Math.Abs(best.Key - midi)) best = sa;
            return best;
        }
    }
}
