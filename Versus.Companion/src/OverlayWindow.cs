using System;
using System.Drawing;
using System.Windows.Forms;

namespace Versus.Companion
{
    /// <summary>
    /// The overlay: a separate borderless topmost window drawn by OverlayPainter. It sits over a
    /// corner of the client's window or the screen and never touches the game's own UI.
    /// </summary>
    internal sealed class OverlayWindow : Form
    {
        private string caption = "VERSUS", detail = "";
        private int accentIndex;

        public OverlayWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Ui.Background;
            DoubleBuffered = true;
            Text = "Versus overlay";
        }

        /// <summary>Showing the overlay never takes focus from the game.</summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Places the card in the anchored corner of target, below titleBar, and repaints it with
        /// the given status.
        /// </summary>
        public void Apply(Rectangle target, int titleBar, int anchor, int inset, int opacity, int accent,
            string caption, string detail)
        {
            Bounds = OverlayLayout.Place(target, Ui.S(390), Ui.S(124), anchor, Ui.S(inset), titleBar);
            Opacity = opacity / 100.0;
            accentIndex = accent;
            this.caption = caption;
            this.detail = detail;
            Invalidate();
        }

        /// <summary>The outer screen bounds of a window, or false when they cannot be read.</summary>
        public static bool TryGetWindowBounds(IntPtr window, out Rectangle bounds)
        {
            NativeMethods.WindowRect rect;
            bounds = Rectangle.Empty;
            try
            {
                if (!NativeMethods.GetWindowRect(window, out rect))
                    return false;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return false;
            }
            bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            return bounds.Width > 0 && bounds.Height > 0;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Ui.Background);
            OverlayPainter.Draw(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), caption, detail,
                Ui.OverlayAccent(accentIndex));
        }
    }
}
