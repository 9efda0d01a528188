/*
 * Holds the engine's drum groove library and its song-chart player, and expands both one audio
 * tick at a time. The static constructor fills Grooves (1-based) and the bar-end FillLib, then
 * derives display names and any styles not yet set. For each bar, GrooveBar chooses main,
 * variation or fill mode, and PickFill chooses the fill; on each tick, GrooveStep reads the
 * selected lane strings and triggers drum kinds through AddDrum. SetSong loads a song, SongStep
 * scans it at every sample, AddPluck turns its notes into Pluck voices (using InitString for
 * synthetic strings), and RenderPlucks mixes those voices together with queued preview chords.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace GrooveMetronom
{
public partial class Engine
{
    // ---------- Groove / Begleitgeraete ----------
    // One drum score per groove; the selected groove is expanded tick by tick at tempo. A groove sets its
    // own grid (4 = 16th, 2 = 8th, 3 = 8th-note triplets) and beats per bar; every lane string must be a
    // whole number of bars long. Lanes: K kick, S snare, H hats (o open, h half-open), P hat pedal,
    // R ride (b bell), C crash, X rimclick, T high tom, L low tom, W cowbell, Q conga (m muted),
    // U tumba, O bongos (l low), Z shaker, J tambourine, V claves. Notes: X accent, g ghost, - rest.
    public static readonly string[] GrooveNames; // display names for the UI combo (items +1: 0 = Plain)
    static readonly GrooveDef[] Grooves;   // index = Groove value (1-based), i.e. Groove==1 -> Grooves[1]
    /// <summary>
    /// Style groups, in display order; CheckGrooves prints counts only for the names listed here.
    /// </summary>
    public static readonly string[] GrooveStyles;

    /// <summary>
    /// Keeps a fill's grid and length in beats next to lanes parsed by GrooveDef.Parse. PickFill
    /// matches both Grid and Beats against the running groove, and CheckGrooves requires every lane
    /// to be exactly Grid*Beats steps long.
    /// </summary>
    class FillDef // library fill: grid, length in beats and its lanes
    { public int Grid,Beats; public List<KeyValuePair<int,string>> Lanes;
      public FillDef(int grid,int beats,params string[] lanes){ Grid=grid; Beats=beats; Lanes=GrooveDef.Parse(lanes); } }
    /// <summary>
    /// Entries 0-16 use the 16th grid, 17-26 the triplet grid and 27-33 the 8th grid, each with 1-,
    /// 2- and 4-beat fills. A groove whose grid has no entry of the wanted length gets no library
    /// fill.
    /// </summary>
    static readonly FillDef[] FillLib=new FillDef[34]; // bar-end fill library

    /// <summary>
    /// Set by GrooveBar once per bar and read by GrooveStep on every tick of that bar; mode 2 is
    /// only taken after PickFill has set curFill.
    /// </summary>
    int barMode; // 0 main, 1 variation, 2 fill (this bar)
    /// <summary>
    /// lastWasFill carries the previous bar's fill decision into the next bar so that bar opens
    /// with a crash; crashThisBar holds that result for the current bar.
    /// </summary>
    bool lastWasFill,crashThisBar;
    /// <summary>
    /// Fill chosen by PickFill: its lanes, whether they replace the whole bar (a groove's own fill)
    /// and how many beats at the end of the bar they cover (a library fill).
    /// </summary>
    List<KeyValuePair<int,string>> curFill; bool curFillFull; int curFillBeats;
    object lastFill; // library entry last used as fill: GrooveDef (groove's own fill) or FillDef, never the same twice in a row
    /// <summary>
    /// SongStep walks this array with songIdx in index order and stops at the first note starting
    /// after the current position, so it depends on notes being sorted by Start.
    /// </summary>
    SongNote[] songNotes; // song chart notes without tie continuations
    bool songGuitar;
    /// <summary>
    /// SongLen is the chart length MapSong wraps at; SongOffset is added to the position before
    /// mapping. songReset is set by SetSong and SetLoop and cleared by SongStep, which Render calls
    /// on the audio thread.
    /// </summary>
    public double SongLen=0,SongOffset=0; volatile bool songReset; int songIdx;
    // Debug: every song pluck's sample index + MIDI
    public List<KeyValuePair<long,int>> DebugPlucks;

    static Engine()
    {
        // Slot 0 stays null so a Groove value indexes the array directly, with 0 meaning the plain
        // metronome; lookups here check 0 < g < Grooves.Length first. Arguments read as name,
        // grid, beats per bar, then main, variation and fill lane sets (null when absent), then
        // meter numerator and denominator, with 0 for none.
        var g=new GrooveDef[105];
        // Grid 2 with 4 beats gives 8 steps per bar, written as four groups of two steps, one
        // group per beat.
        g[1]=new GrooveDef("Basic 1 (Quarters)",2,4,new[]{"H: x-|x-|x-|x-","K: X-|--|X-|--","S: --|X-|--|X-"},null,null,0,0);
        g[2]=new GrooveDef("Basic 2 (Eighths)",2,4,new[]{"H: Xx|Xx|Xx|Xx","K: X-|--|X-|--","S: --|X-|--|X-"},null,null,0,0);
        g[3]=new GrooveDef("Basic 3 (Eighths, more kick)",2,4,new[]{"H: Xx|Xx|Xx|Xx","K: X-|--|Xx|--","S: --|X-|--|X-"},null,null,0,0);
        g[4]=new GrooveDef("Basic 4 (Sixteenths)",4,4,new[]{"H: Xxxx|Xxxx|Xxxx|Xxxx","K: X---|----|X---|----","S: ----|X---|----|X---"},null,null,0,0);
        // The main lanes here span two bars (eight groups) while the variation lanes span one.
        // GrooveStep wraps each lane by its own length, so both still line up bar by bar.
        g[5]=new GrooveDef("Funk",4,4,
            new[]{"H: XxXx|XxXx|XxXx|XxXx|XxXx|XxXx|XxXx|Xxox","K: X--x|----|--X-|-x--|X-x-|--x-|--X-|----","S: ----|X--g|-g--|X--g|-g--|X--g|-g--|X-gg"},
            new[]{"H: XxXx|XxXx|XxXx|Xxox","K: X--x|--x-|--X-|-x--","S: -g--|X--g|-g--|X--g"},
            new[]{"H: XxXx|XxXx|----|----","K: X--x|----|X---|X---","S: ----|X--g|XxXx|----","T: ----|----|----|XX--","L: ----|----|----|--XX"},0,0);
        g[6]=new GrooveDef("Funk 2 (Syncopated)",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X---|--x-|X-x-|--x-","S: ----|X--g|-g-g|X-g-"},
            new[]{"H: X-x-|X-x-|X-x-|X-o-","K: X--x|--x-|--x-|----","S: -g--|X--g|-g--|X--X"},
            new[]{"H: X-x-|X-x-|----|----","K: X---|--x-|X---|X---","S: ----|X--g|XxXx|XxXX"},0,0);
        g[7]=new GrooveDef("Funk 3 (linear)",4,4,
            new[]{"K: X---|-x--|--X-|----","S: --g-|X--g|-g--|X-g-","H: -x-x|--x-|x--x|-x-x"},
            new[]{"K: X--x|----|--X-|-x--","S: -g--|X-g-|g--g|X---","H: --x-|-x-x|-x--|x-xo"},
            new[]{"K: X---|-x--|X---|X---","S: --g-|X--g|-XxX|-xXx","H: -x-x|--x-|----|----"},0,0);
        g[8]=new GrooveDef("Funk 4 (Ghost Notes)",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X---|-x--|--X-|----","S: -ggg|Xgg-|g-gg|X-gg"},
            new[]{"H: X-x-|X-x-|X-x-|X-o-","K: X--x|----|--X-|-x--","S: -gg-|Xg-g|-gg-|X-g-"},
            new[]{"H: X-x-|X-x-|----|----","K: X---|-x--|X---|X---","S: -ggg|Xgg-|XxXx|XxXX"},0,0);
        g[9]=new GrooveDef("Funk 5 (Breakbeat)",4,4,
            new[]{"H: XxXx|XxXx|XxXo|XxXx","K: X-X-|--x-|--X-|-x--","S: ----|X--g|-g-g|X--g"},
            new[]{"H: XxXx|XxXx|XxXx|XxXo","K: X-X-|--x-|--x-|-x--","S: ----|X--g|-g-X|--Xg"},
            new[]{"H: XxXx|XxXx|----|----","K: X-X-|--x-|X---|X---","S: ----|X--g|XxXx|----","T: ----|----|----|XX--","L: ----|----|----|--XX"},0,0);
        g[10]=new GrooveDef("Funk 6 (Half-Time)",4,4,
            new[]{"H: XxXx|XxXx|XxXx|XxXx","K: X--x|--x-|----|-x--","S: --g-|-g--|X--g|-g--"},
            new[]{"H: XxXx|XxXo|XxXx|XxXx","K: X--x|--x-|---x|-x--","S: --g-|-g-g|X--g|-g-g"},
            new[]{"H: XxXx|XxXx|XxXx|----","K: X--x|--x-|----|X---","S: --g-|-g--|X--g|XxXX"},0,0);
        g[11]=new GrooveDef("Funk 7 (Open-Hat)",4,4,
            new[]{"H: xxox|xxox|xxox|xxox","K: X---|--x-|X---|--x-","S: ----|X---|----|X---"},
            new[]{"H: xxox|xxox|xxox|xxoo","K: X---|--x-|X-x-|--x-","S: ----|X--g|----|X---"},
            new[]{"H: xxox|xxox|----|----","K: X---|--x-|X---|X---","S: ----|X---|XxXx|XxXx"},0,0);
        g[12]=new GrooveDef("Funk 8 (New Orleans)",4,4,
            new[]{"H: g-g-|g-g-|g-g-|g-g-","K: X---|--x-|X---|--x-","S: X-gX|-gX-|gX-g|X-gX"},
            new[]{"H: g-g-|g-g-|g-g-|g-g-","K: X---|--x-|X--x|--x-","S: X-gX|-gX-|gXgX|-gX-"},
            new[]{"H: g-g-|g-g-|----|----","K: X---|--x-|X---|X---","S: X-gX|-gX-|XxXx|XXXX"},0,0);
        g[13]=new GrooveDef("Funk 9 (Purdie Shuffle)",3,4,
            new[]{"H: X-x|X-x|X-x|X-x","K: X--|---|x-x|---","S: -gg|X-g|-gg|X-g"},
            new[]{"H: X-x|X-x|X-x|X-x","K: X--|--x|x--|-x-","S: -gg|X-g|-g-|Xgg"},
            new[]{"H: X-x|X-x|---|---","K: X--|---|X--|X--","S: -gg|X-g|XxX|xXX"},0,0);
        g[14]=new GrooveDef("Half-Time Shuffle",3,4,
            new[]{"H: X-x|X-x|X-x|X-x","K: X--|--x|---|-x-","S: -g-|-g-|X--|-gg"},
            new[]{"H: X-x|X-x|X-x|X-x","K: X--|---|--x|x--","S: -g-|-gg|X--|-g-"},
            new[]{"H: X-x|X-x|---|---","K: X--|--x|X--|X--","S: -g-|-g-|XxX|xXX"},0,0);
        g[15]=new GrooveDef("Disco",4,4,
            new[]{"H: x-o-|x-o-|x-o-|x-o-","K: X---|X---|X---|X---","S: ----|X---|----|X---"},
            new[]{"H: xxox|xxox|xxox|xxox","K: X---|X---|X---|X---","S: ----|X---|----|X---"},
            new[]{"H: x-o-|x-o-|----|----","K: X---|X---|X---|X---","S: ----|X---|XxXx|XXXX"},0,0);
        g[16]=new GrooveDef("Neo-Soul",4,4,
            new[]{"H: x-x-|x-xg|x-x-|x-x-|x-x-|x-x-|x-xg|x-o-","K: X---|---x|-x--|----|X---|----|x--x|----","S: ----|X---|----|X---|----|X---|----|X---"},
            null,
            new[]{"H: x-x-|x-xg|x-x-|----","K: X---|---x|-x--|----","S: ----|X---|----|X-gg"},0,0);
        g[17]=new GrooveDef("Rock",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X---|----|X-X-|----","S: ----|X---|----|X---"},
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X---|--x-|X-X-|----","S: ----|X---|----|X---"},
            new[]{"H: X-x-|X-x-|----|----","K: X---|----|X---|X---","S: ----|X---|XxXx|----","T: ----|----|----|XX--","L: ----|----|----|--XX"},0,0);
        g[18]=new GrooveDef("Motown / Soul",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|--x-|X---|--x-","S: ----|X---|----|X---","J: ----|X---|----|X---"},
            null,
            new[]{"H: x-x-|x-x-|x-x-|----","K: X---|--x-|X---|--x-","S: ----|X---|----|XxXx","J: ----|X---|----|----"},0,0);
        // The main snare lane is two bars long against one-bar ride, pedal and kick lanes. Each
        // lane cycles on its own length, so the snare figure repeats every second bar.
        g[19]=new GrooveDef("Jazz Swing",3,4,
            new[]{"R: X--|x-x|X--|x-x","P: ---|x--|---|x--","K: g--|g--|g--|g--","S: ---|---|--g|---|---|-g-|---|--g"},
            new[]{"R: X--|x-x|X--|x-x","P: ---|x--|---|x--","K: g--|g--|g--|g--","S: ---|--g|---|-g-"},
            new[]{"R: X--|x-x|---|---","P: ---|x--|---|---","K: g--|g--|---|--X","S: ---|--g|xxX|-xX"},0,0);
        g[20]=new GrooveDef("Blues-Shuffle",3,4,
            new[]{"H: X-x|X-x|X-x|X-x","K: X--|---|X--|---","S: ---|X--|---|X--"},
            null,
            new[]{"H: X-x|X-x|---|---","K: X--|---|X--|X--","S: ---|X--|xxx|XxX"},0,0);
        // The rimclick lane (X) spans two bars against one-bar kick, hat and shaker lanes. With no
        // variation or fill set, only library fills can break up the main bars.
        g[21]=new GrooveDef("Bossa Nova",4,4,
            new[]{"K: x--g|x--g|x--g|x--g","X: X--X|--X-|--X-|-X--|--X-|-X--|X---|----","H: g-g-|g-g-|g-g-|g-g-","Z: Xggg|Xggg|Xggg|Xggg"},null,null,0,0);
        g[22]=new GrooveDef("Latin (Tumbao)",4,4,
            new[]{"W: X---|X---|X---|X---","Q: m---|m-x-|m---|x-x-","O: x-l-|x-x-|x-l-|x-x-","V: X---|--X-|----|X---|----|X---|X---|----","K: ----|--x-|----|x---","Z: Xggg|xggg|xggg|xggg"},
            null,
            new[]{"W: X---|X---|X---|X---","Q: m---|m-x-|xxxx|XxXX","K: ----|--x-|----|X---"},0,0);
        g[23]=new GrooveDef("Fusion",4,4,
            new[]{"H: Xgxg|Xgxg|Xgxg|Xgxo|Xgxg|Xgxg|Xgxg|Xgxg","K: X---|--x-|--X-|--x-|X-x-|----|--X-|-x--","S: --g-|X-g-|-g-g|X-g-|-g--|X--g|-g--|X-gX"},
            null,
            new[]{"H: Xgxg|Xgxg|----|----","K: X---|--x-|X---|X---","S: --g-|X-g-|XxXx|----","T: ----|----|----|XX--","L: ----|----|----|--XX"},0,0);
        // Seven beats of two steps make 14 steps per bar. With grid 2, only the 8th-grid library
        // fills (entries 27-33) qualify; the groove's own fill bar is added when FillLength is 1.
        g[24]=new GrooveDef("Fusion 7/8",2,7,
            new[]{"H: X-|x-|X-|x-|X-|x-|x-","K: X-|--|X-|--|X-|x-|--","S: --|--|X-|-g|--|g-|X-"},
            null,
            new[]{"H: X-|x-|X-|x-|--|--|--","K: X-|--|X-|--|X-|--|X-","S: --|--|X-|-g|Xx|Xx|XX"},7,8);
        // .In sets the style directly; the earlier entries without it get a style from their name
        // at the end of the constructor. This groove passes null for fill, so only library fills
        // can end its phrases.
        g[25]=new GrooveDef("Funk 10 (Tight 16ths)",4,4,
            new[]{"H: XxXx|XxXx|XxXx|XxXx","K: X---|--X-|--X-|----","S: ----|X---|-g--|X--g"},
            new[]{"H: XxXx|XxXx|XxXx|XxXo","K: X---|--X-|--X-|-x--","S: --g-|X---|-g--|X-g-"},null,0,0).In("Funk");
        g[26]=new GrooveDef("Funk 11 (Laid-Back)",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X---|---x|--X-|----","S: ----|X---|----|X---"},
            new[]{"H: X-x-|X-x-|X-x-|X-o-","K: X---|---x|--X-|--x-","S: --g-|X---|---g|X---"},null,0,0).In("Funk");
        g[27]=new GrooveDef("Funk 12 (Open-Hat Pocket)",4,4,
            new[]{"H: X-x-|X-o-|X-x-|X-o-","K: X--x|----|--X-|----","S: ----|X--g|-g--|X---"},
            new[]{"H: X-x-|X-o-|X-x-|X-o-","K: X--x|----|--X-|-x--","S: ----|X--g|-g-g|X-g-"},null,0,0).In("Funk");
        g[28]=new GrooveDef("Funk 13 (Snare on the 'a')",4,4,
            new[]{"H: XxXx|XxXx|XxXx|XxXx","K: X--x|----|X---|--x-","S: ----|X--X|----|X---"},
            new[]{"H: XxXx|XxXx|XxXx|XxXo","K: X--x|----|X---|--x-","S: --g-|X--X|-g--|X--g"},null,0,0).In("Funk");
        g[29]=new GrooveDef("Funk 14 (Two-Bar Phrase)",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-|X-x-|X-x-|X-x-|X-o-","K: X--x|----|--X-|----|X---|-x--|--X-|-x--","S: ----|X--g|----|X-g-|-g--|X--g|-g--|X--X"},null,null,0,0).In("Funk");
        g[30]=new GrooveDef("Funk 15 (Double Kick)",4,4,
            new[]{"H: XxXx|XxXx|XxXx|XxXx","K: X-X-|----|X-X-|----","S: ----|X--g|----|X--g"},
            new[]{"H: XxXx|XxXx|XxXx|XxXo","K: X-X-|--x-|X-X-|----","S: ----|X--g|-g--|X--g"},null,0,0).In("Funk");
        g[31]=new GrooveDef("Funk 16 (Ride Groove)",4,4,
            new[]{"R: b-x-|b-x-|b-x-|b-x-","K: X--x|--x-|--X-|----","S: ----|X--g|-g--|X-g-","P: ----|x---|----|x---"},
            new[]{"R: b-x-|b-x-|b-x-|b-x-","K: X--x|--x-|--X-|-x--","S: -g--|X--g|-g-g|X-g-","P: ----|x---|----|x---"},null,0,0).In("Funk");
        g[32]=new GrooveDef("Funk 17 (Go-Go)",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|--x-|-x--|X---","S: ---g|X-g-|---g|X-gg","W: X---|--X-|--X-|----","Q: --mx|----|--mx|-x--"},null,null,0,0).In("Funk");
        g[33]=new GrooveDef("Funk 18 (Busy Kick)",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X-xX|--x-|X-xX|-x--","S: ----|X--g|----|X--g"},
            new[]{"H: X-x-|X-x-|X-x-|X-o-","K: X-xX|--x-|X-x-|-x--","S: --g-|X--g|-g--|X-gg"},null,0,0).In("Funk");
        g[34]=new GrooveDef("Funk 19 (Sparse Pocket)",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|----|--x-|----","S: ----|X---|----|X---"},
            new[]{"H: x-x-|x-x-|x-x-|x-o-","K: X---|---x|--x-|----","S: ----|X---|----|X--g"},null,0,0).In("Funk");
        g[35]=new GrooveDef("Funk 20 (Offbeat Hats)",4,4,
            new[]{"H: xXxX|xXxX|xXxX|xXxo","K: X---|-x--|X-x-|----","S: ----|X---|----|X--g"},
            new[]{"H: xXxX|xXxX|xXxX|xXxo","K: X---|-x--|X-x-|-x--","S: --g-|X---|-g--|X-gg"},null,0,0).In("Funk");
        g[36]=new GrooveDef("Funk 21 (Linear 2)",4,4,
            new[]{"K: X--x|----|-x--|--x-","S: ----|X--g|----|X---","H: -xx-|-x--|x-xx|-x-x"},null,null,0,0).In("Funk");
        g[37]=new GrooveDef("Funk 22 (Half-Time Ghosts)",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X--x|----|----|--x-","S: -g-g|-g--|X-g-|-gg-"},
            new[]{"H: x-x-|x-x-|x-x-|x-o-","K: X--x|--x-|----|--x-","S: -g-g|-g-g|X-g-|-g-g"},null,0,0).In("Funk");
        g[38]=new GrooveDef("Soul Ballad (12/8 Feel)",3,4,
            new[]{"H: xxx|xxx|xxx|xxx","K: X--|---|X-x|---","S: ---|X--|---|X--"},
            new[]{"H: xxx|xxx|xxx|xxx","K: X--|--x|X-x|---","S: ---|X--|---|X-g"},null,0,0).In("Soul & R&B");
        g[39]=new GrooveDef("R&B Groove",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X--x|--x-|-x--|----","S: ----|X---|----|X---"},
            new[]{"H: x-x-|x-x-|x-x-|x-o-","K: X--x|--x-|-x--|--x-","S: ----|X---|---g|X---"},null,0,0).In("Soul & R&B");
        g[40]=new GrooveDef("Philly Soul",4,4,
            new[]{"H: x-o-|x-o-|x-o-|x-o-","K: X---|X---|X---|X--x","S: ----|X---|----|X---"},null,null,0,0).In("Soul & R&B");
        g[41]=new GrooveDef("Neo-Soul 2 (Lazy)",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|--xx|----|-x--","S: ----|X---|----|X--g"},
            new[]{"H: x-x-|x-x-|x-x-|x-xg","K: X---|--xx|---x|----","S: ----|X---|----|X---"},null,0,0).In("Soul & R&B");
        g[42]=new GrooveDef("Gospel Chops",4,4,
            new[]{"H: XxXx|XxXx|XxXx|XxXx","K: X--x|-x--|X-x-|-x--","S: -g--|X-gg|-g--|X-gX"},null,null,0,0).In("Soul & R&B");
        g[43]=new GrooveDef("Boom Bap",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|---x|--X-|----","S: ----|X---|----|X---"},
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|---x|--X-|--x-","S: ----|X---|----|X---"},null,0,0).In("Hip-Hop");
        g[44]=new GrooveDef("Boom Bap 2",4,4,
            new[]{"H: XgXg|XgXg|XgXg|XgXg","K: X--x|----|X-x-|----","S: ----|X---|----|X---"},null,null,0,0).In("Hip-Hop");
        g[45]=new GrooveDef("Breakbeat 2 (Two-Bar)",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-|X-x-|X-x-|X-x-|X-x-","K: X-X-|----|--XX|----|X-X-|----|--X-|----","S: ----|X--x|-x--|X--x|----|X--x|-x--|X---"},null,null,0,0).In("Hip-Hop");
        g[46]=new GrooveDef("Lo-Fi",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|----|--X-|-x--","X: ----|X---|----|X---"},null,null,0,0).In("Hip-Hop");
        g[47]=new GrooveDef("Fusion 2 (Ride + Ghosts)",4,4,
            new[]{"R: X-x-|X-x-|X-x-|X-x-","K: X---|--x-|-x--|--x-","S: -gg-|X-gg|-g-g|Xg-g"},null,null,0,0).In("Fusion");
        g[48]=new GrooveDef("Fusion 3 (Linear 16ths)",4,4,
            new[]{"K: X---|-x--|--x-|---x","S: -g-g|X---|g---|X-g-","H: --x-|--xx|-x-x|-x--"},null,null,0,0).In("Fusion");
        g[49]=new GrooveDef("Fusion 5/4",2,5,
            new[]{"H: X-|x-|X-|x-|x-","K: X-|--|-x|X-|--","S: --|X-|--|--|X-"},null,null,5,4).In("Fusion");
        g[50]=new GrooveDef("Fusion 7/8 (2)",2,7,
            new[]{"H: X-|x-|X-|x-|X-|x-|x-","K: X-|-x|--|X-|-x|--|--","S: --|--|X-|--|--|X-|-g"},null,null,7,8).In("Fusion");
        g[51]=new GrooveDef("Songo",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: ---x|--x-|---x|--x-","S: --g-|X--g|-g--|g-X-","Q: m-x-|--xx|m-x-|--xx"},null,null,0,0).In("Latin & Afro");
        g[52]=new GrooveDef("Samba",4,4,
            new[]{"K: X--x|X--x|X--x|X--x","Z: Xggg|Xggg|Xggg|Xggg","X: --X-|-X--|X-X-|-X--","P: ----|x---|----|x---"},null,null,0,0).In("Latin & Afro");
        g[53]=new GrooveDef("Afrobeat",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X---|---x|X---|--x-","S: --g-|X-g-|-g-g|X--g","J: x-x-|x-x-|x-x-|x-x-"},null,null,0,0).In("Latin & Afro");
        g[54]=new GrooveDef("Cha-Cha",2,4,
            new[]{"W: X-|X-|X-|X-","Q: --|m-|--|xx","K: X-|--|X-|--","Z: Xx|Xx|Xx|Xx"},null,null,0,0).In("Latin & Afro");
        g[55]=new GrooveDef("Reggae One Drop",3,4,
            new[]{"H: x-x|x-x|x-x|x-x","K: ---|---|X--|---","X: ---|---|X--|---"},null,null,0,0).In("Latin & Afro");
        g[56]=new GrooveDef("Calypso / Soca",4,4,
            new[]{"K: X---|X---|X---|X---","S: ---x|--x-|---x|--x-","H: --o-|--o-|--o-|--o-"},null,null,0,0).In("Latin & Afro");
        g[57]=new GrooveDef("Jazz Ballad",3,4,
            new[]{"R: X--|x-x|X--|x-x","P: ---|x--|---|x--","S: g--|g--|g--|g--"},null,null,0,0).In("Jazz & Shuffle");
        // With three beats per bar, PickFill asks for min(3, wanted length). The 1- and 2-beat
        // triplet fills fit, but the 4-beat setting asks for 3 beats, which no library entry has,
        // so no fill is played.
        g[58]=new GrooveDef("Jazz Waltz (3/4)",3,3,
            new[]{"R: X--|x-x|x-x","P: ---|x--|x--","K: g--|---|---","S: ---|--g|---"},null,null,3,4).In("Jazz & Shuffle");
        g[59]=new GrooveDef("Texas Shuffle",3,4,
            new[]{"H: X-x|X-x|X-x|X-x","K: X--|--x|X--|--x","S: ---|X-g|---|X-g"},null,null,0,0).In("Jazz & Shuffle");
        g[60]=new GrooveDef("Half-Time Shuffle 2",3,4,
            new[]{"H: X-x|X-x|X-x|X-x","K: X--|--x|-x-|---","S: -g-|-gg|X-g|-g-"},null,null,0,0).In("Jazz & Shuffle");
        g[61]=new GrooveDef("Pop 8ths",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X---|----|X-x-|----","S: ----|X---|----|X---"},null,null,0,0).In("Rock & Pop");
        g[62]=new GrooveDef("Pop 16ths",4,4,
            new[]{"H: Xxxx|Xxxx|Xxxx|Xxxx","K: X--x|----|X-x-|----","S: ----|X---|----|X---"},null,null,0,0).In("Rock & Pop");
        g[63]=new GrooveDef("Four on the Floor",4,4,
            new[]{"K: X---|X---|X---|X---","H: --o-|--o-|--o-|--o-","S: ----|X---|----|X---"},null,null,0,0).In("Rock & Pop");
        g[64]=new GrooveDef("Rock 2 (Driving Ride)",4,4,
            new[]{"R: X-x-|X-x-|X-x-|X-x-","K: X-x-|--x-|X-x-|----","S: ----|X---|----|X---"},null,null,0,0).In("Rock & Pop");
        g[65]=new GrooveDef("Basic 5 (Kick + Hat)",2,4,
            new[]{"H: x-|x-|x-|x-","K: X-|X-|X-|X-"},null,null,0,0).In("Basic");
        g[66]=new GrooveDef("Basic 6 (Backbeat only)",2,4,
            new[]{"H: x-|x-|x-|x-","S: --|X-|--|X-"},null,null,0,0).In("Basic");
        g[67]=new GrooveDef("Basic 7 (Shuffle)",3,4,
            new[]{"H: X-x|X-x|X-x|X-x","K: X--|---|X--|---","S: ---|X--|---|X--"},null,null,0,0).In("Basic");
        g[68]=new GrooveDef("Funk 23 (Syncopated Snare)",4,4,
            new[]{"H: XxXx|XxXx|XxXx|XxXx","K: X---|--x-|X---|----","S: ----|X--x|-g--|X-g-"},
            new[]{"H: XxXx|XxXx|XxXx|XxXo","K: X---|--x-|X--x|----","S: ----|X--x|-g-g|X---"},null,0,0).In("Funk");
        g[69]=new GrooveDef("Funk 24 (Push into One)",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-o-","K: X---|-x--|X---|---x","S: ----|X--g|----|X-g-"},
            new[]{"H: X-x-|X-x-|X-x-|X-o-","K: X---|-x--|X-x-|---x","S: --g-|X--g|-g--|X-g-"},null,0,0).In("Funk");
        g[70]=new GrooveDef("Funk 25 (Ghost Grid)",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X--x|----|-xX-|----","S: gggg|Xggg|g-gg|Xg-g"},null,null,0,0).In("Funk");
        g[71]=new GrooveDef("Funk 26 (Open on the &)",4,4,
            new[]{"H: x-o-|x-o-|x-o-|x-o-","K: X--x|----|--X-|-x--","S: ----|X---|----|X---"},
            new[]{"H: x-o-|x-o-|x-o-|x-o-","K: X--x|--x-|--X-|-x--","S: ----|X--g|----|X-g-"},null,0,0).In("Funk");
        g[72]=new GrooveDef("Funk 27 (Stop-Time)",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-|X---|----|X---|----","K: X--x|----|--X-|----|X---|----|X---|----","S: ----|X--g|-g--|X---|----|X---|----|X---"},null,null,0,0).In("Funk");
        g[73]=new GrooveDef("Funk 28 (Rimclick Pocket)",4,4,
            new[]{"H: XxXx|XxXx|XxXx|XxXx","K: X---|--x-|-x--|----","X: ----|X---|----|X---"},
            new[]{"H: XxXx|XxXx|XxXx|XxXo","K: X---|--x-|-x--|--x-","X: ----|X---|----|X---"},null,0,0).In("Funk");
        g[74]=new GrooveDef("Funk 29 (Bell Ride)",4,4,
            new[]{"R: b-b-|b-b-|b-b-|b-b-","K: X--x|----|X-x-|----","S: ----|X-g-|-g--|X--g"},null,null,0,0).In("Funk");
        g[75]=new GrooveDef("Funk 30 (Tom Groove)",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X---|----|X-x-|----","S: ----|X---|----|X---","T: ----|--x-|----|----","L: ----|----|----|-x-x"},null,null,0,0).In("Funk");
        g[76]=new GrooveDef("Funk 31 (16th Kicks)",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X-xx|----|X--x|-x--","S: ----|X---|----|X--g"},
            new[]{"H: X-x-|X-x-|X-x-|X-o-","K: X-xx|--x-|X--x|-x--","S: ----|X--g|----|X-gg"},null,0,0).In("Funk");
        g[77]=new GrooveDef("Funk 32 (Two-Bar Ghosts)",4,4,
            new[]{"H: XxXx|XxXx|XxXx|XxXx|XxXx|XxXx|XxXx|XxXo","K: X---|-x--|--X-|----|X--x|----|--x-|-x--","S: -g--|X--g|-g-g|X-g-|-g--|X--g|-g--|X-gg"},null,null,0,0).In("Funk");
        g[78]=new GrooveDef("Funk 33 (Tambourine)",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X--x|--x-|X---|--x-","S: ----|X---|----|X---","J: ----|X-x-|----|X-x-"},null,null,0,0).In("Funk");
        g[79]=new GrooveDef("Funk 34 (Slow & Heavy)",4,4,
            new[]{"H: XxXx|XxXx|XxXx|XxXx","K: X--X|----|--X-|-X--","S: ----|X---|----|X---"},
            new[]{"H: XxXx|XxXx|XxXx|XxXo","K: X--X|--x-|--X-|-X--","S: --g-|X---|-g--|X--g"},null,0,0).In("Funk");
        g[80]=new GrooveDef("Boom Bap 3 (Swing Kick)",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|--x-|-xX-|----","S: ----|X---|----|X---"},
            new[]{"H: x-x-|x-x-|x-x-|x-o-","K: X---|--x-|-xX-|--x-","S: ----|X---|----|X---"},null,0,0).In("Hip-Hop");
        g[81]=new GrooveDef("Boom Bap 4 (Rimshot)",4,4,
            new[]{"H: xgxg|xgxg|xgxg|xgxg","K: X--x|----|--X-|----","X: ----|X---|----|X---"},null,null,0,0).In("Hip-Hop");
        g[82]=new GrooveDef("Old School",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X---|---x|X-X-|----","S: ----|X---|----|X---"},null,null,0,0).In("Hip-Hop");
        g[83]=new GrooveDef("East Coast",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X-x-|----|--x-|-x--","S: ----|X--g|----|X---"},
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X-x-|---x|--x-|----","S: ----|X--g|----|X--g"},null,0,0).In("Hip-Hop");
        g[84]=new GrooveDef("West Coast Bounce",4,4,
            new[]{"H: XxXx|XxXx|XxXx|XxXx","K: X---|---x|-x--|X---","S: ----|X---|----|X---"},null,null,0,0).In("Hip-Hop");
        g[85]=new GrooveDef("Half-Time Hip-Hop",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|----|----|--x-","S: ----|----|X---|----"},
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|--x-|----|--x-","S: ----|----|X---|---g"},null,0,0).In("Hip-Hop");
        g[86]=new GrooveDef("Shaker Hip-Hop",4,4,
            new[]{"K: X---|--x-|---x|----","S: ----|X---|----|X---","Z: xgxg|xgxg|xgxg|xgxg"},null,null,0,0).In("Hip-Hop");
        g[87]=new GrooveDef("Trap Half-Time",4,4,
            new[]{"H: XxXx|XxXx|XxXx|xxxx","K: X---|----|--x-|----","S: ----|----|X---|----"},null,null,0,0).In("Hip-Hop");
        g[88]=new GrooveDef("Boom Bap 5 (Two-Bar)",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-|x-x-|x-x-|x-x-|x-o-","K: X---|---x|--X-|----|X-x-|----|--X-|-x--","S: ----|X---|----|X---|----|X---|----|X--g"},null,null,0,0).In("Hip-Hop");
        g[89]=new GrooveDef("Lo-Fi 2 (Dusty)",4,4,
            new[]{"H: x-x-|x-xg|x-x-|x-x-","K: X--x|----|-x--|----","S: ----|X---|----|X---"},null,null,0,0).In("Hip-Hop");
        g[90]=new GrooveDef("Fusion 4 (Ride Linear)",4,4,
            new[]{"R: X-x-|X-x-|X-x-|X-x-","K: X---|-x--|--x-|-x--","S: -g-g|X-g-|g--g|X-g-"},null,null,0,0).In("Fusion");
        g[91]=new GrooveDef("Fusion 6 (Shuffle Ghosts)",3,4,
            new[]{"H: X-x|X-x|X-x|X-x","K: X--|--x|-x-|--x","S: -gg|X-g|g-g|Xgg"},null,null,0,0).In("Fusion");
        g[92]=new GrooveDef("Fusion 8 (Busy Hats)",4,4,
            new[]{"H: xxxx|xxxx|xxxx|xxxx","K: X--x|--x-|-x--|x---","S: ----|X--g|-g--|X-gg"},
            new[]{"H: xxxx|xxxx|xxxx|xxxo","K: X--x|--x-|-x--|--x-","S: --g-|X--g|-g-g|X-g-"},null,0,0).In("Fusion");
        g[93]=new GrooveDef("Fusion 10 (Bell Accents)",4,4,
            new[]{"R: b-x-|x-b-|x-x-|b-x-","K: X---|--x-|-x--|---x","S: --g-|X-g-|-g-g|X---"},null,null,0,0).In("Fusion");
        g[94]=new GrooveDef("Fusion 11 (Half-Time Linear)",4,4,
            new[]{"K: X---|---x|----|-x--","S: -g-g|-g--|X-g-|--g-","H: --x-|x-x-|-x-x|x--x"},null,null,0,0).In("Fusion");
        g[95]=new GrooveDef("Fusion 12 (5/4 16ths)",4,5,
            new[]{"H: X-x-|X-x-|X-x-|X-x-|X-x-","K: X---|--x-|----|X---|--x-","S: ----|X--g|-g--|----|X--g"},null,null,5,4).In("Fusion");
        g[96]=new GrooveDef("Fusion 13 (9/8)",2,9,
            new[]{"H: X-|x-|X-|x-|X-|x-|X-|x-|x-","K: X-|--|X-|--|X-|--|X-|--|--","S: --|X-|--|X-|--|X-|--|-g|X-"},null,null,9,8).In("Fusion");
        g[97]=new GrooveDef("Fusion 14 (7/4)",2,7,
            new[]{"H: X-|x-|X-|x-|X-|x-|X-","K: X-|--|-x|X-|--|X-|--","S: --|X-|--|--|X-|--|X-"},null,null,7,4).In("Fusion");
        g[98]=new GrooveDef("Southern Soul",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|--x-|X---|----","S: ----|X---|----|X---","J: ----|X---|----|X---"},null,null,0,0).In("Soul & R&B");
        g[99]=new GrooveDef("Neo-Soul 3 (Rim + Ghosts)",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|--x-|---x|----","X: ----|X---|----|X---","S: -g--|--g-|-g--|--g-"},null,null,0,0).In("Soul & R&B");
        g[100]=new GrooveDef("R&B Ballad",3,4,
            new[]{"H: x-x|x-x|x-x|x-x","K: X--|--x|X--|---","S: ---|X--|---|X--"},null,null,0,0).In("Soul & R&B");
        g[101]=new GrooveDef("Quiet Storm",4,4,
            new[]{"H: x-x-|x-x-|x-x-|x-x-","K: X---|---x|--X-|----","X: ----|X---|----|X---"},null,null,0,0).In("Soul & R&B");
        g[102]=new GrooveDef("Mozambique",4,4,
            new[]{"W: X-X-|X-XX|-X-X|-X-X","K: X---|--x-|X---|--x-","S: ----|X---|----|X---"},null,null,0,0).In("Latin & Afro");
        g[103]=new GrooveDef("Afrobeat 2",4,4,
            new[]{"H: X-x-|X-x-|X-x-|X-x-","K: X---|--x-|-x--|----","S: --g-|X-gg|-g--|X-g-","J: --x-|--x-|--x-|--x-"},null,null,0,0).In("Latin & Afro");
        g[104]=new GrooveDef("Funky Bossa",4,4,
            new[]{"K: X--x|X--x|X--x|X--x","X: X--X|--X-|--X-|-X--","H: x-x-|x-x-|x-x-|x-x-"},null,null,0,0).In("Latin & Afro");
        Grooves=g;

        GrooveStyles=new[]{"Funk","Soul & R&B","Hip-Hop","Fusion","Latin & Afro","Jazz & Shuffle","Rock & Pop","Basic"};

        // 16th grid: 1, 2 and 4 beats
        FillLib[0]=new FillDef(4,1,"S: XxXx");
        FillLib[1]=new FillDef(4,1,"S: Xx--","T: --X-","L: ---X");
        FillLib[2]=new FillDef(4,1,"S: -gXX","K: X---");
        FillLib[3]=new FillDef(4,1,"S: X--X","K: -XX-");
        FillLib[4]=new FillDef(4,1,"T: XX--","L: --XX");
        FillLib[5]=new FillDef(4,2,"S: XxXx|XxXX");
        FillLib[6]=new FillDef(4,2,"S: XxXx|----","T: ----|Xx--","L: ----|--XX");
        FillLib[7]=new FillDef(4,2,"S: X-xX|-xX-","K: -X--|X--X");
        FillLib[8]=new FillDef(4,2,"T: XxXx|----","L: ----|XxXX");
        FillLib[9]=new FillDef(4,2,"S: X--X|--X-","K: --X-|X---","T: -X--|-X--");
        FillLib[10]=new FillDef(4,2,"S: gggg|XxXx","K: X---|X---");
        FillLib[11]=new FillDef(4,2,"S: XxX-|XxX-","L: ---X|---X");
        FillLib[12]=new FillDef(4,4,"S: XxXx|XxXx|XxXx|XXXX");
        FillLib[13]=new FillDef(4,4,"S: XxXx|XxXx|----|----","T: ----|----|XxXx|----","L: ----|----|----|XxXX");
        FillLib[14]=new FillDef(4,4,"S: X-xX|-xX-|X-xX|-xXX","K: -X--|X--X|-X--|X---");
        FillLib[15]=new FillDef(4,4,"S: XxXx|----|XxXx|----","T: ----|XxXx|----|----","L: ----|----|----|XxXX");
        FillLib[16]=new FillDef(4,4,"S: gggX|gggX|XxXx|XXXX","K: X---|X---|X---|X---");
        // triplet grid
        FillLib[17]=new FillDef(3,1,"S: XxX");
        FillLib[18]=new FillDef(3,1,"S: X--","T: -X-","L: --X");
        FillLib[19]=new FillDef(3,1,"S: Xx-","L: --X");
        FillLib[20]=new FillDef(3,2,"S: XxX|xXX");
        FillLib[21]=new FillDef(3,2,"S: XxX|---","T: ---|Xx-","L: ---|--X");
        FillLib[22]=new FillDef(3,2,"T: XxX|---","L: ---|XxX");
        FillLib[23]=new FillDef(3,2,"S: X-x|X-x","K: -X-|-X-");
        FillLib[24]=new FillDef(3,4,"S: XxX|xxX|XxX|XXX");
        FillLib[25]=new FillDef(3,4,"S: XxX|XxX|---|---","T: ---|---|XxX|---","L: ---|---|---|XxX");
        FillLib[26]=new FillDef(3,4,"S: X-x|X-x|XxX|xXX","K: -X-|-X-|---|---");
        // 8th grid
        FillLib[27]=new FillDef(2,1,"S: XX");
        FillLib[28]=new FillDef(2,1,"T: X-","L: -X");
        FillLib[29]=new FillDef(2,2,"S: Xx|XX");
        FillLib[30]=new FillDef(2,2,"S: X-|X-","T: -X|--","L: --|-X");
        FillLib[31]=new FillDef(2,2,"T: XX|--","L: --|XX");
        FillLib[32]=new FillDef(2,4,"S: Xx|Xx|Xx|XX");
        FillLib[33]=new FillDef(2,4,"S: Xx|Xx|--|--","T: --|--|Xx|--","L: --|--|--|XX");

        // Drops the null slot 0: GrooveNames[i-1] is groove i, so GrooveNames[0] is Basic 1
        // (Quarters).
        GrooveNames=new string[Grooves.Length-1];
        for(int i=1;i<Grooves.Length;i++) GrooveNames[i-1]=Grooves[i].Name;
        foreach(var d in Grooves){ // older grooves get their style from the name
            // The null slot 0 is skipped. Tests run in order and a name matching none of them
            // falls to Jazz & Shuffle, so Half-Time Shuffle and Blues-Shuffle land there, while
            // Disco and Neo-Soul map to Soul & R&B and Rock maps to Rock & Pop.
            if(d!=null && d.Style==null){ string n=d.Name;
                d.Style=n.StartsWith("Basic")?"Basic":n.StartsWith("Funk")?"Funk":n.StartsWith("Fusion")?"Fusion"
                    :n=="Disco"||n=="Neo-Soul"||n.StartsWith("Motown")?"Soul & R&B":n=="Rock"?"Rock & Pop"
                    :n.StartsWith("Bossa")||n.StartsWith("Latin")?"Latin & Afro":"Jazz & Shuffle"; }
        }
    }

    /// <summary>
    /// These lookups return neutral values for 0 or an out-of-range index: an empty style, grid 4,
    /// 4 beats, or null lanes.
    /// </summary>
    public static string GrooveStyle(int g){ return g<=0 || g>=Grooves.Length ? "" : Grooves[g].Style; }
    public static int GrooveGrid(int g){ return g<=0 || g>=Grooves.Length ? 4 : Grooves[g].Grid; }
    public static int GrooveBeats(int g){ return g<=0 || g>=Grooves.Length ? 4 : Grooves[g].Beats; }
    public static List<KeyValuePair<int,string>> GrooveMain(int g){ return g<=0 || g>=Grooves.Length ? null : Grooves[g].Main; }
    /// <summary>
    /// Builds a text report. It lists one line per groove lane whose length is not a multiple of
    /// Grid*Beats, and per library fill lane not exactly Grid*Beats long, then a count per style in
    /// GrooveStyles and the totals. Styles not listed in GrooveStyles are counted but not printed.
    /// </summary>
    public static string CheckGrooves()
    {   // self-test: every groove part line matches its grid and meter, style counts per group
        var sb=new System.Text.StringBuilder();
        for(int g=1;g<Grooves.Length;g++){ var d=Grooves[g]; int per=d.Grid*d.Beats;
            var sets=new[]{d.Main,d.Var,d.Fill};
            // Grid 4 with 4 beats gives per = 16, so a one-bar lane needs 16 steps and a two-bar
            // lane 32; a 24-step lane would be reported.
            foreach(var set in sets) if(set!=null) foreach(var p in set) if(p.Value.Length%per!=0) sb.AppendLine("FEHLER "+d.Name+" "+(char)p.Key+": "+p.Value.Length+" statt Vielfaches von "+per); }
        foreach(var fl in FillLib) foreach(var p in fl.Lanes) if(p.Value.Length!=fl.Grid*fl.Beats) sb.AppendLine("FEHLER Fill "+fl.Grid+"/"+fl.Beats+" "+(char)p.Key+": "+p.Value);
        { var c=new Dictionary<string,int>(); for(int g=1;g<Grooves.Length;g++){ int n; c.TryGetValue(Grooves[g].Style,out n); c[Grooves[g].Style]=n+1; }
          foreach(var s in GrooveStyles) { int n; c.TryGetValue(s,out n); sb.AppendLine(s+": "+n); } sb.AppendLine("Grooves gesamt: "+(Grooves.Length-1)+", Fills: "+FillLib.Length); }
        return sb.ToString();
    }
    /// <summary>
    /// Fraction of the beat where the offbeat falls: 2/3 on a triplet grid, 0.5 on a 16th grid, and
    /// on 8th or quarter grids 0.5 plus a quarter of Swing, e.g. 0.75 at Swing 1. Without a groove,
    /// Subdivision is used as the grid.
    /// </summary>
    public double OffbeatFraction()
    {
        int g=Groove; int gr=g>0 && g<Grooves.Length ? Grooves[g].Grid : Math.Max(1,Subdivision);
        if(gr==3) return 2.0/3.0;
        if(gr==2 || gr==1) return 0.5+0.25*Swing; // swing moves the straight offbeat later
        return 0.5;
    }
    public int CountGrid(){ int gr=PlayGrid(); return gr==3?3:4; } // Viertel/Achtel zaehlen, Triolengitter: Dreier-Zaehlung
    /// <summary>
    /// The grid actually played: the groove's grid when a groove is selected, otherwise
    /// Subdivision, at least 1. This is the same choice CurTpb makes.
    /// </summary>
    int PlayGrid(){ int g=Groove; return g>0 && g<Grooves.Length ? Grooves[g].Grid : Math.Max(1,Subdivision); }
    public double SubOffset(int k,int grid) // position of sub-step k within the beat (0..1), following the play grid
    {
        // Triplet counting always uses even thirds, whatever the play grid.
        if(grid==3) return k/3.0;
        int pg=PlayGrid();
        if(pg==4){ // 16th grid: straight pairs morph with swing like TickTime, so counting matches playback
            // Odd steps sit at the straight 16th position plus swing: k=1 gives 0.25 at Swing 0
            // and 2*0.25*0.75 = 0.375 at Swing 1; k=3 gives 0.5 + 0.375 = 0.875.
            double st2=0.25; if(k%2==1) return (k-1)*st2+2*st2*(0.5+0.25*Swing); return k*st2; }
        // On an 8th or quarter grid only the offbeat swings, and the two other steps sit halfway
        // between. Swing 1 gives 0, 0.375, 0.75, 0.875; a triplet play grid counted in fours stays
        // straight at 0, 0.25, 0.5, 0.75.
        double off=pg==2||pg==1 ? 0.5+0.25*Swing : 0.5;
        if(k==0) return 0; if(k==1) return off/2; if(k==2) return off; return off+(1-off)/2;
    }
    // Takt: Zaehler/Nenner des aktiven Grooves (0 = kein eigener Takt)
    public static int GrooveMeterNum(int g){ return g<=0 || g>=Grooves.Length ? 0 : Grooves[g].MeterNum; }
    public static int GrooveMeterDen(int g){ return g<=0 || g>=Grooves.Length ? 0 : Grooves[g].MeterDen; }
    public string MeasureKinds() // Pegel pro Anschlag je Tonklasse
    {
        var sb=new System.Text.StringBuilder();
        string[] names={"Bassdrum","Snare","HiHat zu","HiHat offen","HiHat Pedal","Ride","Crash","Ride-Glocke","Rimclick","HiHat halb","Tom hoch","Tom tief"};
        // Each kind is struck six times because AddDrum varies velocity by up to 10% and picks
        // varying sample layers. The RMS is taken over all 6*2400 samples.
        for(int k=0;k<names.Length;k++){ double se=0,pk=0; int hits=6;
            // Clearing the shared drum list isolates each hit and also cuts any drum still
            // sounding. Delay is zeroed so the 2400-sample window (SR/20) starts at the onset.
            for(int h=0;h<hits;h++){ drums.Clear(); AddDrum(k,1.0); foreach(var d in drums) d.Delay=0; // 50 ms je Anschlag
                for(int i=0;i<SR/20;i++){ double v=RenderDrums(); se+=v*v; pk=Math.Max(pk,Math.Abs(v)); } }
            se=Math.Sqrt(se/(hits*SR/20));
            sb.AppendLine(string.Format("  {0,-12} Anschlag-RMS {1:0.000}  Spitze {2:0.000}",names[k],se,pk)); }
        drums.Clear();
        return sb.ToString();
    }
    void GrooveBar(int pb) // per bar: fill bar every FillEvery bars, otherwise variation coin flip
    {
        // Does nothing without a valid groove, so barMode and the crash flags keep their last
        // values.
        int g=Groove; if(g<=0 || g>=Grooves.Length) return;
        var d=Grooves[g]; int F=FillEvery;
        crashThisBar=pb==0 || lastWasFill; // crash on the first bar and on the bar after a fill
        barMode=0;
        // pb counts real bars from 0, so with FillEvery 4 fills fall on pb 3, 7, 11 and so on, and
        // bar 0 never fills or varies. If PickFill finds no candidate, the bar can still become a
        // variation: at Variation 0.5 the chance is 30%, and only for grooves that have variation
        // lanes.
        if(F>0 && pb>0 && (pb+1)%F==0 && PickFill(d)){ barMode=2; }
        else if(d.Var!=null && pb>0 && rnd.NextDouble()<Variation*0.6){ barMode=1; }
        // Recorded after the decision, so the next GrooveBar call puts a crash on the bar that
        // follows a fill.
        lastWasFill=barMode==2;
    }
    bool PickFill(GrooveDef g)
    {   // library fills of the groove's grid and the chosen length; at length 1 the groove's own fill bar also qualifies
        // FillLength 0, 1 and any other value ask for 1, 2 and 4 beats, capped at the groove's
        // beats per bar. For example, a 3-beat waltz at the 4-beat setting asks for 3 beats, which
        // no library entry offers.
        int want=Math.Min(g.Beats,FillLength==0?1:FillLength==1?2:4);
        var cands=new List<object>();
        foreach(var fl in FillLib) if(fl.Grid==g.Grid && fl.Beats==want) cands.Add(fl);
        // The groove's own fill is added only when FillLength is 1, even though it spans the whole
        // bar rather than 2 beats.
        if(FillLength==1 && g.Fill!=null) cands.Add(g);
        if(cands.Count==0) return false;
        // Remove works by reference and drops the previous pick only if it is in this list; with a
        // single candidate, the same fill may repeat.
        if(cands.Count>1) cands.Remove(lastFill); // never the same fill twice in a row
        // lastFill keeps the object itself, so the next call can exclude it whether it was a
        // FillDef or the groove.
        object pick=cands[rnd.Next(cands.Count)]; lastFill=pick;
        // A GrooveDef pick plays the groove's whole fill bar (curFillFull). A FillDef covers only
        // the last curFillBeats beats, which GrooveStep plays in place of the main lanes.
        if(pick is GrooveDef gd){ curFill=gd.Fill; curFillFull=true; curFillBeats=gd.Beats; }
        else { var fd=(FillDef)pick; curFill=fd.Lanes; curFillFull=false; curFillBeats=fd.Beats; }
        return true;
    }

    void GrooveStep(int pb) // on-the-fly expansion of the groove score, one grid step
    {
        // Called only when Groove is a valid index and the bar is not a count-in bar; pb is the
        // bar number counted from the first real bar.
        var g=Grooves[Groove];
        // posInBar counts grid steps from the start of the bar, e.g. grid 4, beat 2, tick 1 gives
        // step 9 of 16.
        int ticksPerBar=g.Beats*g.Grid, posInBar=(beat%g.Beats)*g.Grid+tick;
        // DoTick refreshes tpb only at beat boundaries, so after a groove change the current beat
        // can run ticks beyond this groove's grid; those ticks are dropped here.
        if(tick>=g.Grid) return; // only ticks on the groove grid
        var score=barMode==1 && g.Var!=null ? g.Var : g.Main;
        int fillPos=-1;
        if(barMode==2 && curFill!=null){
            // A full fill is used only if its first lane is a whole number of bars long; otherwise
            // the bar keeps its main or variation score. Its steps are indexed the same way as the
            // main lanes.
            if(curFillFull){
                // groove's own fill: full bar replaces the groove line entirely
                if(curFill[0].Value.Length%ticksPerBar==0) score=curFill;
            } else {
                // A library fill takes the last curFillBeats beats. With 4 beats and a 2-beat fill
                // it starts at beat 2, and beat 3 tick 1 on grid 4 reads fill step (3-2)*4+1 = 5;
                // earlier beats play the main lanes.
                int fillStart=g.Beats-curFillBeats, bar0=beat%g.Beats;
                if(bar0>=fillStart){ score=curFill; fillPos=(bar0-fillStart)*g.Grid+tick; }
            }
        }
        // The crash falls only on the first step of a bar that GrooveBar flagged, and hi-hat hits
        // on that step are dropped below.
        bool cymbal=crashThisBar && beat==0 && tick==0;
        if(cymbal) AddDrum(6,0.85);
        foreach(var kv in score){
            int key=kv.Key; string s=kv.Value; if(s.Length==0) continue;
            // Main lanes are indexed by the absolute step count modulo their own length, so a
            // 32-step lane alternates its two bars: pb 1, beat 0 reads step 16. The long cast
            // keeps pb*ticksPerBar from overflowing on long runs. Fill lanes count from their own
            // step 0.
            int pos=fillPos>=0 ? fillPos%s.Length : (int)((pb*(long)ticksPerBar+posInBar)%s.Length);
            // An empty snare off-step may become a ghost note below, only on grids 3 or 4, off
            // tick 0, and only with Variation above 0.5: at Variation 1 the chance is 0.5*0.12 =
            // 6%.
            char c=s[pos];
            // occasional extra snare ghost note on an empty off-step, never in fills
            if(c=='-' && key=='S' && fillPos<0 && g.Grid>=3 && tick>0 && Variation>0.5 && rnd.NextDouble()<(Variation-0.5)*0.12) c='g';
            if(c=='-') continue;
            // An accent X plays at 1.0, a ghost g at 0.28 and any other mark (x, o, h, b, m, l) at
            // 0.7. Lanes that choose a different sound by their mark set their own level below.
            double vel=c=='X'?1.0:c=='g'?0.28:0.7;
            // This skip also applies to ghosts added above, so the 6% extra chance is heard about
            // 0.06*0.88 = 5.3% of the time.
            if(c=='g' && rnd.NextDouble()<0.12) continue; // ghost notes are randomly skipped
            switch(key){ // lanes: K S H P R C X T L W Q U O Z J V
                case 'K': AddDrum(0,vel); break; case 'S': AddDrum(1,vel); break;
                // On the crash step the whole hat lane is dropped. Otherwise the open (o) and
                // half-open (h) marks pick kinds 3 and 9 at a fixed 0.7, and any other mark picks
                // the closed hat (kind 2) at its velocity.
                case 'H': if(cymbal) break; AddDrum(c=='o'? 3 : c=='h'? 9 : 2, c=='o'||c=='h'?0.7:vel); break;
                // Ride mark b plays the bell (kind 7) at 0.8 instead of the ride.
                case 'P': AddDrum(4,vel); break; case 'R': AddDrum(c=='b'?7:5, c=='b'?0.8:vel); break;
                case 'C': AddDrum(6,vel); break; case 'X': AddDrum(8,vel); break;
                case 'T': AddDrum(10,vel); break; case 'L': AddDrum(11,vel); break; case 'W': AddDrum(12,vel); break;
                // Conga mark m and bongo mark l select the muted conga (14) and the low bongo (17)
                // at a fixed 0.7.
                case 'Q': AddDrum(c=='m'?14:13, c=='m'?0.7:vel); break; case 'U': AddDrum(15,vel); break; case 'O': AddDrum(c=='l'?17:16, c=='l'?0.7:vel); break;
                case 'Z': AddDrum(18,vel); break; case 'J': AddDrum(19,vel); break;
                case 'V': AddDrum(20,vel); break;
                // Lane letters outside this list are ignored.
                default: continue; }
        }
    }

    // ---------- Song chart playback ----------
    public void SetSong(Song s)
    {
        // Tie continuations are dropped; AddPluck holds each starting note for Dur plus TieExtra
        // instead.
        songNotes=s==null ? null : s.Notes.Where(x=>!x.TieCont).ToArray();
        songGuitar=s!=null && s.Guitar;
        if(songGuitar){ _=GuitarSamples.All; }
        SongLen=s==null ? 0 : s.Length;
        // Makes the next SongStep re-seek its note index from the current position.
        songReset=true;
    }
    /// <summary>
    /// A and B are song beats, with B exclusive. The loop is active only while A &gt;= 0 and B &gt;
    /// A, and the note index is re-seeked on the next step.
    /// </summary>
    public void SetLoop(double a,double b){ loopA=a; loopB=b; songReset=true; }
    /// <summary>
    /// Maps a linear song position to the position to play. Negative values (before the chart) pass
    /// through, and an active A-B loop folds every position into it: with A 8 and B 12, 0 gives 8
    /// and 5 gives 9, so playback enters the loop at once. Otherwise, with SongLoop set and a known
    /// length, the position wraps at SongLen.
    /// </summary>
    public double MapSong(double q)
    {
        if(q<0) return q;
        if(loopA>=0 && loopB>loopA) return loopA+q%(loopB-loopA);
        if(SongLen>0 && SongLoop) return q%SongLen;
        return q;
    }
    public int CountInBarsActive{get{return countInBars;}}

    /// <summary>
    /// Render calls this for every sample while running. It triggers every chart note whose start
    /// has been passed since the previous call, keeping songIdx and songLast as scan state between
    /// calls.
    /// </summary>
    void SongStep(long si)
    {
        var notes=songNotes; if(notes==null) return;
        // Position in click beats since the first real bar: count-in bars are subtracted, and the
        // fraction of the current beat comes from the sample offset to beatStart. For example, bar
        // 1 with one count-in bar, halfway through beat 2, gives 0*4+2+0.5 = 2.5.
        double pos=(double)(bar-countInBars)*Math.Max(1,BeatsPerBar)+beat+(si-beatStart)/spb;
        // Nothing plays during the count-in; songLast -1 keeps the first positive position from
        // being taken as a wrap.
        if(pos<0){ songLast=-1; return; }
        double q=MapSong(pos*BeatUnit+SongOffset);
        if(songReset || q<songLast){ // jump or wrap: re-seek the note index
            songReset=false;
            // After a wrap, the scan restarts at loop A or at 0. After a reset it starts just
            // before q, by 4*BeatUnit/spb song beats (about four samples), so only notes starting
            // now are triggered rather than every note already passed.
            double from=q<songLast && loopA>=0 && loopB>loopA ? loopA : q<songLast ? 0 : q-4*BeatUnit/spb;
            songIdx=0;
            while(songIdx<notes.Length && notes[songIdx].Start<from-1e-6) songIdx++;
            // Setting songLast just below from lets a note starting exactly at from pass the Start
            // > songLast test.
            songLast=from-1e-6;
        }
        // All notes up to q are consumed, but only those after songLast sound, and only when
        // pitched (Midi >= 0) and SongAudible. Silent notes still advance the index, so muting
        // keeps the chart in step.
        while(songIdx<notes.Length && notes[songIdx].Start<=q){
            var n=notes[songIdx];
            if(n.Midi>=0 && SongAudible && n.Start>songLast-1e-6){
                // Hold time converts the note length from song beats to samples: Dur 1 with
                // BeatUnit 2 at 90 BPM (spb 32000) gives 16000 samples.
                AddPluck(n,(long)((n.Dur+n.TieExtra)/BeatUnit*spb));
                if(DebugPlucks!=null) DebugPlucks.Add(new KeyValuePair<long,int>(si,n.Midi));
            }
            songIdx++;
        }
        songLast=q;
    }

    /// <summary>
    /// Turns one chart note into a Pluck voice. First it releases the voices this note replaces: on
    /// guitar songs the voice on the same string, otherwise any voice with a different start time,
    /// so notes starting together sound as a chord. It then sets pitch, hold, envelope and
    /// articulation, and picks a sample, a Karplus-Strong string or an additive tone as the source.
    /// </summary>
    void AddPluck(SongNote n,long holdSamples)
    {
        bool guitar=songGuitar;
        Func<Pluck,bool> replaced=o=>!o.Preview && (guitar ? o.Str==n.Str : Math.Abs(o.Start-n.Start)>1e-6);
        // prev is the newest still-held non-preview voice (on the same string, for guitar). Legato
        // notes inherit its phase and filter state and, below, its sample or string buffer.
        Pluck prev=null;
        for(int i=plucks.Count-1;i>=0;i--){
            var o=plucks[i];
            if(!o.Released && !o.Preview && (!guitar || o.Str==n.Str)){ prev=o; break; }
        }
        bool legato=n.LegatoIn && prev!=null;
        // Replaced voices fade with a one-pole release: 5 ms (XFade) for legato, so the two voices
        // overlap briefly, otherwise 20 ms. For example, 0.02 s gives a coefficient of
        // 1-exp(-1/960), about 0.00104 per sample.
        foreach(var o in plucks) if(!o.Released && replaced(o)){ o.Released=true; o.Rel=1-Math.Exp(-1.0/(SR*(legato?XFade:0.02))); }

        int midi=n.Midi;
        var p=new Pluck();
        double holdSec=holdSamples/(double)SR;
        if(n.Harmonic){ // natural harmonic: pitch of the node above the open string
            int fret=n.Fret, open=n.Midi-n.Fret, node;
            // The fret decides the node: frets 7 and 19 sound 19 semitones above the open string,
            // frets 5 and 24 sound 24, frets 4, 9 and 16 sound 28, and any other fret sounds the
            // octave. For example, open string 40 at fret 7 gives MIDI 59. Pure marks the voice as
            // a plain sine.
            switch(fret){ case 7: case 19: node=19; break; case 5: case 24: node=24; break; case 4: case 9: case 16: node=28; break; default: node=12; break; }
            midi=open+node; p.Pure=true;
        }
        // Equal-temperament frequency from MIDI number, with 69 at 440 Hz; Inc is the phase step
        // per sample.
        double f=440*Math.Pow(2,(midi-69)/12.0);
        p.Inc=f/SR; p.Amp=1;
        // Hold is 92% of the written length but at least 1920 samples (40 ms). The articulations
        // below adjust it in this order, so LetRing, applied late, can still raise a palm-muted
        // note to 2 s.
        p.Hold=Math.Max((long)(holdSamples*0.92),1920L);
        // The default release is 40 ms, stored as a one-pole coefficient.
        p.Rel=1-Math.Exp(-1.0/(SR*0.04));
        // Legato continues the previous voice without a new attack: phase and low-pass state carry
        // over, tone brightness starts as if 0.15 s old, and level drops to 0.8, or to 0.9 for
        // slides and when the previous voice ended on a pitch offset.
        if(legato){ p.Ph=prev.Ph; p.Lp=prev.Lp; p.NoAttack=true; p.ToneAge=0.15; p.Amp=n.Slide || prev.O2!=0 ? 0.9 : 0.8; }
        if(n.Accent) p.Amp*=1.35;
        // Ghost notes play at 38% level with a darker filter and a hold of at most 6000 samples
        // (125 ms).
        if(n.Ghost){ p.Amp*=0.38; p.LpK=0.07; p.Hold=Math.Min(p.Hold,6000L); }
        // Dead notes are held a fixed 1371 samples (about 29 ms) with a 12 ms release; a later
        // Staccato raises that hold to its 1920-sample floor.
        if(n.Dead){ p.Amp*=0.7; p.LpK=0.045; p.Hold=1371; p.Rel=1-Math.Exp(-1.0/(SR*0.012)); }
        if(n.Staccato) p.Hold=Math.Max(1920L,p.Hold/2);
        // Palm mute caps the hold at 7680 samples (160 ms), darkens the tone and releases in 25
        // ms.
        if(n.PalmMute){ p.Hold=Math.Min(p.Hold,7680L); p.LpK=0.07; p.Rel=1-Math.Exp(-1.0/(SR*0.025)); }
        if(n.LetRing) p.Hold=Math.Max(p.Hold,96000L);
        if(n.SlapPop=='T'){ p.Amp*=1.2; p.LpK=0.3; }
        if(n.SlapPop=='P'){ p.Amp*=1.25; p.LpK=0.45; }
        // These values define the pitch curve that Pluck.Offset returns in semitones, as
        // RenderPlucks applies it. A slide-in sets O0 to 3 semitones per SlideIn unit and O1 to 0,
        // with S1 0 and D1 0.08.
        if(n.SlideIn!=0){ p.O0=3*n.SlideIn; p.O1=0; p.S1=0; p.D1=0.08; }
        if(n.Bend!=0){
            // A pre-bend sets both offsets to Bend from the start. A normal bend goes from 0 to
            // Bend, with S1 0.02 and D1 the smaller of 0.15 s and 35% of the hold.
            if(n.PreBend) p.O0=p.O1=n.Bend;
            else { p.O0=0; p.O1=n.Bend; p.S1=0.02; p.D1=Math.Min(0.15,holdSec*0.35); }
            // A release returns O2 to 0, with S2 at least 50 ms after S1+D1 and no earlier than
            // 55% of the hold. Without a release, O2 keeps the bent pitch.
            if(n.Release){ p.O2=0; p.S2=Math.Max(p.S1+p.D1+0.05,holdSec*0.55); p.D2=0.12; }
            else p.O2=p.O1;
        } else p.O2=p.O1;
        // A slide into a following pitched note targets the interval to it (e.g. +2 from MIDI 50
        // to 52) from 55% of the hold, and keeps the voice held for the full written length.
        // Otherwise a SlideOut moves O2 5 semitones per unit away from O1, from 45% of the hold.
        if(n.Slide && n.Next!=null && n.Next.Midi>=0){ p.O2=n.Next.Midi-n.Midi; p.S2=holdSec*0.55; p.D2=Math.Max(0.03,holdSec*0.4); p.Hold=Math.Max(p.Hold,holdSamples); }
        else if(n.SlideOut!=0){ p.O2=p.O1+5*n.SlideOut; p.S2=holdSec*0.45; p.D2=Math.Max(0.05,holdSec*0.45); }
        if(n.Vibrato) p.Vib=0.3;
        if(n.Trill) p.Trill=2;
        // Later AddPluck calls compare against Str and Start to decide which voices they replace.
        p.Str=n.Str; p.Start=n.Start;
        // On guitar songs a harmonic (Pure) stays a sine at 30% level; other notes use a sample
        // when GuitarSamples.All is not null, and a synthetic string otherwise. Non-guitar songs
        // keep the additive tone that RenderPlucks builds.
        if(guitar){
            p.Guitar=true;
            // Legato keeps the previous sample and its read position so the note carries on. SK is
            // the sample rate divided by the frequency of the sample's Key, which SmpStep uses
            // with the voice's increment.
            if(!p.Pure && GuitarSamples.All!=null){
                bool keep=legato && prev.Smp!=null;
                p.Smp=keep ? prev.Smp : GuitarSamples.Nearest(midi);
                p.SPos=keep ? prev.SPos : 0;
                p.SK=p.Smp.Rate/(440*Math.Pow(2,(p.Smp.Key-69)/12.0));
                // An LpK of exactly 0.12 opens the filter fully. Any other value set by the
                // articulations is doubled and capped at 1, e.g. palm mute 0.07 becomes 0.14.
                p.LpK=p.LpK==0.12 ? 1 : Math.Min(1,p.LpK*2);
                if(keep) p.Amp=prev.Amp; else p.Amp*=GtrSmpGain;
            } else if(!p.Pure){ // synthetic plucked string
                // Decay time falls with pitch, 2.4 s at 196 Hz, clamped to 0.7..3.5 s: 82.4 Hz
                // would give 3.7 s and is held at 3.5 s. Ghost, palm-mute and dead notes override
                // both the decay time and the noise softness.
                double t60=Math.Max(0.7,Math.Min(3.5,2.4*Math.Sqrt(196/f)));
                double soft=n.Accent ? 0.21 : GuitarSoft;
                if(n.Ghost){ t60=0.15; soft=0.2; }
                if(n.PalmMute){ t60=0.22; soft=0.22; }
                if(n.Dead){ t60=0.04; soft=0.25; }
                // Legato reuses the previous string's buffer content as the new excitation.
                bool keep=legato && prev.Buf!=null;
                InitString(p,f,soft,t60,keep ? prev : null);
                p.LpK=GuitarTone;
                if(keep) p.Amp=prev.Amp; else p.Amp*=GuitarGain;
            } else p.Amp*=0.3;
        }
        plucks.Add(p);
    }

    void InitString(Pluck p,double f,double soft,double t60,Pluck from) // Karplus-Strong delay line
    {
        // One period of the string in samples, at least 4: 110 Hz gives round(436.4) = 436. Only
        // the first len entries are filled here; the rest of the larger buffer starts at zero.
        int len=Math.Max(4,(int)Math.Round(SR/f));
        var buf=new double[4*len+8];
        // Chosen so that t60*f applications, i.e. one per period for t60 seconds, give 10^-3 (-60
        // dB). For example, t60 2.4 s at 196 Hz gives 10^(-3/470.4), about 0.9854.
        p.KsLoss=Math.Pow(10,-3/(t60*f));
        if(from!=null){ // legato: resample the last period of the previous string
            double period=1/from.Inc; int flen=from.Buf.Length;
            for(int i=0;i<len;i++){
                // Reads the last period of the old buffer, ending at its write position W,
                // stretches or squeezes it linearly to the new len, and wraps around the ends of
                // the old buffer.
                double pos=from.W-period+i*period/len;
                while(pos<0) pos+=flen;
                while(pos>=flen) pos-=flen;
                int i0=(int)pos; double fr=pos-i0; int i1=(i0+1)%flen;
                buf[i]=from.Buf[i0]+(from.Buf[i1]-from.Buf[i0])*fr;
            }
            // The previous string's KsPrev state carries over as well.
            p.KsPrev=from.KsPrev;
        }else{ // smoothed noise burst with a pick-position comb
            var noise=new double[len]; var smooth=new double[len];
            // ksRnd has a fixed seed, so the sequence of excitations is the same on every run.
            for(int i=0;i<len;i++) noise[i]=ksRnd.NextDouble()*2-1;
            double s1=0,s2=0;
            // Three passes of two cascaded one-pole low-passes with coefficient soft. The filter
            // state runs on across passes, so later passes start from a settled state; a smaller
            // soft gives a duller pluck.
            for(int r=0;r<3;r++) for(int i=0;i<len;i++){ s1+=soft*(noise[i]-s1); s2+=soft*(s1-s2); smooth[i]=s2; }
            // Subtracting a copy delayed by 20% of the period works as a pick-position comb.
            int comb=Math.Max(1,(int)(len*0.2));
            double mean=0,peak=1e-9;
            for(int i=0;i<len;i++){ buf[i]=smooth[i]-smooth[(i-comb+len)%len]; mean+=buf[i]; }
            mean/=len;
            // Removing the mean takes out DC, then dividing by the peak brings the largest sample
            // to ±1.
            for(int i=0;i<len;i++){ buf[i]-=mean; peak=Math.Max(peak,Math.Abs(buf[i])); }
            for(int i=0;i<len;i++) buf[i]/=peak;
        }
        p.Buf=buf; p.W=len;
    }

    /// <summary>
    /// Queues a chord preview for the audio thread. StartChord runs inside RenderPlucks, so the
    /// plucks list is changed only from Render. Null or empty input is ignored.
    /// </summary>
    public void PlayChord(int[] midis)
    {
        _=GuitarSamples.All;
        if(midis!=null && midis.Length>0) chordReq.Enqueue(midis);
    }

    void StartChord(int[] midis)
    {
        // A new chord cuts the previous preview with a 30 ms release; song voices are left alone.
        foreach(var p in plucks) if(p.Preview && !p.Released){ p.Released=true; p.Rel=1-Math.Exp(-1.0/(SR*0.03)); }
        for(int i=0;i<midis.Length;i++){
            var p=new Pluck();
            double f=440*Math.Pow(2,(midis[i]-69)/12.0);
            p.Inc=f/SR;
            p.Guitar=true; p.Preview=true;
            if(GuitarSamples.All!=null){
                p.Smp=GuitarSamples.Nearest(midis[i]);
                p.SK=p.Smp.Rate/(440*Math.Pow(2,(p.Smp.Key-69)/12.0));
                p.Amp=GtrSmpGain; p.LpK=1;
            } else {
                p.Amp=GuitarGain; p.LpK=GuitarTone;
                // Synthetic preview strings use a slightly longer decay, 2.6*sqrt(196/f) clamped
                // to 1.2..3.5 s.
                InitString(p,f,GuitarSoft,Math.Max(1.2,Math.Min(3.5,2.6*Math.Sqrt(196/f))),null);
            }
            p.Hold=144000;                       // 3 s
            p.Rel=1-Math.Exp(-1.0/(SR*0.25));
            p.Delay=(long)(1056.0*i);            // strum: 22 ms per string
            p.O2=0; p.Str=-2;
            plucks.Add(p);
        }
    }

    /// <summary>
    /// Mixes all pluck voices for one sample. Chord requests are drained first, and voices are
    /// walked backwards so finished ones can be removed in place. Each voice counts down its Delay,
    /// then its Hold, then decays its envelope after release and is dropped once below 0.0005.
    /// </summary>
    double RenderPlucks()
    {
        // SongVol is smoothed per sample with coefficient 0.0015, a time constant of about 667
        // samples (14 ms), so volume changes glide rather than step.
        songVolS+=(SongVol-songVolS)*0.0015;
        int[] req; while(chordReq.TryDequeue(out req)) StartChord(req);
        if(plucks.Count==0) return 0;
        double song=0,preview=0;
        for(int i=plucks.Count-1;i>=0;i--){
            var p=plucks[i];
            if(p.Delay>0){ p.Delay--; continue; }
            if(!p.Released && p.Hold--<=0) p.Released=true;
            if(p.Released){ p.Env-=p.Env*p.Rel; if(p.Env<0.0005){ plucks.RemoveAt(i); continue; } }
            double t=p.Age/SR, tone=t+p.ToneAge, inc=p.Inc;
            // The pitch curve is evaluated only for voices that use one; an Offset of 12 semitones
            // doubles inc.
            if(p.O0!=0 || p.O1!=0 || p.O2!=0 || p.Vib!=0 || p.Trill!=0) inc*=Math.Pow(2,p.Offset(t)/12);
            p.Ph+=inc; if(p.Ph>=1) p.Ph-=1;
            double w=p.Ph*TWO_PI, bright=Math.Exp(-tone/0.12), v;
            if(p.Smp!=null){
                v=p.SmpStep(inc);
                if(double.IsNaN(v)){ v=0; if(!p.Released){ p.Released=true; p.Rel=1-Math.Exp(-1.0/(SR*0.005)); } } // sample ran out
            }
            else if(p.Buf!=null) v=p.KsStep(1/inc);
            else if(p.Pure) v=Math.Sin(w);
            else v=Math.Sin(w)+(0.22+0.25*bright)*Math.Sin(2*w)+0.12*bright*Math.Sin(3*w);
            // Legato voices rise with a 240-sample (5 ms) exponential. Other guitar voices use a
            // raised-cosine ramp over 1.5 ms for samples or 4 ms otherwise, and the rest ramp
            // linearly over 288 samples (6 ms).
            double att=p.NoAttack ? 1-Math.Exp(-(p.Age+1)/240.0)
                : p.Guitar ? 0.5-0.5*Math.Cos(Math.PI*Math.Min(1,p.Age/(SR*(p.Smp!=null ? 0.0015 : 0.004))))
                : Math.Min(1,p.Age/288.0);
            // Only the additive tones get a body term that lowers their level over time; sample
            // and string voices bring their own decay.
            double body=p.Buf!=null || p.Smp!=null ? 1 : p.Guitar ? 0.4+0.6*Math.Exp(-tone/0.6) : 0.6+0.4*Math.Exp(-tone/0.4);
            // One-pole low-pass per voice; an LpK of 1 passes the source unchanged.
            p.Lp+=p.LpK*(v-p.Lp);
            double o=p.Lp*p.Amp*p.Env*att*body;
            if(p.Preview) preview+=o; else song+=o;
            p.Age++;
        }
        // Preview chords ignore SongVol and are mixed at a fixed 1/16.
        return song*songVolS*0.25+preview*0.0625;
    }
}
}
