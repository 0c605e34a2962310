/*
 * Draws the traffic control page and routes its clicks. Draw lays out a menu bar, a status bar
 * with each scanner's state, and one group box per scanner. DrawScanner fills each box from the
 * controller's state and the config's enabled flag and hotkeys, then returns that box's toggle
 * rectangle. OnClick tests the cursor against the two rectangles saved by the last Draw and calls
 * the matching controller toggle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rage;
using pdComp.Config;
using pdComp.Localization;
using pdComp.Tracking;
using pdComp.UI.Input;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay.Pages
{
    /// <summary>
    /// Terminal page for the two traffic scanners. It holds no scanner state of its own: every
    /// frame reads on/off and suspension from the controller, so the page always agrees with the
    /// hotkeys, and a click goes through the same toggle the hotkey uses (which resumes a scanner
    /// suspended by police activity before it turns it off).
    /// </summary>
    internal class TrafficControlPage : IOverlayPage
    {
        private readonly PluginConfig _config;
        private readonly TrafficEnforcementController _traffic;
        /// <summary>
        /// Written by each Draw and read by OnClick, so a layout change takes effect for clicks
        /// from the next frame on.
        /// </summary>
        private RectangleF _alprHit, _radarHit;

        public string NavLabel => "TRAFFIC CONTROL";
        public string Title => "TRAFFIC CONTROL";

        public TrafficControlPage(PluginConfig config, TrafficEnforcementController traffic)
        {
            _config = config;
            _traffic = traffic;
        }

        /// <summary>
        /// Nothing to set up, tear down or poll, because every value is read from the controller
        /// and the config at draw time.
        /// </summary>
        public void OnEnter() { }
        public void OnLeave() { }
        public void OnTick() { }
        public void OnScroll(int delta) { }

        public void OnClick(PointF cursor)
        {
            // The rects come from the last Draw, so a click before the first frame hits nothing.
            if (_traffic == null) return;
            // The else means at most one toggle runs per click.
            if (_alprHit.Contains(cursor)) _traffic.ToggleAlpr();
            else if (_radarHit.Contains(cursor)) _traffic.ToggleRadar();
        }

        public void Draw(Graphics g, RectangleF b, PointF cursor)
        {
            var menu = new RectangleF(b.X, b.Y, b.Width, OverlayTheme.S(20f));
            Win2kChrome.DrawMenuBar(g, menu, new[] { "File", "View", "Help" }, cursor);

            float statusH = OverlayTheme.S(22f);
            var status = new RectangleF(b.X, b.Bottom - statusH, b.Width, statusH);
            // A null controller reads as OFF for both scanners, because each "== true" turns a
            // null into false.
            Win2kChrome.DrawStatusBar(g, status, new[]
            {
                "ALPR: " + StateText(_traffic?.AlprActive == true, _traffic?.AlprSuspended == true),
                "Radar: " + StateText(_traffic?.RadarActive == true, _traffic?.RadarSuspended == true),
                "Traffic Control"
            });

            var body = new RectangleF(
                b.X + OverlayTheme.S(8f),
                menu.Bottom + OverlayTheme.S(8f),
                b.Width - OverlayTheme.S(16f),
                status.Y - menu.Bottom - OverlayTheme.S(16f));

            // Side by side when there is room, stacked on a narrow terminal.
            float gap = OverlayTheme.S(8f);
            // Below 520 units the boxes stack. For example, a 500-unit-wide body gives two
            // full-width boxes, each (height - gap) / 2 tall and capped at 200.
            bool stacked = body.Width < OverlayTheme.S(520f);
            float boxH = Math.Min(OverlayTheme.S(200f), stacked ? (body.Height - gap) / 2f : body.Height);
            // Side by side, each box takes half the width that remains after one gap.
            float boxW = stacked ? body.Width : (body.Width - gap) / 2f;
            var alprBox = new RectangleF(body.X, body.Y, boxW, boxH);
            var radarBox = stacked
                ? new RectangleF(body.X, body.Y + boxH + gap, boxW, boxH)
                : new RectangleF(body.X + boxW + gap, body.Y, boxW, boxH);

            // "!= false" treats a missing config as enabled, and missing keys fall back to
            // Keys.None, which DrawScanner shows as "none".
            _alprHit = DrawScanner(g, alprBox, cursor, "ALPR",
                "Reads the plates of passing vehicles and flags stolen, BOLO and wanted-owner hits.",
                _config?.AlprEnabled != false, _config?.AlprModifierKey ?? Keys.None, _config?.AlprToggleKey ?? Keys.None,
                _traffic?.AlprActive == true, _traffic?.AlprSuspended == true);
            _radarHit = DrawScanner(g, radarBox, cursor, "Speed Radar",
                "Clocks vehicles ahead of and behind the patrol car and shows them on the radar display.",
                _config?.RadarEnabled != false, _config?.RadarToggleModifierKey ?? Keys.None, _config?.RadarToggleKey ?? Keys.None,
                _traffic?.RadarActive == true, _traffic?.RadarSuspended == true);
        }

        /// <summary>
        /// One scanner's group box. The toggle sits at a fixed offset from the box's lower-left
        /// corner (12, 12 up, 150 x 30 design units), and its rect is returned for OnClick.
        /// </summary>
        private RectangleF DrawScanner(Graphics g, RectangleF box, PointF cursor, string title, string description,
            bool enabledInConfig, Keys modifier, Keys key, bool active, bool suspended)
        {
            RectangleF inner = OverlayUI.DrawGroupBox(g, box, title);
            float x = inner.X + OverlayTheme.S(6f);
            float y = inner.Y + OverlayTheme.S(6f);
            float w = Math.Max(0f, inner.Width - OverlayTheme.S(12f));
            float line = OverlayTheme.S(22f);

            string label = L.Source("Status:") + " ";
            // Measured so the state word starts right after the localized label, whatever the
            // label's length.
            float labelW = OverlayUI.MeasureTextCached(label, OverlayTheme.FontUI, OverlayTheme.SizeBody).Width;
            OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, OverlayTheme.SizeBody, new PointF(x, y), OverlayTheme.TextSecondary);
            // Muted when off, warning when suspended, success when running, following the same
            // three states as StateText.
            Color stateColor = !active ? OverlayTheme.TextMuted : (suspended ? OverlayTheme.Warning : OverlayTheme.Success);
            OverlayUI.DrawTextMasked(g, L.Source(StateText(active, suspended)), OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                new PointF(x + labelW, y), stateColor);
            y += line;

            // Each notice shown pushes the later lines down one row, which leaves less height for
            // the description.
            if (suspended)
            {
                OverlayUI.DrawTextMasked(g,
                    OverlayUI.TruncateToWidth(L.Source("Paused during police activity. Toggle to resume."), OverlayTheme.FontUI, OverlayTheme.SizeSmall, w),
                    OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y), OverlayTheme.Warning);
                y += line;
            }
            if (!enabledInConfig)
            {
                OverlayUI.DrawTextMasked(g,
                    OverlayUI.TruncateToWidth(L.Source("Turned off in config.ini: it will not scan."), OverlayTheme.FontUI, OverlayTheme.SizeSmall, w),
                    OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y), OverlayTheme.Danger);
                y += line;
            }

            // Without a key the hotkey reads "none" whatever the modifier is. A modifier is
            // prefixed with " + " only when one is set.
            string hotkey = L.Source("Hotkey:") + " " + (key == Keys.None ? L.Source("none")
                : (modifier == Keys.None ? "" : KeyNames.Describe(modifier) + " + ") + KeyNames.Describe(key));
            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(hotkey, OverlayTheme.FontUI, OverlayTheme.SizeSmall, w),
                OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y), OverlayTheme.TextSecondary);
            y += line;

            var button = new RectangleF(box.X + OverlayTheme.S(12f), box.Bottom - OverlayTheme.S(42f),
                Math.Min(OverlayTheme.S(150f), Math.Max(0f, box.Width - OverlayTheme.S(24f))), OverlayTheme.S(30f));
            // The description fills the space from the current line down to 6 units above the
            // button. It is skipped when the notices leave no room, and it is limited to three
            // lines.
            var descRect = new RectangleF(x, y, w, Math.Max(0f, button.Y - OverlayTheme.S(6f) - y));
            if (descRect.Height > 0f)
            {
                OverlayUI.DrawWrappedText(g, descRect, L.Source(description), OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    OverlayTheme.TextPrimary, maxLines: 3);
            }

            // The label says what a click will do: resume first when suspended, as the hotkey does.
            string action = !active ? "TURN ON" : (suspended ? "RESUME" : "TURN OFF");
            // The button color follows the same three states as the action label.
            Color fill = !active ? OverlayTheme.Success : (suspended ? OverlayTheme.Warning : OverlayTheme.Danger);
            OverlayUI.DrawButton(g, button, action, cursor, fill);
            // Returned so Draw can store it for OnClick.
            return button;
        }

        private static string StateText(bool active, bool suspended)
        {
            // The box passes this word through L.Source, but the status bar shows it unchanged.
            return !active ? "OFF" : (suspended ? "SUSPENDED" : "ACTIVE");
        }
    }
}
