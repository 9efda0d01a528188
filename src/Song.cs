/*
 * Reads a MusicXML score, plain or zipped as .mxl, into measures and notes timed in quarter notes,
 * and gives each pitched note a string and fret on a 4-, 5- or 6-string instrument. Load finds and
 * parses the XML, then Parse walks the first part that has a pitched note, bar by bar, folding
 * grace notes and tied notes into the timeline. Parse then merges duplicate notes, chooses
 * fretboard positions, files notes under measures and calls LinkStrings. Fifths is shared state:
 * the spelling and naming methods read it, and Transpose rewrites it from OrigFifths. ShiftTo and
 * OutOfRange help pick the direction of a transposition before Transpose moves pitches and frets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace GrooveMetronom {
    /// <summary>
    /// Holds the parsed score together with the key and transposition state that later calls read
    /// and change.
    /// </summary>
    public class Song {
        /// <summary>
        /// Taken from work/work-title, else movement-title; stays empty when the file has neither.
        /// </summary>
        public string Title = "";
        /// <summary>
        /// Set by Load to the path exactly as it was passed in.
        /// </summary>
        public string FilePath = "";
        /// <summary>
        /// Only the first time signature in the part is read, so later meter changes leave these as
        /// they were; 4/4 when the file has none.
        /// </summary>
        public int Beats = 4, BeatType = 4;
        /// <summary>
        /// Becomes 5 or 6 only from a staff-lines value or a staff-tuning count of 4, 5 or 6; any
        /// other count leaves the default 4.
        /// </summary>
        public int Strings = 4;
        /// <summary>
        /// After Parse these are ordered by Start, then by Midi, with Start and Dur in quarter
        /// notes.
        /// </summary>
        public List<SongNote> Notes = new List<SongNote>();
        /// <summary>
        /// Contiguous in time: each measure starts where the previous one ends.
        /// </summary>
        public List<SongMeasure> Measures = new List<SongMeasure>();
        /// <summary>
        /// Taken from the first key element only; Transpose later overwrites it, while OrigFifths
        /// keeps the parsed value.
        /// </summary>
        public int Fifths;     // circle of fifths, 0 = C / Am
        /// <summary>
        /// 1 for a minor mode element, 0 for any other mode; if still -1 after parsing, GuessMinor
        /// decides.
        /// </summary>
        public int Mode = -1;  // -1 = unknown / not in the file
        private bool keySet;   // set once any part has declared a key (they usually repeat it)
        /// <summary>
        /// In quarter notes per minute, from the first sound tempo or metronome mark; stays 0 when
        /// the file gives neither.
        /// </summary>
        public double Tempo;
        /// <summary>
        /// Kept so every Transpose call works out the new key from the parsed key, not from a key
        /// already moved.
        /// </summary>
        public int OrigFifths;
        /// <summary>
        /// The semitone shift passed to the most recent Transpose call.
        /// </summary>
        public int Transposed;
        /// <summary>
        /// MIDI pitch of each open string as Parse chose it, indexed the way note.Str is, 0 being
        /// open[0].
        /// </summary>
        public int[] Open;

        /// <summary>
        /// Pitch class of each natural step, indexed 0..6 for C..B.
        /// </summary>
        static readonly int[] StepPc = { 0, 2, 4, 5, 7, 9, 11 };
        // Spell a pitch-class with the enharmonic for the key (sharps or flats)
        static readonly int[] SharpStep = { 0, 0, 1, 1, 2, 3, 3, 4, 4, 5, 5, 6 };
        /// <summary>
        /// Paired with SharpStep: pitch class 1 gives step 0 with +1, so C♯.
        /// </summary>
        static readonly int[] SharpAlt  = { 0, 1, 0, 1, 0, 0, 1, 0, 1, 0, 1, 0 };
        /// <summary>
        /// Flat spellings: pitch class 1 gives step 1 with alter -1 (FlatAlt), so D♭.
        /// </summary>
        static readonly int[] FlatStep  = { 0, 1, 1, 2, 2, 3, 4, 4, 5, 5, 6, 6 };
        static readonly int[] FlatAlt   = { 0, -1, 0, -1, 0, 0, -1, 0, -1, 0, -1, 0 };

        /// <summary>
        /// Keeps the written spelling when it still matches the pitch, otherwise spells the pitch
        /// class from the key; the octave comes from the spelled letter, so B♯3 and C♭4 get the
        /// octave they are written in.
        /// </summary>
        public void Spell(SongNote n, out int step, out int alter, out int octave) {
            // Step is -1 once notation is dropped (Transpose does this); the double modulo keeps
            // the check right when Alter makes the sum negative.
            if (n.Step >= 0 && ((StepPc[n.Step] + n.Alter - n.Midi) % 12 + 12) % 12 == 0) {
                step = n.Step; alter = n.Alter;
            } else {
                // Normalised to 0..11 even when Midi is negative.
                int pc = ((n.Midi % 12) + 12) % 12;
                // Only a negative Fifths picks flats, so C major (0) spells black keys as sharps.
                if (Fifths < 0) { step = FlatStep[pc]; alter = FlatAlt[pc]; }
                else { step = SharpStep[pc]; alter = SharpAlt[pc]; }
            }
            // Removes the letter's pitch and accidental before dividing: B♯ at Midi 60 gives (60 -
            // 11 - 1) / 12 - 1 = 3, C♭ at 59 gives (59 - 0 + 1) / 12 - 1 = 4.
            octave = (n.Midi - StepPc[step] - alter) / 12 - 1;
        }
        /// <summary>
        /// Letter plus accidental, without the octave; alters of ±2 get double sharp or double flat
        /// signs.
        /// </summary>
        public string NoteName(SongNote n) {
            // Spell's octave is worked out but unused here.
            int s, a, o; Spell(n, out s, out a, out o);
            return "CDEFGAB"[s] + (a == 1 ? "♯" : a == -1 ? "♭" : a == 2 ? "𝄪" : a == -2 ? "𝄫" : "");
        }

        /// <summary>
        /// True only for 6 strings; this sets the fret limit at 22 instead of 24 in Transpose and
        /// OutOfRange.
        /// </summary>
        public bool Guitar { get { return Strings == 6; } }

        // Chord suffixes with their intervals above the root.
        internal static readonly KeyValuePair<string, int[]>[] ChordTypes = {
            new KeyValuePair<string, int[]>("", new int[] { 0, 4, 7 }),
            new KeyValuePair<string, int[]>("m", new int[] { 0, 3, 7 }),
            new KeyValuePair<string, int[]>("7", new int[] { 0, 4, 7, 10 }),
            new KeyValuePair<string, int[]>("maj7", new int[] { 0, 4, 7, 11 }),
            new KeyValuePair<string, int[]>("m7", new int[] { 0, 3, 7, 10 }),
            new KeyValuePair<string, int[]>("6", new int[] { 0, 4, 7, 9 }),
            new KeyValuePair<string, int[]>("m6", new int[] { 0, 3, 7, 9 }),
            new KeyValuePair<string, int[]>("9", new int[] { 0, 2, 4, 7, 10 }),
            new KeyValuePair<string, int[]>("m9", new int[] { 0, 2, 3, 7, 10 }),
            new KeyValuePair<string, int[]>("maj9", new int[] { 0, 2, 4, 7, 11 }),
            new KeyValuePair<string, int[]>("add9", new int[] { 0, 2, 4, 7 }),
            new KeyValuePair<string, int[]>("sus2", new int[] { 0, 2, 7 }),
            new KeyValuePair<string, int[]>("sus4", new int[] { 0, 5, 7 }),
            new KeyValuePair<string, int[]>("7sus4", new int[] { 0, 5, 7, 10 }),
            new KeyValuePair<string, int[]>("dim", new int[] { 0, 3, 6 }),
            new KeyValuePair<string, int[]>("dim7", new int[] { 0, 3, 6, 9 }),
            new KeyValuePair<string, int[]>("m7♭5", new int[] { 0, 3, 6, 10 }),
            new KeyValuePair<string, int[]>("aug", new int[] { 0, 4, 8 }),
            new KeyValuePair<string, int[]>("5", new int[] { 0, 7 }),
            new KeyValuePair<string, int[]>("7(no3)", new int[] { 0, 7, 10 }),
            new KeyValuePair<string, int[]>("7♯9", new int[] { 0, 3, 4, 7, 10 }),
            new KeyValuePair<string, int[]>("m(maj7)", new int[] { 0, 3, 7, 11 }),
            new KeyValuePair<string, int[]>("maj7♯5", new int[] { 0, 4, 8, 11 }),
        };

        /// <summary>Name a chord by its pitch classes sounding together, or null for a single
        /// note. Tries the lowest note first as the root, then the others.</summary>
        public string ChordName(List<SongNote> notes) {
            // Notes with negative Midi and dead notes are left out, so they neither count toward
            // the two notes nor add pitch classes.
            var pitched = notes.Where(x => x.Midi >= 0 && !x.Dead).ToList();
            // A single sounding note, or none, gives no chord name.
            if (pitched.Count < 2) return null;
            // Octave doublings fold together, so C3 E3 G3 C4 yields three pitch classes.
            var distinct = pitched.Select(x => ((x.Midi % 12) + 12) % 12).Distinct().ToList();
            // The lowest sounding note is the bass that a slash name points to.
            var low = pitched.OrderBy(x => x.Midi).First();
            int bassPc = ((low.Midi % 12) + 12) % 12;
            if (distinct.Count == 1) return NoteName(low);      // several octaves of one note
            // The bass is tried first, so when two readings fit, root position wins: C E G A with
            // C lowest names C6, while the same pitches with A lowest name Am7.
            var order = new List<int> { bassPc };
            order.AddRange(distinct.Where(p => p != bassPc));
            foreach (var root in order) {
                // Intervals above the candidate root, sorted ascending to compare with the sorted
                // ChordTypes entries: for E G C with E lowest, root E gives {0,3,8} and root G
                // gives {0,5,9}, neither listed, while root C gives {0,4,7}, named C/E.
                int[] set = distinct.Select(p => (p - root + 12) % 12).OrderBy(p => p).ToArray();
                // The first table entry that matches wins, so the order of ChordTypes decides
                // between equal sets.
                foreach (var t in ChordTypes) {
                    if (t.Value.Length == set.Length && t.Value.SequenceEqual(set)) {
                        // The first sounding note of that pitch class supplies the root's
                        // spelling.
                        var rootNote = pitched.First(x => ((x.Midi % 12) + 12) % 12 == root);
                        string name = NoteName(rootNote) + t.Key;
                        if (root != bassPc) name += "/" + NoteName(low);   // an inversion
                        return name;
                    }
                }
            }
            // Sets absent from ChordTypes, such as clusters, get no name.
            return null;
        }

        // The accidental the key signature puts on a step: +1, -1 or 0.
        public int KeyAlter(int step) {
            // Step indices in the order sharps are added to a signature; orderF is the order flats
            // are added.
            int[] orderS = { 3, 0, 4, 1, 5, 2, 6 };   // F C G D A E B
            int[] orderF = { 6, 2, 5, 1, 4, 0, 3 };   // B E A D G C F
            // The first |Fifths| entries are altered, at most 7: with Fifths = 2, F and C give +1;
            // with Fifths = -1 only B gives -1.
            for (int i = 0; i < Math.Min(7, Math.Abs(Fifths)); i++)
                if ((Fifths > 0 ? orderS[i] : orderF[i]) == step)
                    return Fifths > 0 ? 1 : -1;
            return 0;
        }

        /// <summary>
        /// True for 6/8, 9/8, 12/8 and so on; 3/8 stays simple because Beats must be at least 6.
        /// </summary>
        public bool Compound { get { return BeatType == 8 && Beats >= 6 && Beats % 3 == 0; } }
        /// <summary>Quarter notes per beat for playback: 1 in 4/4, 1.5 in 6/8.</summary>
        public double BeatQuarters { get { return Compound ? 1.5 : 4.0 / BeatType; } }

        /// <summary>
        /// The song's end in quarter notes, read off the last measure; 0 with no measures.
        /// </summary>
        public double Length {
            get {
                if (Measures.Count == 0) return 0;
                SongMeasure last = Measures[Measures.Count - 1];
                return last.Start + last.Length;
            }
        }

        /// <summary>
        /// Reads the whole stream as text, honouring a byte-order mark, so the namespace can be
        /// removed before the XML is parsed.
        /// </summary>
        static XmlDocument ReadXml(Stream s) {
            string text;
            using (StreamReader r = new StreamReader(s, true)) text = r.ReadToEnd();
            // Drop the namespace attribute so plain element names work
            text = System.Text.RegularExpressions.Regex.Replace(text, "\\sxmlns=\"[^\"]*\"", "");
            XmlDocument doc = new XmlDocument();
            XmlReaderSettings settings = new XmlReaderSettings();
            // The DOCTYPE that MusicXML files carry is ignored and no resolver is set, so no
            // external DTD is loaded.
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(new StringReader(text), settings))
                doc.Load(reader);
            return doc;
        }

        /// <summary>
        /// Picks the reader by extension only: ".mxl" in any case is opened as a zip, anything else
        /// as XML.
        /// </summary>
        public static Song Load(string path) {
            XmlDocument doc;
            if (path.EndsWith(".mxl", StringComparison.OrdinalIgnoreCase)) {
                using (ZipArchive zip = ZipFile.OpenRead(path)) {
                    ZipArchiveEntry entry = null;
                    // The container's first rootfile full-path names the score inside the archive.
                    ZipArchiveEntry cont = zip.GetEntry("META-INF/container.xml");
                    if (cont != null) {
                        XmlDocument cd; using (Stream s = cont.Open()) cd = ReadXml(s);
                        XmlNodeList roots = cd.GetElementsByTagName("rootfile");
                        if (roots.Count > 0) entry = zip.GetEntry(((XmlElement)roots[0]).GetAttribute("full-path"));
                    }
                    // Without a usable container, the first entry ending in ".xml" outside
                    // META-INF is used.
                    if (entry == null) entry = zip.Entries.FirstOrDefault(x => x.FullName.EndsWith(".xml") && !x.FullName.StartsWith("META-INF"));
                    // Throws when the archive holds no score it can find.
                    if (entry == null) throw new Exception("No MusicXML inside the .mxl file.");
                    using (Stream s = entry.Open()) doc = ReadXml(s);
                }
            } else {
                using (FileStream fs = File.OpenRead(path)) doc = ReadXml(fs);
            }
            var song = new Song { FilePath = path };
            song.Parse(doc);
            // Also catches a file with no pitched part, where Parse returns early and leaves Notes
            // empty.
            if (song.Notes.Count(n => n.Midi >= 0) == 0) throw new Exception("No notes found in this file.");
            return song;
        }

        // The note's duration in quarters before stretching: its nominal type, a half
        // per dot, or 2:3 for a triplet - so a dotted note can be told from the same
        // note tied on.
        static double NominalDur(XmlNode note) {
            // Returns 0 when the type element is missing or its text is not in the names table,
            // and NoteName callers compare against that.
            var el = note.SelectSingleNode("type");
            if (el == null) return 0;
            string[] names = { "1024th", "512th", "256th", "128th", "64th", "32nd", "16th", "eighth", "quarter", "half", "whole", "breve", "long" };
            int i = Array.IndexOf(names, el.InnerText.Trim());
            if (i < 0) return 0;
            // Index 8 is "quarter", so d = 2^(i-8): half 2, eighth 0.5; each dot adds half the
            // previous addition, so a dotted half gives 2 + 1 = 3.
            double d = Math.Pow(2, i - 8), dot = d;
            foreach (XmlNode dt in note.SelectNodes("dot")) { dot /= 2; d += dot; }
            double actual = D(note, "time-modification/actual-notes", 1), normal = D(note, "time-modification/normal-notes", 1);
            // A triplet eighth with 3 actual in the time of 2 normal gives 0.5 × 2/3 ≈ 0.333; the
            // check skips a zero actual-notes count.
            if (actual > 0) d *= normal / actual;
            return d;
        }

        /// <summary>
        /// Parses a child's text as an invariant-culture number, so "0.5" reads the same under any
        /// locale; a missing or malformed child gives def.
        /// </summary>
        static double D(XmlNode n, string child, double def) {
            var c = n.SelectSingleNode(child);
            double v;
            return (c != null && double.TryParse(c.InnerText.Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)) ? v : def;
        }

        /// <summary>
        /// Fills Title, meter, key, tempo, string count, Measures and Notes from one part; time is
        /// a running position in quarter notes.
        /// </summary>
        void Parse(XmlDocument doc) {
            XmlElement root = doc.DocumentElement;
            var titleEl = root.SelectSingleNode("work/work-title") ?? root.SelectSingleNode("movement-title");
            if (titleEl != null) Title = titleEl.InnerText.Trim();

            XmlNode part = null;
            // Only the first part with a pitched note in any measure is read; the rest of the
            // score is ignored.
            foreach (XmlNode p in root.SelectNodes("part")) {
                if (p.SelectSingleNode("measure/note/pitch") != null) { part = p; break; }
            }
            if (part == null) return;

            // divisions is ticks per quarter, taken from the file; time is the cursor where the
            // next non-chord note starts.
            double divisions = 1, time = 0;
            int octaveChange = 0;
            // tabStaff is the staff number of the last TAB clef seen; transposeStaff the number on
            // the last transpose element, 0 when absent.
            int tabStaff = 0, transposeStaff = 0;
            // Only the first staff-details with four or more staff-tuning lines sets this.
            int[] tuning = null;
            bool haveBeats = false, haveStrings = false;
            var notes = new List<SongNote>();
            var graces = new List<SongNote>();

            foreach (XmlNode node in part.SelectNodes("measure")) {
                var m = new SongMeasure();
                // A missing or non-numeric number attribute leaves num at 0, and the bar is
                // numbered by its position instead.
                int num; int.TryParse(((XmlElement)node).GetAttribute("number"), out num);
                m.Number = num > 0 ? num : Measures.Count + 1;
                m.Start = time;
                // endTime tracks the furthest point reached in this bar and becomes its length.
                double endTime = time;

                // Start of the last non-chord note; chord notes reuse it because time has already
                // moved past that note.
                double curTime = time;
                // How far grace folding pushed note starts in this voice; a backup subtracts it so
                // the next voice rewinds to the bar position the file intends.
                double chordShift = 0;
                foreach (XmlNode item in node.ChildNodes) {
                    switch (item.Name) {
                        case "attributes": {
                            // divisions may change between measures; when absent the previous
                            // value stays.
                            divisions = D(item, "divisions", divisions);
                            var ti = item.SelectSingleNode("time");
                            // Only the first time signature counts.
                            if (ti != null && !haveBeats) {
                                Beats = (int)D(ti, "beats", 4);
                                BeatType = (int)D(ti, "beat-type", 4);
                                haveBeats = true;
                            }
                            var key = item.SelectSingleNode("key");
                            // Only the first key declaration counts, even if later parts change
                            // it.
                            if (key != null && !keySet) {
                                Fifths = (int)D(key, "fifths", 0);
                                keySet = true;
                                var mo = key.SelectSingleNode("mode");
                                if (mo != null) Mode = mo.InnerText.Trim().ToLowerInvariant() == "minor" ? 1 : 0;
                            }
                            foreach (XmlNode clef in item.SelectNodes("clef")) {
                                var sign = clef.SelectSingleNode("sign");
                                if (sign != null && sign.InnerText.Trim().ToUpperInvariant() == "TAB") {
                                    int sn;
                                    // A TAB clef without a valid positive number is taken as staff
                                    // 1.
                                    tabStaff = int.TryParse(((XmlElement)clef).GetAttribute("number"), out sn) && sn > 0 ? sn : 1;
                                }
                            }
                            foreach (XmlNode sd in item.SelectNodes("staff-details")) {
                                var lines = sd.SelectSingleNode("staff-lines");
                                int ln;
                                if (lines != null && !haveStrings && int.TryParse(lines.InnerText.Trim(), out ln)) {
                                    // The first staff-lines value of 4, 5 or 6 fixes Strings;
                                    // other line counts are skipped.
                                    if (ln == 4 || ln == 5 || ln == 6) { Strings = ln; haveStrings = true; }
                                }
                                var tunings = sd.SelectNodes("staff-tuning");
                                if (tunings.Count >= 4 && tuning == null) {
                                    var t = new int[tunings.Count];
                                    foreach (XmlNode tu in tunings) {
                                        int line2; int.TryParse(((XmlElement)tu).GetAttribute("line"), out line2);
                                        var st = tu.SelectSingleNode("tuning-step");
                                        // Lines out of range or without a step stay 0 in t, and a
                                        // 0 later keeps this tuning from replacing the default.
                                        if (line2 < 1 || line2 > t.Length || st == null) continue;
                                        int[] pc = { 9, 11, 0, 2, 4, 5, 7 };
                                        int band = "ABCDEFG".IndexOf(st.InnerText.Trim()[0]);
                                        // MIDI number as (octave + 1) × 12 + pitch class + alter,
                                        // with octave 2 by default: E2 gives 3 × 12 + 4 = 40.
                                        t[line2 - 1] = ((int)D(tu, "tuning-octave", 2) + 1) * 12 + pc[band]
                                                     + (int)Math.Round(D(tu, "tuning-alter", 0));
                                    }
                                    tuning = t;
                                    if (!haveStrings && (t.Length == 4 || t.Length == 5 || t.Length == 6)) Strings = t.Length;
                                }
                            }
                            var tr = item.SelectSingleNode("transpose");
                            if (tr != null) {
                                var oc = tr.SelectSingleNode("octave-change");
                                // A failed parse also sets octaveChange to 0.
                                if (oc != null) int.TryParse(oc.InnerText.Trim(), out octaveChange);
                                int tn; transposeStaff = int.TryParse(((XmlElement)tr).GetAttribute("number"), out tn) ? tn : 0;
                            }
                            break;
                        }
                        case "direction": case "sound": {
                            // rehearsal marks and the tempo the file sets
                            var reh = item.SelectSingleNode("direction-type/rehearsal");
                            // Only the first non-empty rehearsal mark in a bar becomes its label.
                            if (reh != null && m.Label == null && reh.InnerText.Trim() != "")
                                m.Label = reh.InnerText.Trim();
                            XmlNode snd = item.Name == "sound" ? item : item.SelectSingleNode("sound");
                            double tp;
                            // The first tempo attribute found is kept; later sound elements only
                            // count while Tempo is still 0 or below.
                            if (snd != null && Tempo <= 0 && double.TryParse(((XmlElement)snd).GetAttribute("tempo"),
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out tp))
                                Tempo = tp;
                            XmlNode met = item.SelectSingleNode("direction-type/metronome");
                            if (met != null && Tempo <= 0) {
                                // a beat-unit of dotted-half, say, times a speed that counts
                                // those units: a dotted half is 3 quarters, so if the sheet
                                // shows it at 44 a minute read that back as quarters at 132
                                double per = D(met, "per-minute", 0);
                                var bu = met.SelectSingleNode("beat-unit");
                                double unit = 1;
                                if (bu != null) {
                                    string ut = bu.InnerText.Trim();
                                    // Units other than half, eighth and whole, such as 16th, count
                                    // as a quarter; a dot multiplies by 1.5.
                                    unit = ut == "half" ? 2 : ut == "eighth" ? 0.5 : ut == "whole" ? 4 : 1;
                                    if (met.SelectSingleNode("beat-unit-dot") != null) unit *= 1.5;
                                }
                                if (per > 0) Tempo = per * unit;
                            }
                            break;
                        }
                        case "backup": {
                            // Rewinds the cursor for another voice; chordShift is added because
                            // the file's durations do not include the time grace folding inserted.
                            time -= D(item, "duration", 0) / divisions + chordShift;
                            chordShift = 0;
                            break;
                        }
                        case "forward": {
                            // A forward skip still counts toward the bar's length even with no
                            // note in it.
                            time += D(item, "duration", 0) / divisions;
                            endTime = Math.Max(endTime, time);
                            break;
                        }
                        case "note": {
                            bool grace = item.SelectSingleNode("grace") != null;
                            bool chord = item.SelectSingleNode("chord") != null;
                            // Duration in quarters: with 480 divisions, 240 ticks is 0.5.
                            double dur = D(item, "duration", 0) / divisions;
                            var note = new SongNote();
                            // A chord note starts with the previous note, which is why time is not
                            // advanced for it below.
                            note.Start = chord ? curTime : time;
                            // A provisional measure index; the final one is set after all notes
                            // are merged.
                            note.Dur = dur; note.Measure = Measures.Count;
                            // Marks any time modification, not only 3:2.
                            note.Triplet = item.SelectSingleNode("time-modification") != null;
                            var pitch = item.SelectSingleNode("pitch");
                            if (pitch != null) {
                                string step = pitch.SelectSingleNode("step").InnerText.Trim();
                                int[] pcs = { 9, 11, 0, 2, 4, 5, 7 };
                                // Same formula as the tuning lines, with octave 4 by default: C♯4
                                // is 5 × 12 + 0 + 1 = 61. Notes without a pitch element keep
                                // SongNote's default Midi.
                                note.Midi = ((int)D(pitch, "octave", 4) + 1) * 12 + pcs["ABCDEFG".IndexOf(step[0])]
                                        + (int)Math.Round(D(pitch, "alter", 0));
                                // Step uses the C-first order of StepPc, unlike the A-first pcs
                                // table above.
                                note.Step = "CDEFGAB".IndexOf(step[0]);
                                note.Alter = (int)Math.Round(D(pitch, "alter", 0));
                            }
                            ReadTechniques(item, note);
                            var stEl = item.SelectSingleNode("staff");
                            int stv;
                            if (stEl != null && int.TryParse(stEl.InnerText.Trim(), out stv)) note.Staff = stv;
                            var sEl = item.SelectSingleNode("notations/technical/string");
                            var fEl = item.SelectSingleNode("notations/technical/fret");
                            // Explicit string and fret elements win; otherwise the same pair is
                            // searched for inside processing instructions under technical.
                            if (sEl != null && fEl != null) {
                                int s, f;
                                if (int.TryParse(sEl.InnerText.Trim(), out s) && int.TryParse(fEl.InnerText.Trim(), out f)) {
                                    note.Str = s; note.Fret = f;
                                }
                            } else {
                                var tech = item.SelectSingleNode("notations/technical");
                                if (tech != null) {
                                    foreach (XmlNode ch in tech.ChildNodes) {
                                        var pi = ch as XmlProcessingInstruction;
                                        if (pi == null) continue;
                                        var mS = System.Text.RegularExpressions.Regex.Match(pi.Data, "<string>\\s*(\\d+)\\s*</string>");
                                        var mF = System.Text.RegularExpressions.Regex.Match(pi.Data, "<fret>\\s*(\\d+)\\s*</fret>");
                                        // If several instructions match, the last one sets Str and
                                        // Fret.
                                        if (mS.Success && mF.Success) { note.Str = int.Parse(mS.Groups[1].Value); note.Fret = int.Parse(mF.Groups[1].Value); }
                                    }
                                }
                            }

                            // A grace note waits with zero length until the next non-chord note on
                            // its staff; unpitched grace notes are dropped.
                            if (grace) {
                                // steal the time the written note shares with it, so the
                                // sound lands where the grace notation sits on the beat
                                if (note.Midi >= 0) { note.Dur = 0; graces.Add(note); }
                            } else {
                                // Only graces on the same staff are taken; those on other staves
                                // keep waiting.
                                if (!chord && graces.Count > 0) {
                                    var folded = graces.Where(x => x.Staff == note.Staff).ToList();
                                    graces.RemoveAll(x => x.Staff == note.Staff);
                                    // Compares the written type's value with the file's duration
                                    // to detect a dotted note whose dot is played as grace time.
                                    double nominal = NominalDur(item);
                                    double added = nominal - note.Dur;
                                    // The file duration must fall short of the nominal value by at
                                    // most half: a dotted quarter (1.5) lasting 1.0 leaves 0.5 for
                                    // the graces.
                                    if (folded.Count > 0 && note.Midi >= 0 && note.Dur > 0 && added > 1e-6 && added <= nominal / 2 + 1e-6) {
                                        // a dotted note drawn as its value tied on: the
                                        // grace notes share the time of those added dots
                                        double each = added / folded.Count;
                                        for (int i = 0; i < folded.Count; i++) {
                                            folded[i].Start = time + i * each; folded[i].Dur = each;
                                            folded[i].Measure = note.Measure; folded[i].Grace = true;
                                            notes.Add(folded[i]);
                                        }
                                        // The cursor moves past the grace time; together with dur
                                        // below it advances by the full nominal value.
                                        time += added;
                                        note.Start = time;
                                        chordShift += added;
                                        note.ShownDur = nominal;       // how much time the score gives it
                                    } else if (folded.Count > 0 && note.Midi >= 0 && note.Dur > 0) {
                                        // a quick grace of no length takes its moment from
                                        // the end of the note before, else from its own start
                                        double each = Math.Min(0.125, note.Dur / (2.0 * folded.Count));
                                        double used = each * folded.Count;
                                        // The previous note on the same staff that ends where this
                                        // one starts, within 0.01 quarter.
                                        var prev = notes.LastOrDefault(x => x.Staff == note.Staff && x.Midi >= 0 &&
                                            Math.Abs(x.Start + x.Dur - note.Start) < 0.01);
                                        double at;
                                        // Time comes from that note only if it stays over twice
                                        // the grace length and the graces do not start before this
                                        // bar.
                                        if (prev != null && prev.Dur > 2.0 * used && note.Start - used >= m.Start - 1e-6) {
                                            prev.Dur -= used; at = note.Start - used;
                                        } else {
                                            // Otherwise the graces take the start of the main
                                            // note, which begins later and is shortened by the
                                            // same amount.
                                            at = note.Start; note.Start += used; note.Dur -= used;
                                        }
                                        for (int i = 0; i < folded.Count; i++) {
                                            folded[i].Start = at + i * each; folded[i].Dur = each;
                                            folded[i].Measure = note.Measure; folded[i].Grace = true;
                                            notes.Add(folded[i]);
                                        }
                                    }
                                }
                                // Graces reaching a rest or zero-length note are removed from the
                                // list and never added.
                                bool tieStop = false;
                                foreach (XmlNode t in item.SelectNodes("tie"))
                                    if (((XmlElement)t).GetAttribute("type") == "stop") tieStop = true;
                                if (tieStop && note.Midi >= 0) {
                                    // Any staff may supply the earlier note, as long as it has the
                                    // same pitch and ends at this start.
                                    var prev = notes.LastOrDefault(x => x.Midi == note.Midi &&
                                        Math.Abs(x.Start + x.Dur - note.Start) < 0.01);
                                    if (prev != null) {
                                        // All continuations point at the first head, whose
                                        // TieExtra sums their lengths: quarter tied to quarter
                                        // tied to eighth gives 1.5.
                                        var origin = prev.TieFrom ?? prev;
                                        origin.TieExtra += dur;
                                        note.TieCont = true;
                                        note.TieFrom = origin;
                                        note.TiePrev = prev;
                                        // A continuation without its own fingering takes the
                                        // string and fret of the note it continues.
                                        if (note.Str < 0) { note.Str = prev.Str; note.Fret = prev.Fret; }
                                    }
                                }
                                notes.Add(note);
                                // Only non-chord notes move the cursor, and curTime remembers
                                // where they began.
                                if (!chord) { curTime = time; time += dur; }
                                endTime = Math.Max(endTime, time);
                            }
                            break;
                        }
                    }
                }
                // The time signature's bar length in quarters (6/8 gives 3), used only when
                // nothing advanced the bar.
                double meas = Beats * 4.0 / BeatType;
                double span = endTime - m.Start;
                m.Length = span > 0.001 ? span : meas;
                // The next bar starts at this bar's end, whatever backups left in time.
                time = m.Start + m.Length;
                Measures.Add(m);
            }

            // Keep whichever staff holds the tablature; if a ready tab staff was part
            // of the score it wins, otherwise build a fretboard from the notation.
            bool hadTab = false;
            // When a TAB staff has pitched notes, notes on every other staff are discarded.
            if (tabStaff > 0 && notes.Any(x => x.Staff == tabStaff && x.Midi >= 0)) { notes = notes.Where(x => x.Staff == tabStaff).ToList(); hadTab = true; }
            // An octave change meant for another staff must not move the tab staff's pitches.
            if (hadTab && transposeStaff != 0 && transposeStaff != tabStaff) octaveChange = 0;
            // keep each note where it also sounds for the other instruments
            var merged = new List<SongNote>();
            // Notes of the same pitch starting within 0.001 quarter are kept once, taking a string
            // and fret from a later copy if the first has none; only one rest per start is kept.
            foreach (SongNote n in notes.OrderBy(x => x.Start)) {
                var dup = merged.FirstOrDefault(x => Math.Abs(x.Start - n.Start) < 0.001 && x.Midi == n.Midi);
                if (dup != null) {
                    if (dup.Str < 0 && n.Str >= 0) { dup.Str = n.Str; dup.Fret = n.Fret; }
                    continue;
                }
                if (n.Midi < 0 && merged.Any(x => x.Midi < 0 && Math.Abs(x.Start - n.Start) < 0.001)) continue;
                merged.Add(n);
            }
            // Rests are removed where any pitched note is already sounding at their start.
            merged.RemoveAll(r => r.Midi < 0 &&
                merged.Any(x => x.Midi >= 0 && x.Start <= r.Start + 0.001 && x.Start + x.Dur > r.Start + 0.001));
            // Lowest pitch in the song, 40 if there is none.
            int pitchedMin = merged.Where(x => x.Midi >= 0).Select(x => x.Midi).DefaultIfEmpty(40).Min();
            // An octave change moves all pitches by that many octaves; without one, untabbed parts
            // whose lowest note is at least 40 on 4 strings, or 52 on 6, are moved down 12.
            // Five-string parts are never moved by this rule.
            int fretFix = octaveChange != 0 ? octaveChange * 12
                        : (!hadTab && ((Strings == 4 && pitchedMin >= 40) || (Strings == 6 && pitchedMin >= 52)) ? -12 : 0);
            foreach (SongNote n in merged) if (n.Midi >= 0) n.Midi += fretFix;
            // Default open strings as MIDI numbers, lowest first: 28 is E1 when 60 is C4, as in
            // the formula above.
            int[] open = Strings == 6 ? new int[] { 40, 45, 50, 55, 59, 64 }
                       : Strings == 5 ? new int[] { 23, 28, 33, 38, 43 }
                       : new int[] { 28, 33, 38, 43 };
            // the strings the tab itself names win, whatever they say on their own
            if (tuning != null && tuning.Length == Strings && tuning.All(tv => tv > 0))
                open = tuning;
            Open = open;
            // Smoothed hand position that guides choices for notes without a written fret.
            double centre = 5.0;   // hand position, in frets
            foreach (SongNote n in merged) {
                if (n.Midi < 0) continue;
                // String number s becomes index Strings - s, so on 4 strings s = 4 is index 0
                // (open[0], the lowest) and s = 1 is index 3; numbers outside 1..Strings become
                // -1.
                if (n.Str > 0) { n.Str = Strings - n.Str; if (n.Str < 0 || n.Str >= Strings) n.Str = -1; }  // MusicXML counts up from low E
                if (n.Str >= 0 && n.Fret >= 0) {
                    // With a written fret the pitch is recomputed from the tuning, so the
                    // tablature wins over the written pitch.
                    n.Midi = open[n.Str] + n.Fret;
                    // Each fretted note pulls the centre halfway toward its fret; open strings
                    // leave it unchanged.
                    if (n.Fret > 0) centre = centre * 0.5 + n.Fret * 0.5;
                } else {
                    // Otherwise the string whose fret (0..22) lies nearest the centre is chosen,
                    // with open strings charged 0.6 extra; ties keep the lower string.
                    int bs = -1, bf = -1; double bc = double.MaxValue;
                    for (int s = 0; s < open.Length; s++) {
                        int f2 = n.Midi - open[s];
                        if (f2 < 0 || f2 > 22) continue;
                        // Centre 5 and Midi 45 on 28/33/38/43 give frets 17, 12, 7, 2 and costs
                        // 12, 7, 2, 3, so fret 7 on index 2.
                        double cost = Math.Abs(f2 - centre) + (f2 == 0 ? 0.6 : 0);
                        if (cost < bc) { bc = cost; bs = s; bf = f2; }
                    }
                    // With no string in reach, Str and Fret become -1.
                    n.Str = bs; n.Fret = bf;
                    if (bf > 0) centre = centre * 0.5 + bf * 0.5;
                }
            }
            Notes = merged.OrderBy(x => x.Start).ThenBy(x => x.Midi).ToList();
            foreach (SongNote n in Notes) {
                // A note belongs to the last measure starting at or before it; one before every
                // measure goes to the first.
                int mi = Measures.FindLastIndex(mm => mm.Start <= n.Start + 0.0001);
                if (mi < 0) mi = 0;
                n.Measure = mi;
                Measures[mi].Notes.Add(n);
            }
            LinkStrings();
            // Mode must be known before OrigFifths is recorded, since KeyRoot and OrigKeyRoot
            // depend on it.
            if (Mode < 0) Mode = GuessMinor() ? 1 : 0;
            OrigFifths = Fifths;
        }

        // The notes on each string form a chain in time; link them and set each
        // hammer-on / pull-off by whether the next note is higher or lower.
        void LinkStrings() {
            // Reset first so this can run again after Transpose changes pitches and strings.
            foreach (SongNote n in Notes) { n.Next = null; n.LegatoIn = false; }
            var lastOnStr = new Dictionary<int, SongNote>();
            foreach (SongNote n in Notes) {
                if (n.Midi < 0 || n.Str < 0) continue;
                // Tie continuations are skipped, so they never become a string's last note and
                // never get a Next link.
                if (n.TieCont) {
                    // one sounding note written as two: carry what it ends with on the
                    // head it sounds under
                    if (n.TieFrom != null) { if (n.Legato != 0) n.TieFrom.Legato = n.Legato; if (n.Slide) n.TieFrom.Slide = true; }
                    n.Legato = '\0'; n.Slide = false;
                    continue;
                }
                SongNote prev;
                if (lastOnStr.TryGetValue(n.Str, out prev)) {
                    prev.Next = n;
                    // The next note on the string is marked as reached by legato or slide.
                    if (prev.Legato != 0 || prev.Slide) n.LegatoIn = true;
                    // Hammer-on or pull-off is set by direction, so a pull-off marked before a
                    // higher note becomes a hammer-on.
                    if (prev.Legato != 0 && n.Midi >= 0 && prev.Midi >= 0 && n.Midi != prev.Midi)
                        prev.Legato = n.Midi < prev.Midi ? 'p' : 'h';
                }
                lastOnStr[n.Str] = n;
            }
            // a slide or hammer-on finishes on the note it names; where nothing
            // follows on that string, drop the claim
            foreach (SongNote n in Notes)
                if ((n.Legato != 0 || n.Slide) && n.Next == null) { n.Legato = '\0'; n.Slide = false; }
        }

        /// <summary>Tonic pitch-class implied by the key signature and mode.</summary>
        public int KeyRoot { get { return ((((Fifths * 7) + (Mode == 1 ? 9 : 0)) % 12) + 12) % 12; } }
        /// <summary>
        /// The same sum from the parsed key, unaffected by Transpose.
        /// </summary>
        public int OrigKeyRoot { get { return ((OrigFifths * 7 + (Mode == 1 ? 9 : 0)) % 12 + 12) % 12; } }
        /// <summary>
        /// Spells a tonic with flats when its signature has flats, otherwise sharps: pc 10 major
        /// has f = -2, so B♭.
        /// </summary>
        public string KeyName(int pc) {
            int f = FifthsFor(pc);
            int step = f < 0 ? FlatStep[pc] : SharpStep[pc];
            int alt = f < 0 ? FlatAlt[pc] : SharpAlt[pc];
            if (Mode == 1 && f >= 6) { step = SharpStep[pc]; alt = SharpAlt[pc]; }
            string n = "CDEFGAB"[step] + (alt == 1 ? "♯" : alt == -1 ? "♭" : "");
            return n + (Mode == 1 ? "m" : "");
        }
        /// <summary>The fifths count for a tonic pitch-class, kept in the range -5..6.</summary>
        public int FifthsFor(int pc) {
            // A minor tonic shares its signature with the major key three semitones higher.
            int tonic = Mode == 1 ? (pc + 3) % 12 : pc;   // the major key with the same signature
            // Multiplying by 7 undoes KeyRoot's × 7 because 7 × 7 = 49 ≡ 1 mod 12: pc 2 (D) gives
            // 14 mod 12 = 2 sharps.
            int f = ((tonic * 7) % 12 + 12) % 12;
            // Values 7..11 become -5..-1, so the tritone key comes out as 6 sharps and never as 6
            // flats.
            if (f > 6) f -= 12;
            return f;
        }

        /// <summary>
        /// Moves every pitched note by d semitones, keeping string and fret where it can, then
        /// respells the key and labels.
        /// </summary>
        public void Transpose(int d) {
            Transposed = d;
            // With d = 0 nothing is changed apart from Transposed.
            if (d == 0) return;
            int maxFret = Guitar ? 22 : 24;
            // Uses the default 4-string tuning when Open was never set.
            int[] open = Open ?? new int[] { 28, 33, 38, 43 };
            foreach (SongNote n in Notes) {
                if (n.Midi < 0) continue;
                // Written spelling and harmonics are dropped, so Spell falls back to the key's
                // spelling.
                n.Step = -1; n.Alter = 0; n.Harmonic = false;   // the notation no longer matches
                int nm = n.Midi + d;
                // Notes without a string only change pitch.
                if (n.Str < 0) { n.Midi = nm; continue; }
                int nf = n.Fret + d;
                // The same string is kept when the shifted fret stays within 0..maxFret.
                if (nf >= 0 && nf <= maxFret) { n.Fret = nf; n.Midi = nm; continue; }
                bool done = false;
                // Tries the target pitch first, then an octave back toward where the note was; a
                // string change costs 10 per string against 1 per fret.
                foreach (int oct in new int[] { 0, d > 0 ? -12 : 12 }) {
                    int bs = -1, bf = 0, bc = int.MaxValue;
                    for (int s = 0; s < open.Length; s++) {
                        int f = nm + oct - open[s];
                        if (f < 0 || f > maxFret) continue;
                        // Fret 2 on index 0 (Midi 30) moved by -5 has no fret for 25, so it tries
                        // 37: index 0 fret 9 costs 7, index 1 fret 4 costs 12, and it takes fret
                        // 9.
                        int cost = Math.Abs(s - n.Str) * 10 + Math.Abs(f - n.Fret);
                        if (cost < bc) { bc = cost; bs = s; bf = f; }
                    }
                    if (bs >= 0) { n.Str = bs; n.Fret = bf; n.Midi = nm + oct; done = true; break; }
                }
                // Without any fretted position the note keeps its old string and fret with the new
                // pitch.
                if (!done) n.Midi = nm;   // keep the pitch even if no fret holds it
            }
            // A transposed song is in a new key; point the key signature at it,
            // and move the bass note the measure labels name ("on X") along with it.
            Fifths = FifthsFor(((OrigKeyRoot + d) % 12 + 12) % 12);
            foreach (SongMeasure mm in Measures) {
                if (mm.Label == null) continue;
                // Only a label ending in "on" plus a note letter is changed: with d = 2 and sharp
                // spelling, "on E" becomes "on F♯".
                mm.Label = System.Text.RegularExpressions.Regex.Replace(mm.Label,
                    "\\bon ([A-G])([#b♯♭]?)$", delegate(System.Text.RegularExpressions.Match mt) {
                        int pc = StepPc["CDEFGAB".IndexOf(mt.Groups[1].Value[0])];
                        string ac = mt.Groups[2].Value;
                        if (ac == "#" || ac == "♯") pc++; else if (ac == "b" || ac == "♭") pc--;
                        pc = ((pc + d) % 12 + 12) % 12;
                        int step = Fifths < 0 ? FlatStep[pc] : SharpStep[pc];
                        int alt = Fifths < 0 ? FlatAlt[pc] : SharpAlt[pc];
                        return "on " + "CDEFGAB"[step] + (alt == 1 ? "♯" : alt == -1 ? "♭" : "");
                    });
            }
            // Relinked because octave moves can reverse the direction between notes on a string.
            LinkStrings();
        }

        // How many notes the written fingering leaves off the strings at a
        // given shift - read from the fretting the file names itself.
        public int OutOfRange(int d) {
            // Counts fretted notes whose fret plus d would fall below 0 or above the limit; notes
            // without a string are not counted.
            int maxFret = Guitar ? 22 : 24;
            int n = 0;
            foreach (SongNote note in Notes)
                if (note.Midi >= 0 && note.Str >= 0 && (note.Fret + d < 0 || note.Fret + d > maxFret)) n++;
            return n;
        }

        /// <summary>Semitones to move the fingering so the key becomes that
        /// pitch-class, choosing the direction that leaves the written fingering
        /// reaching.</summary>
        public int ShiftTo(int targetRoot) {
            // Upward distance to the target in 0..11; down is the same move an octave lower, in
            // -11..-1.
            int up = ((targetRoot - OrigKeyRoot) % 12 + 12) % 12;
            if (up == 0) return 0;
            int down = up - 12;
            int outUp = OutOfRange(up), outDown = OutOfRange(down);
            // The direction that leaves fewer notes out of reach wins.
            if (outUp != outDown) return outUp <= outDown ? up : down;
            // On a tie the smaller move wins, up for 6 or less: E to D gives up 10 or down -2, so
            // -2.
            return up <= 6 ? up : down;
        }

        /// <summary>
        /// Decides between the major key and its relative minor by counting which tonic begins bars
        /// and ends the song.
        /// </summary>
        bool GuessMinor() {
            int tonic = ((Fifths * 7) % 12 + 12) % 12;   // pitch-class of the major tonic
            int rel = (tonic + 9) % 12;                  // pitch-class of the relative minor
            int votesTonic = 0, votesRel = 0;
            // each bar's first note votes once, the song's last note twice
            foreach (var m in Measures) {
                // Each bar's earliest note, lowest first at the same start, gives one vote.
                var first = m.Notes.Where(x => x.Midi >= 0).OrderBy(x => x.Start).ThenBy(x => x.Midi).FirstOrDefault();
                if (first != null) { int pc = first.Midi % 12; if (pc == tonic) votesTonic++; else if (pc == rel) votesRel++; }
            }
            var final = Notes.LastOrDefault(x => x.Midi >= 0);
            // The final pitched note votes twice.
            if (final != null) { if (final.Midi % 12 == tonic) votesTonic += 2; else if (final.Midi % 12 == rel) votesRel += 2; }
            // Ties count as major.
            return votesRel > votesTonic;
        }

        /// <summary>
        /// Sets a note's playing flags from its notehead, play/mute and notations elements; later
        /// marks overwrite earlier ones except where noted.
        /// </summary>
        static void ReadTechniques(XmlNode c, SongNote n) {
            var head = c.SelectSingleNode("notehead") as XmlElement;
            if (head != null) {
                string t = head.InnerText.Trim();
                // An x or cross notehead marks a dead note; parentheses mark a ghost note.
                if (t == "x" || t == "cross") n.Dead = true;
                if (head.GetAttribute("parentheses") == "yes") n.Ghost = true;
            }
            var mute = c.SelectSingleNode("play/mute");
            if (mute != null) {
                string mt = mute.InnerText.Trim().ToLowerInvariant();
                if (mt == "palm") n.PalmMute = true;
                else if (mt != "off" && mt != "") n.Dead = true;   // a string held down to mute it
            }
            foreach (XmlNode nt in c.SelectNodes("notations")) {
                foreach (XmlNode t in nt.ChildNodes) {
                    var el = t as XmlElement;
                    if (el == null) continue;
                    string type = el.GetAttribute("type");
                    switch (t.Name) {
                        case "slide": case "glissando":
                            // Only the start of a slide or glissando sets Slide.
                            if (type == "start") n.Slide = true; break;
                        case "technical":
                            foreach (XmlNode f in t.ChildNodes) {
                                var fe = f as XmlElement;
                                if (fe == null) continue;
                                string fty = fe.GetAttribute("type");
                                switch (f.Name) {
                                    case "hammer-on": if (fty == "start") n.Legato = 'h'; break;
                                    case "pull-off":  if (fty == "start") n.Legato = 'p'; break;
                                    case "bend":
                                        // Bend amount defaults to 2 when bend-alter is missing.
                                        n.Bend = D(f, "bend-alter", 2);
                                        if (f.SelectSingleNode("release") != null) n.Release = true;
                                        if (f.SelectSingleNode("pre-bend") != null) n.PreBend = true; break;
                                    case "harmonic": n.Harmonic = true; break;
                                    case "tap": n.Tap = true; break;
                                    case "other-technical": {
                                        string s = f.InnerText.Trim().ToLowerInvariant();
                                        // Free-text techniques are matched case-insensitively
                                        // against the short forms listed.
                                        if (s == "slap" || s == "s" || s == "t" || s == "thumb") n.SlapPop = 'T';
                                        else if (s == "pop" || s == "p") n.SlapPop = 'P';
                                        else if (s == "p.m." || s == "pm" || s == "palm mute") n.PalmMute = true;
                                        else if (s == "let ring") n.LetRing = true;
                                        else if (s == "ghost") n.Ghost = true;
                                        else if (s == "dead" || s == "x" || s == "dead note") n.Dead = true;
                                        else if (s == "vibrato") n.Vibrato = true;
                                        else if (s == "tap") n.Tap = true;
                                        break;
                                    }
                                }
                            }
                            break;
                        // spoken, from the sheet's own symbols
                        case "articulations":
                            // Each articulation sets its flag; other articulation names are
                            // ignored.
                            foreach (XmlNode a in t.ChildNodes) switch (a.Name) {
                                case "accent": case "strong-accent": n.Accent = true; break;
                                case "staccato": case "staccatissimo": case "spiccato": n.Staccato = true; break;
                                case "scoop": n.SlideIn = -1; break;    // up into the note
                                case "plop": n.SlideIn = 1; break;      // down into the note
                                case "falloff": n.SlideOut = -1; break; // down from the note
                                case "doit": n.SlideOut = 1; break;     // up from the note
                            }
                            break;
                        case "ornaments":
                            foreach (XmlNode o in t.ChildNodes) {
                                var oe = o as XmlElement;
                                if (oe == null) continue;
                                // A wavy line counts as vibrato only while no trill mark has been
                                // seen.
                                if (o.Name == "trill-mark") n.Trill = true;
                                else if (o.Name == "wavy-line" && oe.GetAttribute("type") == "start" && !n.Trill) n.Vibrato = true;
                                else if (o.Name == "shake" || o.Name == "vibrato" ||
                                    (o.Name == "other-ornament" && o.InnerText.Trim().ToLowerInvariant() == "vibrato"))
                                    n.Vibrato = true;
                            }
                            break;
                    }
                }
            }
            // A trill always overrides vibrato, even a vibrato read before the trill mark.
            if (n.Trill) n.Vibrato = false;
        }
    }
}
