/*
 * Checks the backend release feed at startup and on demand, and downloads a newer verified update
 * package for the user to review. Startup scans first, then starts the process and log timers,
 * logs readiness, and launches the catalogue and release checks without waiting for them. The
 * latest release version is compared with the installed one, and the result drives the details
 * text, the status line and the release controls. After each await, the closing flag stops the
 * work so a window that is shutting down is not updated.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Versus.Runtime;

namespace Versus.Companion;

internal sealed partial class MainForm : UiWindow
{
    private async Task StartupAsync(string warning)
    {
        await ScanAsync();
        // The timers and background checks are never started for a window that began closing
        // during the scan.
        if (closing) return;
        processInterval.Start();
        logInterval.Start();
        AddEvent("Versus Community ready.");
        if (warning.Length > 0) AddEvent(warning);
        // StartReleaseCheck is async void, so startup finishes without waiting for the feed and
        // its failures are handled inside it.
        StartGameCatalogueCheck();
        StartReleaseCheck();
    }

    private async Task LoadReleaseFeed(CancellationToken token, bool announce)
    {
        var feed = await releaseFeedClient.GetAsync(settings.RuntimeServerUrl, token);
        if (closing) return;
        latestRelease = ReleaseFeedClient.Latest(feed);
        // A missing release counts as equal to the installed version, so no update is offered. For
        // example, "1.2.0" gives a positive result and marks an update as available.
        int comparison = latestRelease is null ? 0 : ReleaseFeedClient.CompareVersions(latestRelease.Version, AppPaths.AppVersion);
        bool available = comparison > 0;
        // Example: a newer version whose Package is null yields "Update announced; package is not
        // published yet."
        string verificationDetail = latestRelease is null
            ? "No stable release information is available."
            : available
                ? latestRelease.Package is null
                    ? "Update announced; package is not published yet."
                    : "Verified package metadata is available."
                : comparison < 0
                    ? "This build is newer than the published stable release."
                    : "You are on the latest stable release.";
        releaseDetails.Text = "Installed: " + AppPaths.AppVersion + "  |  Backend stable: " + (latestRelease is null ? "Unavailable" : latestRelease.Version) + "\n" + verificationDetail;
        if (announce) AddEvent("Backend release information refreshed. Stable version: " + (latestRelease is null ? "Unavailable" : latestRelease.Version) + ".");
        SetOperation(available ? "A Versus update is available." : "Versus is up to date.");
        RefreshReleaseControls();
    }

    private async Task DownloadReleaseAsync(CancellationToken token)
    {
        // An update is only downloaded when it is strictly newer than the installed version.
        if (latestRelease is null || ReleaseFeedClient.CompareVersions(latestRelease.Version, AppPaths.AppVersion) <= 0) throw new InvalidOperationException("No newer stable release is available.");
        // Both checks throw to the caller before any network call is made.
        if (latestRelease.Package is null) throw new InvalidOperationException("The backend announced this release but has not published a package yet.");
        var downloaded = await releaseFeedClient.DownloadAsync(settings.RuntimeServerUrl, latestRelease, DownloadProgress(), token);
        if (closing) return;
        AddEvent("Verified Versus update downloaded: " + downloaded.Path + " SHA-256 " + downloaded.Sha256 + ".");
        SetOperation("Verified update package downloaded. Review it before installing.");
        // The package is not installed here; the containing folder is opened for the user.
        OpenShell(System.IO.Path.GetDirectoryName(downloaded.Path));
    }

    private async void StartReleaseCheck()
    {
        // The feed is only loaded if startup checks are enabled in settings.
        if (!settings.CheckUpdatesOnStartup || closing) return;
        try
        {
            await LoadReleaseFeed(releaseLifetime.Token, announce: false);
        }
        catch (OperationCanceledException error)
        {
            // Cancellation through releaseLifetime or during closing is silent; any other
            // cancellation is reported as a timeout.
            if (closing || releaseLifetime.IsCancellationRequested) return;
            releaseDetails.Text = "Backend release check timed out. The bundled 1.0.0 notes remain available.\n" + Privacy.Redact(error.Message);
            RefreshReleaseControls();
        }
        catch (Exception error)
        {
            if (closing) return;
            releaseDetails.Text = "Backend release information is unavailable. The bundled 1.0.0 notes remain available.\n" + Privacy.Redact(error.Message);
            RefreshReleaseControls();
        }
    }
}
