/*
 * Runs the metronome engine: a render loop produces 48 kHz mono 16-bit audio one sample at a time
 * and, while running, schedules ticks from a beat anchor (beatStart plus spb samples per beat).
 * With a device, ten 512-sample buffers cycle through WinMM waveOut and are refilled when the
 * driver marks them done. Without a device, a background thread renders paced by a stopwatch; mode
 * 2 starts no thread, so the caller drives Render. On each tick, DoTick starts bars, plays groove
 * steps or clicks and queues a TickEvent; each sample is the sum of clicks, drums, drone pads and
 * plucks, passed through a limiter.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace GrooveMetronom
{
// Headless audio engine: sample clock, waveOutOpen callback playback, anchor-time phase accumulator.
public partial class Engine : IDisposable
{
    /// <summary>
    /// Laid out as waveOutGetPosition fills it: a type tag, then the value in u. Only the sample
    /// and byte forms are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)] struct MMTIME{ public uint wType; public uint u; public uint u2; }
    [StructLayout(LayoutKind.Sequential, Pack=2)] struct WAVEFORMATEX
    { public ushort wFormatTag,nChannels; public uint nSamplesPerSec,nAvgBytesPerSec; public ushort nBlockAlign,wBitsPerSample,cbSize; }
    /// <summary>
    /// Mirrors the WinMM header; OpenDevice looks up the offset of dwFlags so Loop can poll
    /// WHDR_DONE.
    /// </summary>
    struct WAVEHDR
    { public IntPtr lpData; public uint dwBufferLength,dwBytesRecorded; public IntPtr dwUser; public uint dwFlags,dwLoops; public IntPtr lpNext,reserved; }

    [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr hwo,IntPtr dev,ref WAVEFORMATEX fmt,IntPtr cb,IntPtr inst,int flags);
    [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr hwo,IntPtr hdr,int size);
    [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr hwo,IntPtr hdr,int size);
    [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr hwo,IntPtr hdr,int size);
    [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr hwo);
    [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr hwo);
    [DllImport("winmm.dll")] static extern int waveOutGetPosition(IntPtr hwo,ref MMTIME t,int size);
    [DllImport("winmm.dll")] static extern int timeBeginPeriod(int p);
    [DllImport("winmm.dll")] static extern int timeEndPeriod(int p);

    /// <summary>
    /// BUF is 512 samples per device buffer and NBUF the number of buffers in flight, so up to 5120
    /// samples (about 107 ms) are queued. TAB is the pad wavetable size.
    /// </summary>
    public const int SR=48000; const int BUF=512, NBUF=10; const double TWO_PI=2*Math.PI; const int TAB=4096;
    public const int ClickSounds=7;   // 0 Cowbell 1 Klangstab 2 Hi-Hat 3 Rimshot 4 Click 5 Gitarre 6 Akustiktrommel
    const int WHDR_DONE=1; const double XFade=0.005; // 5 ms overlap between legato notes
    const double GtrSmpGain=0.45, GuitarGain=0.85, GuitarSoft=0.15, GuitarTone=0.25; // relative levels: guitar samples, synth strings
    public bool DeviceOk{get{return deviceOk;}}
    public bool Running{get{return wantRun;}}

    readonly AutoResetEvent bufEvent=new AutoResetEvent(false);
    /// <summary>
    /// These flags are set from other threads and read per sample in Render, hence volatile.
    /// </summary>
    volatile bool progChanged,droneDirty,wantRun,alive;
    bool running,inProg,curMuted,curCountIn;
    /// <summary>
    /// sampleIdx counts rendered samples. beatStart is the sample where the current beat began and
    /// spb the samples per beat, e.g. 90 BPM gives 60*48000/90 = 32000.
    /// </summary>
    long sampleIdx; double beatStart,spb,limGain=1.0;
    /// <summary>
    /// tpb is ticks per beat; bar counts from 0 and includes count-in bars; stepIdx and barInStep
    /// track the chord progression.
    /// </summary>
    int beat,tick,tpb,bar,stepIdx,barInStep,countInBars;
    double lp1,lp2,lfoPh;   // drone low-pass (persistent across steps)
    Thread thread; int mode; bool deviceOk;           // mode 0 wave-out, 1 realtime, 2 offline
    IntPtr hwo; int hdrSize,flagsOff; volatile bool restartReq;
    readonly IntPtr[] hdrs=new IntPtr[NBUF], datas=new IntPtr[NBUF];

    public double Bpm=90;
    public int BeatsPerBar=4;
    /// <summary>
    /// Per-beat click level for the plain metronome: 0 silent, 1 normal, 2 accent. Beats past the
    /// end of the array play normal.
    /// </summary>
    public int[] BeatStates=new[]{2,1,1,1};
    public int Subdivision=1;
    public int Sound=0;                              // 0 Cowbell, 1 Klangstab, 2 Hi-Hat, 3 Rimshot, 4 Click, 5 Gitarre, 6 Akustiktrommel
    public double ClickVol=0.2, SubVol=0.5;
    public double Swing=0;   // 0…1, fraction of a straight offbeat (0.5) that the &-click is delayed by
    public int Groove=0;   // 0 = Plain, 1.. = Grooves[] index (1-based)
    public int GapPlay=4, GapMute=2; public bool GapOn;
    public bool CountIn;   // 1 bar of downbeats before bar 1, nothing else sounds then
    public readonly ConcurrentQueue<TickEvent> Events=new ConcurrentQueue<TickEvent>();

    // ---------- Guitar accompaniment ----------
    Step[] steps=new Step[0];
    public bool DroneOn=true; public double DroneVol=0.4; public int DroneMode=0; public int DroneSound=0;
    Step padStep;
    public void SetProgression(Step[] s){steps=s;progChanged=true;}
    public void DroneChanged(){droneDirty=true;}

    readonly List<Click> clicks=new List<Click>();
    readonly List<Drum> drums=new List<Drum>();
    double drumLp;
    double droneVolS=0.4;

    /// <summary>
    /// Returns the device playback position in samples when it can be read, halving a byte count
    /// (type 4) for 2-byte samples; otherwise returns the render counter minus one buffer.
    /// </summary>
    public long PlayedSamples()
    {
        if(deviceOk){
            MMTIME p=new MMTIME(); p.wType=2; // TIME_SAMPLES
            if(waveOutGetPosition(hwo,ref p,Marshal.SizeOf(typeof(MMTIME)))==0){ if(p.wType==2) return p.u; if(p.wType==4) return p.u/2; }
        }
        return Interlocked.Read(ref sampleIdx)-BUF;
    }

    // ---------- audio ----------
    public Engine(int mode)
    {
        // Mode 0 falls back to the timed render thread (mode 1) when the device cannot be opened;
        // mode 2 starts no thread.
        this.mode=mode; if(Kit.Groups==null) Kit.Load();
        if(mode==0){ deviceOk=OpenDevice(); if(!deviceOk) this.mode=1; }
        if(this.mode!=2){
            alive=true; thread=new Thread(Loop){IsBackground=true,Priority=ThreadPriority.Highest}; thread.Start();
        }
    }
    public void Start(){wantRun=true;}
    public void Stop(){wantRun=false;}
    public void Restart(){ restartReq=true; wantRun=true; }   // stop & immediately start again at sample 0 (tempo change, no gap)

    void Loop()
    {
        // A 1 ms system timer resolution lets the 15 ms waits and 5 ms sleeps wake close to on
        // time; the finally block restores it.
        timeBeginPeriod(1);
        try{
            var buf=new short[BUF];
            if(deviceOk){
                // All ten buffers are primed before the loop. After that they come back in
                // submission order, so only the next index needs checking.
                for(int i=0;i<NBUF;i++){ Render(buf); Submit(i,buf); }
                int idx=0;
                while(alive){
                    // Refills a buffer as soon as the driver sets WHDR_DONE in its flags, and
                    // loops straight away in case more are done; otherwise waits for the driver's
                    // event for at most 15 ms.
                    if((Marshal.ReadInt32(hdrs[idx],flagsOff)&WHDR_DONE)!=0){ Render(buf); Submit(idx,buf); idx=(idx+1)%NBUF; continue; }
                    bufEvent.WaitOne(15);
                }
            }else{
                var sw=System.Diagnostics.Stopwatch.StartNew(); long written=0;
                while(alive){
                    // Without a device, rendering is kept one buffer ahead of wall-clock time. The
                    // audio is discarded, but the tick clock, events and song position still
                    // advance.
                    long need=(long)(sw.Elapsed.TotalSeconds*SR)+BUF;
                    while(written<need){ Render(buf); written+=BUF; }
                    Thread.Sleep(5);
                }
            }
        }finally{ timeEndPeriod(1); }
    }

    void Submit(int i,short[] buf){ Marshal.Copy(buf,0,datas[i],buf.Length); waveOutWrite(hwo,hdrs[i],hdrSize); }

    bool OpenDevice()
    {
        var fmt=new WAVEFORMATEX{wFormatTag=1,nChannels=1,nSamplesPerSec=SR,nAvgBytesPerSec=SR*2,nBlockAlign=2,wBitsPerSample=16,cbSize=0};
        // Device -1 selects the wave mapper.
        if(waveOutOpen(out hwo,new IntPtr(-1),ref fmt,bufEvent.SafeWaitHandle.DangerousGetHandle(),IntPtr.Zero,0x00050000)!=0) return false; // CALLBACK_EVENT
        hdrSize=Marshal.SizeOf(typeof(WAVEHDR));
        flagsOff=(int)Marshal.OffsetOf(typeof(WAVEHDR),"dwFlags");
        for(int i=0;i<NBUF;i++){
            int bytes=BUF*2; datas[i]=Marshal.AllocHGlobal(bytes);
            var h=new WAVEHDR{lpData=datas[i],dwBufferLength=(uint)bytes};
            hdrs[i]=Marshal.AllocHGlobal(hdrSize);
            Marshal.StructureToPtr(h,hdrs[i],false);
            // Headers are prepared once and reused for as long as the device is open.
            waveOutPrepareHeader(hwo,hdrs[i],hdrSize);
        }
        return true;
    }

    public void Dispose()
    {
        // Stops the render loop and waits up to 1 s for it before the device buffers are reset,
        // unprepared and freed.
        alive=false;
        if(thread!=null) thread.Join(1000);
        if(deviceOk){
            waveOutReset(hwo);
            for(int i=0;i<NBUF;i++){ waveOutUnprepareHeader(hwo,hdrs[i],hdrSize); Marshal.FreeHGlobal(hdrs[i]); Marshal.FreeHGlobal(datas[i]); }
            waveOutClose(hwo); deviceOk=false;
        }
        bufEvent.Dispose();
    }

    public void Render(short[] buf)
    {
        // Works on a local copy of the sample counter; the final value is published with
        // Interlocked so PlayedSamples reads a whole 64-bit value.
        long idx=sampleIdx;
        for(int i=0;i<buf.Length;i++){
            // A restart first stops the transport; because wantRun is still true, the check below
            // starts it again in the same sample.
            if(restartReq){ restartReq=false; if(running){ running=false; ReleasePads(); } }
            if(wantRun!=running){
                // Starting places the first beat 2400 samples (50 ms) ahead and resets counters,
                // tempo and grid; songReset makes the chart re-seek.
                if(wantRun){ running=true; beatStart=idx+2400; beat=0; tick=0; bar=0; stepIdx=0; barInStep=0; spb=60.0*SR/ClampBpm(Bpm); tpb=CurTpb(); countInBars=CountIn?1:0; progChanged=false; inProg=false; curMuted=false; curCountIn=false; songReset=true; songLast=-1; }
                else { running=false; ReleasePads();}
            }
            // When drone settings change, the current chord is re-voiced if a progression bar is
            // playing; otherwise the pads are just released.
            if(droneDirty){ droneDirty=false; var ss=steps; if(running && inProg && ss.Length>0) SetPad(ss[stepIdx%ss.Length]); else ReleasePads(); }
            // Fires every tick whose time has been reached; the guard stops after 64 ticks in one
            // sample.
            if(running){ int guard=0; while(idx>=TickTime(tick) && guard++<64) DoTick();
                if(songNotes!=null) SongStep(idx);
            }
            double smp=RenderClicks()+RenderDrums()+RenderPads()+RenderPlucks();
            // Limiter: gain recovers slowly after a peak, ducks instantly on one
            double ab=Math.Abs(smp)*limGain;
            // If the gained sample would exceed 0.9, the gain drops at once to 0.9/|smp|.
            // Otherwise it creeps back toward 1 with coefficient 0.0004, a time constant of 2500
            // samples (about 52 ms).
            if(ab>0.9) limGain=0.9/Math.Abs(smp); else limGain+=(1.0-limGain)*0.0004;
            smp*=limGain;
            // Hard clip at ±0.98, then scale by 32000, so the output peak is 31360, inside the
            // 16-bit range.
            if(smp>0.98) smp=0.98; else if(smp<-0.98) smp=-0.98;
            buf[i]=(short)(smp*32000);
            idx++;
        }
        Interlocked.Exchange(ref sampleIdx,idx);
    }

    static double ClampBpm(double b){ return Math.Max(20,Math.Min(400,b)); }

    /// <summary>
    /// Sample time of tick t in the current beat. On 8th and 16th grids, odd ticks move later with
    /// Swing: tpb 2 at Swing 1 puts tick 1 at 0.75 of the beat, and tpb 4 puts ticks 1 and 3 at
    /// 0.375 and 0.875. Triplet and quarter grids stay even.
    /// </summary>
    double TickTime(int t)
    {
        if(t==0) return beatStart;
        double st=spb/tpb;
        if((tpb==2||tpb==4) && t%2==1) return beatStart+(t-1)*st+2*st*(0.5+0.25*Swing); // straight 16th pairs always morph, drums or none
        return beatStart+t*st;
    }

    /// <summary>
    /// Handles one tick: BarStart on the first tick of a bar, then a groove step or a click, then a
    /// TickEvent and the advance to the next tick, beat and bar.
    /// </summary>
    void DoTick()
    {
        double at=TickTime(tick);
        if(tick==0 && beat==0) BarStart();

        int g=Groove;
        // Groove steps use the bar number after count-in, and muted gap bars keep time but play
        // nothing. During count-in with a groove selected, control falls through to the beat-click
        // branch, so the count-in always uses plain clicks. Subdivision clicks play only with no
        // groove, outside count-in and mute, and when SubVol is above 0.001.
        if(g>0 && g<Grooves.Length && !curCountIn){ if(!curMuted) GrooveStep(bar-countInBars); }
        else if(tick==0){
            // BeatStates (groove-off only): 0 = silent, 1 = normal, 2 = accent
            var st=BeatStates; int bs=beat<st.Length?st[beat]:1;
            if(curCountIn) bs=beat==0?2:1;   // count-in: always downbeat accent and all beats so it reads even with silent beats set
            if(!curMuted && bs>0) AddClick(bs==2?0:1);
        }
        else if(!curMuted && !curCountIn && SubVol>0.001) AddClick(2);
        var ev=new TickEvent{Sample=(long)at,Beat=beat,Tick=tick,Bar=bar,Step=stepIdx,BarInStep=barInStep,BeatsPerBar=Math.Max(1,BeatsPerBar),Muted=curMuted,CountIn=curCountIn};
        if(Events.Count<4000) Events.Enqueue(ev); // cap progression-mode backlog, UI only cares about fresh events
        tick++;
        if(tick>=tpb){ tick=0; beat++; beatStart+=spb; spb=60.0*SR/ClampBpm(Bpm); tpb=CurTpb(); // recompute: tempo slider moves live
            // beat wraps at BeatsPerBar, which is treated as at least 1.
            if(beat>=Math.Max(1,BeatsPerBar)){ beat=0; bar++; }
        }
    }

    int CurTpb()
    {
        int g=Groove;
        if(g>0 && g<Grooves.Length) return Grooves[g].Grid;
        return Math.Max(1,Subdivision);
    }

    // Synth drum levels per class (Bassdrum..Crash), used when no sample kit is loaded.
    static readonly double[] DrumGain={0.95,0.80,0.42,0.42,0.35,0.30,0.28};
    static readonly double[] RideRatio={1,1.58,2.13,2.71,3.39,4.10,4.97,5.86,6.73,7.90,9.20,10.6}; // inharmonic modes
    readonly int[] lastLayer=new int[21];   // per-kind velocity-layer memory (never repeat the same take twice in a row)
    public int FillEvery=4, FillLength=1; public double Variation=0.5;
    public double BeatUnit=1.0;  // one song beat in click beats; 2 = half-time chart at full pulse
    double loopA=-1,loopB=-1; // preview loop region in song beats (B exclusive); -1 = off
    public bool SongAudible=true, SongLoop=true; // audible separately so silence mode can keep the chart playing
    public double SongVol=0.2; double songVolS=0.2;
    double songLast=-1; readonly List<Pluck> plucks=new List<Pluck>();
    readonly Random ksRnd=new Random(7);
    /// <summary>
    /// PlayChord fills this queue from any thread, and RenderPlucks drains it on the audio thread.
    /// </summary>
    readonly ConcurrentQueue<int[]> chordReq=new ConcurrentQueue<int[]>();

    // 21 classes: Kick Snare HHc HHo HHp Ride Crash RideBell Rimclick HHhalf Htom Ltom Cowbell Conga Congam Tumba BongoH BongoL Shaker Tamb Claves
    static readonly string[] KitName={"kick","snare","hhc","hho","hhp","ride","crash","bell","xstick","hhh","htom","ltom","cowbell","conga","congam","tumba","bongoh","bongol","shaker","tamb","claves"};
    /// <summary>
    /// Per-kind level for sample playback, indexed like KitName.
    /// </summary>
    static readonly double[] SampleGain={0.95,0.90,0.30,0.30,0.40,1.0,0.50,0.45,0.75,0.30,0.80,0.85,0.5,0.7,0.65,0.7,0.6,0.6,0.45,0.45,0.5};
    /// <summary>
    /// Starts a drum hit of the given kind, an index into KitName. It uses a velocity layer from
    /// the loaded kit when one exists for that kind, otherwise a filtered-noise synth voice for
    /// kinds 0-6; kinds above 6 stay silent without samples.
    /// </summary>
    void AddDrum(int kind,double vel)
    {
        if(kind==2 || kind==4) // any closed-hat class chokes any open hat
            foreach(var od in drums){ if(od.Kind==3 && od.Choke<0) od.Choke=od.Age; }
        // Velocity is randomised by ±10%.
        var d=new Drum{Kind=kind}; vel*=0.9+0.2*rnd.NextDouble();
        var g=Kit.Groups;
        if(g!=null && g.TryGetValue(KitName[kind],out var layers) && layers.Length>0){
            double v=Math.Max(0,Math.Min(1,vel)); int L=layers.Length;
            // The layer comes from velocity plus a random step of -1, 0 or +1, clamped. With 5
            // layers at 0.7 this gives round(2.8) = 3, so layer 2, 3 or 4. A repeat of the last
            // layer is moved one down, or up from 0.
            int l=(int)Math.Round(v*(L-1))+rnd.Next(-1,2); l=Math.Max(0,Math.Min(L-1,l));
            if(l==lastLayer[kind] && L>1) l=l>0?l-1:l+1;
            lastLayer[kind]=l;
            d.Data=layers[l];
            // Samples other than the kick start up to 144 samples (3 ms) late; the kick is never
            // delayed.
            d.Delay=kind==0?0 : (int)(rnd.NextDouble()*SR*0.003);
            d.Amp=ClickVol*SampleGain[kind]*(0.75+0.25*v); // level rises gently with velocity
            drums.Add(d); return;
        }
        if(kind>6) return; // synth fallback only for the 7 classic tones
        // Synth voices get a ±1.5% pitch spread and up to 4 ms of delay.
        d.Var=1+(rnd.NextDouble()-0.5)*0.03; d.Delay=kind==0?0 : (int)(rnd.NextDouble()*SR*0.004);
        d.Amp=vel*ClickVol*DrumGain[kind];
        switch(kind){
            case 0: d.F1=Biquad.BP(3000,0.9); d.F2=Biquad.LP(320,0.7); break;   // beater beat + low body
            case 1: d.F1=Biquad.BP(3600*d.Var,0.55); d.F2=Biquad.HP(1600,0.7); d.F3=Biquad.BP(1400,1.2); if(vel<0.4)d.Amp*=0.8; break;
            case 2: case 3: case 4: d.F1=Biquad.HP(6800,0.7); d.F2=Biquad.BP(9800*d.Var,1.8); d.F3=Biquad.BP(4200,2.5); break; // hi-hat shimmer and metal
            case 5: d.F1=Biquad.BP(6500,0.7); d.F2=Biquad.BP(2800,3.0); d.Phs=new double[RideRatio.Length];
                    for(int h=0;h<d.Phs.Length;h++) d.Phs[h]=rnd.NextDouble()*TWO_PI; break;        // ride: inharmonic bell plus bright wash
            default: d.F1=Biquad.HP(2800,0.7); d.F2=Biquad.BP(5200,0.9); break; // crash: shimmer and wash
        }
        drums.Add(d);
    }
    readonly Random rnd=new Random();
    readonly Room room=new Room();
    double Noise(){ return rnd.NextDouble()*2-1; }
    /// <summary>
    /// Sums all drum voices for one sample, walking backwards so finished voices can be removed.
    /// Sample voices go straight to the output; synth voices first pass through the room reverb and
    /// a one-pole low-pass.
    /// </summary>
    double RenderDrums()
    {
        double dry=0,kickBypass=0;
        for(int i=drums.Count-1;i>=0;i--){
            var d=drums[i]; if(d.Delay>0){ d.Delay--; continue; }
            if(d.Data!=null){
                int idx=(int)d.Age; if(idx>=d.Data.Length){ drums.RemoveAt(i); continue; }
                // A choked open hat fades from the choke point with a 960-sample (20 ms) time
                // constant.
                double smp=d.Data[idx]/32767.0; if(d.Choke>=0) smp*=Math.Exp(-(d.Age-d.Choke)/960.0);
                kickBypass+=smp*d.Amp; d.Age++; continue;
            }
            double t=d.Age/SR, s, life;
            switch(d.Kind){
                // Kick pitch sweeps from 121 Hz at the onset down to 56 Hz with an 11 ms time
                // constant, scaled by the voice's detune.
                case 0: { double f=(56+65*Math.Exp(-t/0.011))*d.Var; d.Ph+=TWO_PI*f/SR; d.Ph2+=TWO_PI*96*d.Var/SR; double n=Noise();
                          s=Math.Sin(d.Ph)*Math.Exp(-t/0.15)+Math.Sin(d.Ph2)*0.22*Math.Exp(-t/0.05)+d.F2.P(n)*1.6*Math.Exp(-t/0.018)+d.F1.P(n)*0.5*Math.Exp(-t/0.0035); life=0.6; break; }
                case 1: { double n=Noise(); double body=Math.Sin(TWO_PI*188*d.Var*t)*0.5*Math.Exp(-t/0.055)+Math.Sin(TWO_PI*331*d.Var*t+1)*0.28*Math.Exp(-t/0.04);
                          double snap=d.F1.P(d.F2.P(n))*2.2*Math.Exp(-t/0.15), wire=d.F3.P(n)*1.2*Math.Exp(-t/0.004); // snare wires plus short stick transient
                          s=body+snap+wire; life=0.7; break; }
                case 2: case 3: case 4: { double n=Noise(); double band=d.F1.P(n)*0.5+d.F2.P(n)*1.1;
                          // The open hat rings for 0.32 s, the closed hat 0.05 s and the pedal
                          // 0.03 s; life is six decay times.
                          double decay=d.Kind==3?0.32:(d.Kind==2?0.05:0.03); double chl=d.F3.P(n)*1.5*Math.Exp(-t/0.0025); // stick click transient, halved for the pedal
                          s=band*Math.Exp(-t/decay)+(d.Kind==4?chl*0.5:chl); life=decay*6; break; }
                // Twelve inharmonic partials at 410 Hz times RideRatio, with the higher partials
                // quieter and shorter.
                case 5: { double bell=0; for(int h=0;h<d.Phs.Length;h++){ double ph=d.Phs[h]+TWO_PI*410*d.Var*RideRatio[h]/SR; if(ph>TWO_PI) ph-=TWO_PI; d.Phs[h]=ph;
                            bell+=Math.Sin(ph)/(1+h*0.35)*Math.Exp(-t/(1.3-h*0.07)); }
                          double n=Noise(); s=bell*0.22+d.F1.P(n)*0.5*Math.Exp(-t/0.7)+d.F2.P(n)*1.4*Math.Exp(-t/0.006); life=2.4; break; }
                default: { double n=Noise(); s=d.F1.P(n)*0.6*Math.Exp(-t/1.1)+d.F2.P(n)*0.9*Math.Exp(-t/0.5); life=3.5; break; }
            }
            // Synth open hats choke faster, with a 576-sample (12 ms) time constant.
            if(d.Choke>=0) s*=Math.Exp(-(d.Age-d.Choke)/576.0);
            dry+=s*d.Amp; d.Age++; if(t>life) drums.RemoveAt(i);
        }
        double rev=room.P(dry), inR=dry+rev*0.35; // synth kit gets room reverb, samples bypass it
        // The 0.55 low-pass coefficient applies to the synth path only.
        drumLp+=0.55*(inR-drumLp);
        return drumLp+kickBypass;
    }

    // ---------- synth guitar ----------
    void ReleasePads(){ foreach(var p in pads) p.Target=0; }

    /// <summary>
    /// Runs on the first tick of each bar and handles count-in, gap muting and the chord
    /// progression before GrooveBar chooses the groove mode. During count-in it returns early, so
    /// no groove decision or chord change is made.
    /// </summary>
    void BarStart()
    {
        curCountIn=bar<countInBars;
        if(curCountIn){ curMuted=false; inProg=false; ReleasePads(); return; } // groove and drone start with the first real bar
        int pb=bar-countInBars;
        // Gap training: with GapPlay 4 and GapMute 2, bars where pb%6 is 4 or 5 are muted.
        var ss=steps; curMuted=GapOn && GapPlay>0 && GapMute>0 && (pb%(GapPlay+GapMute))>=GapPlay;
        bool changed=false;
        // The first real bar, or a newly set progression, restarts at step 0.
        if(!inProg || progChanged){ progChanged=false; inProg=true; stepIdx=0; barInStep=0; changed=true; }
        else { barInStep++;
            if(ss.Length==0){ stepIdx=0; barInStep=0; }
            else if(stepIdx>=ss.Length){ stepIdx=0; barInStep=0; changed=true; } // loop overshoot after last step ended
            else if(barInStep>=ss[stepIdx].Bars){ stepIdx=(stepIdx+1)%ss.Length; barInStep=0; changed=true; } // never jump >1 step per bar
        }
        GrooveBar(pb);
        if(changed && ss.Length>0 && !SameChord(padStep,ss[stepIdx])) SetPad(ss[stepIdx]); // same chord (e.g. Fsus4->F): keep the string, don't re-strum
    }

    /// <summary>
    /// True only when the roots match, the interval lists match in order, and some pad is still
    /// sounding; a released drone is therefore re-struck even for the same chord.
    /// </summary>
    bool SameChord(Step a,Step b)
    {
        if(a==null || b==null || a.Root!=b.Root || a.Intervals.Length!=b.Intervals.Length) return false;
        for(int i=0;i<a.Intervals.Length;i++) if(a.Intervals[i]!=b.Intervals[i]) return false;
        foreach(var p in pads) if(p.Target>0){ return true; } // only if this chord is what's sounding now
        return false;
    }

    // ---------- Click / metronome sound (re-tunable here; timing and accent logic unchanged) ----------
    void AddClick(int level)
    {
        // Sounds 4 and up reuse drum voices: level 0 plays at 1.0, level 1 at 0.7, and sub clicks
        // at 0.35*max(0.2, 1.6*SubVol), e.g. 0.28 at SubVol 0.5.
        if(Sound>=4) { double v=level==0?1.0:level==1?0.7:0.35*Math.Max(0.2,SubVol*1.6);
            if(Sound==4){ AddDrum(2, v); return; } // click: closed hi-hat
            if(Sound==5){ if(level==0) AddDrum(0,0.9); AddDrum(2, level==0?0.85:v); return; } // downbeat adds a kick
            AddDrum(8,v); return; } // rimclick
        var c=new Click{Kind=Sound,Level=level};
        switch(Sound){
            case 0: c.F=new[]{1650.0,1150.0,850.0}[Math.Min(2,level)]; break;   // cowbell
            case 1: c.F=new[]{1760.0,1320.0,990.0}[Math.Min(2,level)]; break;   // wood tab
            case 3: c.F=new[]{600.0,560.0,540.0}[Math.Min(2,level)]; break;     // rim
            default: c.F=0; break; // noise tick has no pitch
        }
        // Decay per level: accent 60 ms, normal 35 ms, sub 20 ms; sub click level also scales with
        // SubVol.
        c.Dec=level==1?0.035:level==0?0.06:0.02;
        c.Amp=ClickVol*(level==1?0.72:level==0?1.0:0.5*SubVol);
        clicks.Add(c);
    }
    /// <summary>
    /// Renders the synth clicks for sounds 0-3 and drops each click once past its life.
    /// </summary>
    double RenderClicks()
    {
        double s=0;
        for(int i=clicks.Count-1;i>=0;i--){
            var c=clicks[i]; double t=c.Age/SR, v, life;
            switch(c.Kind){
                case 0:{
                    double ff=c.F*(1+0.35*Math.Exp(-t/0.004)); // pitch glides down onto the fundamental
                    c.Ph+=TWO_PI*ff/SR; v=Math.Sin(c.Ph)*Math.Exp(-t/0.022)*Math.Min(1,c.Age/16.0); life=0.15; break; }
                case 1:
                    c.Ph+=TWO_PI*c.F/SR; v=Math.Sin(c.Ph)*Math.Exp(-t/0.03)*Math.Min(1,c.Age/24.0)*0.85; life=0.18; break;
                case 2: { double n=rnd.NextDouble()*2-1; double a=(n-c.Prev)*0.45; c.Prev=n; v=a*Math.Exp(-t/c.Dec); life=c.Dec*6; break; } // differentiated noise tick
                default:
                    c.Ph+=TWO_PI*c.F/SR; v=(Math.Sin(c.Ph)+0.75*Math.Sin(c.Ph*1.4826))*0.55*Math.Exp(-t/0.06)*Math.Min(1,c.Age/20.0); life=0.3; break; // rim: two inharmonic partials
            }
            s+=v*c.Amp; c.Age++; if(t>life) clicks.RemoveAt(i);
        }
        return s;
    }

    /// <summary>
    /// Builds one drone voice for a chord step. It releases any sounding pads first and stores the
    /// step in padStep even when the drone is off or the step is null.
    /// </summary>
    void SetPad(Step s)
    {
        ReleasePads(); padStep=s;
        if(!DroneOn || s==null) return;
        // The root goes to MIDI 48 plus the root value, folded down to 56 or below; for example,
        // root 9 gives 57, which becomes 45.
        int root=48+s.Root; while(root>56) root-=12; // keep root in A2..G#3
        var mids=new List<int>(); var amp=new List<double>();
        mids.Add(root-12); amp.Add(0.55);                 // bass root below
        mids.Add(root); amp.Add(1.0);                     // root
        if(DroneMode==0){ mids.Add(root+12); amp.Add(0.4); }                    // 1+8
        else if(DroneMode==1){ mids.Add(root+7); amp.Add(0.8); mids.Add(root+12); amp.Add(0.4); } // 1+5+8: no 3rd = power-chord feel
        else { foreach(int iv in s.Intervals){ if(iv==0) continue; mids.Add(root+iv); amp.Add(0.75); } } // full chord, each tone a touch quieter

        int N=mids.Count;
        // Each tone has two oscillators: the second is detuned by det cents and weighted edge, the
        // first weighted 1-edge.
        var pv=new PadVoice{Sound=DroneSound, N=N*2, Inc=new double[N*2],Ph=new double[N*2],G=new double[N*2]};
        // 1/sqrt(N) keeps the sum from growing with the number of tones: four tones give 0.5.
        double s2=1/Math.Sqrt(N);
        double[] att={0.05,0.05,0.008,0.35,0.25,0.04,0.015}; // attack time in seconds per drone sound
        // Indexed by DroneSound clamped to 0..6.
        double det=new[]{2.5,0,2.5,7,5,0,6}[Math.Max(0,Math.Min(6,DroneSound))];
        for(int i=0;i<N;i++){
            double f=440*Math.Pow(2,(mids[i]-69)/12.0);
            for(int c=0;c<2;c++){ int j=i*2+c;
                pv.Inc[j]=f*Math.Pow(2,(c==0?0:det)/1200.0)/SR; // second oscillator detuned by det cents
                pv.Ph[j]=rnd.NextDouble();
                double edge=(DroneSound==3 || DroneSound==4?0.3:0.15);
                pv.G[j]=amp[i]*s2*(c==0?1-edge:edge);
            }
        }
        // Attack time comes from the table; release is 450 ms.
        pv.Att=1-Math.Exp(-1.0/(SR*att[Math.Max(0,Math.Min(att.Length-1,DroneSound))])); pv.Rel=1-Math.Exp(-1.0/(SR*0.45));
        pv.Target=1; pads.Add(pv);
    }
    readonly List<PadVoice> pads=new List<PadVoice>();
    /// <summary>
    /// Builds eight single-cycle wavetables from lists of harmonic amplitudes, each with TAB+1
    /// points so interpolation can read one point past the last index. Tables 4 and up are
    /// peak-normalised to 1.15; the first four keep their raw sums.
    /// </summary>
    static float[][] MakePadTables()
    {
        double[] v=new double[14]; for(int h=0;h<14;h++) v[h]=Math.Exp(-h*0.12)/(h+1); // violin-like: slowly falling saw spectrum
        double[] sqr=new double[16]; for(int h=0;h<16;h++) sqr[h]=1.0/(h+1);
        double[][] defs={
            new[]{1,0.22,0.07,0.025},
            new[]{1,0.65,0.4,0.28},     // organ
            new[]{1,0.12,0.05,0.00},    // piano
            new[]{1,0.62,0.35,0.25},
            v,
            new[]{0.6,0.9,0.75,0.45,0.18,0.08,0.12,0.1,0.05},
            new[]{1.0},                                               // sine
            sqr};
        var tabs=new float[defs.Length][];
        for(int d=0;d<defs.Length;d++){
            tabs[d]=new float[TAB+1]; double mx=0; var raw=new double[TAB+1];
            for(int k=0;k<=TAB;k++){ double w=TWO_PI*k/TAB,sum=0; for(int h=0;h<defs[d].Length;h++) sum+=defs[d][h]*Math.Sin((h+1)*w); raw[k]=sum; mx=Math.Max(mx,Math.Abs(sum)); }
            double g = d>=4 ? 1.15/Math.Max(1e-9,mx) : 1.0; // peak-normalise the richer tables
            for(int k=0;k<=TAB;k++) tabs[d][k]=(float)(raw[k]*g);
        }
        return tabs;
    }
    static readonly float[][] PadTab=MakePadTables();
    /// <summary>
    /// Mixes all drone voices. Each envelope moves toward Target with the attack or release
    /// coefficient, and voices drop out once released below 0.0005. The sum then passes a two-pole
    /// 1.8 kHz low-pass and is scaled by the smoothed DroneVol.
    /// </summary>
    double RenderPads()
    {
        double sum=0;
        for(int i=pads.Count-1;i>=0;i--){
            var p=pads[i];
            double d=p.Target>p.Env?p.Att:p.Rel;
            p.Env+=(p.Target-p.Env)*d;
            if(p.Target==0 && p.Env<0.0005){ pads.RemoveAt(i); continue; }
            var sc=new double[]{1.0,0.72,1.20,1.0,1.5,0.8,1.3}; // pad/drone level by tone
            int si=Math.Max(0,Math.Min(6,p.Sound));
            // Drone sounds 0-6 map to tables 0, 1, 2, 4, 5, 6, 7; table 3 is used only for the
            // piano's bright onset.
            int ti=new[]{0,1,2,4,5,6,7}[si];
            double scale=sc[si];
            var tb=PadTab[ti]; var tb3=PadTab[3];
            double spike=p.Sound==2 ? Math.Exp(-p.Age/(SR*0.35)) : 0; // piano: brighter onset fading over ~350 ms
            double oscSum=0;
            for(int n=0;n<p.N;n++){
                double ph=p.Ph[n]+p.Inc[n]; if(ph>=1) ph-=1; p.Ph[n]=ph;
                // Linear interpolation between table points; ph stays below 1, so idx+1 reaches at
                // most TAB.
                double fi=ph*TAB, ft=Math.Floor(fi); int idx=(int)ft; double a=fi-ft, v=tb[idx]+(tb[idx+1]-tb[idx])*a;
                if(spike>0.001) v+=spike*(tb3[idx]+(tb3[idx+1]-tb3[idx])*a-v);
                oscSum+=p.G[n]*v;
            }
            double gain=p.Env*scale;
            if(p.Sound==2) gain*=0.7+0.3*Math.Exp(-p.Age/(SR*0.6)); // piano: level sinks to 70% over the first second
            sum+=oscSum*gain;
            p.Age++;
        }
        // The coefficient 1-exp(-2π·1800/48000), about 0.21, is applied in two stages.
        double lp=1-Math.Exp(-TWO_PI*1800/SR); lp1+=lp*(sum-lp1); lp2+=lp*(lp1-lp2); // two-pole low-pass at 1.8 kHz
        droneVolS+=(DroneVol-droneVolS)*0.0015;
        return lp2*droneVolS*0.3;
    }
}
}
