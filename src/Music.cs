using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GrooveMetronom
{
    // Keys, scales and note names, and the parser for the chord progressions typed into "Changes".
    internal static class Music
    {
        // The items of the mode combo; the presets and the Circle tab rely on these indices.
        public static readonly string[] ModeNames =
        {
            "Major (Ionian)", "Minor (Aeolian)", "Dorian", "Mixolydian", "Lydian", "Phrygian",
            "Locrian", "Harmonic Minor", "Melodic Minor", "Minor Pentatonic", "Blues", "Major Pentatonic"
        };

        // Semitones of each mode, in step with ModeNames.
        static readonly int[][] ModeSteps =
        {
            new[] { 0, 2, 4, 5, 7, 9, 11 }, new[] { 0, 2, 3, 5, 7, 8, 10 }, new[] { 0, 2, 3, 5, 7, 9, 10 },
            new[] { 0, 2, 4, 5, 7, 9, 10 }, new[] { 0, 2, 4, 6, 7, 9, 11 }, new[] { 0, 1, 3, 5, 7, 8, 10 },
            new[] { 0, 1, 3, 5, 6, 8, 10 }, new[] { 0, 2, 3, 5, 7, 8, 11 }, new[] { 0, 2, 3, 5, 7, 9, 11 },
            new[] { 0, 3, 5, 7, 10 }, new[] { 0, 3, 5, 6, 7, 10 }, new[] { 0, 2, 4, 7, 9 }
        };

        static readonly string[] SharpNames = { "C", "C♯", "D", "D♯", "E", "F", "F♯", "G", "G♯", "A", "A♯", "B" };
        static readonly string[] FlatNames = { "C", "D♭", "D", "E♭", "E", "F", "G♭", "G", "A♭", "A", "B♭", "B" };
        static readonly int[] LetterPc = { 0, 2, 4, 5, 7, 9, 11 };   // C D E F G A B
        static readonly string[] Numerals = { "I", "II", "III", "IV", "V", "VI", "VII" };

        public static int Mod12(int x) { return ((x % 12) + 12) % 12; }

        public static string NoteName(int pc, bool flats, bool german)
        {
            return German((flats ? FlatNames : SharpNames)[Mod12(pc)], german);
        }

        // German naming: B becomes H and B♭ becomes B.
        static string German(string name, bool german)
        {
            if (!german) return name;
            return name == "B" ? "H" : name == "B♭" ? "B" : name;
        }

        public static string[] KeyNames(bool german)
        {
            var names = new string[12];
            for (int i = 0; i < 12; i++) names[i] = NoteName(i, KeyUsesFlats(i, 0), german);
            return names;
        }

        // The fifths of the major key with the same signature, kept in -5..6; flats when negative.
        public static bool KeyUsesFlats(int key, int family)
        {
            int tonic = family == 1 ? key + 3 : key;
            int f = Mod12(tonic * 7);
            if (f > 6) f -= 12;
            return f < 0;
        }

        static bool MajorFamily(int mode) { return mode == 0 || mode == 3 || mode == 4 || mode == 11; }

        // The seven-note scale whose degrees the mode's chords count on: pentatonic and blues use their parent.
        static int[] Parent(int mode)
        {
            mode = Math.Max(0, Math.Min(ModeSteps.Length - 1, mode));
            if (mode == 9 || mode == 10) return ModeSteps[1];
            if (mode == 11) return ModeSteps[0];
            return ModeSteps[mode];
        }

        // Letter index (0 = C) of the key's tonic as the mode spells it.
        static int TonicLetter(int key, int mode)
        {
            return "CDEFGAB".IndexOf(NoteName(key, KeyUsesFlats(key, MajorFamily(mode) ? 0 : 1), false)[0]);
        }

        // The pitch class pc spelled on the given letter, or with the key's accidentals if that needs more than one sign.
        static string Spell(int pc, int letter, bool flats)
        {
            int acc = Mod12(pc - LetterPc[letter]);
            if (acc > 6) acc -= 12;
            if (acc == 0) return "CDEFGAB"[letter].ToString();
            if (acc == 1) return "CDEFGAB"[letter] + "♯";
            if (acc == -1) return "CDEFGAB"[letter] + "♭";
            return NoteName(pc, flats, false);
        }

        public static string ScaleText(int key, int mode, bool german)
        {
            mode = Math.Max(0, Math.Min(ModeSteps.Length - 1, mode));
            int[] parent = Parent(mode);
            int tl = TonicLetter(key, mode);
            bool flats = KeyUsesFlats(key, MajorFamily(mode) ? 0 : 1);
            var notes = new List<string>();
            foreach (int iv in ModeSteps[mode])
            {
                // A note outside the parent (the blue note) is spelled on the degree above it, as ♭5.
                int d = Array.IndexOf(parent, iv);
                if (d < 0) d = Array.IndexOf(parent, iv + 1);
                if (d < 0) d = Array.IndexOf(parent, iv - 1);
                notes.Add(German(Spell(key + iv, (tl + d) % 7, flats), german));
            }
            return notes[0] + " " + ModeNames[mode] + ": " + string.Join(" ", notes.ToArray());
        }

        static int[] Intervals(string suffix)
        {
            foreach (var t in Song.ChordTypes) if (t.Key == suffix) return t.Value;
            return null;
        }

        static string SuffixOf(int[] iv)
        {
            foreach (var t in Song.ChordTypes) if (t.Value.SequenceEqual(iv)) return t.Key;
            return null;
        }

        // The Roman numeral of a chord: degree d (0-based) with an accidental, case and sign by its quality.
        static string Numeral(int d, int acc, string suffix)
        {
            string a = acc < 0 ? new string('♭', -acc) : new string('♯', Math.Max(0, acc));
            string up = Numerals[d], low = up.ToLowerInvariant();
            if (suffix == "m7♭5") return a + low + "ø7";
            if (suffix == "dim") return a + low + "°";
            if (suffix == "dim7") return a + low + "°7";
            if (suffix == "aug") return a + up + "+";
            if (suffix.StartsWith("m") && !suffix.StartsWith("maj")) return a + low + suffix.Substring(1);
            return a + up + suffix;
        }

        // b and # before a digit are the ♭ and ♯ of a chord suffix.
        static string Signs(string s)
        {
            return Regex.Replace(Regex.Replace(s, "b(?=\\d)", "♭"), "#(?=\\d)", "♯");
        }

        class Ctx { public int Key, Tl, Bars; public int[] Parent; public bool Seventh, German, Flats; }

        static Step Make(Ctx c, int root, int letter, string rootName, string suffix, int[] iv)
        {
            // Degree by letter: C♯ in E minor sits on the letter of VI, a semitone above it.
            int d = ((letter - c.Tl) % 7 + 7) % 7;
            int acc = Mod12(root - c.Key - c.Parent[d]);
            if (acc > 6) acc -= 12;
            return new Step
            {
                Root = Mod12(root), Intervals = (int[])iv.Clone(), Symbol = German(rootName, c.German) + suffix,
                Degree = Numeral(d, acc, suffix), Bars = c.Bars
            };
        }

        // A chord on scale degree d (0-based), raised or lowered by acc, with the given suffix.
        static Step OnDegree(Ctx c, int d, int acc, string suffix)
        {
            int[] iv = Intervals(suffix);
            if (iv == null) return null;
            int root = c.Key + c.Parent[d] + acc, letter = (c.Tl + d) % 7;
            return Make(c, root, letter, Spell(root, letter, c.Flats), suffix, iv);
        }

        // The diatonic triad (or seventh chord) on degree d, stacked in thirds on the parent scale.
        static Step Diatonic(Ctx c, int d)
        {
            var iv = new List<int> { 0 };
            for (int k = 2; k <= (c.Seventh ? 6 : 4); k += 2)
                iv.Add(Mod12(c.Parent[(d + k) % 7] - c.Parent[d]));
            string suffix = SuffixOf(iv.ToArray()) ?? "";
            return OnDegree(c, d, 0, suffix);
        }

        static readonly Regex RomanRx = new Regex("^([♭b♯#]?)(VII|VI|V|IV|III|II|I|vii|vi|v|iv|iii|ii|i)(.*)$");

        static Step Roman(Ctx c, Match m)
        {
            string a = m.Groups[1].Value, num = m.Groups[2].Value, rest = Signs(m.Groups[3].Value);
            int acc = a == "" ? 0 : (a == "♭" || a == "b") ? -1 : 1;
            int d = Array.IndexOf(Numerals, num.ToUpperInvariant());
            bool lower = num != num.ToUpperInvariant();
            string suffix;
            if (rest == "ø" || rest == "ø7") suffix = "m7♭5";
            else if (rest == "°") suffix = "dim";
            else if (rest == "°7") suffix = "dim7";
            else if (rest == "+") suffix = "aug";
            else if (lower) suffix = rest == "maj7" ? "m(maj7)" : "m" + rest;
            else suffix = rest;
            return OnDegree(c, d, acc, suffix);
        }

        // A run of letter chords such as "EDB" or "Em7A7", from position p to the end; null if it does not read.
        static List<Step> Letters(Ctx c, string s, int p)
        {
            var res = new List<Step>();
            if (p >= s.Length) return res;
            int letter = "CDEFGABH".IndexOf(s[p]);
            if (letter < 0) return null;
            int pc = LetterPc[letter == 7 ? 6 : letter], alt = 0;
            if (letter == 7) letter = 6;                                // H is B
            else if (letter == 6 && c.German) alt = -1;                 // German B is B♭
            var starts = new List<KeyValuePair<int, int>>();             // (position after the accidental, accidental)
            int q = p + 1;
            if (q < s.Length && "♯#".IndexOf(s[q]) >= 0) starts.Add(new KeyValuePair<int, int>(q + 1, alt + 1));
            else if (q < s.Length && "♭b".IndexOf(s[q]) >= 0) starts.Add(new KeyValuePair<int, int>(q + 1, alt - 1));
            if (c.German)
            {
                if (string.CompareOrdinal(s, q, "is", 0, 2) == 0) starts.Add(new KeyValuePair<int, int>(q + 2, alt + 1));
                if (string.CompareOrdinal(s, q, "es", 0, 2) == 0) starts.Add(new KeyValuePair<int, int>(q + 2, alt - 1));
                else if (s[p] != 'B' && s[p] != 'H' && q < s.Length && s[q] == 's') starts.Add(new KeyValuePair<int, int>(q + 1, alt - 1));
            }
            starts.Add(new KeyValuePair<int, int>(q, alt));
            foreach (var st in starts)
                foreach (var t in Song.ChordTypes.OrderByDescending(x => x.Key.Length))
                {
                    if (st.Key + t.Key.Length > s.Length || string.CompareOrdinal(s, st.Key, t.Key, 0, t.Key.Length) != 0) continue;
                    var more = Letters(c, s, st.Key + t.Key.Length);
                    if (more == null) continue;
                    int root = pc + st.Value;
                    string name = "CDEFGAB"[letter] + (st.Value == 1 ? "♯" : st.Value == -1 ? "♭" : st.Value == 2 ? "𝄪" : st.Value == -2 ? "𝄫" : "");
                    res.Add(Make(c, root, letter, name, t.Key, t.Value));
                    res.AddRange(more);
                    return res;
                }
            return null;
        }

        public static List<Step> Parse(string text, int key, int mode, bool seventh, bool german, int bars, out string err)
        {
            err = null;
            mode = Math.Max(0, Math.Min(ModeSteps.Length - 1, mode));
            var c = new Ctx { Key = Mod12(key), Parent = Parent(mode), Seventh = seventh, German = german,
                              Tl = TonicLetter(key, mode), Flats = KeyUsesFlats(key, MajorFamily(mode) ? 0 : 1) };
            var res = new List<Step>();
            foreach (string raw in (text ?? "").Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string tok = raw;
                c.Bars = Math.Max(1, bars);
                var len = Regex.Match(tok, "^(.+):(\\d+)$");
                if (len.Success)
                {
                    tok = len.Groups[1].Value;
                    if (!int.TryParse(len.Groups[2].Value, out c.Bars) || c.Bars < 1) { err = "Length must be at least 1 bar: " + raw; return null; }
                }
                List<Step> got = null;
                Match m;
                if (Regex.IsMatch(tok, "^[1-7]+$"))
                    got = tok.Select(ch => Diatonic(c, ch - '1')).ToList();
                else if ((m = RomanRx.Match(tok)).Success)
                {
                    var st = Roman(c, m);
                    if (st != null) got = new List<Step> { st };
                }
                else got = Letters(c, Signs(tok), 0);
                if (got == null || got.Count == 0 || got.Contains(null)) { err = "Unknown chord: " + raw; return null; }
                res.AddRange(got);
            }
            if (res.Count == 0) { err = "Enter chords, e.g. 1 5 4, i iv V7 or Em D C"; return null; }
            return res;
        }
    }
}
