/*
 * Builds the Roblox client card and keeps its two detail lines current. One line describes the
 * process picked from the last scan. The other compares the selected installation's build with the
 * last official build seen. Changing the installation selection refreshes that comparison, except
 * while updatingLists is set. Choosing a player executable saves the path, flags the next scan to
 * select the first installation, and then rescans.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Versus.Companion;

internal sealed partial class MainForm : UiWindow
{
    private readonly UiSelect installed = new UiSelect();
    private readonly UiSelect processes = new UiSelect();
    /// <summary>The process the user picked; 0 follows the first one.</summary>
    private int selectedPid;
    /// <summary>What the lists were last filled from; see ScanAsync.</summary>
    private string processListIdentity, installIdentity;
    /// <summary>Set when a new player was chosen, so the next scan selects the first installation: the chosen one.</summary>
    private bool resetInstallationChoice;
    private bool updatingLists;
    /// <summary>The last official build seen; null until checked or downloaded.</summary>
    private OfferedBuild offered;
    private Label processDetails, offeredDetails;

    /// <summary>The selected process of the last scan, else its first one; null when none runs.</summary>
    private ProcessSnapshot CurrentProcess()
    {
        // Falls back to the first process when selectedPid is 0 or the picked process is missing
        // from the latest scan. Returns null when the scan lists no processes.
        return scan.Processes.FirstOrDefault(p => p.Pid == selectedPid) ?? scan.Processes.FirstOrDefault();
    }

    private void BuildRobloxClient(UiStack page)
    {
        var card = new UiCard("Roblox client");
        installed.SelectedIndexChanged += delegate
        {
            // Refreshes only the comparison line, because the process line does not depend on the
            // installation selection.
            if (!updatingLists) UpdateOfferedDetails();
        };
        Field(card, "Installation", installed);
        processDetails = FieldLabel("");
        offeredDetails = FieldLabel("");
        card.Controls.Add(processDetails);
        card.Controls.Add(offeredDetails);
        // These go through ActionButton, so each one runs as a cancellable operation. The download
        // page link is a plain button because opening it needs no token.
        card.Controls.Add(new UiRow(
            Decorate(ActionButton("Launch", LaunchSelected, 140), UiIcon.Play, true),
            Decorate(ActionButton("Install Roblox", InstallRoblox, 170), UiIcon.Download),
            Decorate(ActionButton("Download installer only", DownloadInstallerOnly, 236), UiIcon.Download),
            Decorate(ActionButton("Check official build", CheckOfficialBuildAsync, 206), UiIcon.Refresh)));
        card.Controls.Add(new UiRow(
            Decorate(SimpleButton("Open official download page", delegate { OpenShell(AppPaths.DownloadPage); }, 290), UiIcon.Link),
            Decorate(ActionButton("Choose player executable", ChoosePlayerExecutable, 270), UiIcon.Folder)));
        page.Controls.Add(card);
        // Both updaters return early while their label is null, so they can only fill text once
        // the labels above exist.
        UpdateProcessDetails();
        UpdateOfferedDetails();
    }

    private async Task ChoosePlayerExecutable(CancellationToken token)
    {
        using (var dialog = new OpenFileDialog
        {
            Title = "Choose the Roblox player executable",
            Filter = "Roblox player (" + ProcessService.PlayerExecutable + ")|" + ProcessService.PlayerExecutable + "|Programs (*.exe)|*.exe|All files (*.*)|*.*",
            CheckFileExists = true
        })
        {
            // A cancelled dialog leaves settings untouched and skips the save and the rescan.
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            settings.PlayerPath = dialog.FileName;
        }
        SaveSettings();
        // Must be set before the awaited scan, which reads it.
        resetInstallationChoice = true;
        await ScanAsync();
        // The token is checked only after the scan, so a cancel during the scan skips the status
        // message by throwing OperationCanceledException.
        token.ThrowIfCancellationRequested();
        SetOperation("Player executable chosen: " + settings.PlayerPath);
    }

    private void UpdateProcessDetails()
    {
        if (processDetails == null)
            return;
        // Each optional part falls back on its own. A missing start time reads "unknown" and a
        // missing working set reads "unavailable". An empty version is left out, and the client
        // count appears only with two or more processes.
        ProcessSnapshot process = CurrentProcess();
        // 268435456 bytes of working set show as "256.0 MiB".
        processDetails.Text = process == null
            ? "Roblox is not running."
            : "Running: PID " + process.Pid +
              "  ·  started " + (process.StartedUtc.HasValue ? process.StartedUtc.Value.ToLocalTime().ToString("g") : "unknown") +
              "  ·  working set " + (process.WorkingSet.HasValue ? (process.WorkingSet.Value / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MiB" : "unavailable") +
              (process.Version.Length > 0 ? "  ·  version " + process.Version : "") +
              (scan.Processes.Count > 1 ? "  ·  " + scan.Processes.Count + " clients running" : "");
    }

    private void UpdateOfferedDetails()
    {
        if (offeredDetails == null)
            return;
        if (offered == null)
        {
            offeredDetails.Text = "Official build not checked yet.";
            return;
        }
        // Null when nothing is selected or the item is not an Installation, which leaves the
        // comparison blank.
        var selected = installed.SelectedItem as Installation;
        // The comparison is omitted when either build is empty. The match ignores case, so "AB12"
        // against "ab12" reports the same build.
        string comparison = selected == null || selected.Build.Length == 0 || offered.Build.Length == 0
            ? ""
            : string.Equals(selected.Build, offered.Build, StringComparison.OrdinalIgnoreCase)
                ? "  ·  the selected installation is this build"
                : "  ·  the selected installation is " + selected.Build;
        // The check time is converted to local time and shown in the short time format.
        offeredDetails.Text = "Official build " + (offered.Build.Length > 0 ? offered.Build : "unknown") +
            " from " + offered.Host + ", checked " + offered.CheckedUtc.ToLocalTime().ToString("t") + comparison;
    }
}
