using System;
using System.Runtime.InteropServices;

namespace Versus.Companion
{
    /// <summary>
    /// user32 calls for the client's main window and the keys sent to it. Where user32 lacks them
    /// (mono has no such entry points) they answer false, so a window there is never visible,
    /// minimized or focused.
    /// </summary>
    internal static class NativeMethods
    {
        private const int RestoreWindow = 9; // SW_RESTORE

        /// <summary>
        /// Brings the window to the front, restoring it first when minimized. The window must
        /// still belong to the process, since a window handle can be reused after the client exits.
        /// False when Windows refuses, the window is gone, or user32 is not there.
        /// </summary>
        public static bool Focus(IntPtr window, int pid)
        {
            if (window == IntPtr.Zero) return false;
            try
            {
                uint owner;
                GetWindowThreadProcessId(window, out owner);
                if (owner == 0 || owner != (uint)pid) return false;
                if (IsIconic(window)) ShowWindow(window, RestoreWindow);
                return SetForegroundWindow(window);
            }
            catch (EntryPointNotFoundException) { return false; }
            catch (DllNotFoundException) { return false; }
        }

        public static bool IsVisible(IntPtr window)
        {
            try { return window != IntPtr.Zero && IsWindowVisible(window); }
            catch (EntryPointNotFoundException) { return false; }
            catch (DllNotFoundException) { return false; }
        }

        public static bool IsMinimized(IntPtr window)
        {
            try { return window != IntPtr.Zero && IsIconic(window); }
            catch (EntryPointNotFoundException) { return false; }
            catch (DllNotFoundException) { return false; }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WindowRect
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool GetWindowRect(IntPtr window, out WindowRect rect);
        [DllImport("user32.dll")]
        internal static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr window);
    }
}
