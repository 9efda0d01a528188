/*
 * Plain data holders for a parsed song score. SongNote carries timing, pitch or string/fret
 * position and playing-technique flags, and SongMeasure groups notes with their start, length and
 * label. Tied notes link back through TieFrom and TiePrev, and Next chains notes forward. Only
 * Dotted computes anything.
 */
using System;
using System.Collections.Generic;

namespace GrooveMetronom {

public class SongNote {
    public double  Start;
    public double  Dur;
    public int     Midi   = -1;
    public int     Str    = -1;
    public int     Fret   = -1;
    public int     Measure;
    public bool    Triplet;
    public bool    Dead;
    public bool    Ghost;
    public bool    Accent;
    public bool    Staccato;
    public bool    Harmonic;
    public bool    PalmMute;
    public bool    LetRing;
    public bool    Vibrato;
    public bool    Trill;
    public bool    Tap;
    public char    Legato = '\0';
    public bool    TieCont;         // 延音尾巴(不發聲,顯示為橫線)
    public SongNote TieFrom;        // 延音的來源音符(發聲與移調共用它)
    public SongNote TiePrev;        // 山形鏈:前一個尾巴音(null = 山頂)
    public double  TieExtra;        // 山頂累積的「顯示用」時值(秒,含三連音表值)
    public bool    Grace;
    public double  ShownDur;
    public int     Staff = 1;          // 1 = 上方 staff、2 = 下方 staff(PG 雙譜表譜號)
    public int     Step = -1;          // PG <pitch><step>:-1 表示此數據源沒帶音名(只能靠 pitch 算升降號)
    /// <summary>
    /// Dotted multiplies a triplet's Dur by 1.5, then tests for 1.5 times a value from 4 down to
    /// 0.125, within 0.01. For example, Dur 0.75 matches 0.5 × 1.5, and a triplet Dur 0.5 becomes
    /// 0.75 and also matches.
    /// </summary>
    public bool    Dotted { get { double d = Triplet ? Dur * 1.5 : Dur;
                         foreach (double v in new double[]{4,2,1,0.5,0.25,0.125})
                         if (Math.Abs(d - v*1.5) < 0.01) return true; return false; } }
    public bool    LegatoIn;
    public bool    Slide;
    public int     SlideIn=0;      // -1 = 從上面滑來, 1 = 從下面滑來
    public int     SlideOut=0;     // -1 = 往下滑走,   1 = 往上滑走
    public double  Bend;
    public bool    Release;
    public bool    PreBend;
    public char    SlapPop = '\0';
    public int     Alter;

    public SongNote Next;
}

public class SongMeasure {
    public int       Number;
    public double    Start;
    public double    Length;
    /// <summary>
    /// Starts as an empty list, so a new measure's Notes is never null.
    /// </summary>
    public List<SongNote> Notes = new List<SongNote>();
    public string    Label;
}

}
