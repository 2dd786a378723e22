/*
 * Custom-painted Windows Forms controls: a scroll bar, a scrolling page, a titled card, a wrapping
 * row, a column grid, and a button, a switch and a drop-down select. UiPage measures its content
 * at the available width and narrows it when a scroll bar is needed. It shifts the content up by
 * the bar's value and lays out again whenever that value changes. UiRow and UiColumns use one
 * Arrange routine both to measure and to place, so a parent can learn a height through
 * IUiBlock.MeasureHeight before any child moves. UiSelect owns a UiItemCollection that reports
 * every change back to it, and it opens a UiSelectPopup for picking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Versus.Companion
{
    /// <summary>
    /// Vertical or horizontal bar whose value runs from 0 to maximum. The thumb's size is
    /// proportional to viewport over content. A press on the track pages by one viewport, and
    /// dragging the thumb maps pixels back to values.
    /// </summary>
    internal sealed class UiScrollBar : Control
    {
        /// <summary>
        /// Largest reachable value; Configure keeps it at 0 or more, and 0 hides the bar.
        /// </summary>
        private int maximum;
        public event EventHandler ValueChanged;
        private int value;
        private bool hovered;
        private bool dragging;
        private int dragStart;
        private int dragValue;
        public bool Horizontal;
        /// <summary>
        /// The setter clamps to 0..maximum and raises ValueChanged only on a real change; with
        /// maximum 300, setting 350 stores 300, and setting it again does nothing.
        /// </summary>
        public int Value
        {
            get { return value; }
            set
            {
                int next = Math.Max(0, Math.Min(maximum, value));
                if (this.value == next) return;
                this.value = next;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Configure keeps viewport at least 1 and content at least viewport, so the thumb ratio is
        /// never above 1 and never divides by zero.
        /// </summary>
        private int viewport = 1;
        private int content = 1;
        public UiScrollBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            Width = Ui.S(12);
            Height = Ui.S(100);
            Cursor = Cursors.Hand;
            TabStop = false;
        }
        public void Configure(int maximumValue, int viewportSize, int contentSize)
        {
            maximum = Math.Max(0, maximumValue);
            viewport = Math.Max(1, viewportSize);
            content = Math.Max(viewport, contentSize);
            // Assigns the field rather than Value, so shrinking content clamps the position
            // without raising ValueChanged.
            if (value > maximum) value = maximum;
            // Hidden when nothing can scroll.
            Visible = maximum > 0;
            Invalidate();
        }
        public void Step(int amount)
        {
            Value += amount;
        }
        /// <summary>
        /// Along the bar's axis the track is inset by 4 scaled pixels at each end and is at least 1
        /// pixel long.
        /// </summary>
        private Rectangle Track
        {
            get
            {
                return Horizontal
                    ? new Rectangle(Ui.S(4), 0, Math.Max(1, Width - Ui.S(8)), Height)
                    : new Rectangle(0, Ui.S(4), Width, Math.Max(1, Height - Ui.S(8)));
            }
        }
        private Rectangle Thumb
        {
            get
            {
                Rectangle track = Track;
                int length = Horizontal ? track.Width : track.Height;
                // Thumb length is track length times viewport/content, with a floor of 24 scaled
                // pixels; a 200 px track with viewport 100 and content 400 gives 50.
                int size = Math.Max(Ui.S(24), (int)Math.Round(length * Math.Min(1.0, viewport / (double)Math.Max(1, content))));
                size = Math.Min(length, size);
                int travel = Math.Max(0, length - size);
                // Offset is travel scaled by value/maximum: a 200 px track and 50 px thumb give
                // travel 150, so value 150 of 300 puts the thumb at 75.
                int position = maximum == 0 ? 0 : (int)Math.Round(travel * value / (double)maximum);
                return Horizontal
                    ? new Rectangle(track.X + position, Ui.S(3), size, Math.Max(Ui.S(6), Height - Ui.S(6)))
                    : new Rectangle(Ui.S(3), track.Y + position, Math.Max(Ui.S(6), Width - Ui.S(6)), size);
            }
        }
        private int Coordinate(MouseEventArgs e) { return Horizontal ? e.X : e.Y; }
        private int ThumbStart(Rectangle thumb) { return Horizontal ? thumb.Left : thumb.Top; }
        private int ThumbLength(Rectangle thumb) { return Horizontal ? thumb.Width : thumb.Height; }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            hovered = false;
            // A drag keeps the highlighted look, because painting tests hovered or dragging, so no
            // repaint is needed while dragging.
            if (!dragging) Invalidate();
            base.OnMouseLeave(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left presses act, and nothing happens when there is nothing to scroll.
            if (e.Button != MouseButtons.Left || maximum == 0) return;
            Rectangle thumb = Thumb;
            int coordinate = Coordinate(e);
            // A press on the thumb starts a drag that remembers the pointer coordinate and the
            // starting value; a press elsewhere moves one viewport toward the pointer.
            if (thumb.Contains(e.Location))
            {
                dragging = true;
                // Capturing the mouse keeps move and up events arriving while the pointer is
                // outside the bar.
                Capture = true;
                dragStart = coordinate;
                dragValue = value;
            }
            else Value += coordinate < ThumbStart(thumb) ? -Math.Max(1, viewport) : Math.Max(1, viewport);
            Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            Rectangle track = Track;
            Rectangle thumb = Thumb;
            // Pixel movement turns into value in proportion to maximum over free travel: with
            // travel 150 and maximum 300, moving 10 px adds 20 to the value saved at press time.
            int travel = Math.Max(1, (Horizontal ? track.Width : track.Height) - ThumbLength(thumb));
            Value = dragValue + (int)Math.Round((Coordinate(e) - dragStart) * maximum / (double)travel);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            dragging = false;
            Capture = false;
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing to the parent's colour makes the area around the rounded thumb match what
            // is behind the bar.
            e.Graphics.Clear(Parent == null ? Ui.Background : Parent.BackColor);
            Rectangle track = Track;
            using (SolidBrush brush = new SolidBrush(Ui.Mix(Ui.Field, Ui.Border, 0.30f)))
                e.Graphics.FillRectangle(brush, track);
            Rectangle thumb = Thumb;
            Ui.Box(e.Graphics, thumb, (hovered || dragging) ? Ui.Accent : Ui.BorderStrong,
                   (hovered || dragging) ? Ui.Accent : Ui.BorderStrong, Ui.S(4));
        }
    }

    /// <summary>
    /// Fills its parent and scrolls one UiStack vertically with its own UiScrollBar instead of
    /// AutoScroll.
    /// </summary>
    internal sealed class UiPage : UiSurface
    {
        public readonly UiStack Content = new UiStack();
        private readonly UiScrollBar scroll = new UiScrollBar();
        /// <summary>
        /// Re-entrancy guard; setting child bounds inside OnLayout can request layout again.
        /// </summary>
        private bool arranging;
        public UiPage()
        {
            AutoScroll = false;
            Dock = DockStyle.Fill;
            Padding = Ui.Pad(24);
            Controls.Add(Content);
            Controls.Add(scroll);
            scroll.BringToFront();
            // Any scroll change re-runs layout, which moves the content by the new value.
            scroll.ValueChanged += delegate { PerformLayout(); Invalidate(); };
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One 120-unit wheel notch moves 72 scaled pixels, and wheel-down (negative delta)
            // scrolls forward; integer division turns deltas under 120 into zero steps.
            scroll.Step(-(e.Delta / 120) * Ui.S(72));
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (arranging || Content == null) return;
            arranging = true;
            try
            {
                int viewport = Math.Max(1, ClientSize.Height - Padding.Vertical);
                int width = Math.Max(1, Width - Padding.Horizontal);
                int height = Content.MeasureHeight(width);
                // When content is taller than the visible height, 22 scaled pixels are set aside
                // for the bar and the content is measured again, since a narrower width can change
                // its height.
                bool needsScroll = height > viewport;
                if (needsScroll)
                {
                    width = Math.Max(1, width - Ui.S(22));
                    height = Content.MeasureHeight(width);
                }
                // Scroll range is the overflow: content 1000 tall in a 600 viewport gives maximum
                // 400; Configure also clamps the current value if the range shrank.
                scroll.Configure(Math.Max(0, height - viewport), viewport, height);
                scroll.SetBounds(Width - Ui.S(17), Padding.Top, Ui.S(11), viewport);
                // The content keeps its full measured height and is moved up by the scroll value,
                // so only part of it shows inside the page.
                Content.SetBounds(Padding.Left, Padding.Top - scroll.Value, width, height);
            }
            finally { arranging = false; }
        }
    }

    /// <summary>
    /// Stack drawn as a rounded panel with a title; the 58-pixel top padding keeps children below
    /// the title band drawn from 16 to 42.
    /// </summary>
    internal sealed class UiCard : UiStack
    {
        public string Title;
        public UiCard(string title)
        {
            Title = title;
            BackColor = Ui.Surface;
            Padding = new Padding(Ui.S(20), Ui.S(58), Ui.S(20), Ui.S(20));
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Corners outside the rounded box take the parent's colour rather than the card's own.
            e.Graphics.Clear(Parent == null ? Ui.Background : Parent.BackColor);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Panel and title are drawn before the base paint, so anything the base paint draws
            // lands on top of them.
            Ui.Box(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Ui.Surface, Ui.Border, Ui.S(12));
            Ui.DrawText(e.Graphics, Title, Ui.Section, new Rectangle(Ui.S(20), Ui.S(16), Width - Ui.S(40), Ui.S(26)), Ui.Text);
            base.OnPaint(e);
        }
    }

    /// <summary>
    /// Flows its controls left to right, wrapping to a new line when the next one would overflow
    /// the width.
    /// </summary>
    internal sealed class UiRow : UiSurface, IUiBlock
    {
        public int Gap = Ui.S(10);
        public UiRow(params Control[] controls)
        {
            BackColor = Ui.Surface;
            foreach (Control control in controls) Controls.Add(control);
        }
        public int MeasureHeight(int width) { return Arrange(width, false); }
        private int Arrange(int width, bool apply)
        {
            int x = 0, y = 0, rowHeight = 0;
            foreach (Control control in Controls)
            {
                // The first pass stores each control's width in Tag as its preferred width, so
                // later shrinking by SetBounds does not lose it; a control whose Tag is already an
                // int uses that value.
                int preferred = control.Tag is int ? (int)control.Tag : control.Width;
                if (!(control.Tag is int)) control.Tag = preferred;
                int controlWidth = Math.Min(width, preferred);
                int controlHeight = control.Height;
                // Wraps only when the line already has something, so a control wider than the row
                // sits alone, clamped to the row width. At width 300 with two 156-wide, 42-high
                // controls and gap 10, the second wraps and the height is 42+10+42 = 94.
                if (x > 0 && x + controlWidth > width) { x = 0; y += rowHeight + Gap; rowHeight = 0; }
                if (apply) control.SetBounds(x, y, controlWidth, controlHeight);
                x += controlWidth + Gap;
                rowHeight = Math.Max(rowHeight, controlHeight);
            }
            return y + rowHeight;
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Layout uses the same routine as MeasureHeight, so measured and applied heights
            // agree.
            Arrange(Math.Max(1, ClientSize.Width), true);
        }
    }

    /// <summary>
    /// Lays children out in equal-width columns, using as many columns as fit at the given minimum
    /// width but no more than there are children.
    /// </summary>
    internal sealed class UiColumns : UiSurface, IUiBlock
    {
        private readonly int minimum;
        private bool arranging;
        public UiColumns(int minimumWidth, params Control[] controls)
        {
            minimum = Ui.S(minimumWidth);
            foreach (Control control in controls) Controls.Add(control);
        }
        private int Arrange(int width, bool apply)
        {
            int gap = Ui.S(14);
            // Example: width 600, minimum 180, gap 14 gives (614)/(194) = 3 columns, each
            // (600-28)/3 = 190 wide; a narrower width still gets one column.
            int columns = Math.Max(1, Math.Min(Controls.Count, (width + gap) / (minimum + gap)));
            int columnWidth = Math.Max(1, (width - ((columns - 1) * gap)) / columns);
            int y = 0;
            for (int start = 0; start < Controls.Count; start += columns)
            {
                int rowHeight = 0;
                for (int index = start; index < Math.Min(start + columns, Controls.Count); index++)
                {
                    IUiBlock block = Controls[index] as IUiBlock;
                    // Row height is the tallest child, measuring IUiBlock children at the column
                    // width and using the current height for others.
                    rowHeight = Math.Max(rowHeight, block == null ? Controls[index].Height : block.MeasureHeight(columnWidth));
                }
                for (int index = start; index < Math.Min(start + columns, Controls.Count); index++)
                {
                    // Every cell in a row is stretched to that row's height.
                    if (apply) Controls[index].SetBounds((index - start) * (columnWidth + gap), y, columnWidth, rowHeight);
                }
                y += rowHeight + gap;
            }
            // Drops the trailing gap; with no children the height is 0.
            return Math.Max(0, y - gap);
        }
        public int MeasureHeight(int width) { return Arrange(width, false); }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (arranging) return;
            arranging = true;
            try { Arrange(Math.Max(1, ClientSize.Width), true); }
            finally { arranging = false; }
        }
    }

    /// <summary>
    /// Button painted entirely by hand; the Primary, Navigation, Selected and Quiet flags choose
    /// its colours.
    /// </summary>
    internal sealed class UiButton : Button
    {
        public bool Primary;
        public bool Navigation;
        public bool Selected;
        public bool Quiet;
        public UiIcon Icon;
        private bool hovered;
        private bool pressed;
        public UiButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Ui.Strong;
            Height = Ui.S(42);
            Width = Ui.S(156);
            Cursor = Cursors.Hand;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            BackColor = Ui.Surface;
            ForeColor = Ui.Text;
            Margin = Padding.Empty;
        }
        protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hovered = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Color parent = Parent == null ? Ui.Surface : Parent.BackColor;
            e.Graphics.Clear(parent);
            // Navigation takes precedence over Primary, and either takes precedence over the
            // default style; Quiet only affects the default style, leaving it unfilled until
            // hovered.
            Color fill = Navigation
                         ? (Selected ? Ui.Mix(Ui.Sidebar, Ui.Accent, 0.12f)
                                     : (hovered ? Ui.Hover : parent))
                         : Primary ? (hovered ? Ui.Mix(Ui.Accent, Color.White, 0.10f) : Ui.Accent)
                         : (hovered ? Ui.Hover : (Quiet ? parent : Ui.Mix(Ui.Surface, Ui.Hover, 0.35f)));
            // A press darkens whatever fill was chosen by 15 percent.
            if (pressed) fill = Ui.Mix(fill, Color.Black, 0.15f);
            Color text = !Enabled ? Ui.Faint : Primary ? Ui.Background : Selected ? Ui.Accent : Navigation && !hovered ? Ui.Muted : Ui.Text;
            // Applied after the pressed darkening, so a disabled button always shows the plain
            // surface colour.
            if (!Enabled) fill = Ui.Surface;
            // Border matches the fill for navigation, quiet and primary buttons, so only the
            // default style shows a visible outline.
            Color borderColor = Navigation || Quiet ? fill : (Primary ? fill : Ui.Border);
            Ui.Box(e.Graphics, new Rectangle(1, 1, Width - 3, Height - 3), fill,
                   borderColor, Ui.S(7));
            int iconSize = Ui.S(18);
            int iconPad = Ui.S(14);
            if (Icon != UiIcon.None)
                UiGlyph.Draw(e.Graphics, Icon, new Rectangle(iconPad, (Height - iconSize) / 2, iconSize, iconSize), text);
            // Text starts after the icon and a 10-pixel gap when an icon is set, otherwise at the
            // icon's left inset.
            int textPad = Icon == UiIcon.None ? iconPad : iconPad + iconSize + Ui.S(10);
            Ui.DrawText(e.Graphics, Text, Font, new Rectangle(textPad, 0, Width - textPad - Ui.S(10), Height), text);
            if (Focused && ShowFocusCues)
            {
                // Primary buttons draw the dotted focus outline in the background colour so it
                // stays visible on the accent fill.
                using (Pen pen = new Pen(Primary ? Ui.Background : Ui.Accent) { DashStyle = DashStyle.Dot })
                using (GraphicsPath path = Ui.Round(new Rectangle(Ui.S(4), Ui.S(4), Width - Ui.S(9), Height - Ui.S(9)), Ui.S(5)))
                    e.Graphics.DrawPath(pen, path);
            }
        }
    }

    /// <summary>
    /// Check box painted as a toggle switch, with the label on the left and the track
    /// right-aligned.
    /// </summary>
    internal sealed class UiSwitch : CheckBox
    {
        public UiSwitch()
        {
            AutoSize = false; Height = Ui.S(40); Width = Ui.S(270);
            Font = Ui.Body; Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? Ui.Surface : Parent.BackColor);
            int track = Ui.S(42), height = Ui.S(24), x = Width - track - Ui.S(3), top = (Height - height) / 2;
            Ui.Box(e.Graphics, new Rectangle(x, top, track, height), Checked && Enabled ? Ui.Accent : Ui.Hover,
                   Checked ? Ui.Accent : Ui.Border, height / 2);
            // Knob diameter is the track height less 6; with a 42 by 24 track it is 18 and sits 21
            // pixels in when checked and 3 when unchecked.
            using (SolidBrush brush = new SolidBrush(Checked ? Ui.Background : Ui.Muted))
                e.Graphics.FillEllipse(brush, Checked ? x + track - height + Ui.S(3) : x + Ui.S(3), top + Ui.S(3), height - Ui.S(6), height - Ui.S(6));
            // The label is clipped to the space left of the track with a 12-pixel gap.
            Ui.DrawText(e.Graphics, Text, Font, new Rectangle(0, 0, Math.Max(0, x - Ui.S(12)), Height), Enabled ? Ui.Text : Ui.Faint);
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(0, Ui.S(3), Width - 1, Height - Ui.S(6)), Ui.Accent, Ui.Surface);
        }
    }

    /// <summary>
    /// Item list for UiSelect that tells its owner after every change so the selection and display
    /// stay in step.
    /// </summary>
    internal sealed class UiItemCollection : IEnumerable<object>
    {
        private readonly UiSelect owner;
        private readonly List<object> values = new List<object>();
        public UiItemCollection(UiSelect owner) { this.owner = owner; }
        public int Count { get { return values.Count; } }
        public object this[int index] { get { return values[index]; } }
        public void Add(object value) { values.Add(value); owner.ItemsChanged(); }
        public void AddRange(object[] items)
        {
            // A null array adds nothing and skips the notification.
            if (items == null) return;
            values.AddRange(items);
            owner.ItemsChanged();
        }
        /// <summary>
        /// Clearing takes the separate path that also resets the selection and text.
        /// </summary>
        public void Clear() { values.Clear(); owner.ItemsCleared(); }
        public int IndexOf(object value) { return values.IndexOf(value); }
        public IEnumerator<object> GetEnumerator() { return values.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// Focusable drop-down showing one selected item; it is keyboard-driven and opens a popup list
    /// on click, Enter, Space, F4 or Alt+Down.
    /// </summary>
    internal sealed class UiSelect : Control
    {
        public readonly UiItemCollection Items;
        public event EventHandler SelectedIndexChanged;
        public int SelectedIndex
        {
            // The stored index can fall out of range after item changes, so the getter reports -1
            // in that case.
            get { return selectedIndex < 0 || selectedIndex >= Items.Count ? -1 : selectedIndex; }
            set
            {
                // Out-of-range values mean no selection. Re-setting the same index only repaints,
                // while a real change updates Text before raising SelectedIndexChanged.
                int next = value >= 0 && value < Items.Count ? value : -1;
                if (selectedIndex == next) { Invalidate(); return; }
                selectedIndex = next;
                Text = next < 0 ? "" : GetItemText(Items[next]);
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Setting an item that is not in the list clears the selection, because IndexOf returns
        /// -1.
        /// </summary>
        public object SelectedItem { get { return SelectedIndex >= 0 ? Items[SelectedIndex] : null; } set { SelectedIndex = Items.IndexOf(value); } }
        private int selectedIndex = -1;
        private bool hovered;
        private bool pressed;
        private UiSelectPopup popup;
        public Func<object, string> ItemTextProvider = item => item == null ? "" : item.ToString();
        public UiSelect()
        {
            Items = new UiItemCollection(this);
            Font = Ui.Body;
            BackColor = Ui.Field;
            ForeColor = Ui.Text;
            Height = Ui.S(43);
            Width = Ui.S(400);
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.ComboBox;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        internal void ItemsChanged()
        {
            // Assigns the field directly, so an index left out of range is dropped without raising
            // SelectedIndexChanged or updating Text.
            if (selectedIndex >= Items.Count) selectedIndex = -1;
            Invalidate();
        }
        internal void ItemsCleared()
        {
            // Resets the selection without raising SelectedIndexChanged.
            selectedIndex = -1;
            Text = "";
            Invalidate();
        }
        public string GetItemText(object item) { return item == null ? "" : ItemTextProvider(item); }
        private void MoveSelection(int delta)
        {
            if (Items.Count == 0) return;
            // With no selection, Down starts from -1 and lands on the first item, and Up starts
            // from Count and lands on the last; the result is clamped, so the ends do not wrap.
            int baseIndex = SelectedIndex < 0 ? (delta > 0 ? -1 : Items.Count) : SelectedIndex;
            SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, baseIndex + delta));
        }
        private void OpenPopup()
        {
            if (!Enabled || Items.Count == 0) return;
            // A second open request while the popup is showing closes it instead.
            if (popup != null) { popup.Close(); return; }
            popup = new UiSelectPopup(this);
            // When the popup closes, the reference is cleared and focus returns here so keyboard
            // use can continue.
            popup.FormClosed += delegate { popup = null; pressed = false; Focus(); Invalidate(); };
            popup.ShowFor(this);
            pressed = true;
            Invalidate();
        }
        internal void Choose(int index)
        {
            SelectedIndex = index;
            if (popup != null) popup.Close();
        }
        /// <summary>
        /// Marks the arrow, Home and End keys as input so they reach OnKeyDown rather than moving
        /// focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            return key == Keys.Up || key == Keys.Down || key == Keys.Home || key == Keys.End ||
                   base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Alt+Down is tested before plain Down so it opens the list instead of moving the
            // selection.
            if (e.KeyCode == Keys.Down && e.Alt) OpenPopup();
            else if (e.KeyCode == Keys.Up) MoveSelection(-1);
            else if (e.KeyCode == Keys.Down) MoveSelection(1);
            else if (e.KeyCode == Keys.Home && Items.Count > 0) SelectedIndex = 0;
            else if (e.KeyCode == Keys.End && Items.Count > 0) SelectedIndex = Items.Count - 1;
            else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space || e.KeyCode == Keys.F4) OpenPopup();
            else if (e.KeyCode == Keys.Escape && popup != null) popup.Close();
            else return;
            // Only the keys acted on above are marked handled; all others return first.
            e.Handled = true;
        }
        protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hovered = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();
            // Shows the pressed look only when there is a list to open.
            pressed = Items.Count > 0;
            OpenPopup();
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? Ui.Surface : Parent.BackColor);
            Color fill = !Enabled ? Ui.Surface : pressed ? Ui.Mix(Ui.Field, Ui.Accent, 0.08f) : hovered ? Ui.FieldHover : Ui.Field;
            Color border = Focused || pressed ? Ui.Accent : hovered ? Ui.BorderStrong : Ui.Border;
            Ui.Box(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), fill, border, Ui.S(8));
            // Placeholder text separates an empty list from one with nothing chosen.
            string value = SelectedIndex < 0 ? (Items.Count == 0 ? "Nothing detected" : "Choose an option") : GetItemText(SelectedItem);
            Ui.DrawText(e.Graphics, value, Font,
                new Rectangle(Ui.S(13), 0, Math.Max(1, Width - Ui.S(52)), Height),
                Enabled ? (SelectedIndex < 0 ? Ui.Muted : Ui.Text) : Ui.Faint);
            UiGlyph.Draw(e.Graphics, UiIcon.Chevron,
                new Rectangle(Width - Ui.S(34), (Height - Ui.S(18)) / 2, Ui.S(18), Ui.S(18)),
                (Focused || pressed) ? Ui.Accent : Ui.Muted);
        }
    }
}
