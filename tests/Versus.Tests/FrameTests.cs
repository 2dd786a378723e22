using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Versus.Companion;
using Xunit;
using static Versus.Tests.FormMembers;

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

                File.WriteAllText(path, "{\"CheckUpdatesOnStartup\":tru@}");
                loaded = CompanionSettings.Load(path, out warning);
                Assert.StartsWith("Settings could not be read", warning);
                // The reader's own reason, which the privacy filter lets through to the events.
                Assert.EndsWith("but found 'tru@'.", Privacy.Redact(warning));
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
            WindowThread.Run(() =>
            {
                var form = new MainForm();
                try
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
                    var run = (Task)Call(form, "Run", "Wait for the user", action);
                    WindowThread.Pump(() => started.Task.IsCompleted);
                    var cancel = (UiButton)Get(form, "cancelButton");
                    Assert.True(cancel.Enabled);
                    Assert.True((bool)Get(form, "busy"));
                    cancel.PerformClick();
                    WindowThread.Pump(() => run.IsCompleted);
                    Assert.False((bool)Get(form, "busy"));
                    Assert.False(cancel.Enabled);
                    Assert.Equal("Cancelled or timed out.", ((Label)Get(form, "operationDetails")).Text);
                    Assert.Contains("Cancelled: Wait for the user", ((RichTextBox)Get(form, "events")).Text);
                }
                finally
                {
                    // Closing, not only disposing, stops the shown window's timers.
                    form.Close();
                }
            });
        }
    }

    /// <summary>The private fields and methods of a window that the tests reach.</summary>
    internal static class FormMembers
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        public static object Get(object target, string name)
        {
            return target.GetType().GetField(name, Private).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, Private).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, Private).Invoke(target, args);
        }
    }

    /// <summary>
    /// The one thread that creates and pumps every window of the test run. Mono's WinForms posts
    /// awaits through a control that belongs to the thread that first used WinForms, and the test
    /// runner moves tests between threads, so all window code runs here, in the window context.
    /// </summary>
    internal static class WindowThread
    {
        private static readonly BlockingCollection<Action> work = Start();

        private static BlockingCollection<Action> Start()
        {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action item in queue.GetConsumingEnumerable())
                    item();
            }) { IsBackground = true, Name = "Test windows" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }

        private static bool held;

        /// <summary>
        /// Runs a test's window code on the window thread and rethrows its failure; code that holds
        /// the thread (a modal dialog, say) fails its test and the window tests after it.
        /// </summary>
        public static void Run(Action body)
        {
            Assert.False(held, "The window thread is still held by an earlier test.");
            ExceptionDispatchInfo failure = null;
            var done = new ManualResetEventSlim();
            work.Add(() =>
            {
                try { body(); }
                catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); }
                finally { done.Set(); }
            });
            held = !done.Wait(TimeSpan.FromMinutes(2));
            Assert.False(held, "The window code did not end within 2 minutes.");
            if (failure != null)
                failure.Throw();
        }

        /// <summary>Pumps the window thread's messages until done, for at most the limit.</summary>
        public static void Pump(Func<bool> done, int seconds = 10)
        {
            var limit = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < limit)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done(), "Not done within " + seconds + " s.");
        }
    }
}
