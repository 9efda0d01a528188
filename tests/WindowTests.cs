using System;
using System.Windows.Forms;
using Xunit;

namespace GrooveMetronom.Tests
{
    public class WindowTests
    {
        [Fact]
        public void StartPlaysTheClickAndLightsTheBeats()
        {
            var f = Ui.Open();
            try
            {
                var engine = Ui.Get<Engine>(f, "engine");
                Assert.True(engine.DeviceOk);
                Ui.Get<Button>(f, "btnStart").PerformClick();
                Assert.True(engine.Running);
                long p0 = engine.PlayedSamples();
                Assert.True(Ui.Until(() => Ui.Get<BeatPanel>(f, "beats").Active >= 0, 4000));
                Assert.True(engine.PlayedSamples() > p0);
            }
            finally { f.Close(); }
        }
    }
}
