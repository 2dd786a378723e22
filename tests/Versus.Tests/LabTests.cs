/*
 * Drives a DemoWindow whose editors and slider the tests fill in, then checks three things: what
 * the adapter from MainForm.AttachDemo reads, how MainForm.DescribeAdapters lists capabilities
 * with and without an adapter, and that RuntimeServerClient.DecodeAsync returns the window's own
 * values. DecodeAsync is given the fixture's Url and a request built from the window's snapshot.
 * All window work runs inside WindowThread.Run. Each asynchronous result is waited for with
 * WindowThread.Pump before GetResult, so the window thread keeps handling messages in the
 * meantime.
 */
using System;
using System.Threading;
using Versus.Companion;
using Versus.Runtime;
using Xunit;

namespace Versus.Tests
{
    // Needs a display (xvfb-run). The decode runs against the backend stand-in from stubs/.
    public class LabTests : IClassFixture<BackendStandIn>
    {
        /// <summary>
        /// xUnit shares one instance across the class through IClassFixture, and only its Url is
        /// used, by the decode test.
        /// </summary>
        private readonly BackendStandIn backend;

        public LabTests(BackendStandIn backend) { this.backend = backend; }

        /// <summary>
        /// Builds a window from the loaded schema and fills all five inputs. Positions go in as
        /// text, so a test can also pass text that does not parse. Callers own and dispose the
        /// window.
        /// </summary>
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
                    // The sequence must be even; RuntimeTests treat an odd sequence as a snapshot
                    // caught mid-update.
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
                    // Z is broken only after the adapter is attached, so the read must still show
                    // the 3.00 set before. "1e3" in Y is read in exponent form as 1000.00.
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
            // With no adapter the description still names the demo schema, marks it not attached,
            // and reports player.read as unavailable with ReadPlayer() Unsupported.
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
                    // The capability rows follow a header: player.read is on the second row and
                    // player.write on the third. The padding after "can" lines it up with
                    // "cannot".
                    Assert.Contains("can     player.read", attached.Split('\n')[1]);
                    Assert.Contains("cannot  player.write", attached.Split('\n')[2]);
                }
            });
        }

        [Fact]
        public void TheServiceDecodesWhatTheDemoWindowHolds()
        {
            WindowThread.Run(() =>
            {
                using (var demo = Demo("Tester", 42, "1", "2", "3"))
                {
                    var decode = RuntimeServerClient.DecodeAsync(backend.Url,
                        MainForm.DemoDecodeRequest(demo.Snapshot()), CancellationToken.None);
                    // GetResult is called only after Pump sees the task complete, so it never
                    // blocks the window thread on a pending decode.
                    WindowThread.Pump(() => decode.IsCompleted);
                    var remote = decode.GetAwaiter().GetResult();
                    Assert.Equal(demo.NameInput.Editor.Text, remote.Name);
                    Assert.Equal(demo.SpeedSlider.Value, remote.Speed);
                    Assert.Equal(new[] { 1f, 2f, 3f }, new[] { remote.X, remote.Y, remote.Z });
                }
            });
        }
    }
}
