/*
 * Builds the window's frame and ties its parts together. The constructor loads settings, docks the
 * content, sidebar and status areas, and registers each page through AddPage. AddPage builds the
 * page body and its navigation button. Two self-pausing timers repeat background work: a process
 * scan every 3 seconds and a log poll every second. Startup runs once the window is shown. Long
 * actions go through ActionButton, status text goes through SetOperation, and closing stops the
 * timers and cancels the running operation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Versus.Companion
{
    /// <summary>
    /// The window's frame: navigation, pages, status line, events, timers, settings and closing.
    /// </summary>
    internal sealed partial class MainForm : UiWindow
    {
        /// <summary>
        /// Loaded once in the constructor and shared by every page; each change is written back
        /// through SaveSettings.
        /// </summary>
        private readonly CompanionSettings settings;
        private readonly ToolTip tooltips = new ToolTip();
        private readonly Dictionary<string, UiPage> pages = new Dictionary<string, UiPage>();
        private readonly Dictionary<string, UiButton> navigation = new Dictionary<string, UiButton>();
        private readonly List<Button> actionButtons = new List<Button>();
        private readonly UiButton cancelButton;
        private readonly Label operationDetails;
        private readonly RichTextBox events = new RichTextBox { ReadOnly = true, DetectUrls = false };
        /// <summary>
        /// Intervals are in milliseconds: 3000 gives a 3-second scan cadence and 1000 gives a
        /// 1-second log cadence.
        /// </summary>
        private readonly System.Windows.Forms.Timer processInterval = new System.Windows.Forms.Timer { Interval = 3000 };
        private readonly System.Windows.Forms.Timer logInterval = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly CancellationTokenSource gameCatalogueLifetime = new CancellationTokenSource();
        private readonly CancellationTokenSource releaseLifetime = new CancellationTokenSource();
        private readonly GameCatalogueClient gameCatalogueClient = new GameCatalogueClient();
        private readonly ReleaseFeedClient releaseFeedClient = new ReleaseFeedClient();
        /// <summary>
        /// The token source of the running operation, or null when none runs. The Cancel button and
        /// closing both cancel it.
        /// </summary>
        private CancellationTokenSource operation;
        /// <summary>
        /// Starts as a new result rather than null, so readers have an object before the first scan
        /// finishes.
        /// </summary>
        private ScanResult scan = new ScanResult();
        private bool closing, busy;

        public MainForm()
        {
            string warning;
            // The load warning is held until StartupAsync, because the status line that could show
            // it is created further down.
            settings = CompanionSettings.Load(AppPaths.SettingsFile, out warning);
            Text = "Versus Community";
            ClientSize = new Size(Ui.S(1280), Ui.S(820));
            MinimumSize = new Size(Ui.S(900), Ui.S(600));
            StartPosition = FormStartPosition.CenterScreen;

            var content = new UiSurface { Dock = DockStyle.Fill };
            var sidebar = new UiSurface { Dock = DockStyle.Left, Width = Ui.S(232), BackColor = Ui.Sidebar, Padding = Ui.Pad(16) };
            var status = new UiSurface { Dock = DockStyle.Bottom, Height = Ui.S(52), BackColor = Ui.Sidebar };
            operationDetails = new Label { Text = "Ready", ForeColor = Ui.Muted, Font = Ui.Small, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill, Padding = Ui.Pad(16) };
            // Cancel only signals the current operation's token and does nothing without one. It
            // stays hidden and disabled until RefreshUiState shows it.
            cancelButton = Decorate(SimpleButton("Cancel", delegate { if (operation != null) operation.Cancel(); }, 120), UiIcon.Stop);
            cancelButton.Dock = DockStyle.Right;
            cancelButton.Visible = cancelButton.Enabled = false;
            status.Controls.Add(operationDetails);
            status.Controls.Add(cancelButton);
            // Fill is added first so that it is docked last, into the space the edges leave.
            Controls.Add(content);
            Controls.Add(sidebar);
            Controls.Add(status);

            var brand = new Label { Text = "VERSUS", Font = Ui.Section, ForeColor = Ui.Accent, Bounds = new Rectangle(Ui.S(22), Ui.S(20), Ui.S(190), Ui.S(34)) };
            sidebar.Controls.Add(brand);
            // The order of these calls is the sidebar order, because each button's slot comes from
            // how many buttons exist so far.
            AddPage(content, sidebar, "dashboard", "Dashboard", UiIcon.Dashboard, BuildDashboardPage);
            AddPage(content, sidebar, "roblox", "Roblox", UiIcon.Roblox, BuildRobloxPage);
            AddPage(content, sidebar, "games", "Games", UiIcon.Grid, BuildGamesPage);
            AddPage(content, sidebar, "logs", "Logs", UiIcon.Logs, BuildLogsPage);
            AddPage(content, sidebar, "overlay", "Overlay", UiIcon.Overlay, BuildOverlayPage);
            AddPage(content, sidebar, "lab", "Lab", UiIcon.Lab, BuildLabPage);
            AddPage(content, sidebar, "settings", "Settings", UiIcon.Settings, BuildSettingsPage);
            // ShowPage makes the dashboard the only visible page.
            ShowPage("dashboard");

            // Each timer stops while its own pass runs, so a slow scan or read never overlaps the next.
            processInterval.Tick += async delegate
            {
                processInterval.Stop();
                // The finally block restarts the timer even when the scan throws. It skips the
                // restart once closing is set, so a pass that ends after OnFormClosing does not
                // revive the timer.
                try { await ScanAsync(); RefreshLiveTest(); }
                finally { if (!closing) processInterval.Start(); }
            };
            logInterval.Tick += async delegate
            {
                logInterval.Stop();
                try { await PollLogs(); }
                finally { if (!closing) logInterval.Start(); }
            };
            // Startup waits for Shown, so it runs with the window already on screen.
            Shown += async delegate { await StartupAsync(warning); };
        }

        private void AddPage(Control content, Control sidebar, string key, string title, UiIcon icon, Action<UiStack> build)
        {
            var page = new UiPage { Visible = false };
            // A repeated key replaces the dictionary entries, while the earlier page and button
            // stay among the controls.
            pages[key] = page;
            content.Controls.Add(page);
            // The body is built before the button exists, so a NotifyShell call made during the
            // build finds no button and does nothing.
            build(page.Content);
            var button = new UiButton { Text = title, Icon = icon, Navigation = true, Width = Ui.S(196) };
            // The third page finds two buttons already, so its top is 72 plus 2 × 48 = 168, before
            // scaling.
            button.Bounds = new Rectangle(Ui.S(18), Ui.S(72) + navigation.Count * Ui.S(48), Ui.S(196), Ui.S(42));
            button.Tag = button.Width;
            button.Click += delegate { ShowPage(key); };
            navigation[key] = button;
            sidebar.Controls.Add(button);
        }

        private void ShowPage(string key)
        {
            foreach (KeyValuePair<string, UiPage> page in pages)
            {
                // Exactly one page is visible afterwards. An unknown key hides every page, and
                // then pages[key] throws KeyNotFoundException.
                page.Value.Visible = page.Key == key;
                navigation[page.Key].Selected = page.Key == key;
                navigation[page.Key].Invalidate();
            }
            // Lays out the page that was just made visible.
            pages[key].PerformLayout();
        }

        /// <summary>
        /// While a page reports a state, its navigation button carries a dot and the state as a tooltip.
        /// </summary>
        private void NotifyShell(string key, string state)
        {
            UiButton button;
            if (!navigation.TryGetValue(key, out button))
                return;
            // Trimming trailing spaces and dots keeps repeated calls from stacking marks. "Logs
            // •" becomes "Logs" and then "Logs  •" again. A title that itself ends in a space or
            // dot would also lose those characters.
            string title = button.Text.TrimEnd(' ', '•');
            button.Text = state == null ? title : title + "  •";
            // A null state clears the tooltip with an empty string.
            tooltips.SetToolTip(button, state ?? "");
        }

        private void SetOperation(string text)
        {
            // The tooltip carries the full text, because the label's AutoEllipsis can cut it
            // short.
            operationDetails.Text = Privacy.Redact(text);
            tooltips.SetToolTip(operationDetails, operationDetails.Text);
        }

        private void AddEvent(string text)
        {
            // Uses local time in a 24-hour format. Each entry ends with a newline, so entries stay
            // one per line.
            events.AppendText(DateTime.Now.ToString("HH:mm:ss") + "   " + Privacy.Redact(text) + "\n");
        }

        private void RefreshUiState()
        {
            // Cancel is offered only while busy and while there is an operation to cancel.
            cancelButton.Visible = cancelButton.Enabled = busy && operation != null;
            UseWaitCursor = busy;
        }

        private UiButton ActionButton(string text, Func<CancellationToken, Task> action, int width)
        {
            var button = new UiButton { Text = text, Width = Ui.S(width) };
            // Every action button hands its own text and action to Run.
            button.Click += async delegate { await Run(text, action); };
            actionButtons.Add(button);
            return button;
        }

        private UiButton SimpleButton(string text, Action action, int width)
        {
            var button = new UiButton { Text = text, Width = Ui.S(width) };
            button.Click += delegate { action(); };
            return button;
        }

        private static UiButton Decorate(UiButton button, UiIcon icon, bool primary = false)
        {
            button.Icon = icon;
            button.Primary = primary;
            return button;
        }

        internal static void Field(UiStack card, string label, Control control)
        {
            card.Controls.Add(new Label { Text = label, Font = Ui.Small, ForeColor = Ui.Muted, BackColor = card.BackColor, Height = Ui.S(26), TextAlign = ContentAlignment.BottomLeft });
            card.Controls.Add(control);
        }

        private Label FieldLabel(string text)
        {
            return new Label { Text = text, Font = Ui.Small, ForeColor = Ui.Faint, BackColor = Ui.Surface, Height = Ui.S(40) };
        }

        private void OpenShell(string target)
        {
            try
            {
                // The using block disposes the returned Process object. If Process.Start returns
                // null, the using block simply does nothing.
                using (Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })) { }
            }
            catch (Exception ex)
            {
                // A failure to open the target is shown on the status line rather than thrown.
                SetOperation("Could not open " + target + ": " + ex.Message);
            }
        }

        private IProgress<string> DownloadProgress()
        {
            // Progress<T> posts each report to the synchronization context it was created on. When
            // created on the UI thread, SetOperation runs there.
            return new Progress<string>(SetOperation);
        }

        private void SaveSettings()
        {
            // When saving fails, the in-memory settings keep the change and only the status line
            // reports the error.
            try { settings.Save(AppPaths.SettingsFile); }
            catch (Exception ex) { SetOperation("Settings were not saved: " + ex.Message); }
        }

        private void BuildDashboardPage(UiStack page)
        {
            var hero = new UiHero(
                Decorate(ActionButton("Launch Roblox", LaunchSelected, 176), UiIcon.Play, true),
                Decorate(ActionButton("Rescan", delegate { return ScanAsync(); }, 130), UiIcon.Refresh));
            page.Controls.Add(hero);
            var card = new UiCard("Events");
            card.Controls.Add(new UiOutput(events, "Nothing has happened yet.", 320));
            page.Controls.Add(card);
        }

        private void BuildRobloxPage(UiStack page)
        {
            BuildRobloxClient(page);
            BuildRobloxDiagnostics(page);
            BuildRobloxPerformance(page);
        }

        private void BuildSettingsPage(UiStack page)
        {
            var card = new UiCard("Backend and privacy");
            var server = new TextBox { Text = settings.RuntimeServerUrl, AccessibleName = "Backend address" };
            // Saves when the field loses focus rather than on each keystroke. The text is trimmed
            // first, and unchanged text skips the save.
            server.Leave += delegate
            {
                if (server.Text.Trim() == settings.RuntimeServerUrl)
                    return;
                settings.RuntimeServerUrl = server.Text.Trim();
                SaveSettings();
            };
            Field(card, "Backend address", new UiInput(server));
            var streamer = new UiSwitch { Text = "Streamer mode: hide the player's name and user id", Checked = settings.StreamerMode };
            // Switches save at once on every toggle.
            streamer.CheckedChanged += delegate { settings.StreamerMode = streamer.Checked; SaveSettings(); };
            card.Controls.Add(streamer);
            var updates = new UiSwitch { Text = "Check for updates on start", Checked = settings.CheckUpdatesOnStartup };
            updates.CheckedChanged += delegate { settings.CheckUpdatesOnStartup = updates.Checked; SaveSettings(); };
            card.Controls.Add(updates);
            page.Controls.Add(card);
            BuildUpdatesCard(page);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base handler runs first, so a close cancelled there leaves the timers and
            // operations running.
            base.OnFormClosing(e);
            if (e.Cancel)
                return;
            // Set first, so timer passes still in flight see it in their finally blocks and do not
            // restart.
            closing = true;
            processInterval.Stop();
            logInterval.Stop();
            if (operation != null)
                operation.Cancel();
            releaseLifetime.Cancel();
            ShutdownGameCatalogue();
            releaseFeedClient.Dispose();
        }
    }
}
