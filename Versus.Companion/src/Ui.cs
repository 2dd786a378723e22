/*
 * Wraps a given RichTextBox in a bordered panel. Its own scroll bars are switched off, and custom
 * bars are kept in step with it through Win32 rich edit messages. A placeholder label shows while
 * the box is empty. OverlayLayout places a rectangle in a target area by anchor corner and inset.
 * OverlayPainter draws the overlay card, and UiOverlayPreview renders that card to a bitmap and
 * blends it over a dotted grid at a set opacity. UiDialog builds a modal window with one or two
 * buttons and turns its result into a yes/no answer or a plain notice.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Versus.Companion
{
    internal sealed class UiOutput : UiSurface
    {
        /// <summary>
        /// Win32 rich edit messages: get first visible line, scroll by a line count, and get or set
        /// the scroll position in pixels as a point.
        /// </summary>
        private const uint EmGetFirstVisibleLine = 0x00CE, EmLineScroll = 0x00B6,
            EmGetScrollPos = 0x04DD, EmSetScrollPos = 0x04DE;
        /// <summary>
        /// Matches the Win32 POINT layout that EM_GETSCROLLPOS and EM_SETSCROLLPOS read and write
        /// through the lParam pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct ScrollPoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Two overloads: one sends lParam as a plain value, such as a line count, and the other
        /// sends a pointer to a ScrollPoint.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr handle, uint message, IntPtr wParam, ref ScrollPoint point);

        private readonly RichTextBox output;
        private readonly Label empty;
        private readonly UiScrollBar vertical = new UiScrollBar();
        private readonly UiScrollBar horizontal = new UiScrollBar { Horizontal = true };
        /// <summary>
        /// arranging stops OnLayout from re-entering itself. syncing marks that bar values are
        /// being copied from the box, so the bars' ValueChanged handlers do not scroll the box
        /// back.
        /// </summary>
        private bool arranging, syncing;

        /// <summary>
        /// Takes over the given box and turns off its native scroll bars so only the custom bars
        /// show. The box is added as a child beside the placeholder and both bars.
        /// </summary>
        public UiOutput(RichTextBox box, string placeholder, int height)
        {
            Height = Ui.S(height);
            BackColor = Ui.Field;
            output = box;
            output.BorderStyle = BorderStyle.None;
            output.BackColor = Ui.Field;
            output.ForeColor = Ui.Text;
            output.Font = Ui.Mono;
            output.ScrollBars = RichTextBoxScrollBars.None;
            empty = new Label
            {
                Text = placeholder,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Ui.Faint,
                BackColor = Ui.Field,
                Font = Ui.Body,
                AutoSize = false,
                TabStop = false
            };

            Controls.Add(output); Controls.Add(empty);
            Controls.Add(vertical); Controls.Add(horizontal);
            vertical.ValueChanged += delegate { ScrollVertical(); };
            horizontal.ValueChanged += delegate { ScrollHorizontal(); };
            // Each text change toggles the placeholder and recomputes both bars, since the line
            // count and the widest line may have changed.
            output.TextChanged += delegate
            {
                empty.Visible = output.TextLength == 0;
                if (empty.Visible) empty.BringToFront();
                UpdateScrollBars();
            };
            // Scrolling that happens inside the box itself, for example by keyboard or caret
            // movement, is copied back to the bar positions.
            output.VScroll += delegate { SyncScrollValues(); };
            output.HScroll += delegate { SyncScrollValues(); };
            // All four children send the wheel to one handler, so scrolling works wherever the
            // pointer rests.
            output.MouseWheel += ScrollFromMouseWheel;
            empty.MouseWheel += ScrollFromMouseWheel;
            vertical.MouseWheel += ScrollFromMouseWheel;
            horizontal.MouseWheel += ScrollFromMouseWheel;
            empty.Click += delegate { output.Focus(); };
            // Sets the starting placeholder state, because the TextChanged handler above does not
            // see text the box already held.
            empty.Visible = output.TextLength == 0;
            empty.BringToFront();
        }

        /// <summary>
        /// A wheel turn over the panel's own margin scrolls the text too.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            ScrollFromMouseWheel(this, e);
            base.OnMouseWheel(e);
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Layout can be raised, for example by setting Height, before the constructor has
            // assigned output and empty, hence the null checks.
            if (arranging || output == null || empty == null) return;
            arranging = true;
            try
            {
                // The text area is inset by the margin on every side and loses the bar width on
                // each side whose bar is visible. With Ui.S(14)=14 and Ui.S(16)=16, a 400x200
                // panel showing only the vertical bar gives text bounds (14,14,356,172).
                int margin = Ui.S(14), scrollWidth = Ui.S(16);
                int right = vertical.Visible ? scrollWidth : 0;
                int bottom = horizontal.Visible ? scrollWidth : 0;
                Rectangle text = new Rectangle(margin, margin,
                    Math.Max(1, Width - margin * 2 - right),
                    Math.Max(1, Height - margin * 2 - bottom));
                output.Bounds = text; empty.Bounds = text;
                // Each bar is Ui.S(10) thick. It sits at the outer edge of the reserved strip and
                // spans the text area's height or width.
                vertical.SetBounds(Width - margin - Ui.S(10), margin, Ui.S(10), Math.Max(1, text.Height));
                horizontal.SetBounds(margin, Height - margin - Ui.S(10), Math.Max(1, text.Width), Ui.S(10));
                vertical.BringToFront(); horizontal.BringToFront(); empty.BringToFront();
                UpdateScrollBars();
            }
            finally { arranging = false; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Ui.Box(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Ui.Field,
                output.Focused ? Ui.BorderStrong : Ui.Border, Ui.S(10));
            base.OnPaint(e);
        }

        private void UpdateScrollBars()
        {
            // Line and scroll measurements need the native window, so nothing is computed before
            // the handle exists.
            if (output == null || !output.IsHandleCreated) return;
            bool verticalWasVisible = vertical.Visible, horizontalWasVisible = horizontal.Visible;
            // Line count is the line of the last character plus one. For example, 50 lines in a
            // 200-high client with a 16-high font give 12 visible lines, so Configure(38, 12, 50).
            int lines = Math.Max(1, output.GetLineFromCharIndex(output.TextLength) + 1);
            int visible = Math.Max(1, output.ClientSize.Height / Math.Max(1, output.Font.Height));
            vertical.Configure(Math.Max(0, lines - visible), visible, lines);

            // Content width is the widest measured line. To limit the cost, only the first 2000
            // lines are measured and each is cut to 4096 characters.
            int contentWidth = 0;
            int linesToMeasure = Math.Min(2000, output.Lines.Length);
            for (int i = 0; i < linesToMeasure; i++)
            {
                string line = output.Lines[i] ?? "";
                if (line.Length > 4096) line = line.Substring(0, 4096);
                contentWidth = Math.Max(contentWidth, TextRenderer.MeasureText(
                    line, output.Font, new Size(int.MaxValue, output.Font.Height),
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width);
            }
            // With word wrap there is nothing to scroll sideways, so the range is 0. Otherwise it
            // is the overflow plus Ui.S(8); for example, content 900 and client 600 give 308 when
            // Ui.S(8)=8.
            int maximum = output.WordWrap ? 0 : Math.Max(0, contentWidth - output.ClientSize.Width + Ui.S(8));
            horizontal.Configure(maximum, output.ClientSize.Width,
                Math.Max(output.ClientSize.Width, contentWidth));
            SyncScrollValues();
            // Bar visibility changes the text area's size, so a relayout is requested, except when
            // this call came from OnLayout.
            if (!arranging && (verticalWasVisible != vertical.Visible
                || horizontalWasVisible != horizontal.Visible))
                PerformLayout();
        }

        private void SyncScrollValues()
        {
            // Copies the box's real scroll state into the bars. While syncing is set, the
            // ValueChanged calls this triggers return early from ScrollVertical and
            // ScrollHorizontal.
            if (syncing || output == null || !output.IsHandleCreated) return;
            syncing = true;
            try
            {
                vertical.Value = SendMessage(output.Handle, EmGetFirstVisibleLine,
                    IntPtr.Zero, IntPtr.Zero).ToInt32();
                ScrollPoint point = new ScrollPoint();
                SendMessage(output.Handle, EmGetScrollPos, IntPtr.Zero, ref point);
                horizontal.Value = point.X;
            }
            finally { syncing = false; }
        }

        private void ScrollVertical()
        {
            if (syncing || !output.IsHandleCreated) return;
            int current = SendMessage(output.Handle, EmGetFirstVisibleLine,
                IntPtr.Zero, IntPtr.Zero).ToInt32();
            SendMessage(output.Handle, EmLineScroll,
                IntPtr.Zero, new IntPtr(vertical.Value - current));
            output.Invalidate();
        }

        /// <summary>
        /// The current position is read first, so Y is kept and only X is replaced with the bar's
        /// pixel offset.
        /// </summary>
        private void ScrollHorizontal()
        {
            if (syncing || !output.IsHandleCreated) return;
            ScrollPoint point = new ScrollPoint();
            SendMessage(output.Handle, EmGetScrollPos, IntPtr.Zero, ref point);
            point.X = horizontal.Value;
            SendMessage(output.Handle, EmSetScrollPos, IntPtr.Zero, ref point);
            output.Invalidate();
        }

        /// <summary>
        /// Wheel delta is turned into notches: 240 with a 120 step gives 2, and a partial 30 still
        /// counts as 1. Turning up gives a negative step. A negative system lines setting counts as
        /// one page, meaning the visible lines minus one.
        /// </summary>
        private void ScrollFromMouseWheel(object sender, MouseEventArgs e)
        {
            int delta = Math.Max(1, SystemInformation.MouseWheelScrollDelta);
            int steps = e.Delta / delta;
            if (steps == 0) steps = Math.Sign(e.Delta);
            if (steps == 0) return;
            bool handled = false;
            if ((ModifierKeys & Keys.Shift) == Keys.Shift && horizontal.Visible)
            {
                horizontal.Step(-steps * Ui.S(72)); handled = true;
            }
            else if (vertical.Visible)
            {
                int lines = SystemInformation.MouseWheelScrollLines;
                int step = lines < 0
                    ? Math.Max(1, output.ClientSize.Height / Math.Max(1, output.Font.Height) - 1)
                    : Math.Max(1, lines);
                vertical.Step(-steps * step); handled = true;
            }
            // Only HandledMouseEventArgs carries a Handled flag, and it is set only when a bar was
            // stepped.
            HandledMouseEventArgs handledArgs = e as HandledMouseEventArgs;
            if (handled && handledArgs != null) handledArgs.Handled = true;
        }
    }

    internal static class OverlayPainter
    {
        /// <summary>
        /// Draws the card inside bounds: a rounded box, a 36-unit tile holding the accent mark, the
        /// caption with a fixed accent-colored subtitle beside it, and the detail text below.
        /// </summary>
        public static void Draw(Graphics g, Rectangle bounds, string caption, string detail, Color accent)
        {
            Ui.Box(g, bounds, Ui.Surface, Ui.Mix(Ui.Border, accent, 0.24f), Ui.S(12));
            int x = bounds.Left + Ui.S(16), y = bounds.Top + Ui.S(15);
            Ui.Box(g, new Rectangle(x, y, Ui.S(36), Ui.S(36)), Ui.Mix(Ui.Surface, accent, 0.10f),
                Ui.Mix(Ui.Surface, accent, 0.10f), Ui.S(8));
            Ui.Mark(g, new Rectangle(x + Ui.S(8), y + Ui.S(9), Ui.S(21), Ui.S(18)), accent);
            Ui.DrawText(g, caption, Ui.Strong, new Rectangle(x + Ui.S(49), y - Ui.S(2),
                bounds.Width - Ui.S(80), Ui.S(25)), Ui.Text);
            Ui.DrawText(g, "VERSUS EXTERNAL", Ui.Small, new Rectangle(x + Ui.S(49), y + Ui.S(21),
                bounds.Width - Ui.S(80), Ui.S(20)), accent);
            // NoPrefix keeps ampersands literal. WordBreak with EndEllipsis wraps the detail and
            // cuts overflow with an ellipsis.
            TextRenderer.DrawText(g, detail, Ui.Small, new Rectangle(x, y + Ui.S(51),
                bounds.Width - Ui.S(32), bounds.Height - Ui.S(67)), Ui.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
                | TextFormatFlags.WordBreak);
        }
    }

    internal sealed class UiOverlayPreview : UiSurface
    {
        /// <summary>
        /// AccentIndex goes to Ui.OverlayAccent and AnchorIndex to OverlayLayout.Place.
        /// OverlayOpacity is a percentage, and Inset passes through Ui.S before placement.
        /// </summary>
        public int AccentIndex, AnchorIndex;
        public string Caption = "VERSUS", Detail = "Companion preview";
        public int OverlayOpacity = 88, Inset = 14;

        public UiOverlayPreview()
        {
            Height = Ui.S(255);
            BackColor = Ui.Field;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Ui.Field);
            using (Pen grid = new Pen(Ui.Mix(Ui.Field, Ui.Border, 0.40f)))
            {
                // Dotted grid: a two-pixel dash every Ui.S(24), starting at Ui.S(18).
                for (int x = Ui.S(18); x < Width; x += Ui.S(24))
                    for (int y = Ui.S(18); y < Height; y += Ui.S(24))
                        e.Graphics.DrawLine(grid, x, y, x + 1, y);
            }
            // Card width leaves at least Ui.S(100) of the panel free; a panel narrower than that
            // skips the card entirely.
            int width = Math.Min(Ui.S(390), Width - Ui.S(100)), height = Ui.S(124);
            if (width > 0)
            {
                // The card is painted to its own bitmap so the whole card can be alpha-blended in
                // one DrawImage call. The bitmap's resolution is matched to the target graphics.
                using (Bitmap overlay = new Bitmap(width, height))
                {
                    overlay.SetResolution(e.Graphics.DpiX, e.Graphics.DpiY);
                    using (Graphics overlayGraphics = Graphics.FromImage(overlay))
                        OverlayPainter.Draw(overlayGraphics, new Rectangle(0, 0, width - 1, height - 1),
                            Caption, Detail, Ui.OverlayAccent(AccentIndex));
                    using (ImageAttributes attributes = new ImageAttributes())
                    {
                        // An identity matrix with its alpha factor replaced: opacity 88 multiplies
                        // each pixel's alpha by 0.88.
                        ColorMatrix matrix = new ColorMatrix();
                        matrix.Matrix33 = OverlayOpacity / 100f;
                        attributes.SetColorMatrix(matrix);
                        // Title bar height is 0 because the preview has no caption bar.
                        Rectangle destination = OverlayLayout.Place(ClientRectangle, width, height,
                            AnchorIndex, Ui.S(Inset), 0);
                        e.Graphics.DrawImage(overlay, destination, 0, 0, width, height,
                            GraphicsUnit.Pixel, attributes);
                    }
                }
            }
            base.OnPaint(e);
        }
    }

    internal static class OverlayLayout
    {
        /// <summary>
        /// Clamps the size to fit, then picks a corner. For a 400x300 target at origin, 390x124,
        /// anchor 3, inset 14 and title bar 0, it returns (14,162,372,124).
        /// </summary>
        public static Rectangle Place(Rectangle target, int width, int height, int anchor,
            int inset, int titleBar)
        {
            // Order of clamps: the title bar fits the target, height fits below it, inset is
            // limited to a quarter of the width and to half the free height, then width fits
            // between the insets.
            titleBar = Math.Max(0, Math.Min(titleBar, Math.Max(0, target.Height - 1)));
            height = Math.Max(1, Math.Min(height, target.Height - titleBar));
            int usableTop = Math.Max(0, (target.Height - titleBar - height) / 2);
            inset = Math.Max(0, Math.Min(inset, Math.Min(target.Width / 4, usableTop)));
            width = Math.Max(1, Math.Min(width, target.Width - inset * 2));
            // Anchors 1 and 3 go right and anchors 2 and up go bottom, so 0 is top-left, 4 and
            // above bottom-left, and negatives top-left. Top anchors start below the title bar.
            int x = anchor == 1 || anchor == 3 ? target.Right - inset - width : target.Left + inset;
            int y = anchor >= 2 ? target.Bottom - inset - height : target.Top + inset + titleBar;
            return new Rectangle(x, y, width, height);
        }
    }

    internal static class UiDialog
    {
        /// <summary>
        /// True only when the confirm button closed the window; declining or closing it any other
        /// way gives false.
        /// </summary>
        public static bool Ask(IWin32Window owner, string title, string detail,
            string confirm, string cancel)
        {
            return Show(owner, title, detail, confirm, cancel) == DialogResult.Yes;
        }

        /// <summary>
        /// Shows a single button that serves as the target of both Enter and Escape.
        /// </summary>
        public static void Warn(IWin32Window owner, string title, string detail)
        {
            Show(owner, title, detail, "Close", null);
        }

        private static DialogResult Show(IWin32Window owner, string title, string detail,
            string confirm, string cancel)
        {
            // The window is disposed when the call returns.
            using (UiWindow box = new UiWindow())
            {
                box.Text = title; box.ClientSize = new Size(Ui.S(480), Ui.S(270));
                box.StartPosition = FormStartPosition.CenterParent;
                box.FormBorderStyle = FormBorderStyle.FixedDialog;
                box.MaximizeBox = box.MinimizeBox = box.ShowInTaskbar = false;
                Label label = new Label
                {
                    Text = title,
                    Font = Ui.Section,
                    ForeColor = Ui.Text,
                    AutoEllipsis = true,
                    Bounds = new Rectangle(Ui.S(24), Ui.S(22), Ui.S(432), Ui.S(32))
                };
                TextBox text = new TextBox
                {
                    Text = detail, ReadOnly = true, Multiline = true,
                    BorderStyle = BorderStyle.None, BackColor = Ui.Background,
                    ForeColor = Ui.Muted, Font = Ui.Body, ScrollBars = ScrollBars.Vertical,
                    TabStop = false, Bounds = new Rectangle(Ui.S(24), Ui.S(68), Ui.S(432), Ui.S(112))
                };
                UiButton accept = new UiButton
                {
                    Text = confirm, Primary = true, DialogResult = DialogResult.Yes,
                    Bounds = new Rectangle(Ui.S(306), Ui.S(204), Ui.S(150), Ui.S(42))
                };
                box.Controls.Add(label); box.Controls.Add(text); box.Controls.Add(accept);
                // With two buttons, the decline button starts focused and answers both Enter and
                // Escape, so confirming needs a click or a tab to it.
                if (cancel != null)
                {
                    UiButton decline = new UiButton
                    {
                        Text = cancel, DialogResult = DialogResult.No,
                        Bounds = new Rectangle(Ui.S(144), Ui.S(204), Ui.S(150), Ui.S(42))
                    };
                    box.Controls.Add(decline);
                    box.CancelButton = decline;
                    box.AcceptButton = decline;
                    box.ActiveControl = decline;
                }
                else
                {
                    box.CancelButton = accept;
                    box.AcceptButton = accept;
                }
                return box.ShowDialog(owner);
            }
        }
    }
}
