/*
 * Exercises the form's live-client path against a running copy of /bin/sleep that carries the
 * player's image name inside a version-named folder. It also covers the priority and
 * frame-rate-cap operations of RobloxPerformanceService. Private form members are reached through
 * the FormMembers helpers Get, Set and Call. LiveForm.Tick reproduces one timer tick: it
 * optionally selects a PID, runs ScanAsync to completion while pumping, runs RefreshLiveTest, and
 * returns the report text. Both live classes share one collection with parallelization disabled,
 * so they never overlap; FrameRateCapTests works only on XML files in its own temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Versus.Companion;
using Versus.Runtime;
using Xunit;
using static Versus.Tests.FormMembers;

namespace Versus.Tests
{
    // The stand-in client is a named process the whole machine sees, so these run alone.
    [CollectionDefinition("Live client", DisableParallelization = true)]
    public sealed class LiveClientCollection { }

    /// <summary>A copy of /bin/sleep named like the player, started for the running-client tests.</summary>
    public sealed class StandInClient : IDisposable
    {
        /// <summary>
        /// A unique temporary folder with a version-named subfolder that holds the image. Dispose
        /// removes the unique parent, which takes both.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "versus-live-" + Guid.NewGuid().ToString("N"), "version-0123456789abcdef");
        public readonly Process Process;

        public StandInClient()
        {
            Directory.CreateDirectory(Folder);
            string image = Path.Combine(Folder, "RobloxPlayerBeta.exe");
            // The copy keeps the player's file name. Started with the argument 120, it sleeps for
            // 120 seconds and then exits by itself.
            File.Copy("/bin/sleep", image);
            Process = Process.Start(new ProcessStartInfo(image, "120") { UseShellExecute = false });
        }

        public void Dispose()
        {
            // The process may already have exited. WaitForExit makes sure it is gone before its
            // folder is deleted.
            if (!Process.HasExited)
                Process.Kill();
            Process.WaitForExit();
            Process.Dispose();
            Directory.Delete(Path.GetDirectoryName(Folder), true);
        }
    }

    internal static class LiveForm
    {
        /// <summary>What the form's process timer does on each tick, with the given client picked.</summary>
        public static string Tick(MainForm form, int pid = 0)
        {
            // A pid of 0 leaves the current selection unchanged; any other value is written to the
            // form's selectedPid field before the scan.
            if (pid != 0)
                Set(form, "selectedPid", pid);
            // ScanAsync continues through the window thread's message queue.
            var scan = (Task)Call(form, "ScanAsync");
            WindowThread.Pump(() => scan.IsCompleted);
            scan.GetAwaiter().GetResult();
            Call(form, "RefreshLiveTest");
            // Returns the live-test report exactly as the form's rich text box shows it.
            return ((RichTextBox)Get(form, "liveTestBox")).Text;
        }
    }

    [Collection("Live client")]
    public sealed class LiveReportWithoutClientTests
    {
        [Fact]
        public void NoClientReportsOffline()
        {
            WindowThread.Run(() =>
            {
                using (var form = new MainForm())
                {
                    string report = LiveForm.Tick(form);
                    Assert.Contains("ClientDetected = False,", report);
                    // With no client, the report carries no Pid entry at all.
                    Assert.DoesNotContain("Pid = ", report);
                    Assert.StartsWith("Offline.", ((UiMetric)Get(form, "liveClientMetric")).AccessibleDescription);
                }
            });
        }

        [Fact]
        public void RefreshClientReportsFromTheWindowThread()
        {
            WindowThread.Run(() =>
            {
                using (var form = new MainForm())
                {
                    var details = (Label)Get(form, "operationDetails");
                    // Records every thread that changes the label's text. The assertion below
                    // requires that set to hold the window thread alone, even though the refresh
                    // awaits.
                    var writers = new System.Collections.Generic.HashSet<Thread>();
                    details.TextChanged += delegate { writers.Add(Thread.CurrentThread); };
                    var refresh = (Task)Call(form, "RefreshLiveTestNow", CancellationToken.None);
                    WindowThread.Pump(() => refresh.IsCompleted);
                    refresh.GetAwaiter().GetResult();
                    Assert.Equal("Real Roblox client refreshed.", details.Text);
                    Assert.Equal(new[] { Thread.CurrentThread }, writers);
                }
            });
        }
    }

    [Collection("Live client")]
    public sealed class LiveClientTests : IClassFixture<StandInClient>
    {
        private readonly StandInClient client;
        public LiveClientTests(StandInClient client) { this.client = client; }

        [Fact]
        public void RunningClientReportsItsMetricsAfterASecondSample()
        {
            WindowThread.Run(() =>
            {
                using (var form = new MainForm())
                {
                    string first = LiveForm.Tick(form, client.Process.Id);
                    Assert.Contains("ClientDetected = True,", first);
                    Assert.Contains("Pid = " + client.Process.Id + ",", first);
                    // The first tick reports CpuPercent as Sampling; only the second tick, 400 ms
                    // later, gives a number, 0.0 for an idle sleep. The image runs one thread, and
                    // its memory is not verified.
                    Assert.Contains("CpuPercent = Sampling,", first);
                    Assert.Contains("Threads = 1,", first);
                    Assert.Contains("ReadOnlyMemoryVerified = False,", first);
                    Thread.Sleep(400);
                    string second = LiveForm.Tick(form, client.Process.Id);
                    Assert.Contains("CpuPercent = 0.0,", second);
                    Assert.StartsWith("Running.", ((UiMetric)Get(form, "liveClientMetric")).AccessibleDescription);
                }
            });
        }

        [Fact]
        public void AutomaticPriorityIsAppliedToTheDetectedClient()
        {
            WindowThread.Run(() =>
            {
                using (var form = new MainForm())
                {
                    var settings = (CompanionSettings)Get(form, "settings");
                    // Priority setting 1 is expected to come out as AboveNormal. Auto-apply lets
                    // the tick apply it without a separate call.
                    settings.RobloxProcessPriority = 1;
                    settings.RobloxAutoApplyPriority = true;
                    LiveForm.Tick(form, client.Process.Id);
                    // Process caches its properties, so Refresh is needed before reading the
                    // priority the form set.
                    client.Process.Refresh();
                    Assert.Equal(ProcessPriorityClass.AboveNormal, client.Process.PriorityClass);
                    Assert.Contains("runs at AboveNormal priority.", ((Label)Get(form, "robloxPerformanceDetails")).Text);
                }
            });
        }

        /// <summary>
        /// VerifyBuildMemory opens the selected client through OpenVerified and fails with its
        /// status and detail when the reader is unavailable.
        /// </summary>
        [Fact]
        public void VerificationIsRefusedOffWindows()
        {
            WindowThread.Run(() =>
            {
                using (var form = new MainForm())
                {
                    LiveForm.Tick(form, client.Process.Id);
                    // CurrentProcess returns the snapshot taken by the tick's scan. Its PID, start
                    // ticks, image path and the image's SHA-256 are what OpenVerified receives.
                    // StartedUtc must have a value here, or .Value throws.
                    var snapshot = (ProcessSnapshot)Call(form, "CurrentProcess");
                    var opened = WindowsMemoryReader.OpenVerified(snapshot.Pid, snapshot.StartedUtc.Value.Ticks,
                        snapshot.ImagePath, WindowsMemoryReader.Sha256(snapshot.ImagePath));
                    Assert.False(opened.IsAvailable);
                    Assert.Equal(ReadStatus.Unsupported, opened.Status);
                }
            });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PriorityIsRefusedForAProcessThatIsNotThePlayer(bool playerPath)
        {
            using (var self = Process.GetCurrentProcess())
            {
                // Either the image is not the player, or the path names the player but the PID does not run it.
                string path = playerPath ? Path.Combine(client.Folder, "RobloxPlayerBeta.exe") : self.MainModule.FileName;
                // ApplyPriority must refuse before it changes anything: afterwards this test
                // process must still not be at High.
                Assert.Throws<InvalidDataException>(() => RobloxPerformanceService.ApplyPriority(self.Id, path, 2));
                Assert.NotEqual(ProcessPriorityClass.High, self.PriorityClass);
            }
        }
    }

    public sealed class FrameRateCapTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty folder,
        /// which Dispose removes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "versus-fps-" + Guid.NewGuid().ToString("N"));
        private string Settings { get { return Path.Combine(folder, "GlobalBasicSettings_13.xml"); } }
        private string Backups { get { return Path.Combine(folder, "Backups"); } }

        public FrameRateCapTests() { Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// Wraps property elements in a minimal settings document with fixed indentation and \n
        /// line ends, so expected text can be compared character for character.
        /// </summary>
        private static string Document(string properties)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<roblox version=\"4\">\n  <Item class=\"UserGameSettings\">\n    <Properties>\n" +
                properties + "\n    </Properties>\n  </Item>\n</roblox>\n";
        }

        [Fact]
        public void ApplyRewritesTheCapAndKeepsABackup()
        {
            string original = Document("      <int name=\"FramerateCap\">60</int>\n      <bool name=\"Fullscreen\">false</bool>");
            File.WriteAllText(Settings, original);
            FrameRateApplyResult result = RobloxPerformanceService.ApplyFrameRateCap(Settings, 144, Backups);
            Assert.Equal(144, RobloxPerformanceService.ReadFrameRateCap(Settings));
            // The rewrite changes only the number: the whole file must equal the original with 60
            // replaced by 144, formatting included.
            Assert.Equal(original.Replace(">60<", ">144<"), File.ReadAllText(Settings));
            // The backup holds the original text and sits directly in the Backups folder passed
            // in.
            Assert.Equal(original, File.ReadAllText(result.BackupPath));
            Assert.Equal(Backups, Path.GetDirectoryName(result.BackupPath));
        }

        /// <summary>
        /// The refusals are: no FramerateCap entry; two FramerateCap entries, the second in single
        /// quotes, so a duplicate is caught under either quoting; and a value of 90, which is
        /// refused although 144 passes in the test above.
        /// </summary>
        [Theory]
        [InlineData("      <bool name=\"Fullscreen\">false</bool>", 144, typeof(InvalidDataException))]
        [InlineData("      <int name=\"FramerateCap\">60</int>\n      <int name='FramerateCap'>120</int>", 144, typeof(InvalidDataException))]
        [InlineData("      <int name=\"FramerateCap\">60</int>", 90, typeof(ArgumentOutOfRangeException))]
        public void ApplyIsRefusedAndLeavesTheFile(string properties, int value, Type refusal)
        {
            string original = Document(properties);
            File.WriteAllText(Settings, original);
            Assert.Throws(refusal, () => RobloxPerformanceService.ApplyFrameRateCap(Settings, value, Backups));
            Assert.Equal(original, File.ReadAllText(Settings));
            // A refusal creates no backup folder and leaves no file beside the settings file.
            Assert.False(Directory.Exists(Backups));
            Assert.Single(Directory.GetFiles(folder));
        }
    }
}
