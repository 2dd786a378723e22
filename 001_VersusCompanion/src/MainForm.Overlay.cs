using System;
using System.Drawing;
using System.Windows.Forms;

namespace Versus.Companion
{
    internal sealed partial class MainForm : UiWindow
    {
        private static readonly object[] OverlayAccentNames = { "Emerald", "Sky", "Violet", "Amber", "Pink" };
        private static readonly object[] OverlayAnchorNames = { "Top left", "Top right", "Bottom left", "Bottom right" };
        private UiOverlayPreview overlayPreview;
        private Label overlayDetails;
        private UiButton overlayToggle;
        private OverlayWindow overlayWindow;
        private readonly System.Windows.Forms.Timer overlayInterval = new System.Windows.Forms.Timer { Interval = 1000 };

        private void BuildOverlayPage(UiStack page)
        {
            var card = new UiCard("Overlay");
            overlayPreview = new UiOverlayPreview();
            card.Controls.Add(overlayPreview);

            var accent = new UiSelect { AccessibleName = "Overlay accent" };
            accent.Items.AddRange(OverlayAccentNames);
            accent.SelectedIndex = settings.OverlayAccent;
            accent.SelectedIndexChanged += delegate
            {
                if (accent.SelectedIndex < 0)
                    return;
                settings.OverlayAccent = accent.SelectedIndex;
                OverlaySettingsChanged();
            };
            Field(card, "Accent", accent);

            var anchor = new UiSelect { AccessibleName = "Overlay corner" };
            anchor.Items.AddRange(OverlayAnchorNames);
            anchor.SelectedIndex = settings.OverlayAnchor;
            anchor.SelectedIndexChanged += delegate
            {
                if (anchor.SelectedIndex < 0)
                    return;
                settings.OverlayAnchor = anchor.SelectedIndex;
                OverlaySettingsChanged();
            };
            Field(card, "Corner", anchor);

            var opacity = new UiSlider { Minimum = 30, Maximum = 100, Value = settings.OverlayOpacity, AccessibleName = "Overlay opacity" };
            opacity.ValueChanged += delegate
            {
                settings.OverlayOpacity = opacity.Value;
                OverlaySettingsChanged();
            };
            Field(card, "Opacity", opacity);

            var inset = new UiSlider { Minimum = 0, Maximum = 48, Value = settings.OverlayInset, AccessibleName = "Overlay inset" };
            inset.ValueChanged += delegate
            {
                settings.OverlayInset = inset.Value;
                OverlaySettingsChanged();
            };
            Field(card, "Inset from the corner", inset);

            overlayDetails = this.FieldLabel("");
            card.Controls.Add(overlayDetails);
            overlayToggle = Decorate(this.SimpleButton("Show overlay", delegate { ToggleOverlay(); }, 170), UiIcon.Overlay, true);
            card.Controls.Add(new UiRow(overlayToggle));
            card.Controls.Add(this.FieldLabel("The overlay is a separate topmost window over a corner of the Roblox window, or of the screen when no window is known. Roblox's own UI is not changed."));
            page.Controls.Add(card);

            overlayInterval.Tick += delegate { UpdateOverlay(); };
            FormClosed += delegate { overlayInterval.Stop(); if (overlayWindow != null) overlayWindow.Close(); };
            UpdateOverlay();
        }

        private void OverlaySettingsChanged()
        {
            SaveSettings();
            UpdateOverlay();
        }

        private void ToggleOverlay()
        {
            if (overlayWindow != null)
            {
                overlayInterval.Stop();
                overlayWindow.Close();
                overlayWindow = null;
                overlayToggle.Text = "Show overlay";
                UpdateOverlay();
                return;
            }
            overlayWindow = new OverlayWindow();
            UpdateOverlay();
            overlayWindow.Show();
            overlayInterval.Start();
            overlayToggle.Text = "Hide overlay";
        }

        /// <summary>
        /// Brings the preview and, while it is shown, the overlay window up to date with the
        /// settings, the client's window and the live session status.
        /// </summary>
        private void UpdateOverlay()
        {
            var snapshot = CurrentProcess();
            string caption = snapshot == null ? "Roblox offline" : "Roblox running";
            string detail = snapshot == null
                ? "Waiting for a Roblox client  ·  log: " + evidence.State
                : "PID " + snapshot.Pid + "  ·  " + evidence.State + (evidence.Place == "Not observed" ? "" : "  ·  place " + evidence.Place);
            overlayPreview.AccentIndex = settings.OverlayAccent;
            overlayPreview.AnchorIndex = settings.OverlayAnchor;
            overlayPreview.OverlayOpacity = settings.OverlayOpacity;
            overlayPreview.Inset = settings.OverlayInset;
            overlayPreview.Caption = caption;
            overlayPreview.Detail = detail;
            overlayPreview.Invalidate();

            Rectangle target = Screen.FromControl(this).WorkingArea, window;
            int titleBar = 0;
            bool client = false;
            if (snapshot != null && snapshot.Window != IntPtr.Zero && !snapshot.Minimized &&
                OverlayWindow.TryGetWindowBounds(snapshot.Window, out window))
            {
                target = window;
                titleBar = SystemInformation.CaptionHeight;
                client = true;
            }
            overlayDetails.Text = (overlayWindow == null ? "Hidden" : "Shown") + "  ·  " +
                OverlayAnchorNames[Math.Max(0, Math.Min(3, settings.OverlayAnchor))] + " of the " + (client ? "Roblox window" : "screen") +
                "  ·  " + settings.OverlayOpacity + "% opacity  ·  " + settings.OverlayInset + " px inset";
            if (overlayWindow != null)
                overlayWindow.Apply(target, titleBar, settings.OverlayAnchor, settings.OverlayInset, settings.OverlayOpacity,
                    settings.OverlayAccent, caption, detail);
        }
    }
}
