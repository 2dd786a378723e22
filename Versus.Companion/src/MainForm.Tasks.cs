/*
 * Runs the form's background jobs and feeds their results back into the UI: polling local Roblox
 * logs, refreshing the game catalogue from the backend, refreshing the live client test, and a
 * read-only memory check of the selected Roblox process. Slow work runs through Task.Run or
 * awaited clients. Each method checks afterwards whether the form is closing, or whether the
 * source or process has changed, before it writes shared fields or controls. The results land in
 * shared state such as logRows, totalLogBytes, activeLog, gameCatalogue and the live* probe
 * fields, which other parts of the form render.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Versus.Runtime;

namespace Versus.Companion;

internal sealed partial class MainForm : UiWindow
{
    /// <summary>
    /// Reads one log batch off the UI thread and merges it into logRows. The batch is dropped if
    /// the form is closing, a log was imported, or logSourceRevision moved during the read, so rows
    /// from an old source never mix with the current one.
    /// </summary>
    private async Task PollLogs()
    {
        if (closing || importedLog)
        {
            return;
        }
        // The revision is captured before the await so that the check after the read can spot a
        // source switch made while the batch was being read.
        var revision = logSourceRevision;
        var folder = string.IsNullOrWhiteSpace(settings.LogFolder) ? AppPaths.RobloxLogs : settings.LogFolder;
        var batch = await Task.Run(() => ReadLogBatch(folder));
        if (closing || importedLog || revision != logSourceRevision)
        {
            return;
        }
        // Bytes are added before the Changed check. When the file changed, the total is then reset
        // to this batch alone: 40960 bytes read earlier plus 3072 from a new file leaves 3072, not
        // 44032.
        totalLogBytes += batch.BytesRead;
        if (batch.Changed)
        {
            logRows.Clear();
            totalLogBytes = batch.BytesRead;
            ResetLogPause();
            lastMarker = "No marker observed in this log.";
        }
        if (batch.File.Length > 0)
        {
            activeLog = batch.File;
        }
        foreach (var row in batch.Rows)
        {
            logRows.Add(LogPresentation.Normalize(row));
        }
        // Rows are still stored while the view is paused; pendingLogRows only counts how many
        // arrived unseen.
        if (pauseLogView.Checked)
        {
            pendingLogRows += batch.Rows.Count;
        }
        if (batch.Rows.Count > 0 || batch.Changed)
        {
            UpdateLogEvidenceMarker();
        }
        // A notice becomes an event only when it differs from the last one, so a poll that repeats
        // the same notice adds nothing.
        if (batch.Notice.Length > 0 && batch.Notice != lastLogNotice)
        {
            lastLogNotice = batch.Notice;
            AddEvent(batch.Notice);
        }
        detector.Detect(batch).ForEach(warning => AddEvent("Compatibility warning: " + warning));
        // The byte total is shown in KiB with one decimal, so 2560 bytes reads as 2.5 KiB.
        logDetails.Text = LogPresentation.Safe(activeLog.Length == 0 ? "Waiting for a Roblox log file." : activeLog) + "\n" + lastMarker + "\n" + (totalLogBytes / 1024d).ToString("0.0") + " KiB read  ·  Local log";
        tooltips.SetToolTip(logDetails, logDetails.Text + "\n" + LogPresentation.Safe(batch.Notice));
        // Rendering and the evidence refresh are skipped on idle polls; only the details text and
        // tooltip are rewritten then.
        if (batch.Rows.Count > 0 || batch.Changed)
        {
            RenderLogs();
            RefreshEvidence();
        }
    }

    /// <summary>
    /// Wraps the synchronous copy in an already completed task so it goes through the shared Run
    /// wrapper like the other operations.
    /// </summary>
    private async void CopyResults()
    {
        await Run("Copy results", _ => { CopyResultSummary(); return Task.FromResult(0); });
    }

    /// <summary>
    /// Exceptions from the client propagate to the caller. The closing check after the await keeps
    /// a form that is shutting down from updating its controls.
    /// </summary>
    private async Task LoadBackendGameCatalogue(CancellationToken token, bool announce)
    {
        GameCatalogueFeed refreshed = await gameCatalogueClient.GetAsync(settings.RuntimeServerUrl, token);
        if (closing)
        {
            return;
        }
        gameCatalogue = refreshed;
        RenderGameCatalogueFilters();
        RenderGameCatalogue();
        // If GeneratedUtc does not parse as a date, the raw string is shown instead of a local
        // time.
        string formattedDate = DateTime.TryParse(refreshed.GeneratedUtc, out DateTime generated)
            ? generated.ToLocalTime().ToString("g")
            : refreshed.GeneratedUtc;
        gameCatalogueSource.Text = "Live backend catalogue v" + refreshed.CatalogueVersion + " - updated " + formattedDate + ".";
        tooltips.SetToolTip(gameCatalogueSource, gameCatalogueSource.Text);
        if (announce)
        {
            AddEvent("Game catalogue refreshed. " + refreshed.Games.Length + " entries are available to browse.");
        }
        SetOperation("Game catalogue is up to date.");
    }

    /// <summary>
    /// An async void starter, so it must catch everything itself. Cancellation is ignored. Any
    /// other failure keeps the catalogue already held and shows the redacted error message beside
    /// the source label.
    /// </summary>
    private async void StartGameCatalogueRefresh()
    {
        if (closing)
        {
            return;
        }
        try
        {
            await LoadBackendGameCatalogue(gameCatalogueLifetime.Token, false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!closing)
            {
                gameCatalogueSource.Text = "Backend catalogue unavailable. Using the bundled copy. " + Privacy.Redact(ex.Message);
                tooltips.SetToolTip(gameCatalogueSource, gameCatalogueSource.Text);
            }
        }
    }

    /// <summary>
    /// The token is checked before and after the scan because ScanAsync is not given the token.
    /// </summary>
    private async Task RefreshLiveTestTask(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        await ScanAsync();
        token.ThrowIfCancellationRequested();
        RefreshLiveTest();
        SetOperation(CurrentProcess() is null ? "No running Roblox client detected." : "Real Roblox client test refreshed.");
    }

    /// <summary>
    /// Carries probe results out of the background task. Scheduler stays null and ProfileId empty
    /// when no matching profile was used, and Player stays null when the player probe was never
    /// reached.
    /// </summary>
    private sealed class LiveMemoryVerification
    {
        public PortableExecutableObservation Image { get; set; }
        public RobloxSchedulerObservation Scheduler { get; set; }
        public string ProfileId { get; set; } = "";
        public ReadResult<RobloxPlayerObservation> Player { get; set; }
        public int PlayerAttempts { get; set; }
    }

    /// <summary>
    /// Verifies the selected process by pid and start time, asks the user for consent, runs the
    /// probes in the background, and only then publishes the results to the live* fields and
    /// labels.
    /// </summary>
    private async Task VerifyBuildMemory(CancellationToken token)
    {
        ProcessSnapshot process = CurrentProcess();
        if (process == null)
        {
            throw new InvalidOperationException("Launch Roblox and refresh the selected process first.");
        }
        if (!process.StartedUtc.HasValue || string.IsNullOrWhiteSpace(process.ImagePath))
        {
            throw new InvalidOperationException("The exact Roblox process start time and executable path are required.");
        }

        // These values are copied out of the snapshot so that the background lambda and the final
        // identity check work from one fixed view of the process.
        var pid = process.Pid;
        var startedTicks = process.StartedUtc.Value.Ticks;
        var imagePath = process.ImagePath;
        var selectedVersion = process.Version;
        ulong expected;
        // NumberStyles.None rejects signs, spaces and separators, so "123" parses but " 123" gives
        // null. A null means no expected place is passed to the player probe.
        ulong? expectedPlace = ulong.TryParse(evidence.Place, NumberStyles.None, CultureInfo.InvariantCulture, out expected)
            ? expected
            : (ulong?)null;
        // Declining the dialog returns quietly, without an error or any state change.
        if (!UiDialog.Ask(
            this,
            "Verify Roblox build memory?",
            "The companion will open the exact selected process with read-only VM_READ access and validate its executable PE headers. If the installed exact-build profile matches, it will read bounded scheduler metadata and the local player's identity, position, health and walk speed.\n\nIt will not scan the address space, inspect other players, draw ESP, write values, inject code or send bytes to the server.",
            "Verify read-only",
            "Cancel"))
        {
            return;
        }

        var verification = await Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            ulong imageBase;
            string processImagePath;
            using (var clientProcess = Process.GetProcessById(pid))
            {
                if (clientProcess.HasExited)
                {
                    throw new InvalidOperationException("The selected Roblox process exited.");
                }
                // unchecked keeps the address bits unchanged when the signed pointer value is cast
                // to ulong.
                imageBase = unchecked((ulong)clientProcess.MainModule.BaseAddress.ToInt64());
                processImagePath = clientProcess.MainModule.FileName;
            }
            // Both paths are normalised with GetFullPath and compared case-insensitively, so a
            // different module loaded at that pid stops the probe.
            if (!string.Equals(Path.GetFullPath(processImagePath), Path.GetFullPath(imagePath), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The selected module path changed before the memory probe.");
            }

            // The hash of the file on disk is used twice: to open the process and later to match
            // the build profile.
            string observedImageSha = WindowsMemoryReader.Sha256(imagePath);
            var opened = WindowsMemoryReader.OpenVerified(
                pid,
                startedTicks,
                imagePath,
                observedImageSha);
            if (!opened.IsAvailable)
            {
                throw new InvalidOperationException(opened.Status + ": " + opened.Detail);
            }
            using (WindowsMemoryReader reader = opened.Value)
            {
                // The header region must be readable before PE parsing is attempted; the message
                // shown differs for an unreadable region and a failed query.
                var region = reader.QueryRegion(imageBase);
                if (!region.IsAvailable || !region.Value.Readable)
                {
                    throw new InvalidOperationException(region.IsAvailable
                        ? "The executable header region is not readable."
                        : region.Status + ": " + region.Detail);
                }
                var image = PortableExecutableProbe.Inspect(reader, imageBase);
                if (!image.IsAvailable)
                {
                    throw new InvalidOperationException(image.Status + ": " + image.Detail);
                }
                var result = new LiveMemoryVerification { Image = image.Value };
                string buildFolder = Path.GetFileName(Path.GetDirectoryName(imagePath));
                // If no build can be read from the parent folder name, only the PE image result
                // comes back, and the UI reports that no exact profile matched.
                if (DownloadPolicy.BuildFromFolder(buildFolder).Length == 0)
                {
                    return result;
                }
                // The profile file name is the build folder with its "version-" prefix replaced by
                // "roblox-", under the compatibility folder beside the executable.
                string profilePath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "compatibility",
                    "roblox-" + buildFolder.Substring("version-".Length) + ".json");
                // A missing profile is not an error and yields the image-only result, but a
                // profile that does not match is raised as an error below.
                if (!File.Exists(profilePath))
                {
                    return result;
                }
                var profile = RobloxMemoryProfile.Load(profilePath);
                if (!profile.Matches(buildFolder, selectedVersion, Path.GetFileName(imagePath), observedImageSha, image.Value))
                {
                    throw new InvalidOperationException("BuildMismatch: the scheduler profile does not match the exact executable identity.");
                }
                var scheduler = RobloxSchedulerProbe.Inspect(reader, imageBase, profile);
                if (!scheduler.IsAvailable)
                {
                    throw new InvalidOperationException(scheduler.Status + ": " + scheduler.Detail);
                }
                result.ProfileId = profile.Id;
                result.Scheduler = scheduler.Value;
                // Only the WaitingForCharacter status is retried, at most 8 attempts in total.
                // Every other status, or success, stops at once, and the last observation and
                // attempt count are kept.
                const int maximumPlayerAttempts = 8;
                for (int attempt = 1; attempt <= maximumPlayerAttempts; attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    var playerObservation = RobloxPlayerProbe.Inspect(reader, imageBase, profile, expectedPlace);
                    result.Player = playerObservation;
                    result.PlayerAttempts = attempt;
                    if (playerObservation.IsAvailable
                        || playerObservation.Status != ReadStatus.WaitingForCharacter
                        || attempt == maximumPlayerAttempts)
                    {
                        break;
                    }
                    // WaitOne returns true only when the token is cancelled, which then throws.
                    // Otherwise the loop tries again after the full delay.
                    if (token.WaitHandle.WaitOne(PlayerProbeRetryDelayMilliseconds))
                    {
                        token.ThrowIfCancellationRequested();
                    }
                }
                return result;
            }
        }, token);
        var verified = verification.Image;
        token.ThrowIfCancellationRequested();
        // The pid and start ticks are checked again after the background work, so a restart, or a
        // reused pid with a different start time, discards the results.
        ProcessSnapshot current = CurrentProcess();
        if (current == null || current.Pid != pid || !current.StartedUtc.HasValue || current.StartedUtc.Value.Ticks != startedTicks)
        {
            throw new InvalidOperationException("Roblox restarted while the memory probe was running.");
        }

        // Results are published only after that identity check. The pid and start ticks are stored
        // so later code can tie the probe to this exact process instance.
        liveMemoryProbe = verified;
        liveSchedulerProbe = verification.Scheduler;
        livePlayerProbe = verification.Player != null && verification.Player.IsAvailable ? verification.Player.Value : null;
        livePlayerProbeAttempts = verification.PlayerAttempts;
        // A null Player means no layout was probed. Otherwise the status is Verified, a
        // WaitingForCharacter detail, or the raw status with its detail.
        livePlayerProbeStatus = verification.Player == null
            ? "NoPlayerLayout"
            : verification.Player.IsAvailable
                ? "Verified"
                : verification.Player.Status == ReadStatus.WaitingForCharacter
                    ? "WaitingForCharacter: " + verification.Player.Detail
                    : verification.Player.Status + ": " + verification.Player.Detail;
        liveBuildProfileId = verification.ProfileId;
        liveMemoryProbePid = pid;
        liveMemoryProbeStartTicks = startedTicks;
        // SizeOfImage is shown in MiB using the invariant culture, so 20971520 bytes appears as
        // 20.0 MiB.
        liveMemoryDetails.Text = "Verified for PID " + pid
            + "  -  " + verified.Format
            + "  -  " + verified.Sections + " sections"
            + "\nModule 0x" + verified.ModuleBase.ToString("X")
            + "  -  image " + (verified.SizeOfImage / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MiB"
            + "  -  timestamp 0x" + verified.Timestamp.ToString("X8")
            + "\n" + (verification.Scheduler == null
                ? "No exact scheduler profile is installed for this build."
                : "Profile " + verification.ProfileId + "  -  " + verification.Scheduler.JobCount + " jobs  -  " + verification.Scheduler.State)
            + "\n" + (livePlayerProbe == null
                ? "Local player unavailable  -  " + livePlayerProbeStatus
                    + "  -  " + verification.PlayerAttempts + " attempts"
                : "Local player " + StreamerIdentity(livePlayerProbe.Name)
                    + "  -  " + livePlayerProbe.Position
                    + "  -  health " + livePlayerProbe.Health.ToString("0.0", CultureInfo.InvariantCulture)
                    + "  -  " + verification.PlayerAttempts + " attempt"
                    + (verification.PlayerAttempts == 1 ? "" : "s"));
        tooltips.SetToolTip(liveMemoryDetails, liveMemoryDetails.Text);
        liveTestBox.Text = BuildLiveTestReport(current);
        SetOperation(verification.Scheduler == null
            ? "Read-only Roblox image verified; no exact profile matched."
            : livePlayerProbe == null
                ? "Exact scheduler verified; local player remains unavailable: " + livePlayerProbeStatus
                : "Exact-build local player verified at " + livePlayerProbe.Position + ".");
        // The event names the deepest level verified: PE headers only, scheduler, or local player.
        AddEvent(livePlayerProbe == null
            ? (verification.Scheduler == null
                ? "Verified read-only PE header access for Roblox PID " + pid + "."
                : "Verified exact-build scheduler access for Roblox PID " + pid + ".")
            : "Verified exact-build local-player access for Roblox PID " + pid + ".");
    }
}
