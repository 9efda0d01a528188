namespace GrooveMetronom
{
    // One scheduled click. Sample is the absolute audio-frame position.
    public class TickEvent
    {
        public long Sample;
        public int Beat;
        public int Tick;
        public int Bar;
        public int Step;
        public int BarInStep;
        /// <summary>
        /// Kept per event, so events in one schedule can differ in meter.
        /// </summary>
        public int BeatsPerBar;
        public bool Muted;
        public bool CountIn;
    }
}
