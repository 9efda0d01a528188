/*
 * Drives a real MainForm through its private fields and methods, reached by reflection through Ui,
 * and checks that each control reaches the Engine and the pages. xUnit builds a new instance for
 * each test, so the field initialiser opens a fresh window every time, and Ui.Open deletes any
 * saved settings first. Steps that need time, such as playback or dialogs, pump messages with
 * Ui.Until and bounded waits. Names passed to C must match the form's field names exactly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GrooveMetronom.Tests
{
    // The window's jobs, run through MainForm as the program builds it.
    public class WindowTests : IDisposable
    {
        readonly MainForm f = Ui.Open();
        /// <summary>
        /// Read through the private field engine on each use, so tests see the form's current
        /// Engine object.
        /// </summary>
        Engine Engine { get { return Ui.Get<Engine>(f, "engine"); } }
        T C<T>(string name) { return Ui.Get<T>(f, name); }
        /// <summary>
        /// Sends a key straight to the form's ProcessCmdKey with an empty message, whatever has the
        /// focus.
        /// </summary>
        void Key(Keys k) { Ui.Call(f, "ProcessCmdKey", new Message(), k); }

        /// <summary>
        /// Some tests close the window themselves, so a disposed window is not closed again.
        /// </summary>
        public void Dispose() { if (!f.IsDisposed) f.Close(); }

        [Fact]
        public void MetronomeStartsStopsAndSetsTheTempo()
        {
            Assert.True(Engine.DeviceOk);
            var start = C<Button>("btnStart");
            start.Focus();    // as the mouse click does
            start.PerformClick();
            Assert.True(Engine.Running);
            long p0 = Engine.PlayedSamples();
            // A lit beat, Active at 0 or above, must show within 4 s of the start, and the device
            // must have played samples by then.
            Assert.True(Ui.Until(() => C<BeatPanel>("beats").Active >= 0, 4000));
            Assert.True(Engine.PlayedSamples() > p0);
            // Space goes down and up on the focused button, through the window's own key handling.
            var down = Message.Create(start.Handle, 0x100, (IntPtr)Keys.Space, IntPtr.Zero);
            // 0x100 and 0x101 are the Windows key-down and key-up message numbers; the down goes
            // through PreProcessMessage and the up through WndProc.
            Assert.True(start.PreProcessMessage(ref down));
            Ui.Call(start, "WndProc", Message.Create(start.Handle, 0x101, (IntPtr)Keys.Space, IntPtr.Zero));
            Assert.False(Engine.Running);

            // Plus raises 100 to 101; one Shift+Down and one Up must then end at 97.
            C<Button>("btnPlus").PerformClick();
            Assert.Equal(101, Engine.Bpm);
            Key(Keys.Shift | Keys.Down);
            Key(Keys.Up);
            Assert.Equal(97, C<Slider>("sldBpm").Value);
            Assert.Equal("97", C<Label>("lblBpm").Text);
            // Three taps 500 ms apart mean 120 BPM; the range allows for delays while messages are
            // pumped.
            for (int i = 0; i < 3; i++) { C<Button>("btnTap").PerformClick(); Ui.Pump(500); }
            Assert.InRange(Engine.Bpm, 100, 125);
        }

        [Fact]
        public void MeterBeatsPresetsSubdivisionAndSwing()
        {
            C<NumericUpDown>("numBeats").Value = 6;
            Assert.Equal(6, Engine.BeatsPerBar);
            var den = C<PowNum>("numDen");
            // One step up from 4 doubles to 8, and BeatUnit becomes 0.5 because an eighth is half
            // a quarter beat.
            den.UpButton();
            Assert.Equal(8m, den.Value);
            Assert.Equal(0.5, Engine.BeatUnit);

            var beats = C<BeatPanel>("beats");
            // Cells is a private method that returns the hit rectangle of each beat.
            var cells = (List<RectangleF>)Ui.Call(beats, "Cells");
            Ui.Click(beats, Ui.Centre(cells[1]));
            // The first click takes beat 2 from state 1 to 0; the two later clicks go 0 to 2, then
            // 2 to 1.
            Assert.Equal(new[] { 2, 0, 1, 1, 1, 1 }, Engine.BeatStates);
            // The muted beat, lit: its number is not drawn in the background colour.
            beats.Active = 1; beats.Glow = 1;
            // Only the centre half of the cell is scanned, inset by a quarter of its width and
            // height on each side.
            var bmp = Ui.Paint(beats); var r = Rectangle.Round(RectangleF.Inflate(cells[1], -cells[1].Width / 4, -cells[1].Height / 4));
            Assert.DoesNotContain(Theme.Bg.ToArgb(), Enumerable.Range(0, r.Width * r.Height).Select(i => bmp.GetPixel(r.X + i % r.Width, r.Y + i / r.Width).ToArgb()));
            Ui.Click(beats, Ui.Centre(cells[1]));
            Assert.Equal(2, Engine.BeatStates[1]);
            Ui.Click(beats, Ui.Centre(cells[1]));
            Assert.Equal(1, Engine.BeatStates[1]);
            // The preset button is found by its text anywhere in the control tree; on six beats "2
            // & 4" gives 0 1 0 1 0 1.
            f.Controls.Cast<Control>().SelectMany(Ui.Find<Button>).First(b => b.Text == "2 & 4").PerformClick();
            Assert.Equal(new[] { 0, 1, 0, 1, 0, 1 }, Engine.BeatStates);

            var swing = C<Label>("lblSwing");
            // With no subdivision the swing label shows a dash; subdivision index 1 gives 2 and
            // "straight", and swing slider 40 reads "60 %".
            Assert.Equal("–", swing.Text);
            C<ComboBox>("cmbSub").SelectedIndex = 1;
            Assert.Equal(2, Engine.Subdivision);
            Assert.Equal("straight", swing.Text);
            C<Slider>("sldSwing").Value = 40;
            Assert.Equal("60 %", swing.Text);
            C<Slider>("sldSubVol").Value = 70;
            Assert.Equal(0.7, Engine.SubVol);
        }

        [Fact]
        public void ClickSoundsAndVolume()
        {
            // In click mode sound index 3 sets Engine.Sound and leaves Groove at 0; the click
            // volume slider also sets the groove volume slider to 55.
            C<Button>("btnClickMode").PerformClick();
            C<ComboBox>("cmbClick").SelectedIndex = 3;
            Assert.Equal(3, Engine.Sound);
            Assert.Equal(0, Engine.Groove);
            C<Slider>("sldVol").Value = 55;
            Assert.Equal(0.55, Engine.ClickVol);
            Assert.Equal(55, C<Slider>("sldGrVol").Value);
        }

        [Fact]
        public void DrumsModeFillsGrooveButtonAndOddMeters()
        {
            C<Button>("btnDrumsMode").PerformClick();
            Assert.True(Engine.Groove > 0);
            Assert.True(C<ComboBox>("cmbFills").Visible);
            C<ComboBox>("cmbFills").SelectedIndex = 3;
            Assert.Equal(2, Engine.FillEvery);
            C<Button>("btnGroove").PerformClick();
            Assert.True(C<GroovesPage>("grooves").Visible);
            // Groove numbers start at 1; this picks the first one with a meter of its own, where
            // GrooveMeterNum is non-zero.
            int odd = Enumerable.Range(1, Engine.GrooveNames.Length).First(g => Engine.GrooveMeterNum(g) > 0);
            // The grooves in cmbSound begin at index 7, so groove g sits at 7 + g − 1.
            C<ComboBox>("cmbSound").SelectedIndex = 7 + odd - 1;
            Assert.Equal(Engine.GrooveMeterNum(odd), (int)C<NumericUpDown>("numBeats").Value);
            Assert.Equal(Engine.GrooveMeterDen(odd), (int)C<PowNum>("numDen").Value);
            C<Button>("btnPageMetro").PerformClick();
            C<Button>("btnClickMode").PerformClick();
            // Back in click mode, the beats per bar return to 4.
            Assert.Equal(4m, C<NumericUpDown>("numBeats").Value);
        }

        [Fact]
        public void SilentBarsAreAnnouncedAfterTheCountIn()
        {
            var disp = C<ChordDisplay>("disp");
            // At 200 BPM a 4/4 bar lasts 1.2 s, so with one bar played and one muted the silent
            // bar comes well within the 6 s wait.
            C<Slider>("sldBpm").Value = 200;
            C<CheckBox>("chkGap").Checked = true;
            C<NumericUpDown>("numGapPlay").Value = 1;
            C<NumericUpDown>("numGapMute").Value = 1;
            C<Button>("btnStart").PerformClick();
            Assert.True(Ui.Until(() => disp.Status == "COUNT-IN", 2000));
            Assert.True(Ui.Until(() => disp.Status == "SILENT – keep counting!", 6000));
            Assert.True(disp.StatusWarn);
        }

        [Fact]
        public void CountInBoxesStayInStep()
        {
            // The play-along page's own Count-in box, found by its text.
            var pa = Ui.Find<CheckBox>(C<PlayAlongPage>("play")).First(c => c.Text == "Count-in");
            C<CheckBox>("chkCountIn").Checked = false;
            Assert.False(pa.Checked);
            Assert.False(Engine.CountIn);
            pa.Checked = true;
            Assert.True(C<CheckBox>("chkCountIn").Checked);
            Assert.True(Engine.CountIn);
        }

        [Fact]
        public void ChordProgressionAppliesShowsScaleAndRefusesText()
        {
            var disp = C<ChordDisplay>("disp");
            // The :2 suffix shows on its chip as "×2".
            C<ComboBox>("txtProg").Text = "ii7 V7 Imaj7:2";
            C<Button>("btnApply").PerformClick();
            Assert.Equal(new[] { "F♯m7", "B7", "Emaj7  ×2" }, disp.Chips);
            Assert.Equal("ii7", disp.NowDeg);
            Assert.Contains("E F♯ G A B C D", C<Label>("lblScale").Text);
            // Refused text leaves the three earlier chips in place and shows the message in the
            // error colour.
            C<ComboBox>("txtProg").Text = "Q";
            C<Button>("btnApply").PerformClick();
            Assert.Contains("Q", C<Label>("lblStatus").Text);
            Assert.Equal(Theme.Error, C<Label>("lblStatus").ForeColor);
            Assert.Equal(3, disp.Chips.Length);

            C<ComboBox>("txtProg").Text = "1 5";
            C<Button>("btnApply").PerformClick();
            C<Slider>("sldBpm").Value = 200;
            C<CheckBox>("chkCountIn").Checked = false;
            C<Button>("btnStart").PerformClick();
            // Without a count-in at 200 BPM, the second chip, Bm in E minor, must come up within 4
            // s.
            Assert.True(Ui.Until(() => disp.ChipIdx == 1 && disp.Now == "Bm", 4000));
        }

        [Fact]
        public void DroneFollowsItsControls()
        {
            C<CheckBox>("chkDrone").Checked = false;
            Assert.False(Engine.DroneOn);
            C<CheckBox>("chkDrone").Checked = true;
            C<ComboBox>("cmbDroneMode").SelectedIndex = 2;
            C<ComboBox>("cmbDroneSound").SelectedIndex = 5;
            // Slider value 60 becomes a drone volume of 0.6.
            C<Slider>("sldDrone").Value = 60;
            Assert.True(Engine.DroneOn);
            Assert.Equal(2, Engine.DroneMode);
            Assert.Equal(5, Engine.DroneSound);
            Assert.Equal(0.6, Engine.DroneVol);
        }

        [Fact]
        public void GroovesTabPicksAGrooveAndSetsItsOptions()
        {
            C<Button>("btnPageGrooves").PerformClick();
            var page = C<GroovesPage>("grooves");
            Assert.True(page.Visible);
            // tileHits and segHits are filled while the page paints, so it is painted before they
            // are read.
            Ui.Paint(page);
            var tiles = Ui.Get<List<KeyValuePair<RectangleF, int>>>(page, "tileHits");
            Ui.Click(page, Ui.Centre(tiles[1].Key));
            Assert.True(Engine.Groove > 0);
            Assert.Equal(Engine.Groove, page.Selected);
            Assert.Equal(page.Style, Engine.GrooveStyle(Engine.Groove));
            C<Slider>("sldGrBpm").Value = 120;
            Assert.Equal(120, Engine.Bpm);
            C<Slider>("sldGrVar").Value = 80;
            Assert.Equal(0.8, Engine.Variation);
            var segs = Ui.Get<List<KeyValuePair<RectangleF, string>>>(page, "segHits");
            // The segment tagged fe8 sets FillEvery to 8.
            Ui.Click(page, Ui.Centre(segs.First(s => s.Value == "fe8").Key));
            Assert.Equal(8, Engine.FillEvery);
            C<Button>("btnGrStart").PerformClick();
            Assert.True(Engine.Running);
        }

        [Fact]
        public void EachTabOpensAndDrawsItsPage()
        {
            // Each entry names the tab button's field, then the page's field, separated by a
            // colon.
            var pages = new[] { "btnPageTheory:theory", "btnPageModes:modes", "btnPageChords:chords", "btnPageCircle:circle", "btnPagePlay:play", "btnPageGrooves:grooves" };
            foreach (var p in pages)
            {
                var parts = p.Split(':');
                C<Button>(parts[0]).PerformClick();
                var page = C<Control>(parts[1]);
                Assert.True(page.Visible, parts[1]);
                Assert.False(C<Slider>("sldBpm").Visible, parts[1]);
                using (var bmp = Ui.Paint(page))
                    Assert.True(Enumerable.Range(0, 1600).Select(i => bmp.GetPixel(bmp.Width * (i % 40) / 40, bmp.Height * (i / 40) / 40)).Distinct().Count() > 3, parts[1]);
            }
            C<Button>("btnPageMetro").PerformClick();
            Assert.True(C<Slider>("sldBpm").Visible);
        }

        [Fact]
        public void ModesTabShowsTheKeyOnBassOrGuitar()
        {
            // Key index 2 chosen on the Metronome becomes the Modes page key.
            C<ComboBox>("cmbKey").SelectedIndex = 2;
            C<Button>("btnPageModes").PerformClick();
            var modes = C<ModesPage>("modes");
            Assert.Equal(2, modes.Key);
            C<CheckBox>("chkGuitar").Checked = true;
            Assert.True(modes.Guitar);
            C<Button>("btnShowNotes").PerformClick();
            Assert.True(modes.ShowNotes);
        }

        [Fact]
        public void ChordsTabPlaysAClickedChord()
        {
            Assert.Equal(4, C<ComboBox>("cmbKey").SelectedIndex);
            C<Button>("btnPageChords").PerformClick();
            var page = C<ChordsPage>("chords");
            Assert.Equal(4, page.Key);    // on the first visit the Metronome key, E
            C<ComboBox>("cmbChordsKey").SelectedIndex = 9;
            // The Chords page's own key box changes only that page's key, here to 9.
            Assert.Equal(9, page.Key);
            Ui.Paint(page);
            var hits = Ui.Get<List<KeyValuePair<RectangleF, int[]>>>(page, "hits");
            Assert.Equal(45, hits[0].Value.Min());    // A major's lowest note is the open A string
            int[] heard = null;
            page.ChordClicked += m => heard = m;
            Ui.Click(page, Ui.Centre(hits[0].Key));
            // The event hands over the same array as the hit area, not a copy.
            Assert.Same(hits[0].Value, heard);
            // plucks is the Engine's private list; a clicked chord adds to it.
            var plucks = Ui.Get<System.Collections.IList>(Engine, "plucks");
            Assert.True(Ui.Until(() => plucks.Count > 0, 1000));
            Assert.Null(GuitarSamples.Nearest(45));    // no guitar samples here: none is nearest
        }

        [Fact]
        public void CircleClickSelectsAMinorKeyAndUsesItOnTheMetronome()
        {
            C<Button>("btnPageCircle").PerformClick();
            var circle = C<CirclePage>("circle");
            int changed = 0;
            circle.SelectionChanged += (s, e) => changed++;
            // Centre, RIn and RMid are private properties; the click radius lies midway between
            // the inner and middle rings.
            PointF c = Ui.Prop<PointF>(circle, "Centre");
            float r = (Ui.Prop<float>(circle, "RIn") + Ui.Prop<float>(circle, "RMid")) / 2;
            // Position 2 (D major, B minor) lies 60° clockwise from the top.
            Ui.Click(circle, new PointF(c.X + r * (float)Math.Sin(Math.PI / 3), c.Y - r * (float)Math.Cos(Math.PI / 3)));
            Assert.Equal(1, changed);
            Assert.Equal(2, circle.Selected);
            Assert.True(circle.MinorFocus);
            var use = C<Button>("btnUseMinor");
            Assert.Equal("Use B minor on metronome", use.Text);
            Assert.True(use.Left >= circle.InfoLeft && use.Right <= circle.Width);
            use.PerformClick();
            // B minor is key index 11 with mode index 1, and the view goes back to the Metronome
            // page.
            Assert.Equal(11, C<ComboBox>("cmbKey").SelectedIndex);
            Assert.Equal(1, C<ComboBox>("cmbMode").SelectedIndex);
            Assert.True(C<Slider>("sldBpm").Visible);
            Assert.StartsWith("B Minor", C<Label>("lblScale").Text);
        }

        [Fact]
        public void PlayAlongPlaysLoopsTransposesAndStopsAtTheEnd()
        {
            string path = SongTests.Write(Path.Combine(Path.GetTempPath(), "gm-play"));
            C<Button>("btnPagePlay").PerformClick();
            // Answer is set up before the click because the file dialog opens modally inside
            // PerformClick; its timer types the path and presses Open.
            Ui.Answer("Open", d => Ui.FileName(d, path));
            C<Button>("btnPaOpen").PerformClick();
            var play = C<PlayAlongPage>("play");
            Assert.Equal("Test Riff", C<ComboBox>("cmbEx").Text);
            Assert.Equal(2, play.Song.Measures.Count);
            // The tempo slider takes the song's 96.
            Assert.Equal(96, C<Slider>("sldBpm").Value);
            // From the song tempo 96, this plus button gives 101; the song-tempo button returns to
            // 96.
            Ui.Get<Button>(f, "btnPaPlus").PerformClick();
            Assert.Equal(101, Engine.Bpm);
            Ui.Get<Button>(f, "btnPaSongTempo").PerformClick();
            Assert.Equal(96, Engine.Bpm);

            Ui.Paint(play);
            var m1 = (RectangleF)Ui.Call(play, "MeasureRect", 1);
            // A first click on bar 1 sets both loop ends to it; a second click on the same bar
            // clears the loop to -1.
            Ui.Click(play, Ui.Centre(m1));
            Assert.Equal(1, play.LoopA); Assert.Equal(1, play.LoopB);
            Ui.Click(play, Ui.Centre(m1));
            Assert.Equal(-1, play.LoopA);

            Ui.Call(f, "SetTranspose", 2);
            // Transposing by 2 lifts the first note from 31 to 33.
            Assert.Equal(33, play.Song.Notes[0].Midi);

            C<CheckBox>("chkCountIn").Checked = false;
            C<CheckBox>("chkPaLoopSong").Checked = false;
            C<Slider>("sldBpm").Value = 200;
            C<Button>("btnPaStart").PerformClick();
            Assert.True(Engine.Running);
            Assert.True(Ui.Until(() => play.Pos > 0, 3000));
            // Two bars at 200 BPM last 2.4 s; then the song stops by itself.
            Assert.True(Ui.Until(() => !Engine.Running, 6000));
            // Pos returns to -1 once playback has ended.
            Assert.Equal(-1, play.Pos);
        }

        [Fact]
        public void ExercisesSaveLoadWithTheirSongAndInOrder()
        {
            var ex = C<ComboBox>("cmbEx");
            // ExFile gives an exercise's file path, and its folder is the exercise folder, which
            // is emptied first.
            string dir = Path.GetDirectoryName((string)Ui.Call(f, "ExFile", "x"));
            foreach (var old in Directory.GetFiles(dir)) File.Delete(old);
            C<Slider>("sldBpm").Value = 77;
            ex.Text = "Slow groove";
            C<Button>("btnSave").PerformClick();
            Assert.True(File.Exists(Path.Combine(dir, "Slow groove.ini")));

            string path = SongTests.Write(Path.Combine(Path.GetTempPath(), "gm-ex"));
            Assert.True((bool)Ui.Call(f, "LoadSong", path, true));
            ex.Text = "";
            C<Button>("btnSave").PerformClick();
            // An empty name takes the song's title, and the song file is copied into the exercise
            // folder.
            Assert.Equal("Test Riff", ex.Text);
            Assert.True(File.Exists(Path.Combine(dir, "riff.musicxml")));

            Ui.Call(f, "PickExercise", "Standard");
            Assert.Null(Ui.Get<Song>(f, "song"));
            Ui.Call(f, "PickExercise", "Slow groove");
            Assert.Equal(77, C<Slider>("sldBpm").Value);
            Ui.Call(f, "PickExercise", "Test Riff");
            Assert.Equal("Test Riff", Ui.Get<Song>(f, "song").Title);
            Ui.Call(f, "PickExercise", "Slow groove");
            Assert.Null(Ui.Get<Song>(f, "song"));    // a metronome-only exercise drops the song before it

            // WriteExOrder stores the order, and RefreshExercises rebuilds the list in that order.
            Ui.Call(f, "WriteExOrder", new List<string> { "Test Riff", "Slow groove" });
            Ui.Call(f, "RefreshExercises", "");
            var items = ex.Items.Cast<string>().ToList();
            Assert.True(items.IndexOf("Test Riff") < items.IndexOf("Slow groove"));

            // Yes answers the question the delete button raises.
            Ui.Answer("Yes");
            ex.Text = "Slow groove";
            C<Button>("btnDel").PerformClick();
            Assert.False(File.Exists(Path.Combine(dir, "Slow groove.ini")));

            // Import an exercise from elsewhere, with its song beside it.
            string other = Path.Combine(Path.GetTempPath(), "gm-import");
            SongTests.Write(other);
            // The song line is a bare file name, so it is looked up beside the imported .ini, and
            // the copy keeps that relative name as its second line.
            File.WriteAllText(Path.Combine(other, "Shared.ini"), "bpm=123\nsong=riff.musicxml\n");
            // The song is removed from the exercise folder so that the import has to bring it
            // along.
            File.Delete(Path.Combine(dir, "riff.musicxml"));
            Ui.Answer("Open", d => Ui.FileName(d, Path.Combine(other, "Shared.ini")));
            C<Button>("btnImport").PerformClick();
            Assert.Equal("song=riff.musicxml", File.ReadAllLines(Path.Combine(dir, "Shared.ini"))[1]);
            Assert.True(File.Exists(Path.Combine(dir, "riff.musicxml")));
            Assert.Equal("Test Riff", Ui.Get<Song>(f, "song").Title);

            Ui.Answer("Cancel");
            // Picking the item \x01new with the next dialog answered Cancel leaves "New exercise"
            // at 100 BPM.
            Ui.Call(f, "PickExercise", "\x01new");
            Assert.True(Ui.Until(() => ex.Text == "New exercise", 3000));
            Assert.Equal(100, C<Slider>("sldBpm").Value);

            // A pick from the window's own list; then a key press and the close, in the program's own message loop.
            Ui.Call(f, "ShowExPopup");
            var list = (ExList)((ToolStripControlHost)Ui.Get<ToolStripDropDown>(f, "exPopup").Items[0]).Control;
            // The click point lies 2 pixels into the row of Shared (its index times RowH), and
            // picking it applies bpm=123.
            Ui.Click(list, new PointF(5, list.Items.IndexOf("Shared") * list.RowH + 2));
            Assert.Equal(123, C<Slider>("sldBpm").Value);
            // xdotool sends a real Up key to the window running in Application.Run, and the next
            // timer tick closes it; the settings saved on close hold 124, one above 123.
            Ui.Run(f, 300, () => System.Diagnostics.Process.Start("xdotool", "key Up").WaitForExit(), f.Close);
            Assert.Contains("bpm=124", File.ReadAllLines(Ui.Settings));
        }

        [Fact]
        public void SettingsAndZoomAreSavedOnCloseAndRestored()
        {
            C<Slider>("sldBpm").Value = 140;
            C<ComboBox>("cmbKey").SelectedIndex = 7;
            C<Slider>("sldDrone").Value = 33;
            // The user drags the window wider: when the drag ends, the zoom follows the width.
            f.ClientSize = new Size(1344, f.ClientSize.Height);
            Ui.Call(f, "OnResizeEnd", EventArgs.Empty);
            // The width 1344 is 1120 × 1.2, and the height grows by the same factor: 848 × 1.2 =
            // 1017.6, rounded to 1018.
            Assert.Equal(new Size(1344, 1018), f.ClientSize);
            Assert.Equal(1306, C<Card>("exRow").Width);    // 1088 × 1.2
            f.Close();
            var g = Ui.Open(true);
            try
            {
                // The new window opens with tempo 100, while key, drone and window width come back
                // as saved.
                Assert.Equal(100, Ui.Get<Slider>(g, "sldBpm").Value);
                Assert.Equal(7, Ui.Get<ComboBox>(g, "cmbKey").SelectedIndex);
                Assert.Equal(33, Ui.Get<Slider>(g, "sldDrone").Value);
                Assert.Equal(1344, g.ClientSize.Width);
            }
            finally { g.Close(); }
        }

        [Fact]
        public void InfoDialogShowsTheCredits()
        {
            string title = null;
            // The dialog's title is captured before OK is pressed.
            Ui.Answer("OK", d => title = d.Text);
            Ui.Get<Button>(f, "btnInfo").PerformClick();
            Assert.Equal("Info & Credits", title);
        }
    }
}
