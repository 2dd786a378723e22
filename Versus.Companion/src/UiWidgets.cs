/*
 * Builds the app's custom-drawn widgets: a dropdown popup for UiSelect, a text-field wrapper, a
 * slider, a metric card, a status pill and a header banner. The popup owns a UiSelectList and a
 * UiScrollBar and chains them. A wheel turn on the list goes to the scroll bar's Value, whose
 * ValueChanged sets the list's FirstIndex, so both stay in step. A click passes the item index to
 * UiSelect.Choose. The popup closes when it loses activation or on Escape. The other widgets keep
 * their own state and repaint it in OnPaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Versus.Companion
{
    /// <summary>
    /// Borderless form that lists the owner's items in up to seven rows, placed below the anchor
    /// or, if that would overflow the screen, above it.
    /// </summary>
    internal sealed class UiSelectPopup : Form
    {
        private readonly UiSelect ownerSelect;
        private readonly UiSelectList list;
        private readonly UiScrollBar scroll = new UiScrollBar();

        public UiSelectPopup(UiSelect owner)
        {
            ownerSelect = owner;
            list = new UiSelectList(owner);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Ui.SurfaceRaised;
            Padding = new Padding(Ui.S(1));
            Controls.Add(list);
            Controls.Add(scroll);
            // The wheel is routed through the scroll bar rather than straight to the list, so the
            // bar's thumb follows. FirstIndex then clamps whatever the bar reports.
            list.ItemChosen += index => { ownerSelect.Choose(index); };
            list.ScrollRequested += first => { scroll.Value = first; };
            scroll.ValueChanged += delegate { list.FirstIndex = scroll.Value; };
            // Clicking anywhere outside the popup deactivates it, and that dismisses it.
            Deactivate += delegate { Close(); };
        }

        /// <summary>
        /// With 12 items, rows is 7 and height is 7 × Ui.S(36) plus the vertical padding. If that
        /// bottom edge passes the working area's bottom, y becomes the anchor's top minus height
        /// minus the Ui.S(4) gap. X is clamped so a popup as wide as the anchor stays on screen,
        /// and y is clamped to the screen top.
        /// </summary>
        public void ShowFor(Control anchor)
        {
            const int ItemHeight = 36;
            // An empty list still gets one row, so the form never has zero height.
            int rows = Math.Max(1, Math.Min(7, ownerSelect.Items.Count));
            int height = rows * Ui.S(ItemHeight) + Padding.Vertical;
            Rectangle screen = Screen.FromControl(anchor).WorkingArea;
            Point below = anchor.PointToScreen(new Point(0, anchor.Height + Ui.S(4)));
            int y = below.Y + height <= screen.Bottom ? below.Y : anchor.PointToScreen(Point.Empty).Y - height - Ui.S(4);
            Bounds = new Rectangle(Math.Max(screen.Left, Math.Min(below.X, screen.Right - anchor.Width)), Math.Max(screen.Top, y), anchor.Width, height);
            // With 12 items and 7 rows, maximumFirst is 5. A SelectedIndex of 9 scrolls to 5, and
            // an index of -1 gives 0.
            int maximumFirst = Math.Max(0, ownerSelect.Items.Count - rows);
            int first = Math.Max(0, Math.Min(maximumFirst, ownerSelect.SelectedIndex));
            // VisibleRows must be set before FirstIndex, because the FirstIndex setter clamps
            // against it. With the default of 1, the first index could stay past count − rows.
            list.VisibleRows = rows;
            list.FirstIndex = first;
            scroll.Horizontal = false;
            scroll.Configure(maximumFirst, rows, ownerSelect.Items.Count);
            // Activation is needed so that Deactivate can fire later. Focus moves to the list once
            // the popup is shown.
            Show(anchor.FindForm());
            Activate();
            list.Focus();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Width for the scroll bar is reserved only while it is visible. The bar sits inside
            // the right padding, inset Ui.S(3) top and bottom, and BringToFront keeps it above the
            // list.
            int width = scroll.Visible ? Ui.S(15) : 0;
            list.SetBounds(Padding.Left, Padding.Top, Math.Max(1, ClientSize.Width - Padding.Horizontal - width), Math.Max(1, ClientSize.Height - Padding.Vertical));
            scroll.SetBounds(ClientSize.Width - Padding.Right - Ui.S(12), Padding.Top + Ui.S(3), Ui.S(10), Math.Max(1, ClientSize.Height - Padding.Vertical - Ui.S(6)));
            scroll.BringToFront();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// Owner-drawn list of rows Ui.S(36) tall, the same height ShowFor uses. It tracks which row is
    /// hovered and raises events instead of changing the selection itself.
    /// </summary>
    internal sealed class UiSelectList : Control
    {
        public event Action<int> ItemChosen, ScrollRequested;
        private readonly UiSelect ownerSelect;
        /// <summary>
        /// A hoveredIndex of -1 means no row is under the pointer.
        /// </summary>
        private int firstIndex, hoveredIndex = -1;
        public int FirstIndex
        {
            get { return firstIndex; }
            set
            {
                int previous = firstIndex;
                // With 12 items and VisibleRows 7, the legal range is 0 to 5, so a value of 8 is
                // stored as 5. With fewer items than rows the range is just 0.
                firstIndex = Math.Max(0, Math.Min(Math.Max(0, ownerSelect.Items.Count - VisibleRows), value));
                // The pointer stays on the same row, so the hovered item moves with the scroll.
                if (hoveredIndex >= 0) hoveredIndex += firstIndex - previous;
                Invalidate();
            }
        }
        public int VisibleRows = 1;
        public UiSelectList(UiSelect owner)
        {
            ownerSelect = owner;
            BackColor = Ui.SurfaceRaised;
            Font = Ui.Body;
            TabStop = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int itemHeight = Math.Max(1, Ui.S(36));
            // Row index is firstIndex plus y divided by the row height. For example, firstIndex 3
            // and y = 2.2 rows down gives 5. Points below the last item map to -1.
            int index = firstIndex + e.Y / itemHeight;
            if (index >= ownerSelect.Items.Count) index = -1;
            if (hoveredIndex != index) { hoveredIndex = index; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { hoveredIndex = -1; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A choice needs a left button and a hovered row from the last mouse move. The
            // selection itself changes only through the subscriber.
            if (e.Button == MouseButtons.Left && hoveredIndex >= 0 && ItemChosen != null) ItemChosen(hoveredIndex);
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One notch is a Delta of 120, so scrolling up moves first back one row. With integer
            // division, partial deltas under 120 move nothing. Without a subscriber the setter
            // clamps the value directly.
            int first = firstIndex - e.Delta / 120;
            if (ScrollRequested != null) ScrollRequested(first); else FirstIndex = first;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Ui.SurfaceRaised);
            int itemHeight = Ui.S(36);
            for (int row = 0; row < VisibleRows; row++)
            {
                int index = firstIndex + row;
                // Painting stops at the first index past the end, leaving the rest of the surface
                // cleared.
                if (index >= ownerSelect.Items.Count) return;
                // Each item box is inset Ui.S(5) at both sides and Ui.S(3) from the row top,
                // Ui.S(30) tall inside a Ui.S(36) row.
                Rectangle item = new Rectangle(Ui.S(5), row * itemHeight + Ui.S(3), Math.Max(1, Width - Ui.S(10)), Ui.S(30));
                bool selected = index == ownerSelect.SelectedIndex;
                bool hovered = index == hoveredIndex;
                if (selected || hovered)
                    Ui.Box(e.Graphics, item, selected ? Ui.Mix(Ui.SurfaceRaised, Ui.Accent, 0.12f) : Ui.Hover, selected ? Ui.Mix(Ui.Border, Ui.Accent, 0.35f) : Ui.Hover, Ui.S(6));
                // The selected row also gets a Ui.S(3)-wide accent bar on its left edge, inset
                // Ui.S(7) top and bottom.
                if (selected)
                    using (SolidBrush brush = new SolidBrush(Ui.Accent)) e.Graphics.FillRectangle(brush, item.X, item.Y + Ui.S(7), Ui.S(3), item.Height - Ui.S(14));
                Ui.DrawText(e.Graphics, ownerSelect.GetItemText(ownerSelect.Items[index]), Font, new Rectangle(item.X + Ui.S(12), item.Y, Math.Max(1, item.Width - Ui.S(20)), item.Height), selected ? Ui.Accent : Ui.Text);
            }
        }
    }

    /// <summary>
    /// Wraps a caller-supplied TextBox, strips its border and draws a rounded frame around it whose
    /// colours follow the editor's focus.
    /// </summary>
    internal sealed class UiInput : UiSurface
    {
        public readonly TextBox Editor;
        public UiInput(TextBox editor)
        {
            Editor = editor;
            Height = Ui.S(45);
            BackColor = Ui.Field;
            editor.BorderStyle = BorderStyle.None;
            editor.BackColor = Ui.Field;
            editor.ForeColor = Ui.Text;
            editor.Font = Ui.Body;
            editor.Margin = Padding.Empty;
            Controls.Add(editor);
            // Both the frame and the editor change background together so they look like one
            // field. Invalidate redraws the border, which OnPaint switches to the accent while
            // focused.
            editor.GotFocus += delegate { BackColor = Ui.FieldHover; editor.BackColor = Ui.FieldHover; Invalidate(); };
            editor.LostFocus += delegate { BackColor = Ui.Field; editor.BackColor = Ui.Field; Invalidate(); };
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Layout can run while Editor is still unassigned, so it returns early until then.
            if (Editor == null) return;
            // The editor is centred vertically at its preferred height but never closer than
            // Ui.S(4) to the top, with Ui.S(12) margins at each side.
            Editor.SetBounds(Ui.S(12), Math.Max(Ui.S(4), (Height - Editor.PreferredHeight) / 2), Math.Max(1, Width - Ui.S(24)), Editor.PreferredHeight);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Ui.Box(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Editor.Focused ? Ui.FieldHover : Ui.Field, Editor.Focused ? Ui.Accent : Ui.Border, Ui.S(8));
            base.OnPaint(e);
        }
    }

    internal sealed class UiSlider : Control
    {
        public event EventHandler ValueChanged;
        /// <summary>
        /// Range defaults to 0 to 100, with the value at 0.
        /// </summary>
        private int minimum, maximum = 100, value;
        public int Minimum
        {
            get { return minimum; }
            set
            {
                minimum = value;
                // Re-assigning Value re-clamps the current value into the new range. ValueChanged
                // fires only if it actually moved. If minimum exceeds maximum, the clamp yields
                // minimum.
                Value = this.value;
                Invalidate();
            }
        }
        public int Maximum
        {
            get { return maximum; }
            set
            {
                // Maximum is never stored below the current minimum.
                maximum = Math.Max(minimum, value);
                Value = this.value;
                Invalidate();
            }
        }
        public int Value
        {
            get { return value; }
            set
            {
                int clamped = Math.Max(minimum, Math.Min(maximum, value));
                // An unchanged clamped value neither repaints nor raises ValueChanged.
                if (this.value == clamped) return;
                this.value = clamped;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        public UiSlider()
        {
            Height = Ui.S(38);
            Width = Ui.S(300);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.Slider;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
        }
        private void SetFromMouse(int x)
        {
            // The track runs from Ui.S(10) to Width − Ui.S(10). The x offset is turned into a 0 to
            // 1 fraction, clamped, scaled to the range and rounded. For example, with a 10-pixel
            // inset, Width 300 and range 0 to 100, x = 155 gives 145/280 ≈ 0.518, so the value is
            // 52.
            Value = minimum + (int)Math.Round((maximum - minimum) * Math.Max(0, Math.Min(1, (double)(x - Ui.S(10)) / Math.Max(1, Width - Ui.S(20)))));
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();
            // Capturing the mouse lets a drag keep updating outside the control. OnMouseMove only
            // tracks while captured.
            Capture = true;
            SetFromMouse(e.X);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Capture) SetFromMouse(e.X);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left) Capture = false;
        }
        protected override bool IsInputKey(Keys keyData)
        {
            // Arrow keys are claimed as input so they reach OnKeyDown instead of moving focus.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: return true;
            }
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyCode)
            {
                case Keys.Left: case Keys.Down: Value -= 1; break;
                case Keys.Up: case Keys.Right: Value += 1; break;
                case Keys.Home: Value = Minimum; break;
                case Keys.End: Value = Maximum; break;
                case Keys.PageDown: Value -= 10; break;
                case Keys.PageUp: Value += 10; break;
                // Other keys return without Handled. The Value setter's clamping stops PageUp or
                // PageDown at the ends.
                default: return;
            }
            e.Handled = true;
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? Ui.Surface : Parent.BackColor);
            int inset = Ui.S(10), center = Height / 2;
            // Uses the same mapping as SetFromMouse, but truncated. Math.Max(1, …) avoids division
            // by zero when minimum equals maximum, which puts the thumb at the left inset.
            int thumbX = inset + (int)((double)(Width - inset * 2) * (Value - minimum) / Math.Max(1, maximum - minimum));
            using (Pen pen = new Pen(Ui.Border, Ui.S(4)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                e.Graphics.DrawLine(pen, inset, center, Width - inset, center);
            // The filled part of the track runs up to the thumb. Disabled sliders use the faint
            // colour for both the fill and the thumb.
            using (Pen pen = new Pen(Enabled ? Ui.Accent : Ui.Faint, Ui.S(4)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                e.Graphics.DrawLine(pen, inset, center, Math.Max(inset, thumbX), center);
            // Anti-aliasing is switched on after the lines are drawn, so it applies only to the
            // thumb and the focus ring.
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush brush = new SolidBrush(Enabled ? Ui.Accent : Ui.Faint))
                e.Graphics.FillEllipse(brush, thumbX - Ui.S(7), center - Ui.S(7), Ui.S(14), Ui.S(14));
            if (Focused && ShowFocusCues)
                using (Pen pen = new Pen(Ui.Text)) e.Graphics.DrawEllipse(pen, thumbX - Ui.S(10), center - Ui.S(10), Ui.S(20), Ui.S(20));
        }
    }

    /// <summary>
    /// Card showing a caption, an icon, a large value and a detail line.
    /// </summary>
    internal sealed class UiMetric : Control
    {
        public string Caption;
        public UiIcon Icon;
        public Color Tone = Ui.Text;
        /// <summary>
        /// The value shows a dash until SetValue is first called.
        /// </summary>
        private string value = "—", detail = "";
        public UiMetric(string caption, UiIcon icon)
        {
            Caption = caption; Icon = icon; Height = Ui.S(132); DoubleBuffered = true; TabStop = false;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }
        public void SetValue(string text, string description, Color tone)
        {
            // Identical input returns early, skipping the repaint and the accessibility text
            // updates.
            if (value == text && detail == description && Tone == tone) return;
            value = text; detail = description; Tone = tone;
            AccessibleName = Caption;
            AccessibleDescription = text + ". " + description;
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? Ui.Background : Parent.BackColor);
            Ui.Box(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Ui.Surface, Ui.Border, Ui.S(12));
            Ui.DrawText(e.Graphics, Caption, Ui.Small, new Rectangle(Ui.S(19), Ui.S(16), Width - Ui.S(62), Ui.S(22)), Ui.Muted);
            UiGlyph.Draw(e.Graphics, Icon, new Rectangle(Width - Ui.S(38), Ui.S(18), Ui.S(18), Ui.S(18)), Ui.Faint);
            // If the value measured in Ui.Metric is wider than the Width − Ui.S(36) text box, the
            // compact font is used instead.
            Font metricFont = TextRenderer.MeasureText(value, Ui.Metric, new Size(int.MaxValue, Ui.S(50)), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width > Width - Ui.S(36) ? Ui.CompactMetric : Ui.Metric;
            Ui.DrawText(e.Graphics, value, metricFont, new Rectangle(Ui.S(18), Ui.S(42), Width - Ui.S(36), Ui.S(40)), Tone);
            Ui.DrawText(e.Graphics, detail, Ui.Small, new Rectangle(Ui.S(19), Ui.S(93), Width - Ui.S(38), Ui.S(22)), Ui.Muted);
        }
    }

    internal sealed class UiPill : Control
    {
        public Color Tone = Ui.Accent;
        public UiPill()
        {
            Height = Ui.S(27); Width = Ui.S(120); DoubleBuffered = true; Font = Ui.Small; TabStop = false;
        }
        /// <summary>
        /// The pill draws its own text, so a text change must trigger a repaint.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? Ui.Surface : Parent.BackColor);
            // Fill and border are both computed from Tone with Ui.Mix, at 0.08 and 0.2.
            Ui.Box(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Ui.Mix(Ui.Surface, Tone, 0.08f), Ui.Mix(Ui.Surface, Tone, 0.2f), Ui.S(12));
            int dot = Ui.S(5);
            // The dot is centred vertically, Ui.S(11) from the left edge.
            using (SolidBrush brush = new SolidBrush(Tone)) e.Graphics.FillEllipse(brush, Ui.S(11), (Height - dot) / 2, dot, dot);
            Ui.DrawText(e.Graphics, Text, Font, new Rectangle(Ui.S(23), 0, Width - Ui.S(31), Height), Tone);
        }
    }

    /// <summary>
    /// Header banner with kicker, heading and detail text above a row of action controls passed to
    /// the constructor.
    /// </summary>
    internal sealed class UiHero : UiSurface, IUiBlock
    {
        public readonly UiRow Actions;
        public string Kicker = "ROBLOX COMPANION", Heading = "Your session, in one place.", Detail = "Launch Roblox to get started.";
        public UiHero(params Control[] actions)
        {
            BackColor = Ui.Surface;
            Actions = new UiRow(actions);
            Controls.Add(Actions);
        }
        /// <summary>
        /// Must agree with OnLayout. That is Ui.S(130) above the actions, the row's height at the
        /// inner width Width − Ui.S(44), and Ui.S(23) below.
        /// </summary>
        public int MeasureHeight(int width) { return Ui.S(130) + Actions.MeasureHeight(Math.Max(1, width - Ui.S(44))) + Ui.S(23); }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Returns early while Actions is still unassigned.
            if (Actions == null) return;
            int width = Math.Max(1, Width - Ui.S(44));
            Actions.SetBounds(Ui.S(22), Ui.S(130), width, Actions.MeasureHeight(width));
        }
        /// <summary>
        /// The background is cleared to the parent's colour so the corners outside the rounded box
        /// blend in.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(Parent == null ? Ui.Background : Parent.BackColor); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Ui.Box(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Ui.Surface, Ui.Border, Ui.S(12));
            Ui.Mark(e.Graphics, new Rectangle(Width - Ui.S(186), Ui.S(24), Ui.S(144), Ui.S(101)), Ui.Mix(Ui.Surface, Ui.Accent, 0.075f));
            Ui.DrawText(e.Graphics, Kicker, Ui.Small, new Rectangle(Ui.S(24), Ui.S(19), Width - Ui.S(48), Ui.S(22)), Ui.Accent);
            Ui.DrawText(e.Graphics, Heading, Ui.Title, new Rectangle(Ui.S(22), Ui.S(46), Width - Ui.S(44), Ui.S(46)), Ui.Text);
            Ui.DrawText(e.Graphics, Detail, Ui.Body, new Rectangle(Ui.S(24), Ui.S(95), Width - Ui.S(48), Ui.S(25)), Ui.Muted);
            base.OnPaint(e);
        }
    }
}
