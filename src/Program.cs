/*
 * Starts the metronome either as a Windows Forms window or, when the first argument names a test
 * mode, as a headless run that writes a report file and exits. The test modes build an Engine, set
 * its public properties, call Start or PlayChord, then pull audio by calling Render repeatedly
 * with 512-sample buffers and measure the 16-bit samples that come back. RenderEngine produces
 * such a sample array from a progression, and BeatLevels and Chroma turn an array into text.
 * Results go to UTF-8 text files, and two modes also write mono 16-bit PCM WAV files at Engine.SR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GrooveMetronom
{
    /// <summary>
    /// Holds only static members; every test mode in Main returns before the DPI and visual-style
    /// setup and before MainForm is run.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Win32 call that marks the process DPI-aware; it is only invoked on the GUI path, inside
        /// a try so a failing call does not stop startup.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            // Asks the garbage collector to avoid blocking full collections while audio renders;
            // if setting the mode throws, the exception is swallowed and the default latency mode
            // stays.
            try { System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency; }
            catch { }
            // Modes are matched in order on an exact, case-sensitive args[0]; a mode given too few
            // arguments falls through to the next check and, if nothing matches, to the GUI.
            if (args.Length >= 2 && args[0] == "--render")
            {
                RenderTest(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--analyze")
            {
                Analyze(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--bench")
            {
                Bench(args[1]);
                return;
            }
            if (args.Length >= 2 && args[0] == "--groovecheck")
            {
                // Writes whatever report Engine.CheckGrooves returns to the path in args[1].
                System.IO.File.WriteAllText(args[1], Engine.CheckGrooves(),
                    System.Text.Encoding.UTF8);
                return;
            }
            // Loads the song in args[1], lists key, optional transposition, header data and every
            // measure, then plays it for about 7 s to check level and timing, and writes
            // everything to args[2].
            if (args.Length >= 3 && args[0] == "--songtest")
            {
                var sbs = new System.Text.StringBuilder();
                var song = Song.Load(args[1]);
                sbs.AppendLine("Tonart: " + song.KeyName(song.KeyRoot)
                    + " (Vorzeichen " + song.Fifths + ")");
                // GM_TRANSPOSE must parse as an int or int.Parse throws; ShiftTo turns it into the
                // amount actually applied, which is reported together with OutOfRange before
                // Transpose changes the song.
                string tr = Environment.GetEnvironmentVariable("GM_TRANSPOSE");
                if (tr != null)
                {
                    int st = song.ShiftTo(int.Parse(tr));
                    sbs.AppendLine("Transponiert um " + st + " (würden Saite wechseln: "
                                   + song.OutOfRange(st) + ")");
                    song.Transpose(st);
                    sbs.AppendLine("Neue Tonart: " + song.KeyName(song.KeyRoot)
                                   + " (Vorzeichen " + song.Fifths + ")");
                    sbs.AppendLine("Takt-Einsen: " + String.Join(" ",
                        Array.ConvertAll(song.Measures.ToArray(), m =>
                        { var n = m.Notes.Find(x => x.Midi >= 0);
                          return n == null ? "-" : song.NoteName(n); })));
                }
                sbs.AppendLine("Titel: " + song.Title
                    + ", Takt " + song.Beats + "/" + song.BeatType
                    + ", Tempo " + song.Tempo + ", Saiten " + song.Strings
                    + ", Takte " + song.Measures.Count + ", Länge " + song.Length + " Viertel");
                // Each note prints as an optional '~' for LegatoIn, the string letter from SN, the
                // fret, a nonzero Legato value and '/' for a slide; Math.Max clamps a negative
                // string index to the first entry, E.
                string[] SN = { "E", "A", "D", "G", "B", "e" };
                // With GM_TIMES set, onsets and measure lengths are shown in 32nds: positions are
                // in quarters, as the Länge line states, so multiplying by 8 turns an onset half a
                // quarter into the measure into @4.
                foreach (var m in song.Measures)
                    sbs.AppendLine("Takt " + m.Number + ": " + String.Join(" ", Array.ConvertAll(
                        m.Notes.ToArray(), n => n.Midi < 0 ? "Pause"
                        : (n.LegatoIn ? "~" : "") + SN[Math.Max(0, n.Str)] + n.Fret
                          + (n.Legato != 0 ? n.Legato.ToString() : "")
                          + (n.Slide ? "/" : "")
                          + (Environment.GetEnvironmentVariable("GM_TIMES") != null
                             ? "@" + ((n.Start - m.Start) * 8).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "")))
                      + (Environment.GetEnvironmentVariable("GM_TIMES") != null
                         ? "  [Länge " + (m.Length * 8).ToString("0.##",
                            System.Globalization.CultureInfo.InvariantCulture) + "/32]" : ""));
                // Only the song should sound here: click muted, no count-in, no drone, and Bpm
                // fixed at 80 to match the timing grid below.
                var se = new Engine(2);
                se.Bpm = 80; se.ClickVol = 0; se.CountIn = false; se.DroneOn = false;
                se.BeatUnit = 1;
                se.SetSong(song);
                // Assigning a list makes the engine record plucks as (sample position, MIDI note);
                // the timing check and the first-notes line read it after rendering.
                se.DebugPlucks = new List<KeyValuePair<long, int>>();
                se.Start();
                var buf2 = new short[512];
                double sum = 0, peak = 0; long nn = 0;
                // 656 blocks of 512 samples make 335,872 samples, which the comment counts as 7 s;
                // sum and nn collect squared normalised samples for the RMS.
                for (int b = 0; b < 656; b++)   // 7 s
                {
                    se.Render(buf2);
                    foreach (var v in buf2)
                    {
                        double f = v / 32768.0; sum += f * f;
                        peak = Math.Max(peak, Math.Abs(f)); nn++;
                    }
                }
                sbs.AppendLine(String.Format("Pegel der Noten (Lautstärke {0:0}%): RMS {1:0.000}, Spitze {2:0.000}  (zum Vergleich: Drums ca. 0,10 RMS)",
                    se.SongVol * 100, Math.Sqrt(sum / nn), peak));
                // Sechzehntel-Raster: S = Samples je Viertel bei 80 BPM
                double S = 36000.0;
                // S is fixed rather than derived from Engine.SR and Bpm, so changing either
                // requires changing S too; t0 is the first recorded pluck, so any delay before the
                // first note drops out of the error.
                long t0 = se.DebugPlucks.Count > 0 ? se.DebugPlucks[0].Key : 0;
                double maxErr = 0;
                for (int k2 = 0; k2 < se.DebugPlucks.Count; k2++)
                {
                    // The expected grid assumes 32 evenly spaced sixteenths per 8 quarters,
                    // repeating: pluck 33 is expected at t0 + 1·9000 + 1·288000 = t0 + 297,000
                    // samples, so a song with other rhythms shows large errors here even when
                    // playback is on time.
                    double exp = t0 + (k2 % 32) * S / 4.0 + (k2 / 32) * 8 * S;
                    maxErr = Math.Max(maxErr, Math.Abs(se.DebugPlucks[k2].Key - exp));
                }
                // maxErr is in samples; dividing by Engine.SR and multiplying by 1000 gives
                // milliseconds.
                sbs.AppendLine("Gespielte Noten in 7 s: " + se.DebugPlucks.Count
                    + ", größte Zeitabweichung: " + maxErr + " Samples ("
                    + (maxErr / Engine.SR * 1000).ToString("0.00") + " ms)");
                // Math.Min keeps GetRange inside the list when fewer than six plucks were
                // recorded.
                sbs.AppendLine("Erste 6 Töne (MIDI): " + String.Join(" ",
                    Array.ConvertAll(se.DebugPlucks.GetRange(0, Math.Min(se.DebugPlucks.Count, 6)).ToArray(),
                        p => p.Value.ToString())));
                System.IO.File.WriteAllText(args[2], sbs.ToString(), System.Text.Encoding.UTF8);
                return;
            }
            if (args.Length >= 1 && args[0] == "--migrate")
            {
                MainForm.MigrateExercisesNow();
                return;
            }
            if (args.Length >= 3 && args[0] == "--clicktest")
            {
                // Rendert das Stück (oder einen Akkord) in eine .wav und listet Knackser in einer .txt
                bool chordMode = args[1].StartsWith("chord:");
                // args[1] is either a song path or 'chord:' followed by comma-separated ints; in
                // chord mode no song is loaded and the tempo falls back to 90 BPM unless GM_BPM is
                // set.
                Song song = chordMode ? null : Song.Load(args[1]);
                var eng = new Engine(2);
                eng.Bpm = song != null && song.Tempo > 0 ? song.Tempo : 90;
                eng.ClickVol = 0; eng.SubVol = 0; eng.CountIn = false; eng.DroneOn = false;
                eng.BeatUnit = 1; eng.SongVol = 1; eng.SongLoop = false;
                eng.SetSong(song);
                eng.DebugPlucks = new List<KeyValuePair<long, int>>();
                // Only the presence of GM_COUNTIN is checked. The block after it scopes bpmEnv:
                // GM_BPM overrides the song tempo set above and must use '.' as decimal separator
                // because of InvariantCulture.
                if (Environment.GetEnvironmentVariable("GM_COUNTIN") != null) eng.CountIn = true;
                {
                    string bpmEnv = Environment.GetEnvironmentVariable("GM_BPM");
                    if (bpmEnv != null) eng.Bpm = double.Parse(bpmEnv,
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                // GM_OFFSET, when present, sets SongOffset before playback starts, parsed with the
                // invariant culture like GM_BPM.
                string off = Environment.GetEnvironmentVariable("GM_OFFSET");
                if (off != null) eng.SongOffset = double.Parse(off,
                    System.Globalization.CultureInfo.InvariantCulture);
                // Substring(6) strips 'chord:'; every comma-separated part must be an int or
                // int.Parse throws. PlayChord takes the place of Start in this mode.
                if (chordMode) eng.PlayChord(Array.ConvertAll(args[1].Substring(6).Split(','),
                    int.Parse));
                else eng.Start();
                // Duration defaults to 40 s; the block count uses integer division, so the render
                // is cut to whole 512-sample blocks.
                int sec = args.Length >= 4 ? int.Parse(args[3]) : 40;
                var samples = new List<short>();
                var b2 = new short[512];
                for (int b = 0; b < Engine.SR * sec / 512; b++)
                {
                    eng.Render(b2);
                    samples.AddRange(b2);
                }
                var sb = new System.Text.StringBuilder();
                // Knackser: zweite Differenz, die deutlich über ihrem Umfeld liegt
                double[] acc = new double[samples.Count];
                // acc holds the absolute second difference, which stays small for smooth waveforms
                // and jumps at a discontinuity; entries 0 and 1 stay 0.
                for (int i = 2; i < samples.Count; i++)
                    acc[i] = Math.Abs(samples[i] - 2 * samples[i - 1] + samples[i - 2]);
                int clicks = 0;
                // Starting at 400 and stopping 400 before the end keeps every i+w index inside
                // acc; the scan stops after 60 clicks.
                for (int i = 400; i < samples.Count - 400 && clicks < 60; i++)
                {
                    // Umfeld ohne die nächsten ±8 Samples
                    double loc = 0;
                    // w steps by 4 from -200 to 200, giving 101 offsets; leaving out the five with
                    // |w| <= 8 gives the 96 used below, and excluding the centre keeps a click
                    // from raising its own baseline.
                    for (int w = -200; w <= 200; w += 4)
                    {
                        if (Math.Abs(w) <= 8) continue;
                        loc += acc[i + w];
                    }
                    loc /= 96;
                    // A click needs an absolute jump above 60 and also above eight times the local
                    // mean plus 20: with loc 5 the second bar is also 60, so 61 counts; with loc
                    // 10 it takes more than 100.
                    if (acc[i] > 60 && acc[i] > 8 * loc + 20)
                    {
                        string who = "";
                        // Walks the plucks backwards to name the last note started at or before
                        // sample i and how many ms before it, which ties a click to a note onset.
                        for (int k = eng.DebugPlucks.Count - 1; k >= 0; k--)
                            if (eng.DebugPlucks[k].Key <= i) { who = "Note " + eng.DebugPlucks[k].Value
                                + " vor " + ((i - eng.DebugPlucks[k].Key) * 1000.0 / Engine.SR).ToString("0.0") + " ms"; break; }
                        sb.AppendLine(String.Format("{0:0.0000}s  Sprung {1:0}  Umfeld {2:0.0}  Wert {3}  {4}",
                            (double)i / Engine.SR, acc[i], loc, samples[i], who));
                        clicks++;
                        // Skipping 200 samples, plus the loop's own step, keeps one discontinuity
                        // from being reported several times.
                        i += 200; // nicht mehrfach zählen
                    }
                }
                // Inserted at the front after counting, so the total heads the report.
                sb.Insert(0, "Knackser gefunden: " + clicks + "\r\n");
                // GM_NOTES sets how many recorded plucks to list, 4 by default, capped at the
                // number recorded.
                sb.AppendLine("Erste Noten (Sample:Ton): " + String.Join(" ",
                    Array.ConvertAll(eng.DebugPlucks.GetRange(0, Math.Min(eng.DebugPlucks.Count,
                        Environment.GetEnvironmentVariable("GM_NOTES") != null
                        ? int.Parse(Environment.GetEnvironmentVariable("GM_NOTES")) : 4)).ToArray(),
                        p => p.Key + ":" + p.Value)));
                System.IO.File.WriteAllText(args[2] + ".txt", sb.ToString(),
                    System.Text.Encoding.UTF8);
                // Writes a 44-byte WAV header: RIFF size is 36 plus the data bytes, then a 16-byte
                // fmt chunk with PCM format 1, one channel, byte rate rate*2 and block align 2 for
                // 16-bit mono, then the data chunk; BinaryWriter writes little-endian, as WAV
                // requires.
                using (var bw = new System.IO.BinaryWriter(System.IO.File.Create(args[2])))
                {
                    int rate = Engine.SR;
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                    bw.Write(36 + samples.Count * 2);
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                    bw.Write(16); bw.Write((short)1); bw.Write((short)1);
                    bw.Write(rate); bw.Write(rate * 2);
                    bw.Write((short)2); bw.Write((short)16);
                    bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                    bw.Write(samples.Count * 2);
                    foreach (short v in samples) bw.Write(v);
                }
                return;
            }
            if (args.Length >= 3 && args[0] == "--chordshot")
            {
                // Draws the chord page offscreen at a fixed 1088×704 size into a PNG at args[1];
                // args[2] is the key and must parse as an int, and an optional args[3] of 'n' or
                // 'l' turns on ShowNotes or LegendOpen.
                var page = new ChordsPage(1f);
                page.Size = new System.Drawing.Size(1088, 704);
                page.HeaderH = 52;
                page.Key = int.Parse(args[2]);
                page.ShowNotes = args.Length >= 4 && args[3] == "n";
                page.LegendOpen = args.Length >= 4 && args[3] == "l";
                var shotBmp = new System.Drawing.Bitmap(1088, 704);
                // The bitmap is disposed in finally, so a failing draw or save still releases it.
                try
                {
                    page.DrawToBitmap(shotBmp, new System.Drawing.Rectangle(0, 0, 1088, 704));
                    shotBmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
                finally { shotBmp.Dispose(); }
                return;
            }
            if (args.Length >= 2 && args[0] == "--devtest")
            {
                // Öffnet das Ausgabegerät und protokolliert, wie weit die Wiedergabe fortschreitet
                var dev = new Engine(0);
                var sbd = new System.Text.StringBuilder();
                // Reports DeviceOk, then reads PlayedSamples eight times at 250 ms intervals; the
                // last column is the growth since the previous reading, so a device that does not
                // advance shows +0.
                sbd.AppendLine("Gerät geöffnet: " + dev.DeviceOk);
                var clock = System.Diagnostics.Stopwatch.StartNew();
                long last = 0;
                for (int k = 0; k < 8; k++)
                {
                    System.Threading.Thread.Sleep(250);
                    long pos = dev.PlayedSamples();
                    sbd.AppendLine(String.Format("  nach {0,4} ms: Position {1,6} Samples (+{2})",
                        clock.ElapsedMilliseconds, pos, pos - last));
                    last = pos;
                }
                dev.Dispose();
                System.IO.File.WriteAllText(args[1], sbd.ToString(), System.Text.Encoding.UTF8);
                return;
            }
            // DPI awareness comes first, then visual styles and text rendering, which WinForms
            // requires before the first window is created.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // --screenshot passes its path to MainForm; any other argument list starts the normal
            // window with null.
            string shot = args.Length >= 2 && args[0] == "--screenshot" ? args[1] : null;
            Application.Run(new MainForm(shot));
        }

        /// <summary>Rendert einen kurzen Ausschnitt der Mischung (Bildprüfungen).</summary>
        private static short[] RenderEngine(Action<Engine> setup, string prog, int key,
            int mode, double seconds)
        {
            // Defaults are set before setup runs so the callback can override any of them, and
            // Start comes last so playback begins with the final settings. The loop adds whole
            // 512-sample blocks, so the returned array is total rounded up to the next multiple of
            // 512.
            string msg;
            var sp = Music.Parse(prog, key, mode, false, false, 1, out msg);
            var e = new Engine(2);
            e.SetProgression(sp.ToArray());
            e.Bpm = 100;
            e.DroneOn = false;
            e.ClickVol = 0;
            e.SubVol = 0;
            setup(e);
            e.Start();
            int total = (int)(Engine.SR * seconds);
            var samples = new List<short>(total);
            var buf = new short[512];
            while (samples.Count < total)
            {
                e.Render(buf);
                samples.AddRange(buf);
            }
            return samples.ToArray();
        }

        /// <summary>Verlauf je Schlag (RMS des Schlagfensters), Takte 1–4.</summary>
        private static string BeatLevels(short[] s, double bpm, int beats)
        {
            const int rate = Engine.SR;
            // spb is samples per beat, and t0 skips the first 0.05 s of the render.
            double spb = rate * 60.0 / bpm;
            double t0 = rate * 0.05;
            var sb = new System.Text.StringBuilder();
            // bar runs from 1 to 4 and the window start uses bar*beats, so the first bar of the
            // render is skipped: with 4 beats at 100 BPM, Takt 1 beat 0 starts at 0.05 + 4·0.6 =
            // 2.45 s.
            for (int bar = 1; bar < 5; bar++)
            {
                sb.Append("  Takt " + bar + ":");
                for (int b = 0; b < beats; b++)
                {
                    int a = (int)(t0 + (bar * beats + b) * spb);
                    int z = (int)(a + spb);
                    double e = 0;
                    for (int i = a; i < z && i < s.Length; i++)
                        e += (s[i] / 32768.0) * (s[i] / 32768.0);
                    e = Math.Sqrt(e / (z - a));
                    sb.Append(" " + e.ToString("0.000").PadLeft(6));
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>Tonanteile je Tonhöhenklasse (Goertzel) für ein Zeitfenster.</summary>
        private static string Chroma(short[] s, double fromSec, double toSec)
        {
            const int rate = Engine.SR;
            // Sums Goertzel power for each equal-tempered note from MIDI 40 to 88 (MIDI 69 is 440
            // Hz, so 40 is about 82.4 Hz) into its pitch class midi % 12, where 0 is C.
            int a = (int)(fromSec * rate), z = Math.Min(s.Length, (int)(toSec * rate));
            var pc = new double[12];
            for (int midi = 40; midi <= 88; midi++)
            {
                double freq = 440.0 * Math.Pow(2, (midi - 69) / 12.0);
                double w = 2 * Math.Cos(2 * Math.PI * freq / rate);
                double s1 = 0, s2 = 0;
                for (int i = a; i < z; i++)
                {
                    // Goertzel recurrence: each sample drives a resonator tuned to freq, and after
                    // the window s1²+s2²−w·s1·s2 is the squared magnitude at that frequency.
                    double v = w * s1 - s2 + s[i] / 32768.0;
                    s2 = s1;
                    s1 = v;
                }
                pc[midi % 12] += s1 * s1 + s2 * s2 - w * s1 * s2;
            }
            double tot = pc.Sum();
            string[] nm = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
            // Returns the six strongest classes as percentages of the total over all twelve, so
            // the shown values need not add up to 100.
            return string.Join("  ", Enumerable.Range(0, 12)
                .OrderByDescending(i => pc[i]).Take(6)
                .Select(i => nm[i] + " " + (pc[i] / tot * 100).ToString("0") + "%"));
        }

        /// <summary>Misst, wie lange ein Audio-Block im Render-Thread dauert.</summary>
        private static void Bench(string path)
        {
            // Times the Engine construction first, then for each of four grooves renders 2800
            // blocks (1,433,600 samples) with drone and subdivision on, and reports mean and worst
            // time per Render call.
            var sb = new System.Text.StringBuilder();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var e = new Engine(2);
            sb.AppendLine("Engine-Start (inkl. Laden der Drums): " + sw.ElapsedMilliseconds + " ms");
            string pm;
            e.SetProgression(Music.Parse("1 5 4", 4, 1, true, false, 1, out pm).ToArray());
            var buf = new short[512];
            foreach (int g in new[] { 0, 1, 5, 8 })
            {
                e.Stop();
                e.Render(buf);   // Zustand sauber anstoßen
                e.Groove = g;
                e.Bpm = 120;
                e.DroneOn = true;
                e.DroneMode = 2;
                e.DroneSound = 0;
                e.Subdivision = 4;
                e.SubVol = 0.5;
                // DroneChanged follows the drone property changes and comes before Start, the same
                // order used in RenderTest.
                e.DroneChanged();
                e.Start();
                var t = new System.Diagnostics.Stopwatch();
                double max = 0, sum = 0;
                int n = 0, over = 0;
                for (int k = 0; k < 2800; k++)   // ~30 s
                {
                    t.Restart();
                    e.Render(buf);
                    t.Stop();
                    double ms = t.Elapsed.TotalMilliseconds;
                    // The first 21 blocks of each run are left out of the statistics so its start
                    // does not count; over counts blocks slower than 5 ms.
                    if (k > 20)
                    {
                        max = Math.Max(max, ms);
                        sum += ms;
                        n++;
                        if (ms > 5.0) over++;
                    }
                }
                sb.AppendLine(String.Format("Groove {0,2}: Mittel {1:0.000} ms, Maximum {2:0.00} ms, Blöcke > 5 ms: {3} (Budget je Block: 10,7 ms)",
                    g, sum / n, max, over));
            }
            // GC counts are cumulative since process start, so they also cover the engine
            // construction and all four runs.
            sb.AppendLine("GC-Durchläufe Gen0/1/2: " + GC.CollectionCount(0) + "/"
                          + GC.CollectionCount(1) + "/" + GC.CollectionCount(2));
            System.IO.File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
        }
        private static void Analyze(string path)
        {
            var sb = new System.Text.StringBuilder();
            // Verlauf je Schlag – in welchem Zählzeit baut sich der Klangteppich auf?
            sb.AppendLine("Lautstärke je Schlag (RMS), 100 BPM, Folge 1 5 4 in E-Moll:");
            sb.AppendLine("Klangteppich allein:");
            // Renders 14 s of drone over the progression 1 5 4 and then over a single chord,
            // printing beat RMS for bars 1 to 4 of each.
            sb.Append(BeatLevels(RenderEngine(e => { e.DroneOn = true; e.DroneVol = 0.5; },
                "1 5 4", 4, 1, 14), 100, 4));
            sb.AppendLine("Klangteppich, nur ein Akkord (i7:1):");
            sb.Append(BeatLevels(RenderEngine(e => { e.DroneOn = true; e.DroneVol = 0.5; },
                "i7", 4, 1, 14), 100, 4));
            sb.AppendLine();
            sb.AppendLine("Drone-Klänge (ganzer Akkord Em7, Lautstärke 50 %): RMS / Spitze");
            string[] dnames = { "Soft pad", "Organ", "E-Piano", "Strings", "Choir", "Pure sine", "Synth" };
            for (int d = 0; d < dnames.Length; d++)
            {
                int dd = d;
                var s = RenderEngine(e => { e.DroneOn = true; e.DroneMode = 2; e.DroneSound = dd;
                    e.DroneVol = 0.5; }, "i7:4", 4, 1, 4);
                double esum = 0, epk = 0;
                // Starting at Engine.SR skips the first second, so the drone's onset does not
                // lower the average; the RMS divides by the samples actually read.
                for (int i = Engine.SR; i < s.Length; i++)   // ohne Anschnitt
                {
                    double q = s[i] / 32768.0; esum += q * q; epk = Math.Max(epk, Math.Abs(q));
                }
                sb.AppendLine("  " + dnames[d].PadRight(10) + " "
                    + Math.Sqrt(esum / (s.Length - Engine.SR)).ToString("0.000")
                    + " / " + epk.ToString("0.000"));
            }
            sb.AppendLine();
            sb.AppendLine("Einzelne Schlagzeugteile (voller Anschlag, Lautstärke 80 %):");
            // A separate engine, never started here, measures the drum parts through MeasureKinds
            // with ClickVol 0.8.
            var ek = new Engine(2);
            ek.ClickVol = 0.8;
            sb.Append(ek.MeasureKinds());
            sb.AppendLine();
            // Jeder Groove einzeln; GM_FILLLEN und GM_FILLEVERY überschreiben
            // Fill-Länge und Fill-Abstand.
            sb.AppendLine("Grooves: Pegel je Takt (RMS), 100 BPM, Fill alle "
                          + "4 Takte → Takt 4 und 8 sind Fills, danach Crash:");
            // Grooves are numbered from 1 while GrooveNames is zero-based, hence g - 1 below; a
            // groove whose GrooveMeterNum is 0 or less is treated as 4 beats.
            for (int g = 1; g <= Engine.GrooveNames.Length; g++)
            {
                int gg = g;
                int beats = Engine.GrooveMeterNum(g) > 0 ? Engine.GrooveMeterNum(g) : 4;
                string sfl = Environment.GetEnvironmentVariable("GM_FILLLEN");
                string sfe = Environment.GetEnvironmentVariable("GM_FILLEVERY");
                // Bpm stays at RenderEngine's 100, so one beat is 0.6 s and the render covers 0.05
                // s plus nine bars: for 4 beats that is 0.05 + 21.6 = 21.65 s.
                var s = RenderEngine(e => { e.Groove = gg; e.ClickVol = 0.8;
                    e.FillEvery = sfe != null ? int.Parse(sfe) : 4; e.BeatsPerBar = beats;
                    if (sfl != null) { e.FillLength = int.Parse(sfl); }
                    e.Variation = 1; }, "1",
                    4, 1, 0.05 + 9 * beats * 0.6);   // 0,05 s Vorlauf + 9 Takte
                // bslen and bsz0 are fixed sample counts for 0.6 s per beat and a 0.05 s lead;
                // like the render length they assume 100 BPM and have to change together with
                // Engine.SR.
                int bslen = 28800 * beats;
                int bsz0 = 2400;                    // 0,05 s Vorlauf
                var col = new List<string>();
                double epk = 0;
                for (int bar = 0; bar < 9; bar++)
                {
                    double esum = 0; int cn = 0;
                    for (int i = bsz0 + bar * bslen;
                             i < bsz0 + (bar + 1) * bslen && i < s.Length; i++)
                    {
                        double q = s[i] / 32768.0; esum += q * q;
                        epk = Math.Max(epk, Math.Abs(q)); cn++;
                    }
                    // Math.Max(1, cn) avoids a division by zero when a bar lies beyond the
                    // rendered samples; epk is the peak over all nine bars.
                    col.Add(Math.Sqrt(esum / Math.Max(1, cn)).ToString("0.000"));
                }
                sb.AppendLine("  " + Engine.GrooveNames[g - 1].PadRight(22) + " " + String.Join(" ", col)
                    + "   Spitze " + epk.ToString("0.00"));
            }
            System.IO.File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Prüft das Einlesen von Akkordfolgen und rendert eine Beispielmischung
        /// als WAV samt Protokoll.
        /// </summary>
        private static void RenderTest(string path)
        {
            var lines = new System.Text.StringBuilder();
            // Parses degree numbers, letter names, roman numerals, chord symbols, 'Q' and the
            // empty string; a null result prints FEHLER with the message from Parse instead of the
            // steps.
            string[] tests = { "1 5 4", "EDB", "E:2 D B:2", "i iv v", "ii7 V7 Imaj7", "154",
                               "Em7 A7 bVII", "C# Gb A7#9 Bm7b5", "Q", "" };
            string msg;
            foreach (var t in tests)
            {
                var steps = Music.Parse(t, 4, 1, false, false, 1, out msg);
                lines.AppendLine("[" + t + "] => " + (steps == null ? "FEHLER " + msg
                    : String.Join("  ", steps.Select(
                        x => x.Symbol + "(" + x.Degree + ")x" + x.Bars))));
            }
            // Same parse with the fifth argument true, fed German note names such as Fis and H.
            var check = Music.Parse("Fis Cis H B Es", 4, 1, false, true, 1, out msg);
            lines.AppendLine("[DE: Fis Cis H B Es] => " + (check == null ? "FEHLER " + msg
                : String.Join("  ", check.Select(
                    x => x.Symbol + "(" + x.Degree + ")"))));
            var seventh = Music.Parse("1 2 3 4 5 6 7", 0, 0, true, false, 1, out msg);
            lines.AppendLine("[C-Dur 7er] => " + String.Join("  ",
                seventh.Select(x => x.Symbol + "(" + x.Degree + ")")));
            lines.AppendLine(Music.ScaleText(4, 1, false));
            lines.AppendLine(Music.ScaleText(2, 1, true));

            // Eine vollständige Mischung: Akkordwechsel, Einzähler, stumme Takte,
            // wechselnde Klänge und Grooves
            var gsteps = Music.Parse("1 5:2 4", 4, 1, false, false, 1, out msg);
            var emax = new Engine(2);
            emax.SetProgression(gsteps.ToArray());
            emax.Bpm = 120;
            emax.Subdivision = 4;
            emax.Swing = 0.3;
            emax.DroneOn = true;
            emax.DroneMode = 2;
            emax.CountIn = true;
            emax.GapOn = true;
            emax.GapPlay = 2;
            emax.GapMute = 1;
            emax.SubVol = 0.5;
            emax.Start();
            int rate = Engine.SR, n = rate * 20;
            var all = new List<short>(n);
            var block = new short[512];
            int lastBar = -1;
            while (all.Count < n)
            {
                // bar counts 4-second stretches of output, not musical bars; when it changes,
                // sound, groove and drone sound cycle with periods 4, 5 and 3, and DroneChanged
                // applies the drone change. The check runs per block, so a switch lands on the
                // first block boundary at or after each 4 s mark.
                int bar = all.Count / (rate * 4);
                if (bar != lastBar) { lastBar = bar; emax.Sound = bar % 4; emax.Groove = bar % 5;
                    emax.ClickVol = 1; emax.DroneSound = bar % 3; emax.DroneChanged(); }
                emax.Render(block);
                all.AddRange(block);
            }
            double peak = 0, sum = 0;
            int clipped = 0;
            foreach (short v in all)
            {
                double f = Math.Abs(v / 32768.0);
                peak = Math.Max(peak, f); sum += f * f;
                // clipped counts samples whose magnitude is at least 32000, close to the 16-bit
                // limit of 32767.
                if (Math.Abs(v) >= 32000) clipped++;
            }
            lines.AppendLine("peak=" + peak.ToString("0.000") + " rms="
                + Math.Sqrt(sum / all.Count).ToString("0.000") + " clipped=" + clipped);
            TickEvent ev;
            int shown = 0;
            // Events are read only after all rendering is done; each event with Tick 0 and Beat 0
            // prints a bar line, and the first eight events of bar 1 are also listed with their
            // time in seconds.
            while (emax.Events.TryDequeue(out ev))
            {
                if (ev.Tick == 0 && ev.Beat == 0) lines.AppendLine("bar " + ev.Bar
                    + " t=" + ((double)ev.Sample / rate).ToString("0.000") + "s step=" + ev.Step
                    + " barInStep=" + ev.BarInStep + " muted=" + ev.Muted + " countIn=" + ev.CountIn);
                if (shown < 8 && ev.Bar == 1) lines.AppendLine("   tick b" + ev.Beat + "." + ev.Tick
                    + " t=" + ((double)ev.Sample / rate).ToString("0.0000"));
                if (ev.Bar == 1) shown++;
            }

            // Same 44-byte mono 16-bit header as in --clicktest; the log goes next to the WAV as
            // path + '.txt'.
            using (var f = new System.IO.BinaryWriter(System.IO.File.Create(path)))
            {
                f.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                f.Write(36 + all.Count * 2);
                f.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                f.Write(16); f.Write((short)1); f.Write((short)1);
                f.Write(rate); f.Write(rate * 2); f.Write((short)2); f.Write((short)16);
                f.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                f.Write(all.Count * 2);
                foreach (short v in all) f.Write(v);
            }
            System.IO.File.WriteAllText(path + ".txt", lines.ToString(),
                System.Text.Encoding.UTF8);
        }
    }
}
