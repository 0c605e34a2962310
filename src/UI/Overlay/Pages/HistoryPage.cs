/*
 * Merges the store's citations and arrests into one list sorted newest first and draws it in one
 * of two ways, chosen each frame by OverlayTheme.IsIos: a desktop-style list with a detail pane
 * below, or a stack of cards that expand in place. While the page is active, OnTick rebuilds the
 * list at most once per second. Each Draw saves the layout it produced: row and toolbar hit
 * rectangles, pane rectangles and the cursor. OnClick and OnScroll are then resolved against the
 * most recently drawn frame. _detailScroll is shared by both layouts: it scrolls the detail card
 * in the desktop view and the whole card stack in the card view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rage;
using pdComp.Data.Models;
using pdComp.Localization;
using pdComp.Storage;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay.Pages
{
    internal class HistoryPage : IOverlayPage
    {
        public string NavLabel => "HISTORY";
        public string Title => "HISTORY";

        /// <summary>
        /// Source of both record collections; it is read again on every Refresh.
        /// </summary>
        private readonly RecordStore _store;
        // Citations + arrests merged, newest first.
        private List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Scroll state of the desktop list; OnClick divides its Offset by LineHeight to find which
        /// entry the top visible row shows.
        /// </summary>
        private readonly ScrollState _listScroll = new ScrollState();
        private readonly ScrollState _detailScroll = new ScrollState();
        /// <summary>
        /// Rectangles of the visible list rows from the last desktop draw; position i maps to entry
        /// floor(Offset / LineHeight) + i.
        /// </summary>
        private List<RectangleF> _listRowHits = new List<RectangleF>();
        /// <summary>
        /// Card header hit areas from the last card-view draw, keyed by record Id and resolved to
        /// an index at click time.
        /// </summary>
        private readonly List<(Guid Id, RectangleF Bounds)> _iosRowHits = new List<(Guid Id, RectangleF Bounds)>();
        /// <summary>
        /// Toolbar buttons as last drawn; OnClick matches them by label text.
        /// </summary>
        private List<Win2kChrome.ToolbarHit> _toolbarHits = new List<Win2kChrome.ToolbarHit>();
        private int _selectedIndex = -1;  // -1 = no selection
        /// <summary>
        /// MinValue makes the first RefreshIfDue call refresh at once, even if OnEnter did not run
        /// first.
        /// </summary>
        private DateTime _nextRefreshAt = DateTime.MinValue;
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Set only by the desktop path of Draw; OnScroll compares the saved cursor against
        /// _listPaneRect.
        /// </summary>
        private RectangleF _listPaneRect, _detailPaneRect;
        /// <summary>
        /// Updated by both Draw and OnClick so OnScroll, which gets no position, can tell which
        /// pane the wheel is over.
        /// </summary>
        private PointF _lastCursor;

        /// <summary>
        /// One merged row. When IsArrest is false only Citation is set, and when it is true only
        /// Arrest is set. At drives the sort order. AtWall and At are both passed to
        /// ClockService.Display for the shown time.
        /// </summary>
        private sealed class Entry
        {
            public Guid Id;
            public bool IsArrest;
            public DateTime At;
            public DateTime? AtWall;
            public string Subject;
            public string Summary;
            public Citation Citation;
            public ArrestReport Arrest;
        }

        public HistoryPage(RecordStore store)
        {
            _store = store;
        }

        /// <summary>
        /// Each visit starts unscrolled with nothing selected, loads fresh data, and then waits a
        /// full interval before the next automatic refresh.
        /// </summary>
        public void OnEnter()
        {
            _listScroll.Offset = 0f;
            _detailScroll.Offset = 0f;
            _selectedIndex = -1;
            Refresh();
            _nextRefreshAt = DateTime.UtcNow + RefreshInterval;
        }

        public void OnTick()
        {
            RefreshIfDue();
        }

        public void OnLeave() { }

        /// <summary>
        /// _lastCursor comes from the last Draw or click, so the target pane follows where the
        /// pointer was last seen.
        /// </summary>
        public void OnScroll(int delta)
        {
            // Wheel scrolls the row list when hovering it; the detail card otherwise.
            if (_listPaneRect.Contains(_lastCursor)) _listScroll.ScrollLines(delta);
            else _detailScroll.ScrollLines(delta);
        }

        /// <summary>
        /// Clicks are tried in a fixed order and the first match wins: card headers in the card
        /// view, then the toolbar, then the two scrollbars, and then list rows.
        /// </summary>
        public void OnClick(PointF cursor)
        {
            _lastCursor = cursor;
            if (OverlayTheme.IsIos)
            {
                foreach (var hit in _iosRowHits)
                {
                    if (!hit.Bounds.Contains(cursor)) continue;
                    int index = _entries.FindIndex(entry => entry.Id == hit.Id);
                    // Tapping the card that is already open collapses it, and tapping any other
                    // card opens that one. If the record has vanished since the draw, FindIndex
                    // returns -1 and the selection ends as -1 either way.
                    _selectedIndex = _selectedIndex == index ? -1 : index;
                    return;
                }
            }
            foreach (Win2kChrome.ToolbarHit hit in _toolbarHits)
            {
                // Filter and Print are drawn disabled, so Refresh is the only button that acts;
                // the label here must match the one passed to DrawToolbar.
                if (!hit.Enabled || !hit.Bounds.Contains(cursor) || hit.Label != "Refresh") continue;
                Refresh();
                return;
            }
            // A press on a scrollbar is used up by the scrollbar and never reaches the row hit
            // test.
            if (_listScroll.HandleScrollbarClick(cursor)) return;
            if (_detailScroll.HandleScrollbarClick(cursor)) return;
            for (int i = 0; i < _listRowHits.Count; i++)
            {
                if (!_listRowHits[i].Contains(cursor)) continue;
                // Example: Offset 45 with LineHeight 15 means entry 3 is at the top, so a click on
                // visible row 2 selects entry 5. The placeholder row shown for an empty list gives
                // abs 0, which the range check rejects.
                int abs = (int)Math.Floor(_listScroll.Offset / _listScroll.LineHeight) + i;
                if (abs >= 0 && abs < _entries.Count)
                {
                    _selectedIndex = abs;
                    // A newly chosen record starts its detail view at the top.
                    _detailScroll.Offset = 0f;
                }
                return;
            }
        }

        // ---------------------------------------------------------------------
        // State
        // ---------------------------------------------------------------------

        private void Refresh()
        {
            // The whole rebuild is wrapped so that any failure while reading the store leaves an
            // empty list with no selection, and no exception reaches the draw loop.
            try
            {
                var list = new List<Entry>();
                foreach (var c in _store.Citations)
                {
                    // The fine is summed over all lines for the summary. Example: fines of 50 and
                    // 75 give "2 line(s) — $125"; the "0" format drops the decimals.
                    decimal fine = 0m;
                    foreach (var l in c.Lines) fine += l.Fine;
                    list.Add(new Entry
                    {
                        Id = c.Id,
                        IsArrest = false,
                        At = c.IssuedAt,
                        AtWall = c.IssuedAtWall,
                        Subject = c.SubjectFullName,
                        Summary = $"{c.Lines.Count} line(s) — ${fine:0}",
                        Citation = c
                    });
                }
                foreach (var a in _store.Arrests)
                {
                    // Only charges that ChargeMetadata counts as public felonies are counted.
                    // Example: 3 charges with 1 felony give "3 charge(s) - " followed by
                    // FelonyCount(1); with no felonies the misdemeanor wording is used.
                    int felonyCount = a.Charges.Count(IsPublicFelony);
                    list.Add(new Entry
                    {
                        Id = a.Id,
                        IsArrest = true,
                        At = a.ArrestedAt,
                        AtWall = a.ArrestedAtWall,
                        Subject = a.SubjectFullName,
                        Summary = $"{a.Charges.Count} charge(s) - " +
                                  (felonyCount > 0 ? ChargeTerms.FelonyCount(felonyCount) : ChargeTerms.MisdemeanorOrLower()),
                        Arrest = a
                    });
                }
                // Sorted by At, not by AtWall. OrderByDescending is stable, so records with equal
                // times keep the build order, with citations ahead of arrests.
                _entries = list.OrderByDescending(e => e.At).ToList();
                // Selection is kept as a position. It is cleared only when that position no longer
                // exists.
                if (_selectedIndex >= _entries.Count) _selectedIndex = -1;
            }
            catch
            {
                _entries = new List<Entry>();
                _selectedIndex = -1;
            }
        }

        private void RefreshIfDue()
        {
            // The next due time is taken from the time read before the refresh, so the time
            // Refresh takes does not push the schedule back.
            DateTime now = DateTime.UtcNow;
            if (now < _nextRefreshAt) return;
            Refresh();
            _nextRefreshAt = now + RefreshInterval;
        }

        // ---------------------------------------------------------------------
        // Render
        // ---------------------------------------------------------------------

        public void Draw(Graphics g, RectangleF b, PointF cursor)
        {
            // Saved for OnScroll. The card view returns early, so it never sets the pane
            // rectangles or toolbar hits below.
            _lastCursor = cursor;

            if (OverlayTheme.IsIos)
            {
                DrawIos(g, b, cursor);
                return;
            }

            float menuH = OverlayTheme.S(20f);
            var menuBar = new RectangleF(b.X, b.Y, b.Width, menuH);
            // The menu labels are drawn only; OnClick has no handler for them.
            Win2kChrome.DrawMenuBar(g, menuBar, new[] { "File", "Edit", "View", "Help" }, cursor);

            float toolbarH = OverlayTheme.S(34f);
            var toolbarRect = new RectangleF(b.X, menuBar.Bottom, b.Width, toolbarH);
            // Replaced on every desktop frame; only the Refresh button is enabled.
            _toolbarHits = Win2kChrome.DrawToolbar(g, toolbarRect, new[]
            {
                ToolbarButton.Of("Refresh", ToolbarIcon.Refresh, true),
                ToolbarButton.Sep,
                ToolbarButton.Of("Filter", ToolbarIcon.Filter, false),
                ToolbarButton.Of("Print", ToolbarIcon.Print, false)
            }, cursor);

            int citCount = _entries.Count(e => !e.IsArrest);
            int arrCount = _entries.Count(e => e.IsArrest);

            float statusH = OverlayTheme.S(22f);
            var statusRect = new RectangleF(b.X, b.Bottom - statusH, b.Width, statusH);
            // The third segment indexes _entries directly, which depends on Refresh having already
            // cleared any selection past the end.
            Win2kChrome.DrawStatusBar(g, statusRect, new[]
            {
                $"{_entries.Count} record{(_entries.Count == 1 ? "" : "s")}",
                $"Cit: {citCount}   Arr: {arrCount}",
                _selectedIndex >= 0 ? OverlayUI.Truncate(_entries[_selectedIndex].Subject ?? "(unknown)", 28) : "(none selected)"
            });

            float padX = OverlayTheme.S(6f), padY = OverlayTheme.S(6f);
            // The workspace fills the space between the toolbar and the status bar, inset by S(6)
            // on each side, which is why S(12) is taken from both width and height.
            var workspace = new RectangleF(
                b.X + padX,
                toolbarRect.Bottom + padY,
                b.Width - OverlayTheme.S(12f),
                statusRect.Y - toolbarRect.Bottom - OverlayTheme.S(12f));

            float gap = OverlayTheme.S(6f);
            // The list gets less room while a record is selected. Example: a 400-unit workspace
            // gives a 152-unit list with a selection and 220 without, and the detail pane gets the
            // rest minus the gap.
            float listPaneH = workspace.Height * (_selectedIndex >= 0 ? 0.38f : 0.55f);
            _listPaneRect = new RectangleF(workspace.X, workspace.Y, workspace.Width, listPaneH);
            _detailPaneRect = new RectangleF(
                workspace.X, workspace.Y + listPaneH + gap,
                workspace.Width, workspace.Height - listPaneH - gap);

            DrawWin2kHistoryList(g, _listPaneRect, cursor);
            DrawWin2kHistoryDetail(g, _detailPaneRect, cursor);
        }

        private void DrawWin2kHistoryList(Graphics g, RectangleF pane, PointF cursor)
        {
            // The pane title takes the top S(16); the list view is drawn below it.
            OverlayUI.DrawTextMasked(g, L.Source("Records"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                new PointF(pane.X + OverlayTheme.S(2f), pane.Y), OverlayTheme.ChromeText);
            var area = new RectangleF(pane.X, pane.Y + OverlayTheme.S(16f),
                                       pane.Width, pane.Height - OverlayTheme.S(16f));

            // The width ratios add up to 1.0, so the four columns fill the pane.
            var columns = new[]
            {
                new Win2kChrome.ListColumn { Header = "Date / Time", WidthRatio = 0.2f },
                new Win2kChrome.ListColumn { Header = "Type",        WidthRatio = 0.08f },
                new Win2kChrome.ListColumn { Header = "Subject",     WidthRatio = 0.32f },
                new Win2kChrome.ListColumn { Header = "Summary",     WidthRatio = 0.4f }
            };

            var rows = new List<Win2kChrome.ListRow>(_entries.Count);
            foreach (var e in _entries)
            {
                rows.Add(new Win2kChrome.ListRow
                {
                    Cells = new[]
                    {
                        ClockService.Display(e.AtWall, e.At).ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                        e.IsArrest ? "ARR" : "CIT",
                        e.Subject ?? "(unknown)",
                        e.Summary ?? ""
                    },
                    AccentColor = e.IsArrest ? OverlayTheme.Danger : OverlayTheme.Success
                });
            }
            // The placeholder row is shown only when there are no records. Clicks on it are
            // ignored because its computed index is never below Count.
            if (_entries.Count == 0)
            {
                rows.Add(new Win2kChrome.ListRow
                {
                    Cells = new[] { "—", "", "(no records)", "Filed citations and arrests will appear here." },
                    AccentColor = OverlayTheme.TextMuted,
                    RowTint = OverlayTheme.FieldBgHover
                });
            }

            // _selectedIndex is passed in for highlighting. The returned row rectangles cover only
            // visible rows, in display order, as OnClick expects.
            Win2kChrome.ListViewResult listResult = Win2kChrome.DrawListView(g, area, columns, rows, _listScroll, cursor, _selectedIndex);
            _listRowHits = listResult.RowRects;
        }

        private void DrawWin2kHistoryDetail(Graphics g, RectangleF pane, PointF cursor)
        {
            OverlayUI.DrawTextMasked(g, L.Source("Record Details"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                new PointF(pane.X + OverlayTheme.S(2f), pane.Y), OverlayTheme.ChromeText);
            var area = new RectangleF(pane.X, pane.Y + OverlayTheme.S(16f),
                                       pane.Width, pane.Height - OverlayTheme.S(16f));
            // The sunken frame returns the area inside its border, and everything below is laid
            // out within that area.
            RectangleF inner = Win2kChrome.DrawSunkenFrame(g, area, OverlayTheme.FieldBg);

            // Also guards an index that went out of range between Refresh and this draw.
            if (_selectedIndex < 0 || _selectedIndex >= _entries.Count)
            {
                OverlayUI.DrawEmptyState(g, inner, "No record selected",
                    "Pick a citation or arrest from the list to view its full details.");
                return;
            }

            // Detail content with a Win98 scrollbar — content rows are scrolled by
            // _detailScroll.Offset.
            float sbWidth = OverlayTheme.S(16f);
            // Content is inset by S(10) at the top and left. On the right it also leaves room for
            // the scrollbar plus S(14).
            var content = new RectangleF(
                inner.X + OverlayTheme.S(10f),
                inner.Y + OverlayTheme.S(10f),
                inner.Width - sbWidth - OverlayTheme.S(14f),
                inner.Height - OverlayTheme.S(20f));

            // The content height is known only after drawing with the current offset. It is
            // therefore stored and clamped afterward, and the clamp takes effect on the next
            // frame.
            float totalH = DrawDetailContent(g, content, _detailScroll.Offset, _entries[_selectedIndex]);
            _detailScroll.ContentHeight = totalH;
            _detailScroll.ViewHeight = content.Height;
            _detailScroll.Clamp();

            // Mask whatever leaked outside `content` so the pane background reads as a
            // clean edge inside the sunken frame.
            MaskOutsideContent(g, inner, content);

            // The scrollbar sits along the right edge of the frame interior, inset S(2) from each
            // edge.
            var sbRect = new RectangleF(inner.Right - sbWidth - OverlayTheme.S(2f),
                                        inner.Y + OverlayTheme.S(2f),
                                        sbWidth, inner.Height - OverlayTheme.S(4f));
            Win2kChrome.DrawScrollbar(g, sbRect, _detailScroll, cursor);
        }

        // Fills the strips of `inner` that fall outside the `content` rect with
        // FieldBg — masks the bleed-through of partially-drawn rows.
        private static void MaskOutsideContent(Graphics g, RectangleF inner, RectangleF content)
        {
            // Each strip is the gap between content and inner on one side, never negative.
            // Example: inner (0,0,200,100) and content (10,10,170,80) give top 10, bottom 10, left
            // 10 and right 20.
            float topStrip = Math.Max(0f, content.Y - inner.Y);
            float bottomStrip = Math.Max(0f, inner.Bottom - content.Bottom);
            float leftStrip = Math.Max(0f, content.X - inner.X);
            float rightStrip = Math.Max(0f, inner.Right - content.Right);
            if (topStrip > 0f) OverlayUI.FillMasked(g, new RectangleF(inner.X, inner.Y, inner.Width, topStrip), OverlayTheme.FieldBg);
            if (bottomStrip > 0f) OverlayUI.FillMasked(g, new RectangleF(inner.X, content.Bottom, inner.Width, bottomStrip), OverlayTheme.FieldBg);
            // The side strips span only the content height because the top and bottom strips
            // already cover the full width at the corners.
            if (leftStrip > 0f) OverlayUI.FillMasked(g, new RectangleF(inner.X, content.Y, leftStrip, content.Height), OverlayTheme.FieldBg);
            if (rightStrip > 0f) OverlayUI.FillMasked(g, new RectangleF(content.Right, content.Y, rightStrip, content.Height), OverlayTheme.FieldBg);
        }

        // Win98 detail body.
        private static float DrawDetailContent(Graphics g, RectangleF content, float scrollOff, Entry e)
        {
            // Drawing starts above the content top by the scroll offset, so scrolled rows move up
            // past the edge and are later covered by MaskOutsideContent.
            float cy = content.Y - scrollOff;

            string heading = L.Source(e.IsArrest ? "ARREST REPORT" : "CITATION");
            Color accent = e.IsArrest ? OverlayTheme.Danger : OverlayTheme.Success;
            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(heading, OverlayTheme.FontTitle,
                OverlayTheme.SizeSubheading, Math.Max(0f, content.Width)), OverlayTheme.FontTitle,
                OverlayTheme.SizeSubheading, new PointF(content.X, cy), accent);
            // Each text line moves cy by its font size plus a small gap, so the returned height
            // follows the fonts in use.
            cy += OverlayTheme.SizeSubheading + OverlayTheme.S(2f);

            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(e.Subject ?? "(unknown)", OverlayTheme.FontUI,
                OverlayTheme.SizeBody, Math.Max(0f, content.Width)), OverlayTheme.FontUI,
                OverlayTheme.SizeBody, new PointF(content.X, cy), OverlayTheme.TextPrimary);
            cy += OverlayTheme.SizeBody + OverlayTheme.S(2f);

            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(ClockService.Display(e.AtWall, e.At).ToLocalTime().ToString("F"), OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, Math.Max(0f, content.Width)), OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, new PointF(content.X, cy), OverlayTheme.TextSecondary);
            cy += OverlayTheme.SizeSmall + OverlayTheme.S(8f);

            // A one-pixel divider separates the header block from the record fields.
            OverlayUI.FillMasked(g, new RectangleF(content.X, cy, content.Width, 1f), OverlayTheme.ButtonShadow);
            cy += OverlayTheme.S(8f);

            if (e.Citation != null)
            {
                // The short record number is the first 8 hex digits of the Guid in "N" format,
                // uppercased.
                cy = DrawKV(g, content, cy, "Record #", e.Citation.Id.ToString("N").Substring(0, 8).ToUpperInvariant());
                cy = DrawKV(g, content, cy, "Officer", e.Citation.OfficerName ?? "—");
                cy = DrawKV(g, content, cy, "Location", e.Citation.Location ?? "—");
                cy = DrawKV(g, content, cy, "DOB", e.Citation.SubjectDob ?? "—");
                cy = DrawKV(g, content, cy, "Plate", e.Citation.LicensePlate ?? "—");

                cy += OverlayTheme.S(8f);
                OverlayUI.DrawTextMasked(g, L.Source("Lines"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                    new PointF(content.X, cy), OverlayTheme.AccentBlue);
                cy += OverlayTheme.S(16f);
                // The total is summed again from the lines, matching the summary figure built in
                // Refresh.
                decimal total = 0m; int rowN = 0;
                foreach (var l in e.Citation.Lines)
                {
                    total += l.Fine;
                    cy = DrawHistoryLineRow(g, content, cy, rowN++, l.ChargeCode + "  " + l.Description, pdComp.Data.CitationMetadata.FineLabel(l, true), OverlayTheme.TextPrimary);
                }
                cy += OverlayTheme.S(4f);
                string totalStr = $"TOTAL: ${total:0}";
                // The total is measured first so it can be right-aligned against the content edge.
                var totalSz = Rage.Graphics.MeasureText(totalStr, OverlayTheme.FontTitle, OverlayTheme.SizeBody);
                OverlayUI.DrawTextMasked(g, totalStr, OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                    new PointF(content.Right - totalSz.Width, cy), OverlayTheme.Success);
                cy += OverlayTheme.S(20f);
                if (!string.IsNullOrWhiteSpace(e.Citation.Notes))
                {
                    OverlayUI.DrawTextMasked(g, L.Source("Notes"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                        new PointF(content.X, cy), OverlayTheme.AccentBlue);
                    cy += OverlayTheme.S(16f);
                    OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(e.Citation.Notes, OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall, Math.Max(0f, content.Width)), OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall, new PointF(content.X, cy), OverlayTheme.TextPrimary);
                    // Notes are drawn as one truncated line with a fixed S(40) allowance below.
                    cy += OverlayTheme.S(40f);
                }
            }
            else if (e.Arrest != null)
            {
                cy = DrawKV(g, content, cy, "Record #", e.Arrest.Id.ToString("N").Substring(0, 8).ToUpperInvariant());
                cy = DrawKV(g, content, cy, "Officer", e.Arrest.OfficerName ?? "—");
                cy = DrawKV(g, content, cy, "Location", e.Arrest.Location ?? "—");
                cy = DrawKV(g, content, cy, "DOB", e.Arrest.SubjectDob ?? "—");

                cy += OverlayTheme.S(8f);
                OverlayUI.DrawTextMasked(g, L.Source("Charges"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                    new PointF(content.X, cy), OverlayTheme.AccentBlue);
                cy += OverlayTheme.S(16f);
                int rowN = 0;
                foreach (var c in e.Arrest.Charges)
                {
                    // Tier 4 and above is shown in Danger, tier 3 in AccentLight, and any lower
                    // tier in the primary text color.
                    int tier = pdComp.Data.ChargeMetadata.EffectiveTier(c);
                    Color tierColor = tier >= 4 ? OverlayTheme.Danger
                                   : tier == 3 ? OverlayTheme.AccentLight
                                   : OverlayTheme.TextPrimary;
                    // Public class on the right (never "Tier N").
                    cy = DrawHistoryLineRow(g, content, cy, rowN++, pdComp.Data.ChargeMetadata.DisplayChargeLine(c),
                                            ChargeTerms.PublicClassLabel(c), tierColor);
                }

                cy += OverlayTheme.S(4f);
                if (!string.IsNullOrWhiteSpace(e.Arrest.Narrative))
                {
                    OverlayUI.DrawTextMasked(g, L.Source("Narrative"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                        new PointF(content.X, cy), OverlayTheme.AccentBlue);
                    cy += OverlayTheme.S(16f);
                    OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(e.Arrest.Narrative, OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall, Math.Max(0f, content.Width)), OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall, new PointF(content.X, cy), OverlayTheme.TextPrimary);
                    cy += OverlayTheme.S(40f);
                }
            }
            // Returns the height used, independent of scroll. Example: content.Y 100 and offset 30
            // start cy at 70; if cy ends at 370, the result is 300.
            return (cy - (content.Y - scrollOff));
        }

        private static float DrawKV(Graphics g, RectangleF content, float y, string label, string value)
        {
            // The label column is 34% of the content width, clamped between S(76) and S(120). At
            // scale 1, a width of 300 gives 102, a width of 200 gives 76, and a width of 500 gives
            // 120.
            float labelW = Math.Min(OverlayTheme.S(120f), Math.Max(OverlayTheme.S(76f), content.Width * 0.34f));
            // The label is truncated to leave S(8) of space before the value column.
            string shownLabel = OverlayUI.TruncateToWidth(L.Source(label), OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, Math.Max(0f, labelW - OverlayTheme.S(8f)));
            OverlayUI.DrawTextMasked(g, shownLabel,
                OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(content.X, y), OverlayTheme.TextSecondary);
            // The value uses the remaining width to the right of the label column.
            string shownValue = OverlayUI.TruncateToWidth(value ?? string.Empty, OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, Math.Max(0f, content.Width - labelW));
            OverlayUI.DrawTextMasked(g, shownValue,
                OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(content.X + labelW, y), OverlayTheme.TextPrimary);
            // Every key/value pair moves the cursor down by a fixed S(18), whatever its font size.
            return y + OverlayTheme.S(18f);
        }

        // Zebra-striped line row in the detail card.
        private static float DrawHistoryLineRow(Graphics g, RectangleF content, float y, int index,
                                                string leftText, string rightText, Color rightColor)
        {
            // The row background starts S(2) above y so the text baseline sits inside the stripe.
            float rowH = OverlayTheme.S(20f);
            var rowRect = new RectangleF(content.X, y - OverlayTheme.S(2f), content.Width, rowH);
            // Backgrounds alternate by the index passed in, starting from RowEven at 0.
            Color bg = (index % 2 == 0) ? OverlayTheme.RowEven : OverlayTheme.RowOdd;
            OverlayUI.FillMasked(g, rowRect, bg);
            OverlayUI.FillMasked(g, new RectangleF(rowRect.X, rowRect.Bottom - 1f, rowRect.Width, 1f), OverlayTheme.HistoryRowDivider);

            string shownRight = rightText ?? string.Empty;
            // Right text is limited to 28% of the width and measured after truncation. The left
            // text then gets what remains minus S(20), which covers the S(6) insets on both sides
            // and a gap.
            shownRight = OverlayUI.TruncateToWidth(shownRight, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, content.Width * 0.28f));
            var rsz = Rage.Graphics.MeasureText(shownRight, OverlayTheme.FontUI, OverlayTheme.SizeSmall);

            string shownLeft = leftText ?? string.Empty;
            shownLeft = OverlayUI.TruncateToWidth(shownLeft, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                Math.Max(0f, content.Width - rsz.Width - OverlayTheme.S(20f)));
            OverlayUI.DrawTextMasked(g, shownLeft,
                OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(content.X + OverlayTheme.S(6f), y), OverlayTheme.TextPrimary);
            OverlayUI.DrawTextMasked(g, shownRight,
                OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(content.Right - rsz.Width - OverlayTheme.S(6f), y), rightColor);
            return y + rowH;
        }

        // ---------------------------------------------------------------------
        // iOS page — cards drawn with FillMasked, scrolled by _detailScroll.
        // ---------------------------------------------------------------------

        private void DrawIos(Graphics g, RectangleF b, PointF cursor)
        {
            // Hits are cleared at the start of each card-view frame so stale cards cannot be
            // tapped.
            _iosRowHits.Clear();
            RectangleF body = OverlayUI.DrawPageHeader(g, b, "History",
                $"{_entries.Count} record{(_entries.Count == 1 ? "" : "s")}");
            // With no records the method returns early, so _detailScroll keeps whatever sizes it
            // had before.
            if (_entries.Count == 0)
            {
                OverlayUI.DrawTextMasked(g, L.Source("No records on file yet."), OverlayTheme.FontUI,
                    OverlayTheme.SizeBody, new PointF(body.X + OverlayTheme.S(20f), body.Y + OverlayTheme.S(40f)),
                    OverlayTheme.TextMuted);
                return;
            }

            float margin = OverlayTheme.S(12f);
            float collapsedH = OverlayTheme.S(70f);
            float gap = OverlayTheme.S(8f);
            var viewport = new RectangleF(
                body.X + margin,
                body.Y + margin,
                body.Width - margin * 2f,
                Math.Max(0f, body.Bottom - body.Y - margin * 2f));
            // Cards are stacked from the viewport top minus the scroll offset. Each card's height
            // comes from IosHistoryCardHeight, so layout and drawing agree.
            float y = viewport.Y - _detailScroll.Offset;
            float contentH = 0f;
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                bool expanded = _selectedIndex == i;
                float cardH = IosHistoryCardHeight(entry, expanded);
                var row = new RectangleF(viewport.X, y, viewport.Width, cardH);
                // Only cards that overlap the viewport are drawn or given a hit area, but every
                // card still adds to the content height.
                if (row.Bottom > viewport.Y && row.Y < viewport.Bottom)
                {
                    DrawIosHistoryCard(g, row, viewport, entry, expanded);
                    // Only the top S(70) of a card, clipped to the viewport, toggles it. Clicks in
                    // the expanded details fall through.
                    var hit = RectangleF.Intersect(new RectangleF(row.X, row.Y, row.Width, collapsedH), viewport);
                    if (hit.Width > 0f && hit.Height > 0f)
                        _iosRowHits.Add((entry.Id, hit));
                }
                y += cardH + gap;
                contentH += cardH + gap;
            }

            // The trailing gap after the last card is left out. Example at scale 1: three
            // collapsed cards add 3 × 78 = 234, so the content height is 226.
            _detailScroll.ContentHeight = Math.Max(0f, contentH - gap);
            _detailScroll.ViewHeight = viewport.Height;
            // LineHeight equals one collapsed card plus its gap, so one wheel step moves by one
            // card.
            _detailScroll.LineHeight = collapsedH + gap;
            _detailScroll.Clamp();
        }

        private static float IosHistoryCardHeight(Entry entry, bool expanded)
        {
            // An expanded card adds S(74) for its fixed parts, S(22) per line or charge, and S(38)
            // when notes or a narrative exist. Example: three lines with notes at scale 1 give 70
            // + 74 + 66 + 38 = 248.
            float collapsed = OverlayTheme.S(70f);
            if (!expanded || entry == null) return collapsed;
            // Citation lines are counted when present; otherwise the arrest's charges are counted,
            // and 0 if neither exists.
            int detailRows = entry.Citation?.Lines?.Count ?? entry.Arrest?.Charges?.Count ?? 0;
            bool hasNotes = !string.IsNullOrWhiteSpace(entry.Citation?.Notes)
                         || !string.IsNullOrWhiteSpace(entry.Arrest?.Narrative);
            return collapsed + OverlayTheme.S(74f) + OverlayTheme.S(22f) * detailRows
                   + (hasNotes ? OverlayTheme.S(38f) : 0f);
        }

        private static void DrawIosHistoryCard(Graphics g, RectangleF row, RectangleF viewport,
                                              Entry entry, bool expanded)
        {
            // A rounded card is drawn only when it lies wholly inside the viewport. A partly
            // visible card gets a plain fill of its visible part so nothing draws outside the
            // viewport.
            if (FullyVisible(row, viewport))
                OverlayUI.DrawIosCard(g, row, OverlayTheme.IosCard, OverlayTheme.CornerCard);
            else
                OverlayUI.FillMasked(g, RectangleF.Intersect(row, viewport), OverlayTheme.IosCard);
            Color accent = entry.IsArrest ? OverlayTheme.IosSystemRed : OverlayTheme.IosSystemGreen;
            // The accent bar is S(4) wide and at most S(46) tall, shrinking with shorter rows.
            DrawClippedRect(g, new RectangleF(row.X + OverlayTheme.S(12f), row.Y + OverlayTheme.S(12f),
                OverlayTheme.S(4f), Math.Min(OverlayTheme.S(46f), row.Height - OverlayTheme.S(24f))), accent, viewport);

            float textX = row.X + OverlayTheme.S(24f);
            // Subject width leaves S(150) free so the date at the right edge does not overlap it.
            DrawTextVisible(g, OverlayUI.TruncateToWidth(entry.Subject ?? "(unknown)", OverlayTheme.FontTitle,
                OverlayTheme.SizeBody, Math.Max(0f, row.Width - OverlayTheme.S(150f))), OverlayTheme.FontTitle,
                OverlayTheme.SizeBody, textX, row.Y + OverlayTheme.S(10f), OverlayTheme.TextPrimary, viewport);
            DrawTextVisible(g, OverlayUI.TruncateToWidth(entry.Summary ?? "", OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, Math.Max(0f, row.Width - OverlayTheme.S(48f))), OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, textX, row.Y + OverlayTheme.S(30f), OverlayTheme.TextSecondary, viewport);
            string date = ClockService.Display(entry.AtWall, entry.At).ToLocalTime().ToString("yyyy-MM-dd");
            var dateSize = Rage.Graphics.MeasureText(date, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
            DrawTextVisible(g, date, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                row.Right - dateSize.Width - OverlayTheme.S(16f), row.Y + OverlayTheme.S(10f), OverlayTheme.TextMuted, viewport);

            if (!expanded) return;
            // Details start at the collapsed height, below the header area that OnClick treats as
            // the toggle target.
            float y = row.Y + OverlayTheme.S(70f);
            DrawClippedRect(g, new RectangleF(row.X + OverlayTheme.S(18f), y, row.Width - OverlayTheme.S(36f), 1f), OverlayTheme.IosSeparator, viewport);
            y += OverlayTheme.S(10f);
            if (entry.Citation != null)
            {
                y = DrawIosDetailLine(g, row, viewport, y, "Officer", entry.Citation.OfficerName ?? "-", OverlayTheme.TextSecondary);
                y = DrawIosDetailLine(g, row, viewport, y, "Location", entry.Citation.Location ?? "-", OverlayTheme.TextSecondary);
                // The section heading takes S(20) before the first line row.
                DrawTextVisible(g, L.Source("CITATION LINES"), OverlayTheme.FontUI, OverlayTheme.SizeSmall, textX, y, OverlayTheme.IosSystemGreen, viewport);
                y += OverlayTheme.S(20f);
                int rowIndex = 0;
                foreach (var line in entry.Citation.Lines)
                    y = DrawIosChargeRow(g, row, viewport, y, rowIndex++, line.ChargeCode + "  " + line.Description, pdComp.Data.CitationMetadata.FineLabel(line, true), OverlayTheme.TextPrimary);
                // The note line is placed S(6) below the last row. The height reserved for it
                // comes from IosHistoryCardHeight.
                if (!string.IsNullOrWhiteSpace(entry.Citation.Notes))
                    DrawTextVisible(g, OverlayUI.TruncateToWidth(entry.Citation.Notes, OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall, Math.Max(0f, row.Width - OverlayTheme.S(48f))), OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall, textX, y + OverlayTheme.S(6f), OverlayTheme.TextMuted, viewport);
            }
            else if (entry.Arrest != null)
            {
                y = DrawIosDetailLine(g, row, viewport, y, "Officer", entry.Arrest.OfficerName ?? "-", OverlayTheme.TextSecondary);
                y = DrawIosDetailLine(g, row, viewport, y, "Location", entry.Arrest.Location ?? "-", OverlayTheme.TextSecondary);
                DrawTextVisible(g, L.Source("CHARGES"), OverlayTheme.FontUI, OverlayTheme.SizeSmall, textX, y, OverlayTheme.IosSystemRed, viewport);
                y += OverlayTheme.S(20f);
                int rowIndex = 0;
                foreach (var c in entry.Arrest.Charges)
                {
                    int tier = pdComp.Data.ChargeMetadata.EffectiveTier(c);
                    // Same tier coloring as the desktop detail pane, except tier 4 and above uses
                    // the iOS red.
                    Color tierColor = tier >= 4 ? OverlayTheme.IosSystemRed
                                   : tier == 3 ? OverlayTheme.AccentLight
                                   : OverlayTheme.TextPrimary;
                    y = DrawIosChargeRow(g, row, viewport, y, rowIndex++, pdComp.Data.ChargeMetadata.DisplayChargeLine(c),
                                         ChargeTerms.PublicClassLabel(c), tierColor);
                }
                if (!string.IsNullOrWhiteSpace(entry.Arrest.Narrative))
                    DrawTextVisible(g, OverlayUI.TruncateToWidth(entry.Arrest.Narrative, OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall, Math.Max(0f, row.Width - OverlayTheme.S(48f))), OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall, textX, y + OverlayTheme.S(6f), OverlayTheme.TextMuted, viewport);
            }
        }

        private static float DrawIosDetailLine(Graphics g, RectangleF row, RectangleF viewport,
                                              float y, string label, string value, Color valueColor)
        {
            // Labels start at the card text column. Values start S(92) to their right and are
            // truncated to stop S(18) before the card edge.
            float textX = row.X + OverlayTheme.S(24f);
            float right = row.Right - OverlayTheme.S(18f);
            DrawTextVisible(g, L.Source(label), OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, textX, y, OverlayTheme.TextMuted, viewport);
            string shown = OverlayUI.TruncateToWidth(value, OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, Math.Max(0f, right - textX - OverlayTheme.S(92f)));
            DrawTextVisible(g, shown, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                textX + OverlayTheme.S(92f), y, valueColor, viewport);
            return y + OverlayTheme.S(18f);
        }

        private static float DrawIosChargeRow(Graphics g, RectangleF row, RectangleF viewport,
                                             float y, int index, string leftText, string rightText, Color rightColor)
        {
            float textX = row.X + OverlayTheme.S(24f);
            float rowRight = row.Right - OverlayTheme.S(18f);
            // The stripe runs from S(6) left of the text column to the right margin and is clipped
            // to the viewport.
            var rowRect = new RectangleF(textX - OverlayTheme.S(6f), y - OverlayTheme.S(2f),
                rowRight - textX + OverlayTheme.S(6f), OverlayTheme.S(20f));
            DrawClippedRect(g, rowRect, (index % 2 == 0) ? OverlayTheme.RowEven : OverlayTheme.RowOdd, viewport);
            string shownRight = OverlayUI.TruncateToWidth(rightText, OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, Math.Max(0f, row.Width * 0.28f));
            var rightSize = Rage.Graphics.MeasureText(shownRight, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
            // Left text gets the card width minus the measured right text and S(48) of margins.
            string shownLeft = OverlayUI.TruncateToWidth(leftText, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                Math.Max(0f, rowRight - row.X - rightSize.Width - OverlayTheme.S(48f)));
            DrawTextVisible(g, shownLeft, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                row.X + OverlayTheme.S(24f), y, OverlayTheme.TextPrimary, viewport);
            DrawTextVisible(g, shownRight, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                rowRight - rightSize.Width, y, rightColor, viewport);
            // Returns S(22) per row, the same per-row step used by IosHistoryCardHeight.
            return y + OverlayTheme.S(22f);
        }

        private static void DrawTextVisible(Graphics g, string text, string font, float size, float x, float y,
                                           Color color, RectangleF viewport)
        {
            // A line is drawn only if its whole height, from y to y + size, fits vertically in the
            // viewport. Partly visible lines are skipped, and horizontal bounds are not checked.
            if (y < viewport.Y || y + size > viewport.Bottom) return;
            OverlayUI.DrawTextMasked(g, text ?? string.Empty, font, size, new PointF(x, y), color);
        }

        private static bool IsPublicFelony(ArrestCharge charge)
        {
            // Wrapper so the check can be passed as a method group to Count in Refresh.
            return pdComp.Data.ChargeMetadata.IsPublicFelony(charge);
        }

        private static bool FullyVisible(RectangleF rect, RectangleF viewport)
        {
            // True only when all four edges lie within the viewport; touching an edge still counts
            // as inside.
            return rect.X >= viewport.X && rect.Right <= viewport.Right
                && rect.Y >= viewport.Y && rect.Bottom <= viewport.Bottom;
        }

        private static void DrawClippedRect(Graphics g, RectangleF rect, Color color, RectangleF viewport)
        {
            // RectangleF.Intersect returns an empty rectangle when the two do not overlap, and the
            // size check then skips the fill.
            RectangleF visible = RectangleF.Intersect(rect, viewport);
            if (visible.Width > 0f && visible.Height > 0f)
                OverlayUI.FillMasked(g, visible, color);
        }
    }
}
