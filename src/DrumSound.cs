/*
 * Kit.Load reads the embedded drums.bin resource into Groups, a table from group name to that
 * group's 16-bit sample arrays. Click and Drum only hold mutable per-voice fields: levels, ages,
 * phases and amplitudes, plus, for a drum, three filters and optional sample data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace GrooveMetronom
{
    // The state of one click voice.
    internal class Click
    {
        public int Kind = 0, Level = 0;
        public double Age, Ph, Amp, Prev, F, Dec;
    }

    // The state of one drum voice: its filters, oscillator phases and, when present, sample data.
    internal class Drum
    {
        public int Kind = 0, Delay = 0;
        public double Choke = -1;
        public double Var = 1, Age, Amp, Ph, Ph2;
        public Biquad F1, F2, F3;
        public double[] Phs;
        public short[] Data;
    }

    // The drum samples, grouped by name and embedded in the assembly as drums.bin.
    internal static class Kit
    {
        /// <summary>
        /// Null until Load finishes reading the resource; any exception during reading sets it back
        /// to null.
        /// </summary>
        public static Dictionary<string, short[][]> Groups = null;

        public static void Load()
        {
            try
            {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("drums.bin");
                // A missing resource returns early without assigning Groups, so any earlier value
                // is kept.
                if (s == null) return;
                using (BinaryReader br = new BinaryReader(s))
                {
                    br.ReadBytes(4);                       // magic
                    int n = br.ReadInt32();
                    Dictionary<string, short[][]> d = new Dictionary<string, short[][]>();
                    for (int i = 0; i < n; i++)
                    {
                        string name = br.ReadString();
                        int cnt = br.ReadInt32();
                        short[][] snd = new short[cnt][];
                        for (int j = 0; j < cnt; j++)
                        {
                            // L counts 16-bit samples, so 2*L bytes are read. A truncated stream
                            // makes BlockCopy throw, and the catch then sets Groups to null.
                            int L = br.ReadInt32();
                            byte[] raw = br.ReadBytes(L * 2);
                            snd[j] = new short[L];
                            Buffer.BlockCopy(raw, 0, snd[j], 0, L * 2);
                        }
                        // A repeated group name replaces the earlier entry.
                        d[name] = snd;
                    }
                    // The table is published only after every group has been read, so a failure
                    // part-way never leaves Groups half-filled.
                    Groups = d;
                }
            }
            catch { Groups = null; }
        }
    }
}
