namespace GrooveMetronom
{
    // The state of one sustained voice: per-copy phase increments, phases and gains, plus
    // its envelope level, target, attack and release.
    internal class PadVoice
    {
        public int N, Sound;
        /// <summary>
        /// Inc, Ph and G hold one entry per copy and are indexed together.
        /// </summary>
        public double[] Inc, Ph, G;
        public double Env = 0, Target, Att, Rel, Age;
    }
}
