/*
 * Checks Song.Load on a two-bar MusicXML bass riff, once as a plain file and once packed in a
 * compressed .mxl container, and checks Song.Transpose. CommandLineTests and WindowTests share Xml
 * through Write to feed the program's song commands and window. The riff holds five notes, and the
 * third is tied into bar 2, so the tests can see how a tie is linked and that transposing moves
 * pitch, fret and key together.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace GrooveMetronom.Tests
{
    public class SongTests
    {
        // Two bars of 4/4 in G major at 96 BPM on a 4-string bass, with a tie across the bar line.
        public const string Xml = @"<?xml version=""1.0""?>
<score-partwise version=""3.1"">
  <work><work-title>Test Riff</work-title></work>
  <part-list><score-part id=""P1""><part-name>Bass</part-name></score-part></part-list>
  <part id=""P1"">
    <measure number=""1"">
      <attributes><divisions>1</divisions><key><fifths>1</fifths><mode>major</mode></key>
        <time><beats>4</beats><beat-type>4</beat-type></time><clef><sign>TAB</sign></clef>
        <staff-details><staff-lines>4</staff-lines></staff-details></attributes>
      <direction><sound tempo=""96""/></direction>
      <note><pitch><step>G</step><octave>2</octave></pitch><duration>1</duration><type>quarter</type>
        <notations><technical><string>4</string><fret>3</fret></technical></notations></note>
      <note><pitch><step>B</step><octave>2</octave></pitch><duration>1</duration><type>quarter</type>
        <notations><technical><string>3</string><fret>2</fret></technical></notations></note>
      <note><pitch><step>D</step><octave>3</octave></pitch><duration>2</duration><type>half</type><tie type=""start""/>
        <notations><technical><string>3</string><fret>5</fret></technical></notations></note>
    </measure>
    <measure number=""2"">
      <note><pitch><step>D</step><octave>3</octave></pitch><duration>2</duration><type>half</type><tie type=""stop""/>
        <notations><technical><string>3</string><fret>5</fret></technical></notations></note>
      <note><pitch><step>G</step><octave>2</octave></pitch><duration>2</duration><type>half</type>
        <notations><technical><string>4</string><fret>3</fret></technical></notations></note>
    </measure>
  </part>
</score-partwise>";

        /// <summary>
        /// Creates dir, writes Xml there as riff.musicxml, overwriting any earlier copy, and
        /// returns the path.
        /// </summary>
        public static string Write(string dir)
        {
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, "riff.musicxml");
            File.WriteAllText(p, Xml);
            return p;
        }

        [Fact]
        public void LoadReadsBarsNotesTabAndKeyAndTransposeMovesThem()
        {
            var song = Song.Load(Write(Path.Combine(Path.GetTempPath(), "gm-song")));
            Assert.Equal("Test Riff", song.Title);
            Assert.Equal(2, song.Measures.Count);
            Assert.Equal(96, song.Tempo);
            // KeyRoot is a pitch class counted from C = 0, so 7 is G, read from one sharp in
            // major.
            Assert.Equal(7, song.KeyRoot);
            Assert.Equal("G", song.KeyName(song.KeyRoot));
            // The tied D appears twice in Notes, once in each bar: 38 38.
            Assert.Equal(new[] { 31, 35, 38, 38, 31 }, song.Notes.Select(n => n.Midi).ToArray());
            // MusicXML string 4 is the low E string, index 0.
            Assert.Equal(0, song.Notes[0].Str); Assert.Equal(3, song.Notes[0].Fret);
            // The bar-2 half of the tie is marked as a continuation and points back to the note it
            // continues, Notes[2].
            Assert.True(song.Notes[3].TieCont);
            Assert.Same(song.Notes[2], song.Notes[3].TieFrom);

            // Two semitones up: every MIDI number rises by 2, fret 3 on the low string becomes 5,
            // and the key goes from G to A.
            song.Transpose(2);
            Assert.Equal(new[] { 33, 37, 40, 40, 33 }, song.Notes.Select(n => n.Midi).ToArray());
            Assert.Equal(5, song.Notes[0].Fret);
            Assert.Equal("A", song.KeyName(song.KeyRoot));
        }

        [Fact]
        public void CompressedMusicXmlIsReadThroughItsContainer()
        {
            // An .mxl is a zip whose META-INF/container.xml gives the score's full-path, here
            // score/riff.xml.
            string p = Path.Combine(Path.GetTempPath(), "gm-song", "riff.mxl");
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // ZipArchiveMode.Create cannot open an existing file, so any earlier one is removed
            // first.
            if (File.Exists(p)) File.Delete(p);
            using (var zip = ZipFile.Open(p, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("META-INF/container.xml").Open()))
                    w.Write("<container><rootfiles><rootfile full-path=\"score/riff.xml\"/></rootfiles></container>");
                using (var w = new StreamWriter(zip.CreateEntry("score/riff.xml").Open())) w.Write(Xml);
            }
            var song = Song.Load(p);
            Assert.Equal("Test Riff", song.Title);
            Assert.Equal(5, song.Notes.Count);
        }
    }
}
