/*
 * Plain data holder of public fields, with no logic or checks.
 */
namespace GrooveMetronom
{
    public class Step
    {
        public int Root;
        public int[] Intervals;
        public string Symbol;
        public string Degree;
        public int Bars;
    }
}
