/*
 * Shows a catalogue of games as clickable cards and arranges them in a responsive grid, using data
 * contracts for the feed the cards are built from. Each GameCatalogueCard paints one
 * GameCatalogueEntry and toggles between a collapsed and an expanded layout by mouse or keyboard.
 * It raises ExpansionChanged when its height needs change and Activated when its action is chosen.
 * GameCatalogueGrid asks each IUiBlock child for MeasureHeight at the card width, then places
 * cards row by row. The card's height formula and its painted expanded layout share the same
 * column and row arithmetic, so the two must change together.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace Versus.Companion {
    /// <summary>
    /// Keyboard focus, hover and press state live in the three bool fields and only affect
    /// painting; expansion also changes the height reported to the grid, which is why
    /// ExpansionChanged exists.
    /// </summary>
    sealed class GameCatalogueCard : Control, IUiBlock {
        readonly GameCatalogueEntry game;
        readonly CatalogueVectorArt cover;
        bool expanded;
        bool hovered;
        bool pressed;
        public event EventHandler Activated;
        public event EventHandler ExpansionChanged;

        public GameCatalogueCard(GameCatalogueEntry game, string imagePath) {
            if(game == null) throw new ArgumentNullException("game");
            this.game = game;
            cover = CatalogueVectorArt.TryLoad(imagePath);
            Height = Ui.S(400);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.ListItem;
            AccessibleName = game.DisplayName;
            // Runs before expansion is ever set, so the description starts with the expand hint.
            UpdateAccessibility();
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
        }

        public GameCatalogueEntry Game { get { return game; } }
        public bool Expanded { get { return expanded; } }
        /// <summary>
        /// Collapsed cards use a fixed height, taller when width is under 380. Expanded height
        /// grows with the capability rows: with 7 capabilities in 2 columns, rows is (7+1)/2 = 4,
        /// so the height is Ui.S(536 + 100) = Ui.S(636). Up to 6 items in 2 columns give 3 rows,
        /// which equals the Ui.S(611) floor. An empty list still counts as one row.
        /// </summary>
        public int MeasureHeight(int width) {
            if(!expanded) return Ui.S(width < 380 ? 424 : 400);
            // This column rule must match DrawExpanded, otherwise the measured height and the
            // painted rows disagree.
            int columns = width >= Ui.S(420) ? 2 : 1;
            int rows = (Math.Max(1, game.Capabilities.Length) + columns - 1) / columns;
            return Math.Max(Ui.S(611), Ui.S(536 + rows * 25));
        }
        string EditionLabel {
            // Any edition other than "premium", including null, reads as COMMUNITY.
            get { return game.Edition == "premium" ? "PREMIUM" : "COMMUNITY"; }
        }
        string StatusLabel {
            // Any status other than "available" or "preview", including null, falls through to
            // PLANNED.
            get { return game.Status == "available" ? "AVAILABLE" :
                         game.Status == "preview" ? "PREVIEW" : "PLANNED"; }
        }
        string FeatureLabel {
            get { return game.FeatureCount + (game.Status == "available" ? " features" : " planned features"); }
        }
        Rectangle ActionBounds {
            // Sits at the bottom of the card, so it follows the current Height. It is used both
            // for painting the button and for hit-testing clicks.
            get { return new Rectangle(Ui.S(14), Height - Ui.S(55), Math.Max(1, Width - Ui.S(28)), Ui.S(41)); }
        }

        /// <summary>
        /// Repeated calls with the same value return early, so listeners only hear real changes.
        /// Accessibility text and repaint are updated before the event fires, so handlers see a
        /// consistent card.
        /// </summary>
        public void SetExpanded(bool value) {
            if(expanded == value) return;
            expanded = value;
            UpdateAccessibility();
            Invalidate();
            if(ExpansionChanged != null) ExpansionChanged(this, EventArgs.Empty);
        }
        void UpdateAccessibility() {
            AccessibleDescription = EditionLabel + ". " + FeatureLabel + ". " + game.Summary + ". " +
                (expanded ? "Details expanded." : "Select to expand details.");
        }
        /// <summary>
        /// Without this, Space and Return can be taken as dialog keys and never reach OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) {
            switch(keyData & Keys.KeyCode) {
                case Keys.Space:
                case Keys.Return:
                    return true;
            }
            return base.IsInputKey(keyData);
        }
        /// <summary>
        /// Space always toggles. Return opens the companion only when the card is expanded and
        /// available; otherwise it toggles like Space.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            if(e.KeyCode == Keys.Space) {
                SetExpanded(!expanded);
                e.Handled = true;
            } else if(e.KeyCode == Keys.Return) {
                if(expanded && game.Status == "available") RaiseActivated();
                else SetExpanded(!expanded);
                e.Handled = true;
            }
        }
        protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Clearing pressed here means a press that leaves the card is dropped and is not completed
        /// on release.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { hovered = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) {
            if(e.Button == MouseButtons.Left) { pressed = true; Focus(); Invalidate(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            // A click counts only when the left button went down on this card and is released
            // inside it.
            bool activated = pressed && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location);
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
            // State is reset and the base handler runs before any event is raised, so a handler
            // that rebuilds the UI sees the card already unpressed.
            if(!activated) return;
            // On an expanded, available card, only the action button activates; a click anywhere
            // else on it collapses the card.
            if(expanded && game.Status == "available" && ActionBounds.Contains(e.Location)) RaiseActivated();
            else SetExpanded(!expanded);
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        /// <summary>
        /// Losing focus mid-press cancels the press so the darkened fill does not stick.
        /// </summary>
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); pressed = false; Invalidate(); }
        void RaiseActivated() {
            if(Activated != null) Activated(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e) {
            // Clears with the parent's colour so the area outside the card's rounded box matches
            // what surrounds it.
            e.Graphics.Clear(Parent == null ? Ui.Background : Parent.BackColor);
            Color fill = hovered ? Ui.Mix(Ui.Surface, Ui.Hover, 0.45f) : Ui.Surface;
            Color tone = game.Edition == "premium" ? Ui.Violet : Ui.Accent;
            Color border = Focused || hovered || expanded ? Ui.Mix(Ui.BorderStrong, tone, 0.55f) : Ui.Border;
            // Pressing darkens whatever fill was chosen, including the hover mix.
            if(pressed) fill = Ui.Mix(fill, Color.Black, 0.12f);
            // Width - 1 and Height - 1 keep the outline's right and bottom edges inside the
            // control.
            Ui.Box(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), fill, border, Ui.S(13));

            Rectangle artBounds = new Rectangle(1, 1, Math.Max(1, Width - 2), Ui.S(150));
            using(GraphicsPath artRoundedBounds = Ui.Round(artBounds, Ui.S(12))) {
                // The rounded clip is saved and restored so the text and boxes painted later are
                // not cut to the art area.
                GraphicsState artClip = e.Graphics.Save();
                e.Graphics.SetClip(artRoundedBounds);
                if(cover == null) e.Graphics.Clear(Ui.Field);
                else cover.Draw(e.Graphics, artBounds);
                // The gradient spans the full art height but only the lower half is filled, so the
                // fade starts partly opaque at the middle and reaches alpha 235 of the card fill
                // at the bottom, blending the art into the card.
                using(LinearGradientBrush fade = new LinearGradientBrush(artBounds, Color.FromArgb(0, Ui.Surface),
                                                                        Color.FromArgb(235, fill), LinearGradientMode.Vertical))
                    e.Graphics.FillRectangle(fade, new Rectangle(artBounds.X, artBounds.Y + artBounds.Height / 2,
                                                                 artBounds.Width, artBounds.Height / 2));
                e.Graphics.Restore(artClip);
            }

            Color status = game.Status == "available" ? Ui.Accent :
                           game.Status == "preview" ? Ui.Amber : Ui.Muted;
            DrawPill(e.Graphics, new Rectangle(Ui.S(14), Ui.S(14), Ui.S(104), Ui.S(27)), EditionLabel, tone);
            DrawPill(e.Graphics, new Rectangle(Width - Ui.S(104), Ui.S(14), Ui.S(90), Ui.S(27)), StatusLabel, status);
            Ui.DrawText(e.Graphics, game.Category.ToUpperInvariant(), Ui.Small, new Rectangle(Ui.S(18), Ui.S(153), Width - Ui.S(36), Ui.S(23)), tone);
            Ui.DrawText(e.Graphics, game.DisplayName, Ui.Section, new Rectangle(Ui.S(18), Ui.S(177), Width - Ui.S(36), Ui.S(30)), Ui.Text);
            TextRenderer.DrawText(e.Graphics, game.Summary, Ui.Small, new Rectangle(Ui.S(18), Ui.S(211), Width - Ui.S(36), Ui.S(48)), Ui.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

            int metricTop = Ui.S(271);
            int gap = Ui.S(8);
            // Two equal metric boxes share the width left after the side margins and one gap;
            // Math.Max keeps the width positive on very narrow cards.
            int metricWidth = Math.Max(1, (Width - Ui.S(36) - gap) / 2);
            DrawMetric(e.Graphics, new Rectangle(Ui.S(18), metricTop, metricWidth, Ui.S(48)), FeatureLabel, "TOOLSET");
            DrawMetric(e.Graphics, new Rectangle(Ui.S(18) + metricWidth + gap, metricTop, metricWidth, Ui.S(48)),
                       string.IsNullOrEmpty(game.CurrentVersion) ? "Not released" : "v" + game.CurrentVersion, "VERSION");

            if(expanded) {
                DrawExpanded(e.Graphics, tone);
            } else {
                // The collapsed card shows at most the first three capabilities on one line.
                string highlights = string.Join("  /  ", game.Capabilities.Take(3).ToArray());
                Ui.DrawText(e.Graphics, highlights, Ui.Small, new Rectangle(Ui.S(18), Ui.S(330), Width - Ui.S(36), Ui.S(21)), Ui.Muted);
                Ui.DrawText(e.Graphics, "EXPAND DETAILS", Ui.Strong, new Rectangle(Ui.S(18), Height - Ui.S(38), Width - Ui.S(66), Ui.S(23)), tone);
                UiGlyph.Draw(e.Graphics, UiIcon.Chevron, new Rectangle(Width - Ui.S(40), Height - Ui.S(37), Ui.S(18), Ui.S(18)), tone);
            }

            // The dotted outline appears only when the system wants focus cues shown, such as
            // after keyboard navigation.
            if(Focused && ShowFocusCues) {
                using(Pen focusPen = new Pen(tone) { DashStyle = DashStyle.Dot })
                using(GraphicsPath path = Ui.Round(new Rectangle(Ui.S(4), Ui.S(4), Width - Ui.S(9), Height - Ui.S(9)), Ui.S(10)))
                    e.Graphics.DrawPath(focusPen, path);
            }
        }
        void DrawExpanded(Graphics graphics, Color tone) {
            using(Pen divider = new Pen(Ui.Border)) graphics.DrawLine(divider, Ui.S(18), Ui.S(338), Width - Ui.S(18), Ui.S(338));
            Ui.DrawText(graphics, "FEATURE HIGHLIGHTS", Ui.Small, new Rectangle(Ui.S(18), Ui.S(349), Width - Ui.S(36), Ui.S(23)), Ui.Faint);
            // The threshold here must stay in step with MeasureHeight.
            int columns = Width >= Ui.S(420) ? 2 : 1;
            int gap = Ui.S(12);
            int columnWidth = Math.Max(1, (Width - Ui.S(36) - (columns - 1) * gap) / columns);
            // Capabilities flow row by row: with 2 columns, item 4 lands at column 0, row 2.
            for(int i = 0; i < game.Capabilities.Length; ++i) {
                int column = i % columns;
                int row = i / columns;
                int left = Ui.S(18) + column * (columnWidth + gap);
                int top = Ui.S(377 + row * 25);
                using(SolidBrush bullet = new SolidBrush(tone))
                    graphics.FillEllipse(bullet, left, top + Ui.S(8), Ui.S(6), Ui.S(6));
                Ui.DrawText(graphics, game.Capabilities[i], Ui.Small, new Rectangle(left + Ui.S(15), top, columnWidth - Ui.S(15), Ui.S(22)), Ui.Text);
            }
            // Uses the same row count as MeasureHeight, so the compatibility block sits just below
            // the last capability row.
            int capabilityRows = (Math.Max(1, game.Capabilities.Length) + columns - 1) / columns;
            int compatibilityTop = Ui.S(385 + capabilityRows * 25);
            Ui.DrawText(graphics, "COMPATIBILITY", Ui.Small, new Rectangle(Ui.S(18), compatibilityTop, Width - Ui.S(36), Ui.S(20)), Ui.Faint);
            TextRenderer.DrawText(graphics, game.Compatibility, Ui.Small, new Rectangle(Ui.S(18), compatibilityTop + Ui.S(21), Width - Ui.S(36), Ui.S(38)), Ui.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // Missing platforms show as an empty list before the launcher requirement.
            string platforms = string.Join(", ", game.Platforms ?? new string[0]) + "  /  Launcher " + game.MinimumLauncherVersion + "+";
            Ui.DrawText(graphics, platforms, Ui.Small, new Rectangle(Ui.S(18), compatibilityTop + Ui.S(60), Width - Ui.S(36), Ui.S(22)), tone);

            Rectangle action = ActionBounds;
            // Only available games get the open button. Other statuses show a collapse hint in the
            // same place, matching the mouse handler, which collapses in that case.
            if(game.Status == "available") {
                Ui.Box(graphics, action, Ui.Mix(Ui.Field, tone, 0.16f), Ui.Mix(Ui.BorderStrong, tone, 0.65f), Ui.S(9));
                Ui.DrawText(graphics, "OPEN ROBLOX COMPANION", Ui.Strong, new Rectangle(action.X + Ui.S(14), action.Y, action.Width - Ui.S(52), action.Height), tone);
                UiGlyph.Draw(graphics, UiIcon.Chevron, new Rectangle(action.Right - Ui.S(34), action.Y + Ui.S(11), Ui.S(18), Ui.S(18)), tone);
            } else {
                Ui.DrawText(graphics, "COLLAPSE DETAILS", Ui.Strong, new Rectangle(action.X + Ui.S(4), action.Y, action.Width - Ui.S(44), action.Height), tone);
                DrawUpChevron(graphics, new Rectangle(action.Right - Ui.S(30), action.Y + Ui.S(11), Ui.S(18), Ui.S(18)), tone);
            }
        }
        /// <summary>
        /// Draws a caret through three points: the outer ends at 1/5 and 4/5 of the width and 3/5
        /// of the height, and the apex at mid-width, 2/5 of the height. The pen is kept at least 1
        /// wide.
        /// </summary>
        static void DrawUpChevron(Graphics graphics, Rectangle bounds, Color tone) {
            using(Pen pen = new Pen(tone, Math.Max(1, Ui.S(2)))) {
                pen.StartCap = pen.EndCap = LineCap.Round;
                graphics.DrawLines(pen, new[] {
                    new Point(bounds.Left + bounds.Width / 5, bounds.Top + bounds.Height * 3 / 5),
                    new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height * 2 / 5),
                    new Point(bounds.Right - bounds.Width / 5, bounds.Top + bounds.Height * 3 / 5)
                });
            }
        }
        static void DrawPill(Graphics graphics, Rectangle bounds, string text, Color tone) {
            // Passes half the pill's height as the last argument, and both colours are slightly
            // transparent over what lies beneath.
            Ui.Box(graphics, bounds, Color.FromArgb(220, Ui.Mix(Ui.Surface, tone, 0.12f)),
                   Color.FromArgb(230, Ui.Mix(Ui.Border, tone, 0.45f)), bounds.Height / 2);
            Ui.DrawText(graphics, text, Ui.Small, new Rectangle(bounds.X + Ui.S(9), bounds.Y, bounds.Width - Ui.S(18), bounds.Height), tone);
        }
        static void DrawMetric(Graphics graphics, Rectangle bounds, string value, string caption) {
            Ui.Box(graphics, bounds, Ui.Field, Ui.Mix(Ui.Border, Ui.Surface, 0.2f), Ui.S(8));
            Ui.DrawText(graphics, caption, Ui.Small, new Rectangle(bounds.X + Ui.S(10), bounds.Y + Ui.S(4), bounds.Width - Ui.S(20), Ui.S(17)), Ui.Faint);
            Ui.DrawText(graphics, value, Ui.Strong, new Rectangle(bounds.X + Ui.S(10), bounds.Y + Ui.S(20), bounds.Width - Ui.S(20), Ui.S(22)), Ui.Text);
        }
    }
    /// <summary>
    /// Base panel for catalogue surfaces, double-buffered and using the shared background colour.
    /// </summary>
    class UiSurface : Panel {
        public UiSurface() { DoubleBuffered = true; BackColor = Ui.Background; }
    }
    /// <summary>
    /// Lays out child controls in equal-width columns. Each row is as tall as its tallest child.
    /// </summary>
    sealed class GameCatalogueGrid : UiSurface, IUiBlock {
        readonly int minimum;
        bool arranging;
        public GameCatalogueGrid(int minimumWidth) { minimum = Ui.S(minimumWidth); }
        public int MeasureHeight(int width) { return Arrange(width, false); }
        /// <summary>
        /// One routine both measures and places children, so the measured height and the applied
        /// layout cannot drift apart. For example, with a gap of 14 and a minimum of 300, a width
        /// of 1000 gives (1014)/(314) = 3 columns, each (1000 - 28)/3 = 324 wide. Columns never
        /// exceed the child count and are never below one.
        /// </summary>
        int Arrange(int width, bool apply) {
            int gap = Ui.S(14);
            int columns = Math.Max(1, Math.Min(Controls.Count, (width + gap) / (minimum + gap)));
            int cardWidth = Math.Max(1, (width - (columns - 1) * gap) / columns);
            int top = 0;
            for(int i = 0; i < Controls.Count; i += columns) {
                int rowHeight = 0;
                for(int column = 0; column < Math.Min(columns, Controls.Count - i); ++column) {
                    IUiBlock block = Controls[i + column] as IUiBlock;
                    // Children that are not IUiBlock keep their current Height.
                    int height = block == null ? Controls[i + column].Height : block.MeasureHeight(cardWidth);
                    if(apply) Controls[i + column].SetBounds(column * (cardWidth + gap), top, cardWidth, height);
                    rowHeight = Math.Max(rowHeight, height);
                }
                top += rowHeight + gap;
            }
            // The trailing gap after the last row is removed. With no children the loop never runs
            // and the result is 0.
            return Math.Max(0, top - gap);
        }
        protected override void OnLayout(LayoutEventArgs e) {
            base.OnLayout(e);
            // Setting child bounds can raise further layout on this panel; the flag stops that
            // from re-entering Arrange.
            if(arranging) return;
            arranging = true;
            try { Arrange(Math.Max(1, ClientSize.Width), true); } finally { arranging = false; }
        }
    }
    /// <summary>
    /// Each DataMember name maps a field to its lowercase key in the serialized feed.
    /// </summary>
    [DataContract]
    sealed class GameCatalogueEntry {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "displayName")] public string DisplayName;
        [DataMember(Name = "summary")] public string Summary;
        [DataMember(Name = "category")] public string Category;
        [DataMember(Name = "edition")] public string Edition;
        [DataMember(Name = "status")] public string Status;
        [DataMember(Name = "featureCount")] public int FeatureCount;
        [DataMember(Name = "capabilities")] public string[] Capabilities;
        [DataMember(Name = "image")] public string Image;
        [DataMember(Name = "currentVersion")] public string CurrentVersion;
        [DataMember(Name = "minimumLauncherVersion")] public string MinimumLauncherVersion;
        [DataMember(Name = "compatibility")] public string Compatibility;
        [DataMember(Name = "platforms")] public string[] Platforms;
        [DataMember(Name = "changelogId")] public string ChangelogId;
        [DataMember(Name = "featured")] public bool Featured;
    }
    [DataContract]
    sealed class GameCatalogueFeed {
        [DataMember(Name = "ok")] public bool Ok;
        [DataMember(Name = "apiVersion")] public int ApiVersion;
        [DataMember(Name = "catalogueVersion")] public string CatalogueVersion;
        [DataMember(Name = "generatedUtc")] public string GeneratedUtc;
        [DataMember(Name = "games")] public GameCatalogueEntry[] Games;
        /// <summary>
        /// These three fields carry no DataMember, so the data contract serializer neither reads
        /// nor writes them; they hold local state set after the feed is loaded.
        /// </summary>
        public bool Cached;
        public bool ImageCached;
        public DateTime? UpdatedUtc;
    }
}
