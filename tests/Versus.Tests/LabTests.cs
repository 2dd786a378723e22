using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using Versus.Companion;
using Versus.Runtime;
using Xunit;

namespace Versus.Tests
{
    // Needs a display (xvfb-run). The decode runs against the backend stand-in from stubs/.
    public class LabTests : IClassFixture<BackendStandIn>
    {
        private readonly BackendStandIn backend;

        public LabTests(BackendStandIn backend) { this.backend = backend; }

        static DemoWindow Demo(string name, int speed, string x, string y, string z)
        {
            var demo = new DemoWindow(DemoWindow.LoadSchema());
            demo.NameInput.Editor.Text = name;
            demo.SpeedSlider.Value = speed;
            demo.PositionX.Editor.Text = x;
            demo.PositionY.Editor.Text = y;
            demo.PositionZ.Editor.Text = z;
            return demo;
        }

        [Fact]
        public void LabReadsTheDemoWindowAfterItsValuesChange()
        {
            WindowThread.Run(() =>
            {
                using (var demo = Demo("Tester", 42, "1", "2", "3"))
                using (var adapter = MainForm.AttachDemo(demo))
                {
                    var first = adapter.ReadPlayer();
                    Assert.True(first.IsAvailable, first.Status + ": " + first.Detail);
                    Assert.Equal("Tester", first.Value.Name);
                    Assert.Equal(42f, first.Value.Speed);
                    Assert.Equal("(1.00, 2.00, 3.00)", first.Value.Position.ToString());
                    Assert.Equal(0, first.Value.Sequence & 1);

                    // The heartbeat advances on the window's timer.
                    Thread.Sleep(800);
                    var later = adapter.ReadPlayer();
                    Assert.True(later.Value.Heartbeat > first.Value.Heartbeat);
                    Assert.Equal("Tester", later.Value.Name);
                }
            });
        }

        [Theory]
        [InlineData("", 0, "")]
        [InlineData("Tester", 100, "Tester")]
        // The 60-byte name field cuts a longer name at a character boundary: "a" and 30 × "é"
        // take 61 bytes, and the cut keeps "a" and 29 × "é" (59 bytes).
        [InlineData("aéééééééééééééééééééééééééééééé", 50, "aééééééééééééééééééééééééééééé")]
        public void DemoValuesAtTheirLimitsStillRead(string name, int speed, string expected)
        {
            WindowThread.Run(() =>
            {
                using (var demo = Demo(name, speed, "-0.5", "1e3", "3"))
                using (var adapter = MainForm.AttachDemo(demo))
                {
                    demo.PositionZ.Editor.Text = "x";
                    var read = adapter.ReadPlayer();
                    Assert.True(read.IsAvailable, read.Status + ": " + read.Detail);
                    Assert.Equal(expected, read.Value.Name);
                    Assert.Equal(speed, read.Value.Speed);
                    // A position that does not parse keeps its last value.
                    Assert.Equal("(-0.50, 1000.00, 3.00)", read.Value.Position.ToString());
                }
            });
        }

        [Fact]
        public void AdaptersListWhatTheyCanAndCannotDo()
        {
            string detached = MainForm.DescribeAdapters(null);
            Assert.Contains("versus.demo.v1  (demo)  ·  not attached", detached);
            Assert.Contains("cannot  player.read", detached);
            Assert.Matches(@"ReadPlayer\(\) +Unsupported", detached);
            WindowThread.Run(() =>
            {
                using (var demo = Demo("Tester", 42, "1", "2", "3"))
                using (var adapter = MainForm.AttachDemo(demo))
                {
                    string attached = MainForm.DescribeAdapters(adapter);
                    Assert.Contains("can     player.read", attached.Split('\n')[1]);
                    Assert.Contains("cannot  player.write", attached.Split('\n')[2]);
                }
            });
        }

        [Fact]
        public void ServiceDecodeAgreesWithTheLocalRead()
        {
            WindowThread.Run(() =>
            {
                using (var demo = Demo("Tester", 42, "1", "2", "3"))
                {
                    byte[] bytes = demo.Snapshot();
                    var local = MainForm.DecodeDemoBytes(demo, bytes);
                    var decode = RuntimeServerClient.DecodeAsync(backend.Url,
                        MainForm.DemoDecodeRequest(bytes), CancellationToken.None);
                    WindowThread.Pump(() => decode.IsCompleted);
                    var remote = decode.GetAwaiter().GetResult();
                    Assert.True(local.IsAvailable, local.Status + ": " + local.Detail);
                    Assert.Equal("Tester", remote.Name);
                    Assert.Equal("", MainForm.CompareDemo(local.Value, demo, remote));
                }
            });
        }
    }

    public class OverlayLayoutTests
    {
        [Theory]
        [InlineData(0, 214, 114)]
        [InlineData(1, 296, 114)]
        [InlineData(2, 214, 217)]
        [InlineData(3, 296, 217)]
        public void OverlaySitsInItsCornerOfTheTarget(int anchor, int x, int y)
        {
            var target = new Rectangle(200, 100, 500, 255);
            Assert.Equal(new Rectangle(x, y, 390, 124), OverlayLayout.Place(target, 390, 124, anchor, 14, 0));
        }

        [Fact]
        public void OverlayStaysBelowTheClientsTitleBar()
        {
            var target = new Rectangle(200, 100, 500, 255);
            Assert.Equal(144, OverlayLayout.Place(target, 390, 124, 1, 14, 30).Y);
            Assert.Equal(217, OverlayLayout.Place(target, 390, 124, 3, 14, 30).Y);
        }

        [Fact]
        public void OverlayShrinksToATooSmallTarget()
        {
            var target = new Rectangle(50, 60, 100, 50);
            Assert.Equal(target, OverlayLayout.Place(target, 390, 124, 3, 14, 0));
        }
    }
}
