using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Versus.Companion
{
    /// <summary>One scan: the running clients, the installations found, and the client's log folders.</summary>
    internal sealed class ScanResult
    {
        public List<ProcessSnapshot> Processes = new List<ProcessSnapshot>();
        public List<Installation> Installations = new List<Installation>();
        public string[] PlayerLogFolders = new string[0];
    }

    /// <summary>A running client as the OS reports it. Values the OS refused stay null, 0 or "".</summary>
    internal sealed class ProcessSnapshot
    {
        public int Pid;
        public string Name = "";
        public string ImagePath = "";
        /// <summary>The file version of the executable.</summary>
        public string Version = "";
        public DateTime? StartedUtc;
        public long? WorkingSet;
        /// <summary>The main window; IntPtr.Zero when there is none.</summary>
        public IntPtr Window;
        public string Title = "";
        public bool Visible;
        public bool Minimized;
        public string CommandLine = "";
    }

    /// <summary>An installed player executable and its signature state.</summary>
    internal sealed class Installation
    {
        public string Path = "";
        /// <summary>"version-&lt;hex&gt;" of the folder, or "" for a player chosen elsewhere.</summary>
        public string Build = "";
        public bool SignatureValid;
        public string Publisher = "";

        public override string ToString()
        {
            return (Build.Length > 0 ? Build : "Chosen player") + "  ·  " +
                   (SignatureValid ? "signed by " + Publisher : "signature not approved") + "  ·  " + Privacy.Redact(Path);
        }
    }

    internal static class ProcessService
    {
        public const string PlayerProcess = "RobloxPlayerBeta";
        public const string PlayerExecutable = "RobloxPlayerBeta.exe";

        public static ScanResult Scan(string playerPath)
        {
            return Scan(playerPath, AppPaths.RobloxVersions, AppPaths.RobloxLogs);
        }

        internal static ScanResult Scan(string playerPath, string versionsFolder, string logsFolder)
        {
            var result = new ScanResult();
            foreach (Process process in Process.GetProcessesByName(PlayerProcess))
                using (process)
                {
                    ProcessSnapshot snapshot = Snapshot(process);
                    if (snapshot != null) result.Processes.Add(snapshot);
                }

            // The chosen player comes first, so choosing one selects it; then the version folders,
            // newest executable first.
            var paths = new List<string>();
            if (!string.IsNullOrWhiteSpace(playerPath) && File.Exists(playerPath)) paths.Add(Path.GetFullPath(playerPath));
            if (Directory.Exists(versionsFolder))
                paths.AddRange(Directory.GetDirectories(versionsFolder, "version-*")
                    .Select(folder => Path.Combine(folder, PlayerExecutable))
                    .Where(File.Exists)
                    .OrderByDescending(File.GetLastWriteTimeUtc));
            foreach (string path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                SignatureResult signature = VerifyCached(path);
                result.Installations.Add(new Installation
                {
                    Path = path,
                    Build = DownloadPolicy.BuildFromFolder(Path.GetFileName(Path.GetDirectoryName(path))),
                    SignatureValid = signature.Valid,
                    Publisher = signature.Publisher
                });
            }

            if (Directory.Exists(logsFolder)) result.PlayerLogFolders = new[] { logsFolder };
            return result;
        }

        /// <summary>
        /// Verifying reads the whole file and the scan runs on a timer, so a result is reused while
        /// the file keeps its size and write time. Launching verifies again in the helper.
        /// </summary>
        private static SignatureResult VerifyCached(string path)
        {
            var file = new FileInfo(path);
            string key = file.FullName + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks;
            lock (SignatureCache)
            {
                SignatureResult signature;
                if (!SignatureCache.TryGetValue(key, out signature)) SignatureCache[key] = signature = SignatureVerifier.Verify(path);
                return signature;
            }
        }
        private static readonly Dictionary<string, SignatureResult> SignatureCache = new Dictionary<string, SignatureResult>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Each property is read on its own, so one the OS refuses leaves the rest. Null when the process is gone.</summary>
        private static ProcessSnapshot Snapshot(Process process)
        {
            var snapshot = new ProcessSnapshot { Pid = process.Id };
            // HasExited is refused for some protected processes; those are kept.
            try { if (process.HasExited) return null; } catch (Exception) { }
            try { snapshot.Name = process.ProcessName; } catch (Exception) { }
            try { snapshot.ImagePath = process.MainModule.FileName ?? ""; } catch (Exception) { }
            try { if (snapshot.ImagePath.Length > 0) snapshot.Version = FileVersionInfo.GetVersionInfo(snapshot.ImagePath).FileVersion ?? ""; } catch (Exception) { }
            try { snapshot.StartedUtc = process.StartTime.ToUniversalTime(); } catch (Exception) { }
            try { snapshot.WorkingSet = process.WorkingSet64; } catch (Exception) { }
            try { snapshot.Window = process.MainWindowHandle; } catch (Exception) { }
            // Without a main window there is no title (mono answers "null" there).
            try { if (snapshot.Window != IntPtr.Zero) snapshot.Title = process.MainWindowTitle ?? ""; } catch (Exception) { }
            snapshot.Visible = NativeMethods.IsVisible(snapshot.Window);
            snapshot.Minimized = NativeMethods.IsMinimized(snapshot.Window);
            snapshot.CommandLine = CommandLine(snapshot.Pid);
            return snapshot;
        }

        /// <summary>
        /// The command line where the system shows it as a file (/proc on Linux, under mono);
        /// "" elsewhere.
        /// </summary>
        private static string CommandLine(int pid)
        {
            try
            {
                string file = "/proc/" + pid + "/cmdline";
                return File.Exists(file) ? File.ReadAllText(file).Replace('\0', ' ').Trim() : "";
            }
            catch (Exception) { return ""; }
        }
    }
}
