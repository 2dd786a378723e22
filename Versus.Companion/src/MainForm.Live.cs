using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using Versus.Runtime;

namespace Versus.Companion
{
    internal sealed partial class MainForm : UiWindow
    {
        /// <summary>
        /// Wait between two local-player reads while the character is between spawns.
        /// </summary>
        private const int PlayerProbeRetryDelayMilliseconds = 500;

        /// <summary>
        /// In the order of the frame-rate labels: Default, 60, 120, 144 and 240 FPS.
        /// </summary>
        private static readonly int[] FrameRateValues = { -1, 60, 120, 144, 240 };

        private readonly UiMetric liveClientMetric = new UiMetric("Roblox client", UiIcon.Roblox);
        private readonly UiMetric liveCpuMetric = new UiMetric("CPU", UiIcon.Timeline);
        private readonly UiMetric liveMemoryMetric = new UiMetric("Memory", UiIcon.Grid);
        private readonly Label liveClientDetails = LiveDetails(4);
        private readonly Label liveMemoryDetails = LiveDetails(4);
        private readonly Label liveBoundaryDetails = LiveDetails(3);
        private readonly Label robloxPerformanceDetails = LiveDetails(4);
        // Stays null until the roblox page is built; RefreshLiveTest does nothing before then.
        private RichTextBox liveTestBox;

        private int liveSamplePid, liveThreadCount, liveHandleCount;
        private double? liveCpuPercent;
        private TimeSpan livePreviousCpu;
        private DateTime livePreviousCpuUtc = DateTime.MinValue;

        private PortableExecutableObservation liveMemoryProbe;
        private RobloxSchedulerObservation liveSchedulerProbe;
        private RobloxPlayerObservation livePlayerProbe;
        private string livePlayerProbeStatus = "NotVerified";
        private int livePlayerProbeAttempts;
        private string liveBuildProfileId = "";
        private int liveMemoryProbePid;
        private long liveMemoryProbeStartTicks;

        private UiSelect robloxFrameRateSelect, robloxPrioritySelect;
        private UiSwitch robloxAutoPrioritySwitch;
        // The PriorityIdentity of the client the chosen priority was last applied to.
        private string appliedPriorityIdentity = "";

        private static Label LiveDetails(int lines)
        {
            return new Label
            {
                AutoSize = false,
                Font = Ui.Body,
                ForeColor = Ui.Muted,
                BackColor = Ui.Surface,
                Height = Ui.S(8 + 18 * lines)
            };
        }

        /// <summary>
        /// Streamer mode hides the player's name and user id wherever they are shown or copied.
        /// </summary>
        private string StreamerIdentity(string name)
        {
            return settings.StreamerMode ? "Hidden (streamer mode)" : name;
        }

        private string StreamerUserId(long userId)
        {
            return settings.StreamerMode ? "Hidden" : userId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A PID can be reused by a later process, so the start time and image path are part of
        /// the identity.
        /// </summary>
        private static string PriorityIdentity(ProcessSnapshot snapshot)
        {
            return snapshot.Pid + ":" + (snapshot.StartedUtc.HasValue ? snapshot.StartedUtc.Value.Ticks : 0) + ":" + snapshot.ImagePath;
        }

        private void RefreshRobloxPerformanceStatus()
        {
            if (closing)
                return;
            string file;
            try
            {
                file = RobloxPerformanceService.FrameRateLabel(RobloxPerformanceService.ReadFrameRateCap(RobloxPerformanceService.SettingsPath));
            }
            catch (Exception ex)
            {
                // A missing file, a missing or doubled node, or a file that is not XML.
                file = ex.Message;
            }
            ProcessSnapshot snapshot = CurrentProcess();
            string running = "No Roblox client is running.";
            if (snapshot != null)
            {
                string current;
                try
                {
                    using (Process process = Process.GetProcessById(snapshot.Pid))
                        current = process.PriorityClass.ToString();
                }
                catch (Exception)
                {
                    current = "unknown";
                }
                running = "PID " + snapshot.Pid + " runs at " + current + " priority.";
            }
            robloxPerformanceDetails.Text = Privacy.Redact(
                "Settings file  " + file + "\n" +
                "Chosen cap  " + RobloxPerformanceService.FrameRateLabel(settings.RobloxFrameRateCap) + "  ·  priority " +
                RobloxPerformanceService.PriorityLabel(settings.RobloxProcessPriority) +
                (settings.RobloxAutoApplyPriority ? ", applied to each new client" : "") + "\n" +
                running);
            tooltips.SetToolTip(robloxPerformanceDetails, robloxPerformanceDetails.Text);
        }

        /// <summary>
        /// Focuses the selected client's window and sends Shift+F5, the client's own shortcut for
        /// its statistics overlay with the frame rate.
        /// </summary>
        private void ToggleRobloxStats()
        {
            ProcessSnapshot snapshot = CurrentProcess();
            if (snapshot == null || snapshot.Window == IntPtr.Zero)
            {
                SetOperation("No Roblox window is available for the FPS stats.");
                return;
            }
            // Keys go to the foreground window, so nothing is sent when focus stays elsewhere.
            if (!NativeMethods.Focus(snapshot.Window, snapshot.Pid))
            {
                SetOperation("Windows kept the current focus, so the FPS stats were not toggled.");
                return;
            }
            StatsKeys.Send();
            SetOperation("FPS stats toggled in Roblox (Shift+F5).");
        }

        private static class StatsKeys
        {
            private const byte Shift = 0x10, F5 = 0x74, ShiftScan = 0x2A, F5Scan = 0x3F;
            private const uint KeyUp = 0x0002;

            public static void Send()
            {
                NativeMethods.keybd_event(Shift, ShiftScan, 0, UIntPtr.Zero);
                NativeMethods.keybd_event(F5, F5Scan, 0, UIntPtr.Zero);
                NativeMethods.keybd_event(F5, F5Scan, KeyUp, UIntPtr.Zero);
                NativeMethods.keybd_event(Shift, ShiftScan, KeyUp, UIntPtr.Zero);
            }
        }
    }
}
