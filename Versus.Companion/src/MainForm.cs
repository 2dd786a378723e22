/*
 * Drives the companion window's game catalogue page and its Roblox diagnostics and performance
 * cards. A background catalogue load is marshalled back to the UI thread. It then rebuilds the
 * category filter and the filtered, sorted card list with its summary metrics. The diagnostics
 * card combines a process scan, CPU sampling and probe state, kept in shared fields, into a status
 * panel and a plain-text report. Probe results count only while the probe's PID and start time
 * match the detected client. The performance card saves FPS and priority choices, writes the FPS
 * cap while Roblox is closed, and applies priority once per client.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Versus.Companion
{
    internal sealed partial class MainForm : UiWindow
    {
        /// <summary>
        /// Loads the catalogue, cache and logo through the client, then updates the page. The
        /// awaits use ConfigureAwait(false), so code after them may run off the UI thread; every
        /// control update goes through BeginInvoke. When announce is false the load stays silent
        /// apart from the shell busy marker.
        /// </summary>
        private async Task LoadGameCatalogue(CancellationToken token, bool announce)
        {
            // Marks the games entry as updating; every path that reaches the UI update clears it
            // again with a null state.
            NotifyShell("games", "update");
            try
            {
                var loaded = await gameCatalogueClient.LoadAsync(
                    new Uri(GameCatalogueClient.DefaultCatalogueUrl),
                    new Uri(GameCatalogueClient.DefaultManifestUrl),
                    new Uri(GameCatalogueClient.DefaultLogoUrl),
                    Path.Combine(gameCatalogueClient.CachePath, "Catalogue"),
                    token).ConfigureAwait(false);
                // The form may have closed or shutdown may have cancelled during the download;
                // stop here so BeginInvoke is never called on a disposed window.
                if (token.IsCancellationRequested || IsDisposed)
                    return;
                gameCatalogue = loaded;
                // The status is picked in a fixed order: cached data first, then cached images,
                // then a signed update time, then a plain live load. For example, with Cached and
                // ImageCached false and UpdatedUtc set, it reads "Live signed catalogue ·"
                // followed by the local day, month and 24-hour time.
                gameCatalogueCacheStatus = loaded.Cached
                    ? "Cached catalogue loaded, refreshing"
                    : loaded.ImageCached
                        ? "Live catalogue loaded with cached images"
                        : loaded.UpdatedUtc.HasValue
                            ? "Live signed catalogue · " + loaded.UpdatedUtc.Value.ToLocalTime().ToString("d MMM, HH:mm")
                            : "Live catalogue loaded";
                // Filters are rebuilt before the cards so the category selection is already
                // restored when RenderGameCatalogue reads it.
                BeginInvoke((Action)delegate
                {
                    RefreshGameCatalogueIcon();
                    RenderGameCatalogueFilters();
                    RenderGameCatalogue();
                    if (announce)
                        SetOperation("Game catalogue loaded.");
                    NotifyShell("games", null);
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation can also surface as another exception type; the same guard keeps a
                // closing form from being touched.
                if (token.IsCancellationRequested || IsDisposed)
                    return;
                // An earlier catalogue is still loaded, so it stays on screen and only the status
                // line reports that the refresh failed.
                if (gameCatalogue != null)
                {
                    BeginInvoke((Action)delegate
                    {
                        // Cached tells which fallback is shown; a catalogue that was not loaded
                        // from cache is labelled embedded.
                        gameCatalogueCacheStatus = (gameCatalogue.Cached ? "Using cached catalogue" : "Using embedded catalogue") + " · refresh failed";
                        RenderGameCatalogue();
                        if (announce)
                            SetOperation("Game catalogue unavailable: " + ex.Message);
                        NotifyShell("games", null);
                    });
                }
                else
                {
                    // With nothing to fall back on, the page shows a warning panel that carries
                    // the exception text.
                    BeginInvoke((Action)delegate
                    {
                        gameCatalogueCacheStatus = "Catalogue unavailable";
                        // Rendered first, since rendering removes and disposes every card.
                        RenderGameCatalogue();
                        // Layout is suspended so the clear and the add cause a single relayout.
                        gameCatalogueCards.SuspendLayout();
                        gameCatalogueCards.Controls.Clear();
                        gameCatalogueCards.Controls.Add(
                            new InfoState("Catalogue unavailable", ex.Message, UiIcon.Warning));
                        gameCatalogueCards.ResumeLayout();
                        if (announce)
                            SetOperation("Game catalogue unavailable.");
                        NotifyShell("games", null);
                    });
                }
            }
        }

        /// <summary>
        /// Fire-and-forget entry point for a silent background refresh. The guard matters after
        /// ShutdownGameCatalogue: the lifetime source is already cancelled and disposed then, and
        /// reading its Token would throw.
        /// </summary>
        private async void StartGameCatalogueCheck()
        {
            if (closing || IsDisposed || gameCatalogueLifetime.IsCancellationRequested)
                return;
            await LoadGameCatalogue(gameCatalogueLifetime.Token, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Rebuilds the category list from the loaded games and keeps the user's current choice
        /// when it still exists.
        /// </summary>
        private void RenderGameCatalogueFilters()
        {
            var previous = gameCatalogueCategory.SelectedItem as string;
            // RenderGameCatalogue returns at once while this flag is set, so any render triggered
            // by clearing or reselecting items is skipped. The caller renders once afterwards.
            renderingGameCatalogue = true;
            try
            {
                gameCatalogueCategory.Items.Clear();
                gameCatalogueCategory.Items.Add("All categories");
                if (gameCatalogue != null && gameCatalogue.Games != null)
                {
                    // Categories are de-duplicated without regard to case, keeping the first
                    // spelling seen, and then sorted. "Racing" and "racing" appear once.
                    foreach (var category in gameCatalogue.Games.Select(delegate (GameCatalogueEntry item) { return item.Category; })
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(delegate (string item) { return item; }))
                    {
                        gameCatalogueCategory.Items.Add(category);
                    }
                }
                // IndexOf matches the exact string. A category missing from the new catalogue
                // gives -1 and falls back to "All categories". For example, "Puzzle" was selected
                // and the refreshed list lacks it, so index 0 is chosen.
                int index = previous == null ? 0 : gameCatalogueCategory.Items.IndexOf(previous);
                gameCatalogueCategory.SelectedIndex = index < 0 ? 0 : index;
            }
            finally
            {
                renderingGameCatalogue = false;
            }
        }

        /// <summary>
        /// Replaces all cards with ones matching the current category, edition and search filters,
        /// and updates the three metrics. Skipped while the filter list is being rebuilt.
        /// </summary>
        private void RenderGameCatalogue()
        {
            if (renderingGameCatalogue)
                return;
            // The control list is copied first because removing items while enumerating the live
            // collection is not allowed. Each card is disposed so its handles and event
            // subscriptions go with it.
            foreach (var card in gameCatalogueCards.Controls.Cast<Control>().ToArray())
            {
                gameCatalogueCards.Controls.Remove(card);
                card.Dispose();
            }
            if (gameCatalogue == null || gameCatalogue.Games == null)
            {
                catalogueGamesMetric.SetValue("0", "Catalogue unavailable", Ui.Danger);
                catalogueAvailableMetric.SetValue("0", "Nothing loaded", Ui.Muted);
                catalogueFeaturesMetric.SetValue("0", "Nothing loaded", Ui.Muted);
                gameCatalogueCards.PerformLayout();
                return;
            }

            string search = (gameCatalogueSearch.Text ?? "").Trim();
            string category = gameCatalogueCategory.SelectedItem as string;
            // Edition list positions map to catalogue values: 1 is "community", 2 is "premium",
            // and any other position means no edition filter.
            string edition = gameCatalogueEdition.SelectedIndex == 1
                ? "community"
                : gameCatalogueEdition.SelectedIndex == 2
                    ? "premium"
                    : "";
            // Filters are chained, so an entry must pass all active ones. The category and search
            // filters ignore case; the edition filter needs an exact match.
            IEnumerable<GameCatalogueEntry> query = gameCatalogue.Games;
            if (!string.IsNullOrEmpty(category) && category != "All categories")
            {
                query = query.Where(delegate (GameCatalogueEntry item)
                {
                    return string.Equals(item.Category, category, StringComparison.OrdinalIgnoreCase);
                });
            }
            if (edition.Length > 0)
            {
                query = query.Where(delegate (GameCatalogueEntry item)
                {
                    return item.Edition == edition;
                });
            }
            if (search.Length > 0)
            {
                query = query.Where(delegate (GameCatalogueEntry item)
                {
                    return CatalogueSearchText(item).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
                });
            }
            // Sort order is featured entries first, since true sorts above false when descending.
            // Then come available (0), preview (1) and all other statuses (2), then display name.
            // ToArray runs the query once, so the filters are not evaluated again for the count.
            var visible = query
                .OrderByDescending(delegate (GameCatalogueEntry item) { return item.Featured; })
                .ThenBy(delegate (GameCatalogueEntry item)
                {
                    switch (item.Status)
                    {
                        case "available": return 0;
                        case "preview": return 1;
                        default: return 2;
                    }
                })
                .ThenBy(delegate (GameCatalogueEntry item) { return item.DisplayName; })
                .ToArray();
            // Card images are resolved against the application folder, not the catalogue cache
            // folder used by the loader.
            string imageDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "catalogue");
            foreach (var item in visible)
            {
                var card = new GameCatalogueCard(item, Path.Combine(imageDirectory, item.Image));
                card.Activated += OpenGameCatalogueEntry;
                card.ExpansionChanged += GameCatalogueExpansionChanged;
                gameCatalogueCards.Controls.Add(card);
            }
            // The available and feature metrics count the whole catalogue, not only visible cards.
            // With games A, B and C available with 4, 2 and 0 features and D in preview, the
            // metrics show 3 available and 6 features, whatever the filters.
            int available = gameCatalogue.Games.Count(delegate (GameCatalogueEntry item) { return item.Status == "available"; });
            int featureCount = gameCatalogue.Games.Where(delegate (GameCatalogueEntry item) { return item.Status == "available"; })
                .Sum(delegate (GameCatalogueEntry item) { return item.FeatureCount; });
            // The first metric pairs the total with the filtered count, for example "4" and "1
            // shown".
            catalogueGamesMetric.SetValue(gameCatalogue.Games.Length.ToString(), visible.Length + " shown", Ui.Text);
            catalogueAvailableMetric.SetValue(available.ToString(), "Ready to open", available > 0 ? Ui.Accent : Ui.Muted);
            catalogueFeaturesMetric.SetValue(featureCount.ToString(), "Available today", featureCount > 0 ? Ui.Violet : Ui.Muted);
            gameCatalogueCards.PerformLayout();
            UiPage gamesPage;
            // The page is relaid out too, because the card panel's height changes with the number
            // of cards.
            if (pages.TryGetValue("games", out gamesPage))
                gamesPage.PerformLayout();
        }

        /// <summary>
        /// Builds the text the search box matches against. Fields are joined by single spaces, so a
        /// query can span the end of one field and the start of the next. A null capability list
        /// adds nothing.
        /// </summary>
        private static string CatalogueSearchText(GameCatalogueEntry item)
        {
            return item.DisplayName + " " + item.Summary + " " + item.Category + " " +
                string.Join(" ", item.Capabilities ?? new string[0]);
        }

        /// <summary>
        /// Card activation only navigates for the Roblox entry while its status is "available";
        /// every other entry is a no-op.
        /// </summary>
        private void OpenGameCatalogueEntry(object sender, EventArgs e)
        {
            var card = sender as GameCatalogueCard;
            if (card == null)
                return;
            var item = card.Game;
            if (item.Id == "roblox" && item.Status == "available")
                ShowPage("roblox");
        }

        /// <summary>
        /// Keeps at most one card expanded: when a card opens, all others are collapsed.
        /// </summary>
        private void GameCatalogueExpansionChanged(object sender, EventArgs e)
        {
            // Collapsing other cards may raise this handler again. The flag makes those nested
            // calls return at once, so only the outermost call collapses cards and relays out the
            // page.
            if (changingGameExpansion)
                return;
            changingGameExpansion = true;
            try
            {
                var source = sender as GameCatalogueCard;
                if (source != null && source.Expanded)
                {
                    foreach (var card in gameCatalogueCards.Controls.OfType<GameCatalogueCard>())
                    {
                        if (!ReferenceEquals(card, source) && card.Expanded)
                            card.SetExpanded(false);
                    }
                }
            }
            finally
            {
                changingGameExpansion = false;
            }
            // Layout runs once, after all collapses, so the panel and page adjust to the final set
            // of expanded cards.
            gameCatalogueCards.PerformLayout();
            UiPage gamesPage;
            if (pages.TryGetValue("games", out gamesPage))
                gamesPage.PerformLayout();
        }

        /// <summary>
        /// Cancel comes first so an in-flight load sees its token cancelled and returns without
        /// touching the form. The client and token source are disposed only after that.
        /// </summary>
        private void ShutdownGameCatalogue()
        {
            gameCatalogueLifetime.Cancel();
            gameCatalogueClient.Dispose();
            gameCatalogueLifetime.Dispose();
        }

        /// <summary>
        /// Builds the client status card. Its process list, metrics and detail labels are fields
        /// refreshed by RefreshLiveTest and RefreshLiveTestNow. It fills the report once at the
        /// end.
        /// </summary>
        private void BuildRobloxDiagnostics(UiStack page)
        {
            var card = new UiCard("Client status and verification");
            card.Controls.Add(new UiColumns(172, liveClientMetric, liveCpuMetric, liveMemoryMetric));
            processes.SelectedIndexChanged += delegate
            {
                // updatingLists marks programmatic list changes, so only a user pick changes the
                // PID whose details are shown.
                if (!updatingLists && processes.SelectedItem is ProcessSnapshot picked)
                {
                    selectedPid = picked.Pid;
                    UpdateProcessDetails();
                }
            };
            processes.ItemTextProvider = delegate (object item)
            {
                var snapshot = item as ProcessSnapshot;
                return snapshot == null
                    ? ""
                    : "PID " + snapshot.Pid + " - " + (snapshot.Visible ? "Window visible" : "No visible window");
            };
            Field(card, "Detected process", processes);
            card.Controls.Add(liveClientDetails);
            card.Controls.Add(liveMemoryDetails);
            card.Controls.Add(liveBoundaryDetails);
            card.Controls.Add(new UiRow(
                Decorate(this.ActionButton("Refresh client", delegate (CancellationToken token) { return RefreshLiveTestNow(token); }, 170), UiIcon.Refresh, true),
                Decorate(this.SimpleButton("Focus Roblox", delegate { FocusLiveRoblox(); }, 158), UiIcon.Roblox),
                Decorate(this.SimpleButton("Copy result", delegate { CopyLiveTestResult(); }, 148), UiIcon.Copy),
                Decorate(this.ActionButton("Verify build memory", delegate (CancellationToken token) { return VerifyBuildMemory(token); }, 230), UiIcon.Check)));
            card.Controls.Add(this.FieldLabel("Optional verification remains read-only and fails closed when the installed build is not supported."));
            // liveTestBox is assigned inside this expression; RefreshLiveTest and
            // RefreshLiveTestNow return early while it is still null.
            card.Controls.Add(new UiOutput(liveTestBox = new RichTextBox { ReadOnly = true, WordWrap = false }, "No live test result yet.", 320));

            page.Controls.Add(card);
            RefreshLiveTest();
        }

        /// <summary>
        /// Full refresh: rescan processes, update the list, read new log evidence, then rebuild the
        /// status.
        /// </summary>
        private async Task RefreshLiveTestNow(CancellationToken token)
        {
            SetOperation("Refreshing the real Roblox client…");
            var scan = ProcessService.Scan(settings.PlayerPath);
            // Both checks repeat after each await because the window may be closing or the action
            // cancelled in the meantime.
            if (token.IsCancellationRequested || closing || liveTestBox == null)
                return;
            // The scan is stored on the form only after the first check, so a cancelled refresh
            // leaves the previous scan in place.
            this.scan = scan;
            processes.SetItems(scan.Processes);
            await PollLogs();
            if (token.IsCancellationRequested || closing || liveTestBox == null)
                return;
            RefreshLiveTest();
            SetOperation("Real Roblox client refreshed.");
        }

        /// <summary>
        /// Rebuilds the metrics, details text and report from the current process snapshot and the
        /// sampling and probe fields.
        /// </summary>
        private void RefreshLiveTest()
        {
            if (closing || liveTestBox == null)
                return;
            var snapshot = CurrentProcess();
            if (snapshot == null)
            {
                // With no client, the CPU baseline and probe state are cleared so a later client
                // starts from a clean sample.
                ResetLiveCpuSample();
                ResetLiveMemoryProbe();
                liveClientMetric.SetValue("Offline", "Waiting for Roblox", Ui.Muted);
                liveCpuMetric.SetValue("—", "No process sample", Ui.Muted);
                liveMemoryMetric.SetValue("—", "MiB  ·  OS working set", Ui.Muted);
                liveClientDetails.Text = "No real Roblox client detected.\nLaunch Roblox normally, join an experience, then select Refresh client.";
                liveTestBox.Text = BuildLiveTestReport(null);
                UpdateLiveBoundary();
                return;
            }
            // A process is identified by PID plus start time. A reused PID with a new start time
            // clears the probe, so verification from an earlier client is never shown for a new
            // one. A missing start time counts as 0.
            long startTicks = snapshot.StartedUtc.HasValue ? snapshot.StartedUtc.Value.Ticks : 0;
            if (liveMemoryProbePid != snapshot.Pid || liveMemoryProbeStartTicks != startTicks)
                ResetLiveMemoryProbe();
            SampleLiveProcess(snapshot.Pid);
            string uptime = snapshot.StartedUtc.HasValue
                ? FormatDuration(DateTime.UtcNow - snapshot.StartedUtc.Value)
                : "Unavailable";
            // Window state is checked in order: no main window, then minimized, then visible, then
            // hidden.
            string window = snapshot.Window == IntPtr.Zero
                ? "No main window"
                : snapshot.Minimized ? "Minimized" : snapshot.Visible ? "Visible" : "Hidden";
            liveClientMetric.SetValue("Running", "PID " + snapshot.Pid + "  ·  " + window, Ui.Accent);
            liveCpuMetric.SetValue(
                liveCpuPercent.HasValue ? liveCpuPercent.Value.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "Sampling",
                liveThreadCount > 0 ? liveThreadCount + " threads" : "Waiting for second sample",
                Ui.Text);
            // Working set bytes become MiB. For example, 524288000 / 1048576 gives "500.0".
            liveMemoryMetric.SetValue(
                snapshot.WorkingSet.HasValue ? (snapshot.WorkingSet.Value / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) : "—",
                "MiB  ·  OS working set",
                Ui.Text);
            liveClientDetails.Text =
                "Version   " + ValueOrUnavailable(snapshot.Version) + "\n" +
                "Started   " + (snapshot.StartedUtc.HasValue ? snapshot.StartedUtc.Value.ToLocalTime().ToString("g") : "Unavailable") +
                "  ·  uptime " + uptime + "\n" +
                "Window    " + window + (snapshot.Title.Length == 0 ? "" : "  ·  " + Privacy.Redact(snapshot.Title)) + "\n" +
                "Process   " + liveThreadCount + " threads  ·  " + liveHandleCount + " handles";
            tooltips.SetToolTip(liveClientDetails, liveClientDetails.Text);
            liveTestBox.Text = BuildLiveTestReport(snapshot);
            UpdateLiveBoundary();
        }

        /// <summary>
        /// Drops every read-only probe result and returns the player read state to "NotVerified". A
        /// PID and start tick of 0 mean no probe is held.
        /// </summary>
        private void ResetLiveMemoryProbe()
        {
            liveMemoryProbe = null;
            liveSchedulerProbe = null;
            livePlayerProbe = null;
            livePlayerProbeStatus = "NotVerified";
            livePlayerProbeAttempts = 0;
            liveBuildProfileId = "";
            liveMemoryProbePid = 0;
            liveMemoryProbeStartTicks = 0;
            liveMemoryDetails.Text = "Read-only image, scheduler and local-player access has not been verified for this process.";
            tooltips.SetToolTip(liveMemoryDetails, liveMemoryDetails.Text);
        }

        /// <summary>
        /// Reads thread and handle counts and works out CPU use from the change in total processor
        /// time between two samples at least 250 ms apart.
        /// </summary>
        private void SampleLiveProcess(int pid)
        {
            var now = DateTime.UtcNow;
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    process.Refresh();
                    var cpu = process.TotalProcessorTime;
                    // A percentage needs an earlier baseline from this same PID. For a new PID it
                    // stays null ("Sampling") until a second sample arrives.
                    if (liveSamplePid == pid && livePreviousCpuUtc != DateTime.MinValue)
                    {
                        double elapsed = (now - livePreviousCpuUtc).TotalMilliseconds;
                        if (elapsed >= 250)
                        {
                            double consumed = (cpu - livePreviousCpu).TotalMilliseconds;
                            // CPU time is divided by wall time and core count, then clamped to
                            // 0–100. For example, 2000 ms of CPU over 1000 ms on 8 cores gives
                            // 2000·100/1000/8 = 25%.
                            liveCpuPercent = Math.Max(0, Math.Min(100,
                                consumed * 100.0 / elapsed / Math.Max(1, Environment.ProcessorCount)));
                        }
                    }
                    else
                    {
                        liveCpuPercent = null;
                    }
                    liveThreadCount = process.Threads.Count;
                    liveHandleCount = process.HandleCount;
                    liveSamplePid = pid;
                    // The baseline only moves after 250 ms, so rapid refreshes keep measuring
                    // against the older sample instead of a tiny window.
                    if (livePreviousCpuUtc == DateTime.MinValue || (now - livePreviousCpuUtc).TotalMilliseconds >= 250)
                    {
                        livePreviousCpu = cpu;
                        livePreviousCpuUtc = now;
                    }
                }
            }
            catch
            {
                // The process may have exited or denied access. The baseline is dropped only when
                // the PID changed, and the counts show as zero.
                if (liveSamplePid != pid)
                    ResetLiveCpuSample();
                liveSamplePid = pid;
                liveThreadCount = liveHandleCount = 0;
            }
        }

        /// <summary>
        /// DateTime.MinValue marks "no baseline", which SampleLiveProcess checks before computing a
        /// percentage.
        /// </summary>
        private void ResetLiveCpuSample()
        {
            liveSamplePid = liveThreadCount = liveHandleCount = 0;
            livePreviousCpu = TimeSpan.Zero;
            livePreviousCpuUtc = DateTime.MinValue;
            liveCpuPercent = null;
        }

        /// <summary>
        /// Picks the boundary text from probe state in priority order. A player probe comes first.
        /// Then comes a missing scheduler probe, then a player state starting
        /// "WaitingForCharacter:", and then any other failed player check.
        /// </summary>
        private void UpdateLiveBoundary()
        {
            liveBoundaryDetails.Text = livePlayerProbe != null
                ? "The exact-build local player is available read-only. Other players, ESP, writes and injection remain outside this page."
                : liveSchedulerProbe == null
                ? "Position and health are not exposed by process metadata, logs, or an executable-header probe. An exact profile must pass live structural checks before player data can be enabled."
                : livePlayerProbeStatus.StartsWith("WaitingForCharacter:", StringComparison.Ordinal)
                    ? "The exact build and scheduler are verified, but the character was between spawn states. Retry after the avatar appears; no values are guessed."
                    : "The scheduler is verified, but the local-player chain did not pass every current runtime check. Values remain unavailable instead of being guessed.";
            tooltips.SetToolTip(liveBoundaryDetails, liveBoundaryDetails.Text);
        }

        /// <summary>
        /// Produces a brace-delimited key = value report of the detected client, the sampling
        /// values, the probe results that still match this process and the log evidence. The result
        /// passes through Privacy.Redact before display or copying.
        /// </summary>
        private string BuildLiveTestReport(ProcessSnapshot snapshot)
        {
            var report = new StringBuilder();
            report.AppendLine("Real Roblox Client Test").AppendLine("{");
            report.AppendLine("    ObservedUtc = \"" + DateTime.UtcNow.ToString("O") + "\",");
            // Booleans print as "True" or "False" through bool.ToString, so the report is not
            // JSON.
            report.AppendLine("    ClientDetected = " + (snapshot != null) + ",");
            if (snapshot != null)
            {
                report.AppendLine("    Pid = " + snapshot.Pid + ",");
                report.AppendLine("    Version = \"" + ValueOrUnavailable(snapshot.Version) + "\",");
                report.AppendLine("    WorkingSetMiB = " + (snapshot.WorkingSet.HasValue
                    ? (snapshot.WorkingSet.Value / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture)
                    : "Unavailable") + ",");
                report.AppendLine("    CpuPercent = " + (liveCpuPercent.HasValue
                    ? liveCpuPercent.Value.ToString("0.0", CultureInfo.InvariantCulture)
                    : "Sampling") + ",");
                report.AppendLine("    Threads = " + liveThreadCount + ",");
                report.AppendLine("    Handles = " + liveHandleCount + ",");
                // Probe details appear only when the probe's PID and start ticks match this
                // snapshot. A snapshot without a start time is never verified.
                bool verified = liveMemoryProbe != null &&
                    liveMemoryProbePid == snapshot.Pid &&
                    snapshot.StartedUtc.HasValue &&
                    liveMemoryProbeStartTicks == snapshot.StartedUtc.Value.Ticks;
                report.AppendLine("    ReadOnlyMemoryVerified = " + verified + ",");
                if (verified)
                {
                    report.AppendLine("    ModuleBase = \"0x" + liveMemoryProbe.ModuleBase.ToString("X") + "\",");
                    report.AppendLine("    ImageFormat = \"" + liveMemoryProbe.Format + "\",");
                    report.AppendLine("    ImageSize = " + liveMemoryProbe.SizeOfImage + ",");
                    report.AppendLine("    BuildProfileMatched = " + (liveSchedulerProbe != null) + ",");
                    if (liveSchedulerProbe != null)
                    {
                        report.AppendLine("    BuildProfile = \"" + liveBuildProfileId + "\",");
                        report.AppendLine("    SchedulerVerified = True,");
                        report.AppendLine("    SchedulerJobs = " + liveSchedulerProbe.JobCount + ",");
                        report.AppendLine("    SchedulerState = \"" + liveSchedulerProbe.State + "\",");
                        report.AppendLine("    SchedulerJobNames = \"" + string.Join(", ", liveSchedulerProbe.JobNames) + "\",");
                    }
                    // Double quotes in read values become apostrophes so they cannot close the
                    // quoted field early.
                    report.AppendLine("    LocalPlayerReadState = \"" + livePlayerProbeStatus.Replace("\"", "'") + "\",");
                    report.AppendLine("    PlayerReadAttempts = " + livePlayerProbeAttempts + ",");
                    if (livePlayerProbe != null)
                    {
                        report.AppendLine("    PlayerName = \"" + StreamerIdentity(livePlayerProbe.Name).Replace("\"", "'") + "\",");
                        report.AppendLine("    PlayerUserId = " + StreamerUserId(livePlayerProbe.UserId) + ",");
                        report.AppendLine("    PlayerPosition = " + livePlayerProbe.Position + ",");
                        report.AppendLine("    PlayerHealth = " + livePlayerProbe.Health.ToString("0.0", CultureInfo.InvariantCulture) + ",");
                        report.AppendLine("    PlayerWalkSpeed = " + livePlayerProbe.WalkSpeed.ToString("0.0", CultureInfo.InvariantCulture) + ",");
                        report.AppendLine("    DataModelPlace = " + livePlayerProbe.PlaceId + ",");
                        report.AppendLine("    DataModelChildren = " + livePlayerProbe.DataModelChildren + ",");
                    }
                }
            }
            report.AppendLine("    LogJoinState = \"" + evidence.State + "\",");
            report.AppendLine("    Place = \"" + evidence.Place + "\",");
            report.AppendLine("    Transport = \"" + evidence.Transport + "\",");
            report.AppendLine("    Deployment = \"" + evidence.Build + "\",");
            if (livePlayerProbe == null)
            {
                // When no player data exists, the reason is chosen in order: the scheduler is
                // waiting for the in-game data model, then the character is between spawns, then
                // no verified layout.
                report.AppendLine("    PlayerPosition = " +
                    (liveSchedulerProbe != null && liveSchedulerProbe.State == "WaitingForInGameDataModel"
                        ? "UnavailableWaitingForInGameDataModel"
                        : livePlayerProbeStatus.StartsWith("WaitingForCharacter:", StringComparison.Ordinal)
                            ? "UnavailableWaitingForCharacter"
                            : "UnavailableNoVerifiedPlayerLayout") + ",");
            }
            // DataScope is the last field, so it has no trailing comma before the closing brace.
            report.AppendLine("    DataScope = \"" + (livePlayerProbe != null
                ? "OS process metadata, local log evidence, and exact-build read-only local-player data"
                : liveSchedulerProbe == null
                    ? "OS process metadata, local log evidence, and executable headers"
                    : "OS process metadata, local log evidence, and exact-build scheduler metadata") + "\"");
            report.Append("}");
            return Privacy.Redact(report.ToString());
        }

        private static string ValueOrUnavailable(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "Unavailable" : value;
        }

        /// <summary>
        /// Shows the two largest units. For example, 1 day 3 h 20 m gives "1d 3h", 2 h 5 m gives
        /// "2h 5m", and 45 s gives "0m 45s". A negative span, such as a start time ahead of the
        /// local clock, gives "Unavailable".
        /// </summary>
        private static string FormatDuration(TimeSpan value)
        {
            if (value < TimeSpan.Zero)
                return "Unavailable";
            if (value.TotalDays >= 1)
                return (int)value.TotalDays + "d " + value.Hours + "h";
            if (value.TotalHours >= 1)
                return (int)value.TotalHours + "h " + value.Minutes + "m";
            return Math.Max(0, (int)value.TotalMinutes) + "m " + value.Seconds + "s";
        }

        private void FocusLiveRoblox()
        {
            var snapshot = CurrentProcess();
            if (snapshot == null || snapshot.Window == IntPtr.Zero)
            {
                SetOperation("No Roblox window is available to focus.");
                return;
            }
            // A false result means Windows declined to move the foreground window; the app reports
            // this instead of an error.
            SetOperation(NativeMethods.Focus(snapshot.Window, snapshot.Pid)
                ? "Roblox window focused."
                : "Windows kept the current focus.");
        }

        private void CopyLiveTestResult()
        {
            if (liveTestBox.TextLength == 0)
            {
                SetOperation("No live test result to copy.");
                return;
            }
            Clipboard.SetText(liveTestBox.Text);
            SetOperation("Real client test copied.");
        }

        /// <summary>
        /// Builds the FPS and priority card. Each selection is saved to settings right away; the
        /// Apply buttons push the settings to Roblox.
        /// </summary>
        private void BuildRobloxPerformance(UiStack page)
        {
            var card = new UiCard("FPS and process performance");
            robloxFrameRateSelect = new UiSelect { AccessibleName = "Roblox frame-rate limit" };
            robloxFrameRateSelect.Items.AddRange(new object[] { "Default (Roblox managed)", "60 FPS", "120 FPS", "144 FPS", "240 FPS" });
            // A saved cap not found in FrameRateValues selects the fifth entry, which is labelled
            // "240 FPS". The list entries line up with FrameRateValues by index.
            int selected = Array.IndexOf(FrameRateValues, settings.RobloxFrameRateCap);
            // The initial selection is set before the change handler is attached, so opening the
            // page does not save settings.
            robloxFrameRateSelect.SelectedIndex = selected < 0 ? 4 : selected;
            robloxFrameRateSelect.SelectedIndexChanged += delegate
            {
                if (robloxFrameRateSelect.SelectedIndex < 0)
                    return;
                settings.RobloxFrameRateCap = FrameRateValues[robloxFrameRateSelect.SelectedIndex];
                SaveSettings();
                RefreshRobloxPerformanceStatus();
            };
            Field(card, "Maximum frame rate", robloxFrameRateSelect);

            robloxPrioritySelect = new UiSelect { AccessibleName = "Roblox process priority" };
            robloxPrioritySelect.Items.AddRange(new object[] { "Normal", "Above normal", "High" });
            // The saved priority is the list index itself: 0 Normal, 1 Above normal, 2 High.
            robloxPrioritySelect.SelectedIndex = settings.RobloxProcessPriority;
            robloxPrioritySelect.SelectedIndexChanged += delegate
            {
                if (robloxPrioritySelect.SelectedIndex < 0)
                    return;
                settings.RobloxProcessPriority = robloxPrioritySelect.SelectedIndex;
                // Clearing the applied identity lets auto-apply push the new level to the client
                // already running.
                appliedPriorityIdentity = "";
                SaveSettings();
                RefreshRobloxPerformanceStatus();
            };
            Field(card, "Windows process priority", robloxPrioritySelect);

            robloxAutoPrioritySwitch = new UiSwitch { Text = "Apply priority to newly detected Roblox clients", Checked = settings.RobloxAutoApplyPriority };
            robloxAutoPrioritySwitch.CheckedChanged += delegate
            {
                settings.RobloxAutoApplyPriority = robloxAutoPrioritySwitch.Checked;
                appliedPriorityIdentity = "";
                SaveSettings();
                // Turning the switch on applies priority to a running client right away instead of
                // waiting for the next detection.
                TryAutoApplyRobloxPriority();
                RefreshRobloxPerformanceStatus();
            };
            card.Controls.Add(robloxAutoPrioritySwitch);

            card.Controls.Add(robloxPerformanceDetails);
            card.Controls.Add(new UiRow(
                Decorate(this.ActionButton("Apply FPS setting", delegate (CancellationToken token) { return ApplyRobloxFrameRate(token); }, 184), UiIcon.Check, true),
                Decorate(this.ActionButton("Apply priority now", delegate (CancellationToken token) { return ApplyRobloxPriority(token); }, 188), UiIcon.Play),
                Decorate(this.SimpleButton("Toggle FPS stats", delegate { ToggleRobloxStats(); }, 166), UiIcon.Grid)));
            card.Controls.Add(new UiRow(
                Decorate(this.SimpleButton("Windows graphics", delegate { OpenShell("ms-settings:display-advancedgraphics"); }, 180), UiIcon.Link)));
            card.Controls.Add(this.FieldLabel("Roblox officially supports up to 240 FPS on Windows. Unstable internal flags and above-240 overrides are not written."));
            page.Controls.Add(card);
            RefreshRobloxPerformanceStatus();
        }

        /// <summary>
        /// Writes the FPS cap to the Roblox settings file. The work is synchronous; the Task only
        /// fits the action-button signature.
        /// </summary>
        private Task ApplyRobloxFrameRate(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Any detected client blocks the write, because a running client can overwrite the
            // file.
            if (scan.Processes.Count > 0)
            {
                UiDialog.Warn(this, "Apply FPS setting", "Close Roblox before applying the frame-rate setting so the running client cannot overwrite it.");
                SetOperation("Close Roblox, then apply the FPS setting.");
                return Task.FromResult(0);
            }
            var result = RobloxPerformanceService.ApplyFrameRateCap(RobloxPerformanceService.SettingsPath, settings.RobloxFrameRateCap);
            // The event log records the label of the value the service wrote and the backup path
            // it made.
            AddEvent("Roblox frame-rate setting changed to " + RobloxPerformanceService.FrameRateLabel(result.Value) + ". Backup: " + result.BackupPath);
            SetOperation("Frame-rate setting applied. It takes effect next time Roblox starts.");
            RefreshRobloxPerformanceStatus();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Applies the chosen priority to the current client. With no client it throws, and no
        /// state changes.
        /// </summary>
        private Task ApplyRobloxPriority(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            ProcessSnapshot snapshot = CurrentProcess();
            if (snapshot == null)
                throw new InvalidOperationException("Start Roblox before applying process priority.");
            ProcessPriorityClass applied = RobloxPerformanceService.ApplyPriority(snapshot.Pid, snapshot.ImagePath, settings.RobloxProcessPriority);
            // Recording the identity stops auto-apply from repeating the change for this same
            // process.
            appliedPriorityIdentity = PriorityIdentity(snapshot);
            AddEvent("Roblox process priority applied: " + applied + ".");
            SetOperation("Priority applied to PID " + snapshot.Pid + ". This lasts until Roblox exits.");
            RefreshRobloxPerformanceStatus();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Applies priority once per client identity while auto-apply is on. Clearing the identity
        /// when no client is found lets the next client launched get the setting.
        /// </summary>
        private void TryAutoApplyRobloxPriority()
        {
            if (!settings.RobloxAutoApplyPriority)
                return;
            ProcessSnapshot snapshot = CurrentProcess();
            if (snapshot == null)
            {
                appliedPriorityIdentity = "";
                return;
            }
            string identity = PriorityIdentity(snapshot);
            if (identity == appliedPriorityIdentity)
                return;
            // The identity is stored before the attempt, so a failure is logged once per process
            // instead of on every detection.
            appliedPriorityIdentity = identity;
            try
            {
                ProcessPriorityClass applied = RobloxPerformanceService.ApplyPriority(snapshot.Pid, snapshot.ImagePath, settings.RobloxProcessPriority);
                AddEvent("Automatic Roblox process priority applied: " + applied + ".");
            }
            catch (Exception ex)
            {
                AddEvent("Automatic Roblox priority was not applied: " + ex.Message);
            }
        }
    }
}
