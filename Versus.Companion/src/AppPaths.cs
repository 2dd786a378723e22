/*
 * Defines the companion's fixed per-user folder and file locations under local application data.
 * It also defines the game client's own install and log folders, the app version, and the client
 * download page constants.
 */
using System;
using System.IO;

namespace Versus.Companion
{
  internal static class AppPaths
  {
    public const string AppVersion = "1.0.0";
    /// <summary>
    /// Resolved once, at type initialization, from the current user's local application data
    /// folder; every companion path below derives from it.
    /// </summary>
    public static readonly string Root =
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VersusRobloxCompanion");
    public static readonly string Downloads = Path.Combine(Root, "Downloads");
    public static readonly string Updates = Path.Combine(Root, "Updates");
    public static readonly string SettingsFile = Path.Combine(Root, "settings.json");
    public static readonly string RobloxRoot =
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox");
    public static readonly string RobloxVersions = Path.Combine(RobloxRoot, "Versions");
    public static readonly string RobloxLogs = Path.Combine(RobloxRoot, "logs");

    public const string DownloadPage = "https://www.roblox.com/download";
    public const string WindowsDownload = "https://www.roblox.com/download/client?os=win";

    /// <summary>
    /// Creates only the companion's own folders. CreateDirectory leaves existing folders alone, and
    /// this method does not touch the client folders or the settings file.
    /// </summary>
    public static void Ensure()
    {
      Directory.CreateDirectory(Root);
      Directory.CreateDirectory(Downloads);
      Directory.CreateDirectory(Updates);
    }
  }
}
