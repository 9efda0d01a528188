/*
 * Drives Engine without the window. Two tests render 512-sample blocks offline and measure their
 * loudness, one runs the groove self-check, and one checks that the device keeps playing in real
 * time. These tests use the constructor argument 2 for offline rendering and 0 for device
 * playback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace GrooveMetronom.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Root mean square on a 0 to 1 scale, dividing each sample by 32768; Math.Max keeps an
        /// empty sequence from dividing by zero, and it gives 0.
        /// </summary>
        static double Rms(IEnumerable<short> s) { double e = 0; int n = 0; foreach (short v in s) { e += (v / 32768.0) * (v / 32768.0); n++; } return Math.Sqrt(e / Math.Max(1, n)); }

        static List<short> Render(Engine e, double seconds)
        {
            var all = new List<short>(); var buf = new short[512];
            // Renders whole 512-sample blocks until the list reaches the asked length, so it can
            // overshoot by up to 511 samples; 4 s at 48000 is 192000 samples, exactly 375 blocks.
            while (all.Count < Engine.SR * seconds) { e.Render(buf); all.AddRange(buf); }
            return all;
        }

        [Fact]
        public void OfflineClickAndGrooveAreAudibleWithTheTicksOfBarOne()
        {
            var e = new Engine(2) { Bpm = 120, ClickVol = 0.8, DroneOn = false };
            e.Start();
            var click = Render(e, 4);
            Assert.True(Rms(click) > 0.001);
            // Bar 1 outside the count-in; Tick 0 marks the beat onsets.
            var ticks = e.Events.Where(t => t.Bar == 1 && !t.CountIn).ToList();
            // Four beats at 120 BPM: half a second apart.
            Assert.Equal(new[] { 0, 1, 2, 3 }, ticks.Where(t => t.Tick == 0).Select(t => t.Beat).ToArray());
            var starts = ticks.Where(t => t.Tick == 0).Select(t => t.Sample).ToArray();
            // SR / 2 samples between beats 0 and 1, 24000 at 48 kHz.
            Assert.Equal(Engine.SR / 2, starts[1] - starts[0]);

            var g = new Engine(2) { Bpm = 100, ClickVol = 0.8, DroneOn = false, Groove = 1 };
            g.Start();
            Assert.True(Rms(Render(g, 3)) > 0.001);
        }

        [Fact]
        public void GrooveSelfTestFindsNoFaults()
        {
            string report = Engine.CheckGrooves();
            Assert.DoesNotContain("FEHLER", report);
            Assert.Contains("Grooves gesamt: " + Engine.GrooveNames.Length, report);
        }

        [Fact]
        public void DeviceStandInPlaysInRealTime()
        {
            var e = new Engine(0);
            try
            {
                Assert.True(e.DeviceOk);
                long a = e.PlayedSamples();
                Thread.Sleep(400);
                long b = e.PlayedSamples();
                // 400 ms at 48 kHz is 19200 samples; the queue keeps the device playing.
                Assert.InRange(b - a, 12000, 30000);
            }
            finally { e.Dispose(); }
        }
    }
}
