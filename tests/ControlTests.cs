/*
 * Checks two small controls without a window: Slider keeps its value inside the range, raises
 * ValueChanged only when the value really changes, and pulls the value in when the maximum
 * shrinks; PowNum snaps to powers of two from 1 to 32 and steps by doubling and halving.
 */
using System;
using Xunit;

namespace GrooveMetronom.Tests
{
    public class ControlTests
    {
        [Fact]
        public void SliderClampsAndReportsOnlyRealChanges()
        {
            var s = new Slider { Minimum = 30, Maximum = 300 };
            int raised = 0;
            s.ValueChanged += (o, e) => raised++;
            s.Value = 100;
            s.Value = 100;
            Assert.Equal(1, raised);
            s.Value = 10;
            Assert.Equal(30, s.Value);
            // Already at the minimum, a step down is clamped back to 30 with no event, so the
            // count stays at 2.
            s.Value -= 1;
            Assert.Equal(30, s.Value);
            Assert.Equal(2, raised);
            s.Value = 250;
            s.Maximum = 200;
            Assert.Equal(200, s.Value);
        }

        [Fact]
        public void PowNumHoldsPowersOfTwo()
        {
            Assert.Equal(1m, PowNum.Snap(0));
            // Values snap to the nearer power: 5 goes to 4 and 7 to 8, 0 goes up to 1 and 100 down
            // to 32.
            Assert.Equal(4m, PowNum.Snap(5));
            Assert.Equal(8m, PowNum.Snap(7));
            Assert.Equal(32m, PowNum.Snap(100));
            var n = new PowNum { Value = 4 };
            n.UpButton(); Assert.Equal(8m, n.Value);
            n.DownButton(); n.DownButton(); n.DownButton(); n.DownButton(); Assert.Equal(1m, n.Value);
            n.Value = 32; n.UpButton(); Assert.Equal(32m, n.Value);
        }
    }
}
