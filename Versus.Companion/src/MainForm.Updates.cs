using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace Versus.Companion;

internal sealed partial class MainForm : UiWindow
{
    // The newest release of the last feed read, or null before any feed was read.
    private ReleaseEntry latestRelease;
    private readonly Label releaseDetails = new Label { Font = Ui.Body, ForeColor = Ui.Text, BackColor = Ui.Surface, Height = Ui.S(66), AutoEllipsis = true };
    private readonly RichTextBox releaseNotes = new RichTextBox { ReadOnly = true, DetectUrls = false };
    private UiButton downloadReleaseButton;
    // This build's own notes, shown while the backend has not named a stable release.
    private const string BundledReleaseNotes = "Versus Community 1.0.0 (bundled notes)\nFirst stable release of the companion.\n\n"
        + "- Roblox client launch, scan and official installer check.\n- Log reader with compatibility warnings.\n- Game catalogue, overlay preview and runtime lab.";

    private void BuildUpdatesCard(UiStack page)
    {
        var card = new UiCard("Updates");
        releaseDetails.Text = "Installed: " + AppPaths.AppVersion + "  |  Backend stable: not checked yet\nCheck for updates to compare this build with the backend's stable release.";
        card.Controls.Add(releaseDetails);
        card.Controls.Add(new UiOutput(releaseNotes, "No release notes.", 130));
        // Not an action button: Run re-enables every action button when it ends, and this one stays
        // enabled only while a newer release with a package is known.
        downloadReleaseButton = Decorate(SimpleButton("Download update", async delegate { await Run("Download update", DownloadReleaseAsync); }, 206), UiIcon.Download);
        card.Controls.Add(new UiRow(
            Decorate(ActionButton("Check for updates", delegate (CancellationToken token) { return LoadReleaseFeed(token, true); }, 206), UiIcon.Refresh, true),
            downloadReleaseButton));
        card.Controls.Add(FieldLabel("A download is kept only when its size, SHA-256 and content match the feed; its folder opens afterwards. Nothing is installed for you."));
        page.Controls.Add(card);
        RefreshReleaseControls();
    }

    private void RefreshReleaseControls()
    {
        bool newer = latestRelease != null && ReleaseFeedClient.CompareVersions(latestRelease.Version, AppPaths.AppVersion) > 0;
        downloadReleaseButton.Enabled = newer && latestRelease.Package != null;
        // The feed was validated by ReleaseFeedClient.ParseJson, so the date parses and the lists are there.
        releaseNotes.Text = latestRelease is null ? BundledReleaseNotes : latestRelease.Title + "  ·  "
            + DateTime.Parse(latestRelease.ReleasedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToString("d MMM yyyy", CultureInfo.InvariantCulture)
            + "\n" + latestRelease.Summary + "\n\n- " + string.Join("\n- ", latestRelease.Changes);
    }
}
