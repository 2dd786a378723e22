using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Versus.Companion;
using Xunit;

// The window tests share one message loop, which belongs to one thread, and the user's settings
// folder, so tests run one at a time on a single thread.
[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

namespace Versus.Tests
{
    public class FrameTests
    {
        [Fact]
        public void SettingsSurviveARoundTripAndAnUnreadableFileGivesDefaultsWithAWarning()
        {
            string folder = Path.Combine(Path.GetTempPath(), "versus-settings-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, "settings.json");
            try
            {
                var saved = new CompanionSettings { PlayerPath = "/opt/player.exe", RobloxFrameRateCap = 144, StreamerMode = true, OverlayAnchor = 3 };
                saved.Save(path);
                string warning;
                var loaded = CompanionSettings.Load(path, out warning);
                Assert.Equal("", warning);
                Assert.Equal("/opt/player.exe", loaded.PlayerPath);
                Assert.Equal(144, loaded.RobloxFrameRateCap);
                Assert.True(loaded.StreamerMode);
                Assert.Equal(3, loaded.OverlayAnchor);

                // Keys missing from an older file keep their defaults.
                File.WriteAllText(path, "{\"PlayerPath\":\"x\"}");
                loaded = CompanionSettings.Load(path, out warning);
                Assert.Equal("", warning);
                Assert.Equal("http://127.0.0.1:5080", loaded.RuntimeServerUrl);
                Assert.Equal(-1, loaded.RobloxFrameRateCap);
                Assert.True(loaded.CheckUpdatesOnStartup);

                File.WriteAllText(path, "{ not json");
                loaded = CompanionSettings.Load(path, out warning);
                Assert.StartsWith("Settings could not be read", warning);
                Assert.Equal("", loaded.PlayerPath);
                Assert.Equal(88, loaded.OverlayOpacity);
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheWindowShowsEachPageAndCancelsARunningAction()
        {
            using (var form = new MainForm())
            {
                form.Show();
                var pages = (System.Collections.Generic.Dictionary<string, UiPage>)Get(form, "pages");
                Assert.Equal(new[] { "dashboard", "roblox", "games", "logs", "overlay", "lab", "settings" }, pages.Keys);
                foreach (string key in pages.Keys)
                {
                    Call(form, "ShowPage", key);
                    Assert.True(pages[key].Visible);
                    Assert.Single(pages.Values, page => page.Visible);
                }

                var started = new TaskCompletionSource<bool>();
                Func<CancellationToken, Task> action = async token =>
                {
                    started.TrySetResult(true);
                    await Task.Delay(Timeout.Infinite, token);
                };
                var run = OnWindowContext(() => (Task)Call(form, "Run", "Wait for the user", action));
                Pump(() => started.Task.IsCompleted);
                var cancel = (UiButton)Get(form, "cancelButton");
                Assert.True(cancel.Enabled);
                Assert.True((bool)Get(form, "busy"));
                cancel.PerformClick();
                Pump(() => run.IsCompleted);
                Assert.False((bool)Get(form, "busy"));
                Assert.False(cancel.Enabled);
                Assert.Equal("Cancelled or timed out.", ((Label)Get(form, "operationDetails")).Text);
                Assert.Contains("Cancelled: Wait for the user", ((RichTextBox)Get(form, "events")).Text);
            }
        }

        /// <summary>
        /// Starts form code whose awaits come back through the window's message queue, which the
        /// tests pump; the runner's own context serves its single thread only between tests.
        /// </summary>
        internal static Task OnWindowContext(Func<Task> start)
        {
            SynchronizationContext runner = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { return start(); }
            finally { SynchronizationContext.SetSynchronizationContext(runner); }
        }

        private static void Pump(Func<bool> done)
        {
            var limit = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < limit)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        private static object Get(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        private static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }
    }
}
