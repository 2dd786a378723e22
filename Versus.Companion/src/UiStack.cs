using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Versus.Companion
{
    /// <summary>
    /// Stacks its children top to bottom at the full inner width, inside Padding and separated by
    /// Gap. IUiBlock children are measured at that width; other controls keep their Height.
    /// </summary>
    internal class UiStack : UiSurface, IUiBlock
    {
        public int Gap = Ui.S(14);
        private bool arranging;

        public int MeasureHeight(int width) { return Arrange(width, false); }

        private int Arrange(int width, bool apply)
        {
            int inner = Math.Max(1, width - Padding.Horizontal);
            int y = Padding.Top;
            foreach (Control control in Controls)
            {
                IUiBlock block = control as IUiBlock;
                int height = block == null ? control.Height : block.MeasureHeight(inner);
                if (apply) control.SetBounds(Padding.Left, y, inner, height);
                y += height + Gap;
            }
            // Drops the gap after the last child. For example, top padding 58, children of 40
            // and 30, gap 14 and bottom padding 20 give 58 + 40 + 14 + 30 + 20 = 162.
            if (Controls.Count > 0) y -= Gap;
            return y + Padding.Bottom;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // SetBounds on children re-enters layout; this flag stops that recursion.
            if (arranging) return;
            arranging = true;
            try { Arrange(Math.Max(1, ClientSize.Width), true); }
            finally { arranging = false; }
        }
    }

    /// <summary>
    /// A boxed notice: an icon beside a title and a wrapped detail, in amber for warnings.
    /// </summary>
    internal sealed class InfoState : Control
    {
        private readonly string title, detail;
        private readonly UiIcon icon;

        public InfoState(string title, string detail, UiIcon icon)
        {
            this.title = title ?? ""; this.detail = detail ?? ""; this.icon = icon;
            Height = Ui.S(132); DoubleBuffered = true; TabStop = false;
            AccessibleName = this.title; AccessibleDescription = this.detail;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Color tone = icon == UiIcon.Warning ? Ui.Amber : Ui.Accent;
            e.Graphics.Clear(Parent == null ? Ui.Background : Parent.BackColor);
            Ui.Box(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Ui.Surface, Ui.Mix(Ui.Border, tone, 0.25f), Ui.S(12));
            Ui.Box(e.Graphics, new Rectangle(Ui.S(20), Ui.S(20), Ui.S(40), Ui.S(40)), Ui.Mix(Ui.Surface, tone, 0.12f),
                Ui.Mix(Ui.Surface, tone, 0.12f), Ui.S(9));
            UiGlyph.Draw(e.Graphics, icon, new Rectangle(Ui.S(29), Ui.S(29), Ui.S(22), Ui.S(22)), tone);
            Ui.DrawText(e.Graphics, title, Ui.Section, new Rectangle(Ui.S(76), Ui.S(18), Width - Ui.S(96), Ui.S(28)), Ui.Text);
            TextRenderer.DrawText(e.Graphics, detail, Ui.Body, new Rectangle(Ui.S(76), Ui.S(50),
                Math.Max(1, Width - Ui.S(96)), Math.Max(1, Height - Ui.S(66))), Ui.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
                | TextFormatFlags.WordBreak);
        }
    }

    internal static class UiSelectExtensions
    {
        /// <summary>
        /// Replaces the items and keeps the selected item, found again as an equal item or one
        /// with the same text; otherwise the first item is selected, or none when empty.
        /// </summary>
        public static void SetItems(this UiSelect select, IEnumerable items)
        {
            object previous = select.SelectedItem;
            string previousText = previous == null ? null : select.GetItemText(previous);
            select.Items.Clear();
            select.Items.AddRange(items.Cast<object>().ToArray());
            int keep = -1;
            for (int i = 0; i < select.Items.Count && previous != null && keep < 0; i++)
                if (Equals(select.Items[i], previous) || select.GetItemText(select.Items[i]) == previousText) keep = i;
            select.SelectedIndex = keep >= 0 ? keep : (select.Items.Count > 0 ? 0 : -1);
        }
    }
}
