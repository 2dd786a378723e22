/*
 * Tests the companion's dealings with the game client: DownloadPolicy's URL and folder rules,
 * ProcessService.Scan over a HOME holding an installed, running process, the signature helper run
 * as a child, and a launch refused for an unapproved signature. The launch test starts
 * Versus.Tests.exe, whose LaunchProcess.Main drives a MainForm on WindowThread and prints why the
 * launch failed. When that form starts its signature helper, it is again this executable, which
 * passes --verify-signature on to the companion assembly's entry point. TempFolder gives each test
 * a scratch folder, and RepositoryRoot finds the shell script's location.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Versus.Companion;
using Versus.Runtime;
using Xunit;
using static Versus.Tests.FormMembers;

namespace Versus.Tests
{
    public class ClientTests
    {
        [Theory]
        [InlineData("https://www.roblox.com/download/client?os=win", true, false)]
        [InlineData("https://setup.rbxcdn.com/version-0123abcd-Roblox.exe", true, true)]
        [InlineData("https://SETUP.RBXCDN.COM/version-0123abcd/RobloxPlayerInstaller.exe", true, true)]
        [InlineData("http://setup.rbxcdn.com/version-0123abcd-Roblox.exe", false, false)]
        [InlineData("https://setup.rbxcdn.com:8443/version-0123abcd-Roblox.exe", false, false)]
        [InlineData("https://setup.rbxcdn.com.example.net/RobloxPlayerInstaller.exe", false, false)]
        [InlineData("https://example.com/RobloxPlayerInstaller.exe", false, false)]
        [InlineData("https://setup.rbxcdn.com/version-0123abcd-Roblox.zip", true, false)]
        public void OnlyOfficialHttpsHostsAreAllowedAndOnlyExecutablesThereAreInstallers(string url, bool allowed, bool installer)
        {
            // The http scheme, a non-default port, a host that only begins with the allowed name,
            // and a foreign host are all refused. Host case does not matter. The .zip case is
            // allowed but is not an installer, and every installer case here is also allowed.
            Assert.Equal(allowed, DownloadPolicy.IsAllowed(new Uri(url)));
            Assert.Equal(installer, DownloadPolicy.IsInstaller(new Uri(url)));
        }

        [Theory]
        [InlineData("https://setup.rbxcdn.com/version-0123ABCD-Roblox.exe", "version-0123abcd")]
        [InlineData("https://setup.rbxcdn.com/version-0123abcd/RobloxPlayerInstaller.exe", "version-0123abcd")]
        [InlineData("https://setup.rbxcdn.com/RobloxPlayerInstaller.exe", "")]
        [InlineData("https://setup.rbxcdn.com/version-xyz-Roblox.exe", "")]
        public void TheBuildIsReadFromTheInstallerUrl(string url, string build)
        {
            // The build is "version-" plus the hex part, lowercased, taken from a file-name prefix
            // or from a folder segment. For example, 0123ABCD becomes version-0123abcd. With no
            // version part, or a non-hex one, the result is "".
            Assert.Equal(build, DownloadPolicy.BuildFromUrl(new Uri(url)));
        }

        [Theory]
        [InlineData("version-0123abcd", "version-0123abcd")]
        [InlineData("version-", "")]
        [InlineData("version-0123abcd-old", "")]
        [InlineData("Downloads", "")]
        public void TheBuildOfAFolderIsItsVersionName(string folder, string build)
        {
            // Only a whole name of "version-" plus a non-empty hex part counts. A bare "version-",
            // a trailing "-old" and an unrelated name all give "".
            Assert.Equal(build, DownloadPolicy.BuildFromFolder(folder));
        }

        [Fact]
        public void TheScanListsTheRunningClientTheVersionFoldersAndTheChosenPlayer()
        {
            string home = TempFolder();
            // Zero means no process was started, so the finally block kills nothing.
            int pid = 0;
            try
            {
                // The client stand-in installs and starts a copy of sleep under this HOME.
                var install = new ProcessStartInfo("/bin/sh", "\"" + Path.Combine(RepositoryRoot(), "stubs", "client", "install-client.sh") + "\" 00c0ffee 120")
                { UseShellExecute = false, RedirectStandardOutput = true };
                // HOME is redirected, so the script installs under the temporary folder instead of
                // the user's home.
                install.EnvironmentVariables["HOME"] = home;
                string output;
                using (var script = Process.Start(install))
                {
                    // All output is read before WaitForExit, so a full stdout pipe cannot block
                    // the script while the test waits.
                    output = script.StandardOutput.ReadToEnd();
                    script.WaitForExit();
                }
                // The process id comes from the first output line that starts with "pid ".
                // Substring(4) drops that prefix.
                pid = int.Parse(output.Split('\n').First(line => line.StartsWith("pid ")).Substring(4));
                string roblox = Path.Combine(home, ".local", "share", "Roblox");
                string versions = Path.Combine(roblox, "Versions");
                string player = Path.Combine(versions, "version-00c0ffee", "RobloxPlayerBeta.exe");
                // Neither a folder without the player nor one that is not a version is an installation.
                Directory.CreateDirectory(Path.Combine(versions, "version-0badf00d"));
                Directory.CreateDirectory(Path.Combine(versions, "Downloads"));
                // A player file in a folder that is not named as a version.
                File.Copy(player, Path.Combine(versions, "Downloads", "RobloxPlayerBeta.exe"));
                string chosen = Path.Combine(home, "chosen.exe");
                // The chosen player holds plain text, so it cannot carry a valid signature.
                File.WriteAllText(chosen, "not a signed player");

                // The logs folder does not exist yet. It is created near the end to show that only
                // existing log folders are listed.
                ScanResult scan = ProcessService.Scan(chosen, versions, Path.Combine(roblox, "logs"));
                // The script returns once it has started the stand-in, which may take a moment to show.
                for (int wait = 0; wait < 50 && !scan.Processes.Exists(process => process.Pid == pid); wait++)
                {
                    Thread.Sleep(100);
                    scan = ProcessService.Scan(chosen, versions, Path.Combine(roblox, "logs"));
                }

                ProcessSnapshot client = Assert.Single(scan.Processes, process => process.Pid == pid);
                Assert.Equal("RobloxPlayerBeta", client.Name);
                Assert.Equal(player, client.ImagePath);
                Assert.InRange(client.StartedUtc.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddSeconds(1));
                Assert.True(client.WorkingSet > 0);
                // The process has no window, so the handle is zero and Visible is false.
                Assert.Equal(IntPtr.Zero, client.Window);
                Assert.False(client.Visible);
                // The chosen file comes first, then version-00c0ffee. The version folder without a
                // player and the Downloads folder are both absent.
                Assert.Equal(new[] { chosen, player }, scan.Installations.Select(installation => installation.Path));
                // The chosen path has no version in it, so its build is "".
                Assert.Equal(new[] { "", "version-00c0ffee" }, scan.Installations.Select(installation => installation.Build));
                Assert.All(scan.Installations, installation => Assert.False(installation.SignatureValid));
                Assert.Empty(scan.PlayerLogFolders);

                Directory.CreateDirectory(Path.Combine(roblox, "logs"));
                // Once the folder exists it is listed, even when the chosen path is empty.
                Assert.Equal(new[] { Path.Combine(roblox, "logs") }, ProcessService.Scan("", versions, Path.Combine(roblox, "logs")).PlayerLogFolders);
            }
            finally
            {
                // The running process is killed and awaited before the home folder is deleted.
                if (pid > 0)
                    using (var standIn = Process.GetProcessById(pid)) { standIn.Kill(); standIn.WaitForExit(); }
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void TheSignatureHelperAnswersThatAnUnsignedFileIsNotApproved()
        {
            string folder = TempFolder();
            try
            {
                string file = Path.Combine(folder, "RobloxPlayerBeta.exe");
                File.WriteAllBytes(file, Encoding.ASCII.GetBytes("MZ not signed"));
                // The helper is the companion itself in its --verify-signature mode (from the output
                // folder: the test assemblies may run from shadow copies).
                var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VersusCompanion.exe"), "--verify-signature \"" + file + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true };
                SignatureResult answer;
                using (var helper = Process.Start(info))
                {
                    string output = helper.StandardOutput.ReadToEnd();
                    helper.WaitForExit();
                    // The exit code is 0 even for an unsigned file. The verdict is in the JSON
                    // written to stdout, not in the code.
                    Assert.Equal(0, helper.ExitCode);
                    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(output)))
                        answer = (SignatureResult)new DataContractJsonSerializer(typeof(SignatureResult)).ReadObject(stream);
                }
                Assert.False(answer.Valid);
                Assert.Equal("", answer.Publisher);
                // The helper reports the file's hash, and it must equal WindowsMemoryReader's hash
                // of the same file.
                Assert.Equal(WindowsMemoryReader.Sha256(file), answer.Sha256);
                Assert.NotEqual("", answer.Error);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void LaunchRefusesAnInstallationWhoseSignatureIsNotApproved()
        {
            string folder = TempFolder();
            try
            {
                string player = Path.Combine(folder, "RobloxPlayerBeta.exe");
                // A real executable copied under the player's name, with no approved signature.
                File.Copy("/bin/sleep", player);
                // The companion starts its signature helper as the running program's own file, which
                // under the test host is the host, so the launch runs in a process of this assembly.
                var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Versus.Tests.exe"), "--launch \"" + player + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var launcher = Process.Start(info))
                {
                    // stderr is drained asynchronously while stdout is read to the end, so neither
                    // pipe can fill and stall the child. If the exit code is not 0, stderr becomes
                    // the assertion message.
                    var error = launcher.StandardError.ReadToEndAsync();
                    string output = launcher.StandardOutput.ReadToEnd();
                    launcher.WaitForExit();
                    Assert.True(launcher.ExitCode == 0, error.Result);
                    // The child prints only the failure message, so its start must be the refusal
                    // text.
                    Assert.StartsWith("Player signature was not approved: ", output);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "versus-client-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Walks up from the base directory until a folder holds Versus.sln. The trailing separator
        /// is trimmed because GetDirectoryName of "/a/b/" returns "/a/b" itself.
        /// </summary>
        private static string RepositoryRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "Versus.sln")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }
    }

    /// <summary>
    /// The start of Versus.Tests.exe, for the launch test: it launches the given player from a
    /// window of the companion and prints why the launch failed. The signature helper that the
    /// launch starts is this program again, whose "--verify-signature" goes on to the companion's Main.
    /// </summary>
    internal static class LaunchProcess
    {
        /// <summary>
        /// The STA attribute matches the window thread's apartment, for code that runs on this
        /// entry thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // The helper mode is forwarded, with the same arguments, to the companion assembly's
            // Main, and its exit code is returned.
            if (args[0] == "--verify-signature")
                return (int)typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
            string player = args[1], outcome = null;
            WindowThread.Run(() =>
            {
                using (var form = new MainForm())
                {
                    ((CompanionSettings)Get(form, "settings")).PlayerPath = player;
                    // The player is set in the form's settings before LaunchSelected, and the
                    // assertions below show that this path is the installation it selects.
                    var launch = (Task)Call(form, "LaunchSelected", CancellationToken.None);
                    // The helper may take its whole 25 s limit before it fails.
                    WindowThread.Pump(() => launch.IsCompleted, 60);
                    Assert.Equal(player, ((Installation)((UiSelect)Get(form, "installed")).SelectedItem).Path);
                    Assert.True(launch.IsFaulted);
                    // The launch faulted, and the refreshed scan holds no process started from
                    // that file.
                    Assert.DoesNotContain(((ScanResult)Get(form, "scan")).Processes, process => process.ImagePath == player);
                    outcome = launch.Exception.InnerException.Message;
                }
            });
            Console.Write(outcome);
            // Returns 0 even though the launch failed, because the test reads the outcome from
            // stdout. A failed assertion escapes Main instead, giving a nonzero exit and a stack
            // trace on stderr.
            return 0;
        }
    }
}
