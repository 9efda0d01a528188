/*
 * Runs the built program as a child process under Mono, one command-line switch per test, and
 * checks the files it writes: audio length read from the WAV header, text logs, PNG sizes and a
 * moved exercises folder. Each test gets its output path from Out, which deletes any earlier file
 * so a stale result cannot pass. Run then starts the process with HOME and XDG_CONFIG_HOME pointed
 * into the temp folder, so settings and migration touch only that scratch home. A run that exits
 * non-zero or takes longer than five minutes fails, and its standard error goes into the message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace GrooveMetronom.Tests
{
    // The command-line jobs, run as a user runs them: the built program under Mono with its arguments.
    public class CommandLineTests
    {
        /// <summary>
        /// Shared scratch folder under the system temp path; every test writes here, and the fake
        /// home is its home subfolder.
        /// </summary>
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "gm-cli");

        /// <summary>
        /// Creates the folder if needed and deletes a file of that name, so the assertions only see
        /// what this run produced; returns the full path.
        /// </summary>
        static string Out(string name) { Directory.CreateDirectory(Dir); string p = Path.Combine(Dir, name); if (File.Exists(p)) File.Delete(p); return p; }

        static void Run(string args, params string[] env)
        {
            // The program is the assembly that defines Engine, quoted so a path with spaces stays
            // one argument; args is appended as given, so callers quote their own paths.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Engine).Assembly.Location + "\" " + args)
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            // Both home variables point into the scratch folder, so whatever the program reads
            // from or writes to the user's config location lands under Dir/home; the migrate test
            // depends on this.
            psi.EnvironmentVariables["HOME"] = Path.Combine(Dir, "home");
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Dir, "home", ".config");
            // env is read as name/value pairs, so ("GM_TRANSPOSE", "9", "GM_TIMES", "1") sets two
            // variables; an odd last entry is skipped because the loop needs i + 1 in range.
            for (int i = 0; i + 1 < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
            using (var p = Process.Start(psi))
            {
                // Standard error is kept for the failure message, and standard output is read and
                // dropped so the redirected pipe is emptied.
                string err = p.StandardError.ReadToEnd();
                p.StandardOutput.ReadToEnd();
                // Waits at most 300000 ms, five minutes; the argument string names the failing
                // run.
                Assert.True(p.WaitForExit(300000), args);
                Assert.True(p.ExitCode == 0, args + ": " + err);
            }
        }

        /// <summary>
        /// Reads the 32-bit value at byte 40, the data chunk size in a plain 44-byte WAV header,
        /// and halves it to count 16-bit samples; this works only for that header layout.
        /// </summary>
        static int WavSamples(string path) { return BitConverter.ToInt32(File.ReadAllBytes(path), 40) / 2; }

        [Fact]
        public void RenderWritesParseChecksAndTwentySecondsOfAudio()
        {
            string wav = Out("render.wav");
            Run("--render \"" + wav + "\"");
            // Twenty seconds at 48000 samples per second is 960000 samples.
            Assert.Equal(48000 * 20, WavSamples(wav));
            // The log sits beside the audio, with .txt appended to the whole file name.
            string log = File.ReadAllText(wav + ".txt");
            // The log shows each parsed progression with its result, including a refused one, and
            // the scale of the default key.
            Assert.Contains("[1 5 4] => Em(i)x1  Bm(v)x1  Am(iv)x1", log);
            Assert.Contains("[Q] => FEHLER", log);
            Assert.Contains("E Minor (Aeolian): E F♯ G A B C D", log);
            Assert.Contains("countIn=True", log);
            Assert.Contains("muted=True", log);
        }

        [Fact]
        public void AnalyzeReportsLevels()
        {
            string txt = Out("analyze.txt");
            Run("--analyze \"" + txt + "\"");
            string log = File.ReadAllText(txt);
            Assert.Contains("Drone-Klänge", log);
            Assert.Contains("Bassdrum", log);
            // The last groove name must appear, so the report covers the list to its end.
            Assert.Contains(Engine.GrooveNames.Last(), log);
        }

        [Fact]
        public void BenchTimesEachGroove()
        {
            string txt = Out("bench.txt");
            Run("--bench \"" + txt + "\"");
            // Exactly four lines begin with Groove, one timing line for each benchmarked groove.
            Assert.Equal(4, File.ReadAllLines(txt).Count(l => l.StartsWith("Groove")));
        }

        [Fact]
        public void GrooveCheckFindsNoFault()
        {
            string txt = Out("groovecheck.txt");
            Run("--groovecheck \"" + txt + "\"");
            string log = File.ReadAllText(txt);
            Assert.DoesNotContain("FEHLER", log);
            // The total must match Engine.GrooveNames, so a groove added to the list is also
            // checked.
            Assert.Contains("Grooves gesamt: " + Engine.GrooveNames.Length, log);
        }

        [Fact]
        public void SongTestSummarisesATransposedSong()
        {
            string song = SongTests.Write(Dir), txt = Out("songtest.txt");
            // The expected notes 33 37 40 33 are the riff's 31 35 38 31 raised two semitones, as
            // Song.Transpose(2) does in SongTests; the tied D is listed once. In "Takt 1", fret 3
            // becomes 5 on the E string and the notes fall at 0, 8 and 16 in 32nds, a quarter
            // apart, filling 32/32.
            Run("--songtest \"" + song + "\" \"" + txt + "\"", "GM_TRANSPOSE", "9", "GM_TIMES", "1");
            string log = File.ReadAllText(txt);
            Assert.Contains("Tonart: G (Vorzeichen 1)", log);
            Assert.Contains("Neue Tonart: A (Vorzeichen 3)", log);
            Assert.Contains("Titel: Test Riff, Takt 4/4, Tempo 96, Saiten 4, Takte 2", log);
            Assert.Contains("Takt-Einsen: A E", log);
            Assert.Contains("Takt 1: E5@0 A4@8 A7@16  [Länge 32/32]", log);
            Assert.Contains("Erste 6 Töne (MIDI): 33 37 40 33", log);
        }

        [Fact]
        public void ClickTestRendersASongAndAChord()
        {
            string song = SongTests.Write(Dir), wav = Out("click.wav");
            // Renders 3 seconds of the riff; GM_NOTES is set to 3.
            Run("--clicktest \"" + song + "\" \"" + wav + "\" 3", "GM_NOTES", "3");
            // The length is rounded down to whole 512-sample blocks: 48000 × 3 = 144000, 144000 /
            // 512 = 281 in integer division, 281 × 512 = 143872.
            Assert.Equal(48000 * 3 / 512 * 512, WavSamples(wav));
            string log = File.ReadAllText(wav + ".txt");
            // The log may start with a byte-order mark, which is stripped before the prefix is
            // checked.
            Assert.StartsWith("Knackser gefunden: ", log.TrimStart('\uFEFF'));
            // The riff's first three pitches 31, 35 and 38 each follow a colon, with a number
            // between them.
            Assert.Matches(":31 \\d+:35 \\d+:38", log);
            string chord = Out("chord.wav");
            // The chord: form takes a note list in place of a song path; the check only asks for
            // some non-zero byte after the 44-byte header, so the audio is not silent.
            Run("--clicktest chord:40,47,52 \"" + chord + "\" 2");
            Assert.True(File.ReadAllBytes(chord).Skip(44).Any(b => b != 0));
        }

        [Fact]
        public void ChordShotAndScreenshotWritePictures()
        {
            string png = Out("chords.png");
            Run("--chordshot \"" + png + "\" 4 n");
            // Expects 1088 × 704 pixels.
            using (var b = new Bitmap(png)) Assert.Equal(new Size(1088, 704), b.Size);
            string shot = Out("circle.png");
            Run("--screenshot \"" + shot + "\"", "GM_ZOOM", "1");
            // The client area of 1120 × 848 at zoom 1; Mono's window frame may add a few pixels.
            using (var b = new Bitmap(shot)) { Assert.InRange(b.Width, 1120, 1160); Assert.InRange(b.Height, 848, 888); }
        }

        [Fact]
        public void DevTestLogsTheAdvancingPosition()
        {
            string txt = Out("dev.txt");
            Run("--devtest \"" + txt + "\"");
            var lines = File.ReadAllLines(txt);
            Assert.Contains("Gerät geöffnet: True", lines[0]);
            // Eight Position lines and none with a (+0) step, so the played position moved between
            // every two readings.
            Assert.Equal(8, lines.Count(l => l.Contains("Position")));
            Assert.DoesNotContain(lines, l => l.Contains("(+0)"));
        }

        [Fact]
        public void MigrateMovesOldExercisesToTheDocumentsFolder()
        {
            string home = Path.Combine(Dir, "home");
            // Starts from an empty scratch home, so only the file below can be migrated.
            if (Directory.Exists(home)) Directory.Delete(home, true);
            string old = Path.Combine(home, ".config", "GrooveMetronom", "Uebungen");
            Directory.CreateDirectory(old);
            // The .ini names its song by a path inside the old folder.
            File.WriteAllText(Path.Combine(old, "Funk.ini"), "bpm=90\nsong=" + old + "\\riff.musicxml\n");
            Run("--migrate");
            // The file ends up under home/Groove Metronom/Exercises, and the old folder is kept
            // under a new name with the suffix " (moved to Documents)" instead of being deleted.
            Assert.True(File.Exists(Path.Combine(home, "Groove Metronom", "Exercises", "Funk.ini")));
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(old + " (moved to Documents)"));
        }
    }
}
