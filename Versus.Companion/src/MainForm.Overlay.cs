/*
 * Builds the overlay settings page and keeps a live preview and an optional topmost overlay window
 * in step with the settings and the Roblox client. Each accent, corner, opacity or inset change
 * saves the settings, then calls UpdateOverlay. ToggleOverlay creates or closes the OverlayWindow
 * and starts or stops a one-second timer, so a shown overlay follows the client's window as it
 * moves. A null overlayWindow means the overlay is hidden; UpdateOverlay then refreshes only the
 * preview and the details line.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Versus.Companion
{
    internal sealed partial class MainForm : UiWindow
    {
        /// <summary>
        /// Listed in the order of settings.OverlayAccent, so a stored index maps straight to a name
        /// here.
        /// </summary>
        private static readonly object[] OverlayAccentNames = { "Emerald", "Sky", "Violet", "Amber", "Pink" };
        private static readonly object[] OverlayAnchorNames = { "Top left", "Top right", "Bottom left", "Bottom right" };
        private UiOverlayPreview overlayPreview;
        private Label overlayDetails;
        private UiButton overlayToggle;
        private OverlayWindow overlayWindow;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so its UpdateOverlay calls never overlap the
        /// handlers on this page.
        /// </summary>
        private readonly System.Windows.Forms.Timer overlayInterval = new System.Windows.Forms.Timer { Interval = 1000 };

        private void BuildOverlayPage(UiStack page)
        {
            var card = new UiCard("Overlay");
            overlayPreview = new UiOverlayPreview();
            card.Controls.Add(overlayPreview);

            OverlayChoice(card, "Accent", "Overlay accent", OverlayAccentNames, settings.OverlayAccent, index => settings.OverlayAccent = index);
            OverlayChoice(card, "Corner", "Overlay corner", OverlayAnchorNames, settings.OverlayAnchor, index => settings.OverlayAnchor = index);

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
            // The overlay is shown without an owner, so it is closed here together with the main
            // form.
            FormClosed += delegate { overlayInterval.Stop(); if (overlayWindow != null) overlayWindow.Close(); };
            // overlayWindow is still null here, so this first call fills only the preview and the
            // details line.
            UpdateOverlay();
        }

        private void OverlayChoice(UiStack card, string label, string name, object[] items, int selected, Action<int> store)
        {
            var select = new UiSelect { AccessibleName = name };
            select.Items.AddRange(items);
            select.SelectedIndex = selected;
            select.SelectedIndexChanged += delegate
            {
                // SelectedIndex is -1 when the selection is cleared; the setting then keeps its
                // last valid index.
                if (select.SelectedIndex < 0)
                    return;
                store(select.SelectedIndex);
                OverlaySettingsChanged();
            };
            Field(card, label, select);
        }

        private void OverlaySettingsChanged()
        {
            SaveSettings();
            UpdateOverlay();
        }

        private void ToggleOverlay()
        {
            // Hiding stops the timer before closing, and overlayWindow is set to null before
            // UpdateOverlay, so the details read "Hidden" and Apply is not called on a closed
            // window.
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
            // Bounds and opacity are applied before Show, so the window first appears in its
            // corner rather than at a default spot.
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
            // When the log has no place, the place part is left out, e.g. "PID 4120  ·  <state>".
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

            // Without a usable client window, the working area of the screen showing this form is
            // the target.
            Rectangle target = Screen.FromControl(this).WorkingArea, window;
            int titleBar = 0;
            bool client = false;
            // A minimized client, or one whose rectangle cannot be read or is empty, falls back to
            // the screen.
            if (snapshot != null && snapshot.Window != IntPtr.Zero && !snapshot.Minimized &&
                OverlayWindow.TryGetWindowBounds(snapshot.Window, out window))
            {
                target = window;
                // The caption height is passed so the card is placed below the client's title bar;
                // on the screen it is 0.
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
