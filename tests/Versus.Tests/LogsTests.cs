/*
 * Covers the log pipeline end to end. LogTailer.Poll picks a log in a folder and returns its new
 * rows, and LogClassifier.Classify gives each row a category. LogPresentation splits rows into
 * module, message and marker and refines categories, SessionEvidence.From folds normalized rows
 * into a report and a timeline, and CompatibilityDetector turns counts into warnings. The last
 * test drives the form's log view through its private members: polling, pausing, resuming and
 * importing. Each test gets its own temporary folder, and the constants are log lines reused
 * across tests and InlineData.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Versus.Companion;
using Xunit;
using static Versus.Tests.FormMembers;

namespace Versus.Tests;

public sealed class LogsTests : IDisposable
{
    /// <summary>
    /// Every line starts with an ISO UTC timestamp and more comma-separated fields, followed by a
    /// bracketed FLog or DFLog channel and the message.
    /// </summary>
    private const string Start = "2026-05-01T18:04:10.100Z,0.100000,1f4c,6 [FLog::RobloxStarter] Starting module: RobloxPlayer";
    private const string Update = "2026-05-01T18:04:10.400Z,0.400000,1f4c,6 [FLog::UpdateController] Update check answered {\"version\":\"0.655.0.6550660\",\"clientVersionUpload\":\"version-3f2a9c1b7d4e4a10\"}";
    private const string Vendor = "2026-05-01T18:04:11.000Z,1.000000,1f4c,6 [FLog::Graphics] D3D11 Adapter: Vendor 0x10de";
    private const string Adapter = "2026-05-01T18:04:11.010Z,1.010000,1f4c,6 [FLog::Graphics] D3D11 Adapter: NVIDIA GeForce RTX 3060";
    private const string Menu = "2026-05-01T18:04:12.000Z,2.000000,1f4c,6 [FLog::SingleSurfaceApp] setStage: (stage:LuaApp)";
    private const string Join = "2026-05-01T18:04:20.000Z,10.000000,2a10,6 [FLog::Output] ! Joining game '6f1c2b7e-5d3a-4c1e-9b7f-2e8d4a6c0b13' place 1818 at 127.0.0.1";
    private const string Transport = "2026-05-01T18:04:20.300Z,10.300000,2a10,6 [FLog::Network] Transport chosen: selectedTransport=RakNet";
    private const string Attempt = "2026-05-01T18:04:20.500Z,10.500000,2a10,6 [DFLog::RbxTransportRnaExp] Creating connection to 127.0.0.1|53640";
    private const string Failure = "2026-05-01T18:04:35.500Z,25.500000,2a10,6 [DFLog::NetworkClient] Failed to connect to server: timed out after 15 seconds";
    private const string Http = "2026-05-01T18:04:36.000Z,26.000000,3b02,6 [DFLog::HttpTraceError] HttpResponse(#41) status:503 Service Unavailable url:https://gamejoin.roblox.com/v1/join-game";
    private const string Limited = "2026-05-01T18:04:37.000Z,27.000000,3b02,6 [DFLog::HttpTraceError] HttpResponse(#42) status:429 Too Many Requests url:https://gamejoin.roblox.com/v1/join-game";

    private readonly string folder = Path.Combine(Path.GetTempPath(), "versus-logs-" + Guid.NewGuid().ToString("N"));

    public LogsTests() { Directory.CreateDirectory(folder); }

    public void Dispose() { Directory.Delete(folder, true); }

    /// <summary>
    /// Appends rather than overwrites, so writing the same name again adds lines to an existing
    /// log; each line ends in \n.
    /// </summary>
    private string Write(string name, params string[] lines)
    {
        string path = Path.Combine(folder, name);
        File.AppendAllText(path, string.Join("\n", lines) + "\n");
        return path;
    }

    [Fact]
    public void NewestPlayerLogIsTailedClassifiedAndFoldedIntoTheEvidenceReport()
    {
        Write("0.655.0_20260501T180400Z_Player_1A2B3_last.log", Start, Update, Vendor, Adapter, Menu, Join, Transport, Attempt);
        // The older Player log is dated a day back by write time, and the Studio log, though
        // written last, is not a Player log. The poll must still pick the _Player_1A2B3 file.
        File.SetLastWriteTimeUtc(Write("0.654.0_20260430T090000Z_Player_9F8E7_last.log", Menu), DateTime.UtcNow.AddDays(-1));
        Write("0.655.0_20260501T180400Z_Studio_1A2B3_last.log", Failure);
        var tailer = new LogTailer();
        var first = tailer.Poll(folder);
        Assert.True(first.Changed);
        Assert.Contains("_Player_1A2B3", first.File);
        Write("0.655.0_20260501T180400Z_Player_1A2B3_last.log", Failure, Attempt);
        var appended = tailer.Poll(folder);
        // Appending to the same file is not a change of file: Changed is false, and Rows holds
        // only the two new lines.
        Assert.False(appended.Changed);
        Assert.Equal(new[] { "Join failure", "Connection attempt" }, appended.Rows.Select(row => row.Category));

        // "Entries: 10" is the eight first rows plus the two appended. The latest timestamp comes
        // from the failure line, even though an attempt was appended after it. The timeline keeps
        // only rows that have a marker: Start, Menu, Join, Attempt, Failure and the second Attempt
        // give six, while the update, graphics and transport lines add none.
        var evidence = SessionEvidence.From(first.Rows.Concat(appended.Rows).Select(LogPresentation.Normalize));
        string report = evidence.Report();
        Assert.Contains("Join state: Join failed", report);
        Assert.Contains("Client version: 0.655.0.6550660", report);
        Assert.Contains("Deployment: version-3f2a9c1b7d4e4a10", report);
        Assert.Contains("Graphics: NVIDIA GeForce RTX 3060", report);
        Assert.Contains("Selected transport: RakNet", report);
        Assert.Contains("Requested place: 1818", report);
        Assert.Contains("Latest source timestamp (UTC): 2026-05-01T18:04:35.5000000Z", report);
        Assert.Contains("Entries: 10 | Join failure lines: 1", report);
        Assert.Equal(new[] { "Launch requested", "App menu", "Joining requested place", "Connection attempt", "Join failed", "Connection attempt" },
            evidence.Timeline.Select(entry => entry.Marker));
    }

    [Theory]
    [InlineData(Join, "Output", "! Joining game '6f1c2b7e-5d3a-4c1e-9b7f-2e8d4a6c0b13' place 1818 at 127.0.0.1", "Joining requested place")]
    [InlineData(Attempt, "RbxTransportRnaExp", "Creating connection to 127.0.0.1|53640", "Connection attempt")]
    [InlineData("2026-05-01T18:05:00.000Z,50.000000,2a10,6 [DFLog::NetworkClient] Client:Disconnect 277", "NetworkClient", "Client:Disconnect 277", "Disconnect reported")]
    [InlineData("[FLog::Output] Settings loaded", "Output", "Settings loaded", "")]
    [InlineData("[Sensitive line omitted]", "", "[Sensitive line omitted]", "")]
    public void DescribeReadsModuleMessageAndMarker(string text, string module, string message, string marker)
    {
        // EventUtc is set only for lines that begin with a timestamp. The bare bracketed line
        // still yields its module, and the omitted-line text has no module and keeps all of its
        // text as the message.
        var entry = LogPresentation.Describe(new LogRow { ObservedUtc = DateTime.UtcNow, Text = text, Category = LogClassifier.Classify(text) });
        Assert.Equal(module, entry.Module);
        Assert.Equal(message, entry.Message);
        Assert.Equal(marker, entry.Marker);
        Assert.Equal(text.StartsWith("2026", StringComparison.Ordinal), entry.EventUtc.HasValue);
    }

    [Theory]
    [InlineData(Limited, "Rate limit")]
    [InlineData(Http, "HTTP error")]
    [InlineData(Transport, "Transport")]
    [InlineData(Attempt + ", selectedTransport=RakNet", "Connection attempt")]
    public void NormalizeGivesRateLimitAndTransportRows(string text, string category)
    {
        // A 429 response becomes Rate limit and the 503 becomes HTTP error. A connection-attempt
        // line stays Connection attempt even with selectedTransport text appended.
        Assert.Equal(category, LogPresentation.Normalize(new LogRow { Text = text, Category = LogClassifier.Classify(text) }).Category);
    }

    [Fact]
    public void DetectorWarnsOncePerLogWhenACountReachesItsLimit()
    {
        var detector = new CompatibilityDetector();
        // Every batch names the same file, so only Changed tells the detector that a new log
        // began.
        LogBatch Batch(bool changed, params string[] lines)
        {
            var batch = new LogBatch { Changed = changed, File = "a_Player_1.log" };
            batch.Rows.AddRange(lines.Select(line => new LogRow { Text = line, Category = LogClassifier.Classify(line) }));
            return batch;
        }
        // One failure and two HTTP errors stay under the limits, so no warning is given.
        Assert.Empty(detector.Detect(Batch(true, Failure, Http, Http)));
        // The same log continues, so its counts add to the first batch's: the warnings read two
        // failures and three HTTP errors, and the 429 adds a third warning of its own.
        var warnings = detector.Detect(Batch(false, Failure, Http, Limited));
        Assert.Equal(3, warnings.Count);
        Assert.StartsWith("Roblox failed to join 2 times", warnings[0]);
        Assert.StartsWith("3 HTTP errors", warnings[1]);
        Assert.Contains("HTTP 429", warnings[2]);
        // Repeating the batch gives nothing, since each warning is given once per log. A batch
        // with Changed true starts a new log, and the 429 warns again.
        Assert.Empty(detector.Detect(Batch(false, Failure, Http, Limited)));
        Assert.Single(detector.Detect(Batch(true, Limited)));
    }

    [Fact]
    public void PauseHoldsNewRowsUntilResumedAndAnImportedFileReplacesTheLiveLog()
    {
        string live = Write("0.655.0_20260501T180400Z_Player_1A2B3_last.log", Start, Join, Transport, Attempt);
        WindowThread.Run(() =>
        {
            using (var form = new MainForm())
            {
                ((CompanionSettings)Get(form, "settings")).LogFolder = folder;
                // LogFolder was set to the test folder just above, so the first poll tails the log
                // written at the start.
                var view = (RichTextBox)Get(form, "logView");
                var pause = (UiSwitch)Get(form, "pauseLogView");
                var details = (Label)Get(form, "logDetails");
                Poll(form);
                // Rows found on the first poll are shown tagged as history.
                Assert.Contains("[history / Transport]", view.Text);
                Assert.Contains("Last marker: Connection attempt", details.Text);
                Assert.Contains("Requested place: 1818", ((RichTextBox)Get(form, "logEvidence")).Text);

                // Pausing holds new rows back from the view and counts them in the switch text,
                // but the evidence is already updated with the join failure.
                pause.Checked = true;
                Write(Path.GetFileName(live), Failure);
                Poll(form);
                Assert.DoesNotContain("Join failure", view.Text);
                Assert.Equal("Paused  ·  1 new row waiting", pause.Text);
                Assert.Equal("Join failed", ((SessionEvidence)Get(form, "evidence")).State);
                // Resuming releases the held row into the view and restores the switch text.
                pause.Checked = false;
                Assert.Contains("[Join failure]", view.Text);
                Assert.Equal("Pause the view", pause.Text);

                // Importing replaces the live rows. The view loses the earlier Transport row, the
                // evidence is rebuilt from the imported lines, and their 429 produces a warning in
                // the events box.
                Call(form, "ImportLog", Write("imported.log", Menu, Limited));
                Assert.Contains("Imported log", details.Text);
                Assert.DoesNotContain("Transport", view.Text);
                Assert.Equal("App menu", ((SessionEvidence)Get(form, "evidence")).State);
                Assert.Contains("Compatibility warning: Roblox rate-limited this client", ((RichTextBox)Get(form, "events")).Text);
                // After an import, further growth of the live log is not shown in the view.
                Write(Path.GetFileName(live), Http);
                Poll(form);
                Assert.DoesNotContain("HTTP error", view.Text);
            }
        });
    }

    private static void Poll(MainForm form)
    {
        // PollLogs is pumped to completion on the window thread, like the scans in the live tests.
        var poll = (Task)Call(form, "PollLogs");
        WindowThread.Pump(() => poll.IsCompleted);
        poll.GetAwaiter().GetResult();
    }
}
