using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Versus.Companion;

internal sealed partial class MainForm : UiWindow
{
    private readonly LogTailer tailer = new LogTailer();
    private readonly CompatibilityDetector detector = new CompatibilityDetector();
    private readonly List<LogRow> logRows = new List<LogRow>();
    private SessionEvidence evidence = new SessionEvidence();
    private string activeLog = "", lastLogNotice = "", lastMarker = "No marker observed in this log.";
    private long totalLogBytes;
    private int pendingLogRows, logSourceRevision;
    private bool importedLog;
    private Label logDetails;
    private readonly RichTextBox logView = new RichTextBox { ReadOnly = true, WordWrap = false, DetectUrls = false };
    private readonly RichTextBox logEvidence = new RichTextBox { ReadOnly = true, DetectUrls = false };
    private readonly UiSwitch pauseLogView = new UiSwitch { Text = "Pause the view" };
    // Read only by MonitorLogsAsync, which is not started (PollLogs is the log pipeline).
    private readonly List<string> logLines = new List<string>();
    private readonly CancellationTokenSource logFolder = new CancellationTokenSource();
    private DateTime lastLogRefreshUtc;

    private void BuildLogsPage(UiStack page)
    {
        var card = new UiCard("Player log");
        card.Controls.Add(FieldLabel("Follows the newest Roblox player log in the log folder, one classified row per line. Importing a file shows that file instead until a folder is chosen again."));
        logDetails = FieldLabel("Waiting for a Roblox log file.\n" + lastMarker + "\n0.0 KiB read");
        logDetails.Height = Ui.S(64);
        logDetails.ForeColor = Ui.Muted;
        card.Controls.Add(logDetails);
        pauseLogView.CheckedChanged += delegate
        {
            // Resuming shows every row that arrived while the view was paused.
            if (!pauseLogView.Checked)
            {
                pendingLogRows = 0;
            }
            RenderLogs();
        };
        card.Controls.Add(pauseLogView);
        card.Controls.Add(new UiOutput(logView, "Waiting for a Roblox player log.", 360));
        card.Controls.Add(new UiRow(
            Decorate(SimpleButton("Import log file", ImportLogFile, 170), UiIcon.Download),
            Decorate(SimpleButton("Choose log folder", ChooseLogFolder, 190), UiIcon.Folder),
            Decorate(SimpleButton("Copy results", CopyResults, 160), UiIcon.Copy, true)));
        page.Controls.Add(card);

        var evidenceCard = new UiCard("Session evidence");
        logEvidence.Text = evidence.Report();
        evidenceCard.Controls.Add(new UiOutput(logEvidence, "No log evidence yet.", 320));
        page.Controls.Add(evidenceCard);
    }

    private LogBatch ReadLogBatch(string folder)
    {
        return tailer.Poll(folder);
    }

    /// <summary>
    /// While the view is paused only the switch changes, counting the rows that wait.
    /// The view holds the newest 800 rows.
    /// </summary>
    private void RenderLogs()
    {
        if (pauseLogView.Checked)
        {
            pauseLogView.Text = "Paused  ·  " + pendingLogRows + (pendingLogRows == 1 ? " new row waiting" : " new rows waiting");
            return;
        }
        pauseLogView.Text = "Pause the view";
        // Each row shows the client's event time, its class, module and message. Every line ends
        // in a line break, so the caret below sits at the start of a line and the view does not
        // scroll sideways.
        logView.Text = string.Concat(logRows.Skip(Math.Max(0, logRows.Count - 800)).Select(LogPresentation.Describe).Select(entry =>
            entry.Time + "  [" + (entry.Row.Historical ? "history / " : "") + entry.Row.Category + "]  " + (entry.Module.Length > 0 ? entry.Module + ": " : "") + entry.Message + "\n"));
        logView.SelectionStart = logView.TextLength;
        logView.ScrollToCaret();
    }

    /// <summary>
    /// A new log source ends the pause, so its rows show at once.
    /// </summary>
    private void ResetLogPause()
    {
        pendingLogRows = 0;
        pauseLogView.Checked = false;
    }

    /// <summary>
    /// Keeps lastMarker as it is when no row carries a marker.
    /// </summary>
    private void UpdateLogEvidenceMarker()
    {
        for (int index = logRows.Count - 1; index >= 0; index--)
        {
            var entry = LogPresentation.Describe(logRows[index]);
            if (entry.Marker.Length > 0)
            {
                lastMarker = "Last marker: " + entry.Marker + " at " + entry.Time;
                return;
            }
        }
    }

    private void RefreshEvidence()
    {
        evidence = SessionEvidence.From(logRows);
        logEvidence.Text = evidence.Report();
    }

    private void ImportLogFile()
    {
        using (var dialog = new OpenFileDialog { Title = "Import a Roblox log", Filter = "Log files (*.log)|*.log|All files (*.*)|*.*" })
        {
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                ImportLog(dialog.FileName);
            }
        }
    }

    /// <summary>
    /// Reads the file once with its own tailer, so a poll of the live log in flight cannot take its
    /// lines; PollLogs stays idle until a folder is chosen.
    /// </summary>
    private void ImportLog(string file)
    {
        var reader = new LogTailer();
        reader.SelectFile(file);
        var batch = reader.Poll("");
        if (batch.File.Length == 0)
        {
            SetOperation(batch.Notice);
            return;
        }
        importedLog = true;
        logSourceRevision++;
        logRows.Clear();
        ResetLogPause();
        logRows.AddRange(batch.Rows.Select(LogPresentation.Normalize));
        activeLog = batch.File;
        totalLogBytes = batch.BytesRead;
        lastMarker = "No marker observed in this log.";
        UpdateLogEvidenceMarker();
        logDetails.Text = LogPresentation.Safe(activeLog) + "\n" + lastMarker + "\n" + (totalLogBytes / 1024d).ToString("0.0") + " KiB read  ·  Imported log";
        detector.Detect(batch).ForEach(warning => AddEvent("Compatibility warning: " + warning));
        RenderLogs();
        RefreshEvidence();
        AddEvent("Imported log " + LogPresentation.Safe(activeLog) + ".");
    }

    private void ChooseLogFolder()
    {
        using (var dialog = new FolderBrowserDialog { Description = "Choose the Roblox log folder", SelectedPath = string.IsNullOrWhiteSpace(settings.LogFolder) ? AppPaths.RobloxLogs : settings.LogFolder })
        {
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                UseLogFolder(dialog.SelectedPath);
            }
        }
    }

    /// <summary>
    /// The next poll reads the newest player log of this folder from its tail, as a new log.
    /// </summary>
    private void UseLogFolder(string folder)
    {
        settings.LogFolder = folder;
        SaveSettings();
        importedLog = false;
        logSourceRevision++;
        tailer.SelectFile("");
        SetOperation("Reading player logs from " + LogPresentation.Safe(folder) + ".");
    }

    private void CopyResultSummary()
    {
        Clipboard.SetText(Privacy.Redact(logDetails.Text + "\n\n" + evidence.Report()));
        SetOperation("Log results copied.");
    }
}
