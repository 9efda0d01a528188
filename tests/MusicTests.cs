/*
 * Checks Music.Parse, which turns progression text into chord steps for a key and mode, and the
 * spelling helpers KeyNames, KeyUsesFlats, NoteName and ScaleText. Read writes each step as
 * Symbol(Degree)xBars joined by spaces, or ERR and the message when Parse returns null, so one
 * string comparison covers the symbol, degree and length of a whole progression. The inputs cover
 * digits, roman numerals with quality and accidentals, letter chords in English and German names,
 * pentatonic and blues modes, and text that must be refused.
 */
using System.Linq;
using Xunit;

namespace GrooveMetronom.Tests
{
    public class MusicTests
    {
        // Key 4 = E, mode 1 = Minor unless said.
        static string Read(string text, int key = 4, int mode = 1, bool seventh = false, bool german = false, int bars = 1)
        {
            string err;
            var steps = Music.Parse(text, key, mode, seventh, german, bars, out err);
            // A null result means the text was refused, and err then holds the reason.
            return steps == null ? "ERR " + err : string.Join(" ", steps.Select(s => s.Symbol + "(" + s.Degree + ")x" + s.Bars));
        }

        [Fact]
        public void DigitsAreDiatonicChordsAlsoInRuns()
        {
            Assert.Equal("Em(i)x1 Bm(v)x1 Am(iv)x1", Read("1 5 4"));
            // Digits may run together: "154" reads the same as 1, 5, 4.
            Assert.Equal(Read("1 5 4"), Read("154"));
            // Key 0 and mode 0 with sevenths give the seven diatonic seventh chords of C major.
            Assert.Equal("Cmaj7(Imaj7)x1 Dm7(ii7)x1 Em7(iii7)x1 Fmaj7(IVmaj7)x1 G7(V7)x1 Am7(vi7)x1 Bm7♭5(viiø7)x1",
                Read("1 2 3 4 5 6 7", 0, 0, true));
        }

        [Fact]
        public void IntervalsRiseFromTheRoot()
        {
            string err;
            var s = Music.Parse("5", 7, 7, true, false, 1, out err)[0];   // G harmonic minor: D7
            Assert.Equal(2, s.Root);
            // Intervals are semitones above Root: D is pitch class 2, and a dominant seventh is 0
            // 4 7 10.
            Assert.Equal(new[] { 0, 4, 7, 10 }, s.Intervals);
            s = Music.Parse("3", 9, 8, true, false, 1, out err)[0];         // A melodic minor: Cmaj7♯5
            Assert.Equal("Cmaj7♯5", s.Symbol);
            Assert.Equal(new[] { 0, 4, 8, 11 }, s.Intervals);
        }

        [Fact]
        public void RomanNumeralsGiveTheQualityTheyWrite()
        {
            Assert.Equal("Em(i)x1 Am(iv)x1 Bm(v)x1", Read("i iv v"));
            Assert.Equal("F♯m7(ii7)x1 B7(V7)x1 Emaj7(Imaj7)x1", Read("ii7 V7 Imaj7"));
            Assert.Equal("F♯m7♭5(iiø7)x1 Em(maj7)(i(maj7))x1", Read("iiø7 imaj7"));
            // The :2 suffix sets the bar count; in key 0, C, a flat VII is B♭.
            Assert.Equal("B♭maj7(♭VIImaj7)x2", Read("bVIImaj7:2", 0, 0));
            Assert.Equal("C♯(♯VI)x1", Read("#VI"));
        }

        [Fact]
        public void PentatonicAndBluesCountOnTheirParentScale()
        {
            // Modes 9 and 10 number chords on their parent scale: in mode 9, "1 3" still gives G
            // as III, the third degree of E minor.
            Assert.Equal("Em7(i7)x2 A7(IV7)x2", Read("i7:2 IV7:2", 4, 9));
            Assert.Equal("E7(I7)x2 A7(IV7)x2", Read("I7:2 IV7:2", 4, 10));
            Assert.Equal("Em(i)x1 G(III)x1", Read("1 3", 4, 9));
        }

        [Fact]
        public void LetterChordsKeepTheirSpellingAndRuns()
        {
            Assert.Equal("E(I)x1 D(VII)x1 B(V)x1", Read("EDB"));
            Assert.Equal("E(I)x2 D(VII)x1 B(V)x2", Read("E:2 D B:2"));
            Assert.Equal("C♯(♯VI)x1 G♭(♭III)x1 A7♯9(IV7♯9)x1 Bm7♭5(vø7)x1", Read("C# Gb A7#9 Bm7b5"));
            // Commas separate chords like spaces, and bars: 3 sets the length used when no suffix
            // is given.
            Assert.Equal("Em7(i7)x3 A7(IV7)x3", Read("Em7,A7", bars: 3));
        }

        [Fact]
        public void GermanNamesReadAndShow()
        {
            // In German names H is B natural and B is B♭, so B shows as ♭V of E.
            Assert.Equal("F♯(II)x1 C♯(♯VI)x1 H(V)x1 B(♭V)x1 E♭(♭I)x1", Read("Fis Cis H B Es", german: true));
            Assert.Equal("Esus4(Isus4)x1 A♭m(♭iv)x1", Read("Esus4 Asm", german: true));
        }

        [Fact]
        public void TextThatIsNoProgressionIsRefused()
        {
            string err;
            Assert.Null(Music.Parse("Q", 4, 1, false, false, 1, out err));
            Assert.Contains("Q", err);
            // 8 is no scale degree, and the error names that token.
            Assert.Null(Music.Parse("1 8", 4, 1, false, false, 1, out err));
            Assert.Contains("8", err);
            Assert.Null(Music.Parse("Exyz", 4, 1, false, false, 1, out err));
            // A length of 0 bars is refused, and so is blank text.
            Assert.Null(Music.Parse("1:0", 4, 1, false, false, 1, out err));
            Assert.Null(Music.Parse("  ", 4, 1, false, false, 1, out err));
            Assert.False(string.IsNullOrEmpty(err));
        }

        [Fact]
        public void KeysAndScalesAreSpelledForTheirSignature()
        {
            // With German names, index 11 reads H and index 10 reads B.
            Assert.Equal("C D♭ D E♭ E F F♯ G A♭ A B♭ B", string.Join(" ", Music.KeyNames(false)));
            Assert.Equal("H", Music.KeyNames(true)[11]);
            Assert.Equal("B", Music.KeyNames(true)[10]);
            // KeyUsesFlats takes root and mode: F♯ major and D♯ minor are spelled with sharps, B♭
            // minor with flats.
            Assert.False(Music.KeyUsesFlats(6, 0));    // F♯ major
            Assert.False(Music.KeyUsesFlats(3, 1));    // D♯ minor
            Assert.True(Music.KeyUsesFlats(10, 1));    // B♭ minor
            // -2 still names B♭, so a negative pitch class wraps around.
            Assert.Equal("B♭", Music.NoteName(-2, true, false));
            Assert.EndsWith(": E F♯ G A B C D", Music.ScaleText(4, 1, false));
            // D minor in German names: the B here is B♭.
            Assert.EndsWith(": D E F G A B C", Music.ScaleText(2, 1, true));
            Assert.EndsWith(": F G A B C D E", Music.ScaleText(5, 4, false));
            // Mode 10 on E gives six notes: E G A B♭ B D.
            Assert.EndsWith(": E G A B♭ B D", Music.ScaleText(4, 10, false));
        }
    }
}
