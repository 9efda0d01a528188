using System;
using System.Windows.Forms;

namespace GrooveMetronom
{
    // The time signature's lower number: the buttons double and halve it, so it holds powers of two from 1 to 32.
    internal class PowNum : NumericUpDown
    {
        public PowNum() { Minimum = 1; Maximum = 32; Value = 4; }

        // The power of two nearest to v, within 1 to 32.
        public static decimal Snap(int v)
        {
            int best = 1;
            for (int p = 1; p <= 32; p *= 2) if (Math.Abs(v - p) < Math.Abs(v - best)) best = p;
            return best;
        }

        public override void UpButton() { Value = Math.Min(Maximum, Value * 2); }
        public override void DownButton() { Value = Math.Max(Minimum, Math.Floor(Value / 2)); }

        protected override void ValidateEditText()
        {
            int v;
            if (UserEdit && int.TryParse(Text, out v)) { UserEdit = false; Value = Snap(v); UpdateEditText(); }
            else base.ValidateEditText();
        }
    }
}
