/*
 * Builds the terminal's home page. Once a second, Refresh reads the registries, the record store,
 * the call-data resetter and the officer config into a new Counts object and swaps it in whole.
 * Draw renders only that cached object, so drawing never walks a registry. OnTick drives the
 * one-second timer, while OnEnter and a finished Clear Call Data force an immediate read. Draw
 * stacks a menu bar, an officer box, a three-by-two grid of stat wells and a Current Call box
 * above a status bar, and OnClick passes clicks to the Clear Call Data button drawn in that last
 * box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rage;
using pdComp.Config;
using pdComp.Localization;
using pdComp.Storage;
using pdComp.Tracking;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay.Pages
{
    /// <summary>
    /// The terminal's first page: the duty session at a glance. Counts are read from the shared
    /// registries and the record store, the same instances the other pages and the resetter use,
    /// so a clear or a new ID shows here within a second without any page telling it.
    /// </summary>
    internal class HomePage : IOverlayPage
    {
        /// <summary>
        /// The registries, store, active subject and resetter may be null. Refresh then shows zero
        /// or an empty list in their place, and ClearCallData does nothing without a resetter.
        /// </summary>
        private readonly RecordStore _store;
        private readonly KnownPedRegistry _peds;
        private readonly KnownVehicleRegistry _vehicles;
        private readonly ActiveSubject _active;
        private readonly EvidenceRegistry _evidence;
        private readonly CallDataResetter _callData;
        private readonly PluginConfig _config;
        /// <summary>
        /// Owned by this page and reset on every OnEnter and OnLeave.
        /// </summary>
        private readonly ClearCallDataButton _clearCallDataButton = new ClearCallDataButton();

        /// <summary>
        /// Replaced whole by Refresh and copied once per Draw, so one frame never mixes two reads.
        /// Until the first successful Refresh it shows zeros, blank names and an empty officer.
        /// </summary>
        private Counts _counts = new Counts();
        /// <summary>
        /// MinValue makes the first OnTick refresh at once, even if OnEnter never ran.
        /// </summary>
        private DateTime _nextRefreshAt = DateTime.MinValue;
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// One read of everything the page shows, taken at most once a second because the ped
        /// count walks every known name.
        /// </summary>
        private sealed class Counts
        {
            public int Peds, Plates, Evidence, Citations, Arrests, Reports;
            public CallDataSnapshot CallData;
            public string Subject;
            public string Officer, Callsign;
            /// <summary>
            /// Starts empty rather than null, because DrawCallData tests Length to choose the "-"
            /// placeholder.
            /// </summary>
            public string Names = string.Empty;
            public string PlateList = string.Empty;
        }

        public string NavLabel => "HOME";
        public string Title => "HOME";

        public HomePage(RecordStore store, KnownPedRegistry peds, KnownVehicleRegistry vehicles, ActiveSubject active,
            EvidenceRegistry evidence, CallDataResetter callData, PluginConfig config)
        {
            _store = store; _peds = peds; _vehicles = vehicles; _active = active;
            _evidence = evidence; _callData = callData; _config = config;
        }

        public void OnEnter()
        {
            // Reads straight away so the page does not open on the numbers left from its last
            // visit.
            _clearCallDataButton.Reset();
            Refresh();
        }

        public void OnLeave() { _clearCallDataButton.Reset(); }

        public void OnTick()
        {
            if (DateTime.UtcNow >= _nextRefreshAt) Refresh();
        }

        public void OnScroll(int delta) { }

        public void OnClick(PointF cursor)
        {
            _clearCallDataButton.HandleClick(cursor, ClearCallData);
        }

        private void ClearCallData()
        {
            // Without a resetter there is nothing to clear, so the click is ignored.
            if (_callData == null) return;
            var result = _callData.Clear();
            _callData.NotifyCleared(result);
            // Refreshes here so the cleared numbers show on the next frame instead of up to a
            // second later.
            Refresh();
        }

        private void Refresh()
        {
            // Set before the read, so a read that throws still waits the full interval instead of
            // retrying on every tick.
            _nextRefreshAt = DateTime.UtcNow + RefreshInterval;
            try
            {
                // Built completely in a local before it is published, so an exception part-way
                // leaves _counts unchanged. For example, a null _store gives 0 citations, arrests
                // and reports, and no active subject leaves Subject null, which DrawOfficer shows
                // as "(none)".
                var c = new Counts
                {
                    Peds = _peds?.Count ?? 0,
                    Plates = _vehicles?.Count ?? 0,
                    Evidence = _evidence?.All.Count ?? 0,
                    Citations = _store?.Citations.Count ?? 0,
                    Arrests = _store?.Arrests.Count ?? 0,
                    Reports = _store?.Reports.Count ?? 0,
                    CallData = _callData?.Snapshot() ?? new CallDataSnapshot(),
                    Subject = _active != null && _active.HasValue ? _active.FullName + "  (DOB " + _active.Dob + ")" : null,
                    // The name and callsign that every form and filed record signs with.
                    Officer = OfficerIdentity.Current(_config),
                    Callsign = OfficerIdentity.Callsign(_config)
                };
                // Joined once per refresh rather than once per frame; two collected peds become "A
                // B, C D" (forename, then surname).
                if (_peds != null)
                    c.Names = string.Join(", ", _peds.AllCollected().Select(p => p.Forename + " " + p.Surname));
                if (_vehicles != null)
                    c.PlateList = string.Join(", ", _vehicles.AllTaggedPlates());
                // Published only after every field is filled.
                _counts = c;
            }
            catch (Exception ex)
            {
                // A registry changed while being read; the previous counts stay until the next try.
                Game.LogTrivial("[pdComp] home page refresh: " + ex.Message);
            }
        }

        public void Draw(Graphics g, RectangleF b, PointF cursor)
        {
            // One reference read, so Refresh swapping _counts mid-frame cannot split this frame's
            // numbers.
            Counts c = _counts;

            var menu = new RectangleF(b.X, b.Y, b.Width, OverlayTheme.S(20f));
            Win2kChrome.DrawMenuBar(g, menu, new[] { "File", "View", "Help" }, cursor);

            float statusH = OverlayTheme.S(22f);
            var status = new RectangleF(b.X, b.Bottom - statusH, b.Width, statusH);
            Win2kChrome.DrawStatusBar(g, status, new[]
            {
                $"IDs: {c.Peds}   Plates: {c.Plates}",
                $"Cit: {c.Citations}   Arr: {c.Arrests}   Rpt: {c.Reports}",
                ClockService.Now(_config).ToString("yyyy-MM-dd HH:mm")
            });

            // The body is the space between the menu and status bars, with 8 units of margin on
            // every side (16 taken from both width and height).
            var body = new RectangleF(
                b.X + OverlayTheme.S(8f),
                menu.Bottom + OverlayTheme.S(8f),
                b.Width - OverlayTheme.S(16f),
                status.Y - menu.Bottom - OverlayTheme.S(16f));
            float gap = OverlayTheme.S(8f);

            var officerBox = new RectangleF(body.X, body.Y, body.Width, OverlayTheme.S(96f));
            DrawOfficer(g, officerBox, c);

            float wellH = OverlayTheme.S(50f), wellGap = OverlayTheme.S(6f);
            // Three wells per row with two gaps between them, so each well is (body width - 2
            // gaps) / 3 wide.
            float wellW = (body.Width - wellGap * 2f) / 3f;
            float wellY = officerBox.Bottom + gap;
            var wells = new (string Label, int Value, Color Accent)[]
            {
                ("Known IDs", c.Peds, OverlayTheme.AccentBlue),
                ("Plates Run", c.Plates, OverlayTheme.AccentBlue),
                ("Evidence", c.Evidence, OverlayTheme.AccentGold),
                ("Citations", c.Citations, OverlayTheme.Success),
                ("Arrests", c.Arrests, OverlayTheme.Danger),
                ("Reports", c.Reports, OverlayTheme.AccentLight)
            };
            for (int i = 0; i < wells.Length; i++)
            {
                // i % 3 picks the column and i / 3 the row, so index 4 (Arrests) lands in the
                // middle column of the second row.
                var r = new RectangleF(body.X + (i % 3) * (wellW + wellGap), wellY + (i / 3) * (wellH + wellGap), wellW, wellH);
                // The last argument highlights the well under the cursor.
                Win2kChrome.DrawStatWell(g, r, wells[i].Label, wells[i].Value.ToString(), wells[i].Accent, r.Contains(cursor));
            }

            // Starts below the two rows of wells, the single gap between those rows, and the
            // section gap.
            float callY = wellY + wellH * 2f + wellGap + gap;
            // Takes the body space that is left, clamped between 120 and 170 units. The 120
            // minimum applies even when less space remains.
            var callBox = new RectangleF(body.X, callY, body.Width, Math.Max(OverlayTheme.S(120f), Math.Min(OverlayTheme.S(170f), body.Bottom - callY)));
            DrawCallData(g, callBox, cursor, c);
        }

        private void DrawOfficer(Graphics g, RectangleF box, Counts c)
        {
            RectangleF inner = OverlayUI.DrawGroupBox(g, box, "Duty Session");
            // Three rows 20 units apart, inset from the group box's inner area.
            float x = inner.X + OverlayTheme.S(6f);
            float y = inner.Y + OverlayTheme.S(4f);
            float line = OverlayTheme.S(20f);
            DrawField(g, inner, x, y, "Officer", c.Officer, OverlayTheme.TextPrimary);
            DrawField(g, inner, x, y + line, "Callsign", c.Callsign, OverlayTheme.TextPrimary);
            // A null subject shows the localized "(none)" in the muted color instead of the accent
            // color.
            DrawField(g, inner, x, y + line * 2f, "Active subject", c.Subject ?? L.Source("(none)"),
                c.Subject == null ? OverlayTheme.TextMuted : OverlayTheme.AccentBlue);
        }

        private static void DrawField(Graphics g, RectangleF inner, float x, float y, string label, string value, Color valueColor)
        {
            // Labels use a fixed 120-unit column. The value gets the rest of the inner width, less
            // a 6-unit margin and never below zero, and is truncated to fit.
            float labelW = OverlayTheme.S(120f);
            OverlayUI.DrawTextMasked(g, L.Source(label) + ":", OverlayTheme.FontUI, OverlayTheme.SizeBody, new PointF(x, y), OverlayTheme.TextSecondary);
            string shown = OverlayUI.TruncateToWidth(value ?? string.Empty, OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                Math.Max(0f, inner.Right - x - labelW - OverlayTheme.S(6f)));
            OverlayUI.DrawTextMasked(g, shown, OverlayTheme.FontTitle, OverlayTheme.SizeBody, new PointF(x + labelW, y), valueColor);
        }

        /// <summary>
        /// What Clear Call Data would remove, with the button at a fixed place: 12 design units in
        /// from the box's left edge and 42 up from its bottom, 180 x 30.
        /// </summary>
        private void DrawCallData(Graphics g, RectangleF box, PointF cursor, Counts c)
        {
            RectangleF inner = OverlayUI.DrawGroupBox(g, box, "Current Call");
            float x = inner.X + OverlayTheme.S(6f);
            float y = inner.Y + OverlayTheme.S(4f);
            float w = Math.Max(0f, inner.Width - OverlayTheme.S(12f));
            float line = OverlayTheme.S(18f);

            // An empty list shows "-" after the label instead of nothing.
            string ids = L.Source("IDs") + ": " + (c.Names.Length == 0 ? "-" : c.Names);
            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(ids, OverlayTheme.FontUI, OverlayTheme.SizeSmall, w),
                OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y), OverlayTheme.TextPrimary);
            string plates = L.Source("Plates") + ": " + (c.PlateList.Length == 0 ? "-" : c.PlateList);
            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(plates, OverlayTheme.FontUI, OverlayTheme.SizeSmall, w),
                OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y + line), OverlayTheme.TextPrimary);
            // These counts come from the resetter's snapshot, so they show what Clear would
            // remove. Only the closing sentence goes through L.Source.
            string clears = $"{c.CallData.Ids} ID(s), {c.CallData.Plates} plate(s), {c.CallData.Evidence} evidence item(s), {c.CallData.CallEvents} call event(s). "
                + L.Source("Filed citations, arrests and reports are kept.");
            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(clears, OverlayTheme.FontUI, OverlayTheme.SizeSmall, w),
                OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y + line * 2f), OverlayTheme.TextSecondary);

            // The width is 180 units, or the box width less 12 on each side when that is smaller,
            // and never negative.
            var button = new RectangleF(box.X + OverlayTheme.S(12f), box.Bottom - OverlayTheme.S(42f),
                Math.Min(OverlayTheme.S(180f), Math.Max(0f, box.Width - OverlayTheme.S(24f))), OverlayTheme.S(30f));
            _clearCallDataButton.Draw(g, button, cursor);
        }
    }
}
