/*
 * Shows the court cases held by the record store as a scrollable docket page in the overlay,
 * newest filing first. Only one case can be open at a time, and an open case shows its linked
 * citation or arrest details in stacked sections. Each Draw clears and rebuilds the clickable
 * areas: rows, section toggles, toolbar buttons and the clear button. OnClick tests the cursor
 * against the areas left by the last Draw, so a click always acts on the layout of the previous
 * frame. The case list is reloaded on enter, on the Refresh button, after clearing, and at most
 * once a second from OnTick. Every Draw* layout method has a *Height twin that replays the same
 * spacing without drawing, so the scroll range is known before the rows are drawn; a change to one
 * must be made in both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using pdComp.Config;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Localization;
using pdComp.Storage;

namespace pdComp.UI.Overlay.Pages
{
    /// <summary>
    /// A page object that keeps the case snapshot, the expansion state, the scroll position and
    /// last frame's hit areas between frames, and works in both the iOS and the Win2k overlay
    /// themes.
    /// </summary>
    internal class CourtDocketPage : IOverlayPage, IOverlayPointerDragPage
    {
        /// <summary>
        /// Supplies the cases, citations and arrest reports; linked records are looked up from it
        /// by id every time they are needed, not cached.
        /// </summary>
        private readonly RecordStore _store;
        private readonly PluginConfig _config;
        /// <summary>
        /// Snapshot sorted by FiledAt, newest first; Refresh replaces the whole list rather than
        /// editing it.
        /// </summary>
        private List<CourtCase> _cases = new List<CourtCase>();
        /// <summary>
        /// Filled during Draw only for headers that are fully inside the viewport, so a header cut
        /// off by scrolling cannot be clicked.
        /// </summary>
        private readonly List<(Guid, RectangleF)> _rowHits = new List<(Guid, RectangleF)>();
        /// <summary>
        /// Pairs each "additional items" toggle line with its section key; OnClick flips that key
        /// in _expandedDetailSections.
        /// </summary>
        private readonly List<(string, RectangleF)> _detailToggleHits = new List<(string, RectangleF)>();
        /// <summary>
        /// Holds keys in the form "&lt;case guid N&gt;:&lt;section&gt;", compared
        /// case-insensitively; entries survive Refresh and are only emptied by a confirmed clear.
        /// </summary>
        private readonly HashSet<string> _expandedDetailSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null when no case is open; setting it to a different id closes the previous case, since
        /// only one id is kept.
        /// </summary>
        private Guid? _expandedCaseId;
        private readonly ScrollState _scroll = new ScrollState();
        /// <summary>
        /// Replaced on every Win2k Draw; it keeps the previous frame's buttons while the iOS theme
        /// is active, but OnClick does not read it in that theme.
        /// </summary>
        private List<Win2kChrome.ToolbarHit> _toolbarHits = new List<Win2kChrome.ToolbarHit>();
        /// <summary>
        /// Set only by the iOS body; Win2k resets it to Empty, whose zero size makes Contains false
        /// for any point.
        /// </summary>
        private RectangleF _clearCasesHit = RectangleF.Empty;
        /// <summary>
        /// A clear needs two clicks: the first sets this flag and the time below, and a second
        /// click within three seconds performs the clear.
        /// </summary>
        private bool _clearCasesArmed;
        private DateTime _clearCasesArmedAt;
        /// <summary>
        /// Caps the wrapped lines of split rows and of the court note; the last kept line gets an
        /// ellipsis.
        /// </summary>
        private const int MaxWrappedDetailLines = 3;

        private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Starts at MinValue so the first due-check after construction reloads at once.
        /// </summary>
        private DateTime _nextRefreshAt = DateTime.MinValue;

        public string NavLabel => "COURT DOCKET";
        public string Title => "COURT DOCKET";

        public CourtDocketPage(RecordStore store, PluginConfig config)
        { _store = store; _config = config; }

        /// <summary>
        /// Scrolls back to the top and reloads, then pushes the next timed reload a full interval
        /// out so the first tick does not reload again.
        /// </summary>
        public void OnEnter()
        {
            _scroll.Offset = 0;
            Refresh();
            _nextRefreshAt = DateTime.UtcNow + RefreshInterval;
        }
        /// <summary>
        /// Called every tick, but it reloads only when the one-second interval has passed.
        /// </summary>
        public void OnTick() => RefreshIfDue();
        public void OnLeave() { }

        /// <summary>
        /// The tests run in a fixed order and the first match consumes the click: toolbar (Win2k
        /// only), iOS clear button, scrollbar, section toggles, then case rows.
        /// </summary>
        public void OnClick(PointF cursor)
        {
            if (!OverlayTheme.IsIos)
            {
                // Only enabled buttons respond. Clear Cases is disabled when the list is empty,
                // and Filter and Print are always created disabled, so they do nothing.
                foreach (var hit in _toolbarHits)
                {
                    if (!hit.Enabled || !hit.Bounds.Contains(cursor)) continue;
                    // Labels are matched against the exact strings passed to DrawToolbar in Draw,
                    // so renaming a button there breaks this dispatch.
                    if (hit.Label == "Refresh") { Refresh(); return; }
                    if (hit.Label == "Clear Cases") { HandleClearCasesClick(); return; }
                }
            }

            // Never true in the Win2k theme, because DrawDocketBody leaves this rectangle Empty
            // there.
            if (_clearCasesHit.Contains(cursor))
            {
                HandleClearCasesClick();
                return;
            }
            if (_scroll.HandleScrollbarClick(cursor)) return;
            // A toggle hit only adds or removes the key; the next Draw recomputes the case height
            // from it, and the scroll range follows.
            foreach (var (sectionKey, r) in _detailToggleHits)
            {
                if (!r.Contains(cursor)) continue;
                if (_expandedDetailSections.Contains(sectionKey))
                    _expandedDetailSections.Remove(sectionKey);
                else
                    _expandedDetailSections.Add(sectionKey);
                return;
            }
            foreach (var (id, r) in _rowHits)
            {
                if (r.Contains(cursor))
                {
                    // Clicking the open row closes it, and clicking any other row opens that case
                    // instead.
                    bool expanding = _expandedCaseId != id;
                    _expandedCaseId = expanding ? id : (Guid?)null;
                    if (expanding)
                    {
                        // The lookup can return null if the list changed after the frame;
                        // ChargeDisplayCount returns 0 for null, so SectionKey is never reached
                        // with null.
                        var expandedCase = _cases.FirstOrDefault(c => c.Id == id);
                        // A case with more than three charge lines opens with its charges section
                        // already expanded; with 5 dispositions the "charges" key is added, and
                        // all 5 show at once.
                        if (ChargeDisplayCount(expandedCase) > 3)
                            _expandedDetailSections.Add(SectionKey(expandedCase, "charges"));
                        // Moves the view up by 16 scaled units when a case opens, stopping at
                        // zero; the next Draw clamps the offset against the new content height.
                        _scroll.Offset = Math.Max(0f, _scroll.Offset - OverlayTheme.S(16f));
                    }
                    return;
                }
            }
        }

        public void OnScroll(int delta) => _scroll.ScrollLines(delta);
        /// <summary>
        /// Thumb dragging only starts in non-iOS themes; the continue and end calls go straight to
        /// the scroll state.
        /// </summary>
        public bool TryBeginPointerDrag(PointF cursor) => !OverlayTheme.IsIos && _scroll.TryBeginThumbDrag(cursor);
        public void ContinuePointerDrag(PointF cursor) => _scroll.DragThumb(cursor);
        public void EndPointerDrag() => _scroll.EndThumbDrag();

        /// <summary>
        /// Any exception is swallowed. If it happens before the assignment, the previous list,
        /// expansion and scroll stay as they were.
        /// </summary>
        private void Refresh()
        {
            try
            {
                _cases = _store.Cases
                    .OrderByDescending(c => c.FiledAt)
                    .ToList();
                // Closes the open case if it is no longer in the store, so the stale id adds no
                // detail height.
                if (_expandedCaseId.HasValue
                    && !_cases.Any(c => c.Id == _expandedCaseId.Value))
                    _expandedCaseId = null;
                // Clamps against the content height measured by the last Draw; the next Draw
                // measures and clamps again.
                _scroll.Clamp();
            }
            catch { }
        }

        /// <summary>
        /// The next deadline is counted from this check, not from the previous deadline, so slow
        /// ticks do not cause catch-up reloads.
        /// </summary>
        private void RefreshIfDue()
        {
            var now = DateTime.UtcNow;
            if (now < _nextRefreshAt) return;
            Refresh();
            _nextRefreshAt = now + RefreshInterval;
        }

        /// <summary>
        /// Hit lists are emptied first so nothing from a previous layout can be clicked. The iOS
        /// theme draws the body over the whole bounds; Win2k first draws its chrome and then draws
        /// the body inside a sunken frame.
        /// </summary>
        public void Draw(Rage.Graphics g, RectangleF b, PointF cursor)
        {
            _rowHits.Clear();
            _detailToggleHits.Clear();

            if (OverlayTheme.IsIos)
            {
                DrawDocketBody(g, b, cursor);
                return;
            }

            RectangleF menu = new RectangleF(b.X, b.Y, b.Width, OverlayTheme.S(20f));
            Win2kChrome.DrawMenuBar(g, menu, new[] { "File", "View", "Tools", "Help" }, cursor);

            RectangleF toolbar = new RectangleF(b.X, menu.Bottom, b.Width, OverlayTheme.S(34f));
            // The Clear Cases enabled state comes from the list size at draw time, and the
            // returned hits feed the next OnClick.
            _toolbarHits = Win2kChrome.DrawToolbar(g, toolbar, new[]
            {
                ToolbarButton.Of("Refresh", ToolbarIcon.Refresh, true),
                ToolbarButton.Sep,
                ToolbarButton.Of("Clear Cases", ToolbarIcon.Trash, _cases.Count > 0),
                ToolbarButton.Sep,
                ToolbarButton.Of("Filter", ToolbarIcon.Filter, false),
                ToolbarButton.Of("Print", ToolbarIcon.Print, false),
            }, cursor);

            // Every status other than Closed counts as pending, so the two totals always add up to
            // the case count.
            int pendingCases = _cases.Count(c => c.Status != CaseStatus.Closed);
            int closedCases = _cases.Count(c => c.Status == CaseStatus.Closed);
            float statusH = OverlayTheme.S(22f);
            RectangleF status = new RectangleF(b.X, b.Bottom - statusH, b.Width, statusH);
            Win2kChrome.DrawStatusBar(g, status, new[]
            {
                $"{_cases.Count} case{(_cases.Count == 1 ? "" : "s")}",
                $"Pending: {pendingCases}   Closed: {closedCases}",
                _clearCasesArmed ? "Click again to confirm clear" : ClockService.Now(_config).ToString("HH:mm:ss")
            });

            // The body area sits 6 scaled units inside the space between the toolbar bottom and
            // the status bar top; the frame returns the clip rectangle that the body draws into.
            float inset = OverlayTheme.S(6f);
            RectangleF inner = new RectangleF(b.X + inset, toolbar.Bottom + inset,
                b.Width - inset * 2, status.Y - toolbar.Bottom - inset * 2);
            RectangleF clip = Win2kChrome.DrawSunkenFrame(g, inner, OverlayTheme.FieldBg);
            DrawDocketBody(g, clip, cursor);
        }

        /// <summary>
        /// Lays out an optional iOS header, the stats tiles, then the rows, each followed by its
        /// details when open. Scroll measurements are set before any row is drawn, so the offset is
        /// clamped against this frame's content.
        /// </summary>
        private void DrawDocketBody(Rage.Graphics g, RectangleF b, PointF cursor)
        {
            float pad = OverlayTheme.S(14f);
            if (OverlayTheme.IsIos)
            {
                OverlayUI.DrawTextMasked(g, L.Format("court.docket_count", "DOCKET ({0})", _cases.Count),
                    OverlayTheme.FontUI, OverlayTheme.SizeSubheading,
                    new PointF(b.X + pad, b.Y + pad), OverlayTheme.AccentLight);
                // The button is 190 by 34 scaled units at the top right, raised 4 units so it
                // lines up with the heading text.
                _clearCasesHit = new RectangleF(b.Right - pad - OverlayTheme.S(190f),
                    b.Y + pad - OverlayTheme.S(4f), OverlayTheme.S(190f), OverlayTheme.S(34f));
                DrawClearCasesButton(g, _clearCasesHit, cursor);
            }
            else
            {
                _clearCasesHit = RectangleF.Empty;
            }

            // iOS leaves room for the heading and clear button; Win2k starts just inside the
            // frame.
            float y = OverlayTheme.IsIos ? b.Y + pad + OverlayTheme.S(36f) : b.Y + OverlayTheme.S(6f);
            if (OverlayTheme.IsIos)
            {
                OverlayUI.FillMasked(g, new RectangleF(b.X + pad, y, b.Width - 2f * pad, 1f), OverlayTheme.DividerLine);
                y += OverlayTheme.S(12f);
            }

            // With no cases, only a placeholder is drawn and the content height is set to zero, so
            // the scrollbar shows no overflow.
            if (_cases.Count == 0)
            {
                OverlayUI.DrawTextMasked(g, L.Source("(no cases)"), OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(b.X + pad, y + OverlayTheme.S(8f)), OverlayTheme.TextMuted);
                _scroll.ContentHeight = 0;
                _scroll.ViewHeight = Math.Max(0, b.Bottom - y - pad);
                return;
            }

            var now = DateTime.UtcNow;
            // Each header row is 74 scaled units tall with 6 between rows; 24 units on the right
            // are kept free for the scrollbar.
            float rowH = OverlayTheme.S(74f);
            float gap = OverlayTheme.S(6f);
            float scrollW = OverlayTheme.S(24f);
            RectangleF statsBand = new RectangleF(b.X + pad, y, b.Width - pad - scrollW, OverlayTheme.S(40f));
            DrawDocketStats(g, statsBand, cursor);
            y = statsBand.Bottom + OverlayTheme.S(8f);
            RectangleF viewport = new RectangleF(b.X + pad, y, b.Width - pad - scrollW,
                Math.Max(0f, b.Bottom - pad - y));
            // The wheel step is 34 units. The content height is measured with the viewport width
            // so that wrapped lines measure the same as when drawn.
            _scroll.ViewHeight = viewport.Height;
            _scroll.LineHeight = OverlayTheme.S(34f);
            _scroll.ContentHeight = ComputeContentHeight(rowH, gap, viewport.Width);
            _scroll.Clamp();
            // Rows start above the viewport by the scroll offset; rows pushed above or below it
            // are skipped by the visibility checks.
            float cursorY = viewport.Y - _scroll.Offset;

            for (int i = 0; i < _cases.Count; i++)
            {
                var c = _cases[i];
                bool expanded = _expandedCaseId == c.Id;
                // Uses the same DetailHeight as ComputeContentHeight, so the drawn rows and the
                // scroll range agree.
                float detailH = expanded ? DetailHeight(c, viewport.Width) : 0;
                float totalH = rowH + detailH;
                RectangleF full = new RectangleF(viewport.X, cursorY, viewport.Width, totalH);

                RectangleF rowRect = new RectangleF(full.X, full.Y, full.Width, rowH);
                // A header is drawn, and made clickable, only when it lies fully inside the
                // viewport; the detail area below is clipped line by line instead.
                if (FullyVisible(rowRect, viewport))
                {
                    DrawCaseHeader(g, rowRect, cursor, c, now, expanded, viewport);
                    _rowHits.Add((c.Id, rowRect));
                }

                if (expanded)
                    DrawCaseDetails(g, new RectangleF(full.X, rowRect.Bottom, full.Width, detailH), c, viewport);

                // The position advances even for rows that were not drawn, so the rows below keep
                // their place.
                cursorY += totalH + gap;
            }

            RectangleF scrollbar = new RectangleF(b.Right - pad - OverlayTheme.S(14f), viewport.Y,
                OverlayTheme.S(16f), viewport.Height);
            // Win2k gets a full interactive scrollbar; other themes get a thin indicator that
            // cannot be clicked.
            if (OverlayTheme.IsWin2k) Win2kChrome.DrawScrollbar(g, scrollbar, _scroll, cursor);
            else DrawScrollIndicator(g, b);
        }

        /// <summary>
        /// Arming and confirming share this method. A click at 0 s arms; a click at 2 s clears; a
        /// click at 4 s finds the arm expired (more than 3 s) and arms again instead of clearing.
        /// </summary>
        private void HandleClearCasesClick()
        {
            if (!_clearCasesArmed || (DateTime.UtcNow - _clearCasesArmedAt).TotalSeconds > 3.0)
            {
                _clearCasesArmed = true;
                _clearCasesArmedAt = DateTime.UtcNow;
                return;
            }

            _clearCasesArmed = false;
            // The store returns how many cases were removed; that count is shown in the game
            // notification below.
            int removed = _store.ClearCourtCases();
            // Expansion, section toggles and scroll are reset before reloading, so no state from
            // the removed cases carries over.
            _expandedCaseId = null;
            _expandedDetailSections.Clear();
            _scroll.Offset = 0;
            Refresh();
            Rage.Game.DisplayNotification($"~b~pdComp:~s~ cleared {removed} court case(s). Reports remain in History.");
        }

        /// <summary>
        /// Called only from the iOS body. It expires an arm older than three seconds at draw time,
        /// so the button label changes back without a click.
        /// </summary>
        private void DrawClearCasesButton(Rage.Graphics g, RectangleF r, PointF cursor)
        {
            if (_clearCasesArmed && (DateTime.UtcNow - _clearCasesArmedAt).TotalSeconds > 3.0)
                _clearCasesArmed = false;
            OverlayUI.DrawButton(g, r, _clearCasesArmed ? "CONFIRM CLEAR" : "CLEAR CASES",
                cursor, _clearCasesArmed ? OverlayTheme.Danger : OverlayTheme.Warning);
        }

        /// <summary>
        /// Draws four equal tiles with three gaps between them; with width 400 and gap 6, each tile
        /// is (400 - 18) / 4 = 95.5 wide.
        /// </summary>
        private void DrawDocketStats(Rage.Graphics g, RectangleF r, PointF cursor)
        {
            int pending = _cases.Count(c => c.Status != CaseStatus.Closed);
            int closed = _cases.Count(c => c.Status == CaseStatus.Closed);
            int warrants = _cases.Count(c => c.BenchWarrantIssued);
            int appeals = _cases.Count(c => c.AppealFiled);
            float gap = OverlayTheme.S(6f);
            float w = (r.Width - gap * 3f) / 4f;
            DrawMetricTile(g, new RectangleF(r.X, r.Y, w, r.Height), cursor,
                "TOTAL", _cases.Count.ToString(), OverlayTheme.AccentLight);
            DrawMetricTile(g, new RectangleF(r.X + (w + gap), r.Y, w, r.Height), cursor,
                "PENDING", pending.ToString(), OverlayTheme.Warning);
            DrawMetricTile(g, new RectangleF(r.X + (w + gap) * 2, r.Y, w, r.Height), cursor,
                "CLOSED", closed.ToString(), OverlayTheme.Success);
            // The fourth tile shows bench warrants when there are any, and appeals otherwise, with
            // a colour that matches the count shown.
            DrawMetricTile(g, new RectangleF(r.X + (w + gap) * 3, r.Y, w, r.Height), cursor,
                warrants > 0 ? "WARRANTS" : "APPEALS",
                (warrants > 0 ? warrants : appeals).ToString(),
                warrants > 0 ? OverlayTheme.Danger : OverlayTheme.AccentBlue);
        }

        private static void DrawMetricTile(Rage.Graphics g, RectangleF r, PointF cursor,
            string label, string value, Color accent)
        {
            // The tile is highlighted while the cursor is over it.
            Win2kChrome.DrawStatWell(g, r, label, value, accent, r.Contains(cursor));
        }
        /// <summary>
        /// The left column shows the subject, the type and filing time, and the charge summary; the
        /// right column shows the status, the hearing time or sentence, and the charge count. The
        /// row is coloured by status.
        /// </summary>
        private void DrawCaseHeader(Rage.Graphics g, RectangleF row, PointF cursor, CourtCase c,
            DateTime now, bool expanded, RectangleF viewport)
        {
            Color bg = row.Contains(cursor) ? OverlayTheme.CardBgHover : OverlayTheme.FieldBg;
            OverlayUI.FillMasked(g, row, bg);
            OverlayUI.FillMasked(g, new RectangleF(row.X, row.Y, OverlayTheme.S(3f), row.Height),
                AccentForStatus(c.Status));
            OverlayUI.FillMasked(g, new RectangleF(row.X, row.Bottom - 1, row.Width, 1), OverlayTheme.DividerLine);

            string marker = expanded ? "-" : "+";
            OverlayUI.DrawTextMasked(g, marker, "Consolas", OverlayTheme.SizeSubheading,
                new PointF(row.X + OverlayTheme.S(14f), row.Y + OverlayTheme.S(8f)), OverlayTheme.AccentLight);

            float contentX = row.X + OverlayTheme.S(42f);
            // Closed cases show their outcome name in upper case; open cases show a countdown or
            // state from FormatStatus.
            string status = c.Status == CaseStatus.Closed ? c.Outcome.ToString().ToUpperInvariant() : FormatStatus(c, now);
            Color statusCol = c.Status == CaseStatus.Closed ? ColorForOutcome(c.Outcome) : AccentForStatus(c.Status);
            SizeF statusSize = Rage.Graphics.MeasureText(status, OverlayTheme.FontUI, OverlayTheme.SizeBody);
            // Left-column text stops 10 units before the status text, but never ends less than 120
            // units after contentX. With row.Right 500, status width 80, contentX 42 and scale 1:
            // rightLimit 406, subjectWidth 396, truncation width 354.
            float rightLimit = row.Right - statusSize.Width - OverlayTheme.S(14f);
            float subjectWidth = Math.Max(contentX + OverlayTheme.S(120f), rightLimit - OverlayTheme.S(10f));
            string subject = OverlayUI.TruncateToWidth(c.SubjectFullName ?? "(unknown)", OverlayTheme.FontUI,
                OverlayTheme.SizeBody, subjectWidth - contentX);
            OverlayUI.DrawTextMasked(g, subject, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                new PointF(contentX, row.Y + OverlayTheme.S(8f)), OverlayTheme.TextPrimary);

            // The filing time is the wall-clock display time from FiledWall, converted to local
            // time.
            string typeLabel = $"{CaseType(c)}  |  Filed {FiledWall(c).ToLocalTime():yyyy-MM-dd HH:mm}";
            typeLabel = OverlayUI.TruncateToWidth(typeLabel, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                subjectWidth - contentX);
            OverlayUI.DrawTextMasked(g, typeLabel, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(contentX, row.Y + OverlayTheme.S(30f)), OverlayTheme.TextMuted);

            string summary = CasePrimarySummary(c);
            summary = OverlayUI.TruncateToWidth(summary, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                subjectWidth - contentX);
            OverlayUI.DrawTextMasked(g, summary, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(contentX, row.Y + OverlayTheme.S(51f)), OverlayTheme.TextSecondary);

            int chargeCount = ChargeDisplayCount(c);
            // The count badge appears only above three lines, matching the limit at which OnClick
            // opens the charges section.
            if (chargeCount > 3)
            {
                string countLabel = IsSectionExpanded(c, "charges")
                    ? $"{chargeCount} CHARGES SHOWN"
                    : $"{chargeCount} CHARGES";
                // The badge is limited to 30 % of the row width and right-aligned at the bottom of
                // the row.
                countLabel = OverlayUI.TruncateToWidth(countLabel, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    Math.Max(0f, row.Width * 0.30f));
                SizeF countSize = Rage.Graphics.MeasureText(countLabel, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                OverlayUI.DrawTextMasked(g, countLabel, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(row.Right - countSize.Width - OverlayTheme.S(14f), row.Y + OverlayTheme.S(58f)),
                    OverlayTheme.AccentBlue);
            }

            float statusLabelX = row.Right - statusSize.Width - OverlayTheme.S(14f);
            OverlayUI.DrawTextMasked(g, status, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                new PointF(statusLabelX, row.Y + OverlayTheme.S(12f)), statusCol);
            // Open cases show their hearing time and closed cases their sentence; an empty result
            // draws nothing.
            string hearing = c.Status != CaseStatus.Closed ? HearingLine(c) : (c.Sentence ?? "");
            if (!string.IsNullOrWhiteSpace(hearing))
            {
                hearing = OverlayUI.TruncateToWidth(hearing, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    Math.Max(0f, row.Width * 0.38f));
                SizeF hs = Rage.Graphics.MeasureText(hearing, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                OverlayUI.DrawTextMasked(g, hearing, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(row.Right - hs.Width - OverlayTheme.S(14f), row.Y + OverlayTheme.S(40f)),
                    OverlayTheme.TextSecondary);
            }
        }

        /// <summary>
        /// The strip at the top of an open case. Every fill and line is clipped to the viewport,
        /// because this panel can be partly scrolled out.
        /// </summary>
        private void DrawCaseSummaryPanel(Rage.Graphics g, RectangleF r, CourtCase c,
            Citation citation, ArrestReport arrest, RectangleF viewport)
        {
            DrawRectClipped(g, r, OverlayTheme.FieldBg, viewport);
            DrawRectClipped(g, new RectangleF(r.X, r.Y, OverlayTheme.S(4f), r.Height),
                AccentForStatus(c.Status), viewport);

            float pad = OverlayTheme.S(10f);
            string status = c.Status == CaseStatus.Closed ? c.Outcome.ToString().ToUpperInvariant() : FormatStatus(c, DateTime.UtcNow);
            Color statusCol = c.Status == CaseStatus.Closed ? ColorForOutcome(c.Outcome) : AccentForStatus(c.Status);
            SizeF statusSize = Rage.Graphics.MeasureText(status, OverlayTheme.FontUI, OverlayTheme.SizeBody);
            float statusX = r.Right - statusSize.Width - pad;
            // The headline and officer line end 12 units before the status text, but the left area
            // is never narrower than 160 units.
            float leftLimit = Math.Max(r.X + OverlayTheme.S(160f), statusX - OverlayTheme.S(12f));
            string headline = CaseType(c) + " CASE  " + ShortId(c.Id);
            headline = OverlayUI.TruncateToWidth(headline, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                Math.Max(0f, leftLimit - r.X - pad));
            DrawTextLine(g, headline, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                r.X + pad, r.Y + OverlayTheme.S(7f), OverlayTheme.TextPrimary, viewport);
            DrawTextLine(g, status, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                statusX, r.Y + OverlayTheme.S(7f), statusCol, viewport);

            // Example: two lines read "Unknown  |  2 lines" when no officer name is found.
            string sub = $"{OfficerName(citation, arrest)}  |  {ChargeDisplayCount(c)} line{(ChargeDisplayCount(c) == 1 ? "" : "s")}";
            sub = OverlayUI.TruncateToWidth(sub, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                Math.Max(0f, leftLimit - r.X - pad));
            DrawTextLine(g, sub, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                r.X + pad, r.Y + OverlayTheme.S(28f), OverlayTheme.TextMuted, viewport);

            // The right-hand disposition shows the sentence or a placeholder for closed cases and
            // the hearing line for open ones; it is limited to 36 % of the panel width.
            string disposition = c.Status == CaseStatus.Closed
                ? (string.IsNullOrWhiteSpace(c.Sentence) ? "No sentence entered" : c.Sentence)
                : HearingLine(c);
            disposition = OverlayUI.TruncateToWidth(disposition, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                Math.Max(0f, r.Width * 0.36f));
            SizeF dispSize = Rage.Graphics.MeasureText(disposition, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
            DrawTextLine(g, disposition, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                r.Right - pad - dispSize.Width, r.Y + OverlayTheme.S(29f), OverlayTheme.TextSecondary, viewport);
        }

        /// <summary>
        /// Draws the sections in a fixed order, each advancing y. DetailHeight adds the same fixed
        /// gaps in the same order; any spacing or section change here must also be made there, or
        /// the scroll range will be wrong.
        /// </summary>
        private void DrawCaseDetails(Rage.Graphics g, RectangleF r, CourtCase c, RectangleF viewport)
        {
            DrawRectClipped(g, r, OverlayTheme.CardBg, viewport);
            DrawRectClipped(g, new RectangleF(r.X, r.Y, r.Width, 1), OverlayTheme.DividerLine, viewport);
            float pad = OverlayTheme.S(14f);
            float y = r.Y + OverlayTheme.S(10f);
            // x2 is the start of the right-hand column in the wide grid, half-way across the
            // detail area.
            float x1 = r.X + pad;
            float x2 = r.X + r.Width * 0.5f;
            float kvH = OverlayTheme.S(18f);
            // Both links are looked up once here and passed to the sub-sections so they all see
            // the same records.
            var citation = LinkedCitation(c);
            var arrest = LinkedArrest(c);

            RectangleF summary = new RectangleF(x1, y, r.Width - pad * 2f, OverlayTheme.S(48f));
            DrawCaseSummaryPanel(g, summary, c, citation, arrest, viewport);
            y = summary.Bottom + OverlayTheme.S(12f);

            // Below 560 scaled units, the two key/value blocks are stacked, 98 units each; wider
            // areas put them side by side at 104 units. This matches DetailGridHeight (196 or
            // 104).
            if (UseCompactDetailGrid(r.Width))
            {
                DrawSection(g, x1, y, "CASE FILE", viewport);
                DrawKV(g, x1, r.Right - pad, y + kvH, "Case #", ShortId(c.Id), viewport);
                DrawKV(g, x1, r.Right - pad, y + kvH * 2f, "Filed", FiledWall(c).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), viewport);
                var hearingWall = HearingWall(c);
                // The hearing is shown shifted to the same wall-clock base as the filing time;
                // "Not scheduled" appears when no hearing is set.
                DrawKV(g, x1, r.Right - pad, y + kvH * 3f, "Hearing", hearingWall.HasValue ? hearingWall.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "Not scheduled", viewport);
                DrawKV(g, x1, r.Right - pad, y + kvH * 4f, "Court", string.IsNullOrWhiteSpace(c.Courtroom) ? "Unassigned" : c.Courtroom, viewport);
                y += OverlayTheme.S(98f);

                DrawSection(g, x1, y, "COURTROOM", viewport);
                DrawKV(g, x1, r.Right - pad, y + kvH, "Judge", PersonnelLabel(c.JudgeName, c.JudgeStyle), viewport);
                DrawKV(g, x1, r.Right - pad, y + kvH * 2f, "Prosecutor", PersonnelLabel(c.ProsecutorName, c.ProsecutorStyle), viewport);
                DrawKV(g, x1, r.Right - pad, y + kvH * 3f, "Defense", PersonnelLabel(c.DefenseCounsel, c.DefenseCounselStyle), viewport);
                DrawKV(g, x1, r.Right - pad, y + kvH * 4f, "Prior record", FriendlyPriorRecord(c.RepeatOffenderSummary), viewport);
                y += OverlayTheme.S(98f);
            }
            else
            {
                DrawSection(g, x1, y, "CASE FILE", viewport);
                DrawKV(g, x1, x2 - OverlayTheme.S(12f), y + kvH, "Case #", ShortId(c.Id), viewport);
                DrawKV(g, x1, x2 - OverlayTheme.S(12f), y + kvH * 2, "Filed", FiledWall(c).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), viewport);
                var hearingWall = HearingWall(c);
                DrawKV(g, x1, x2 - OverlayTheme.S(12f), y + kvH * 3, "Hearing", hearingWall.HasValue ? hearingWall.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "Not scheduled", viewport);
                DrawKV(g, x1, x2 - OverlayTheme.S(12f), y + kvH * 4, "Court", string.IsNullOrWhiteSpace(c.Courtroom) ? "Unassigned" : c.Courtroom, viewport);

                DrawSection(g, x2, y, "COURTROOM", viewport);
                DrawKV(g, x2, r.Right - pad, y + kvH, "Judge", PersonnelLabel(c.JudgeName, c.JudgeStyle), viewport);
                DrawKV(g, x2, r.Right - pad, y + kvH * 2, "Prosecutor", PersonnelLabel(c.ProsecutorName, c.ProsecutorStyle), viewport);
                DrawKV(g, x2, r.Right - pad, y + kvH * 3, "Defense", PersonnelLabel(c.DefenseCounsel, c.DefenseCounselStyle), viewport);
                DrawKV(g, x2, r.Right - pad, y + kvH * 4, "Prior record", FriendlyPriorRecord(c.RepeatOffenderSummary), viewport);

                y += OverlayTheme.S(104f);
            }
            // The outcome shows PENDING while it is Unknown; the sentence shows "Pending" while
            // blank.
            DrawSection(g, x1, y, "DISPOSITION", viewport);
            y += OverlayTheme.S(20f);
            // The right edge is 14 units inside the area, the same width (width minus 28) that
            // DetailHeight uses.
            y = DrawWrappedSplitLine(g, x1, r.Right - OverlayTheme.S(14f), y, "Case outcome",
                c.Outcome == CaseOutcome.Unknown ? "PENDING" : c.Outcome.ToString().ToUpperInvariant(),
                ColorForOutcome(c.Outcome), viewport);
            y = DrawWrappedSplitLine(g, x1, r.Right - OverlayTheme.S(14f), y, "Sentence",
                string.IsNullOrWhiteSpace(c.Sentence) ? "Pending" : c.Sentence, OverlayTheme.TextSecondary, viewport);

            y += OverlayTheme.S(6f);
            DrawSection(g, x1, y, "RESULTS BY CHARGE", viewport);
            y += OverlayTheme.S(20f);
            y = DrawChargeLines(g, r, y, c, citation, arrest, viewport);

            // Shown only when at least one charge disposition carries factor text, and limited to
            // two lines.
            string courtReviewSummary = CourtReviewSummary(c);
            if (!string.IsNullOrWhiteSpace(courtReviewSummary))
            {
                y += OverlayTheme.S(6f);
                DrawSection(g, x1, y, "COURT REVIEW", viewport);
                y += OverlayTheme.S(20f);
                y = DrawWrappedTextBlock(g, courtReviewSummary, x1, r.Right - pad, y, OverlayTheme.TextSecondary,
                    viewport, 2);
            }

            // Only arrests carry evidence, so citation cases never show this section.
            if (arrest?.Evidence != null && arrest.Evidence.Count > 0)
            {
                y += OverlayTheme.S(6f);
                DrawSection(g, x1, y, "EVIDENCE", viewport);
                y += OverlayTheme.S(20f);
                y = DrawEvidenceLines(g, r, y, c, arrest, viewport);
            }

            if (HasPostDispositionFlags(c))
            {
                y += OverlayTheme.S(6f);
                DrawSection(g, x1, y, "POST-DISPOSITION", viewport);
                y += OverlayTheme.S(20f);
                y = DrawPostDispositionLines(g, r, y, c, viewport);
            }

            if (c.Timeline != null && c.Timeline.Count > 0)
            {
                y += OverlayTheme.S(6f);
                DrawSection(g, x1, y, "TIMELINE", viewport);
                y += OverlayTheme.S(20f);
                y = DrawTimelineLines(g, r, y, c, viewport);
            }

            y += OverlayTheme.S(6f);
            DrawSection(g, x1, y, "COURT NOTE", viewport);
            y += OverlayTheme.S(22f);
            // The note is the last section, so its returned y is not needed.
            DrawWrappedTextBlock(g, BuildCourtNote(c, citation, arrest), x1, r.Right - pad, y,
                OverlayTheme.TextSecondary, viewport, maxLines: MaxWrappedDetailLines);
        }

        /// <summary>
        /// Uses the first source that applies: the case's own charge dispositions, then the
        /// citation lines, then the arrest charges, then a placeholder. Each list shows three
        /// entries unless its "charges" section is open. ChargeLinesHeight follows the same order.
        /// </summary>
        private float DrawChargeLines(Rage.Graphics g, RectangleF r, float y, CourtCase c,
            Citation citation, ArrestReport arrest, RectangleF viewport)
        {
            float x = r.X + OverlayTheme.S(14f);
            float right = r.Right - OverlayTheme.S(14f);
            float h = OverlayTheme.S(17f);
            int shown = 0;
            bool expanded = IsSectionExpanded(c, "charges");

            // An empty disposition list falls through to the linked records, so court results
            // replace the filed charges once they exist.
            if (c.ChargeDispositions != null && c.ChargeDispositions.Count > 0)
            {
                int limit = expanded ? c.ChargeDispositions.Count : Math.Min(3, c.ChargeDispositions.Count);
                foreach (var d in c.ChargeDispositions.Take(limit))
                {
                    string codeLine = d.ChargeCode + "  " + d.Description;
                    if (!string.IsNullOrWhiteSpace(d.EnhancementSummary))
                        codeLine += "  + " + d.EnhancementSummary;
                    string result = d.Outcome == CaseOutcome.Unknown ? "PENDING" : d.Outcome.ToString().ToUpperInvariant();
                    // The right side shows "RESULT / class" when a class label exists, otherwise
                    // just the result.
                    string tierLabel = ChargeTerms.PublicClassLabel(d.Tier, d.Severity, d.LegalClass, false);
                    string rightText = string.IsNullOrWhiteSpace(tierLabel) ? result : result + " / " + tierLabel;
                    y = DrawWrappedSplitLine(g, x, right, y, codeLine, rightText, ColorForOutcome(d.Outcome), viewport);
                    y = DrawDispositionNote(g, x, right, y, d, viewport);
                    shown++;
                }

                return DrawAdditionalToggle(g, c, "charges", x, right, y, c.ChargeDispositions.Count, shown,
                    "charge", viewport);
            }

            // A citation with a non-null but empty line list still takes this branch, so the
            // arrest charges are not consulted for it.
            if (citation?.Lines != null)
            {
                int limit = expanded ? citation.Lines.Count : Math.Min(3, citation.Lines.Count);
                foreach (var line in citation.Lines.Take(limit))
                {
                    string label = line.ChargeCode + "  " + line.Description;
                    string fine = CitationMetadata.FineLabel(line, true);
                    y = DrawWrappedSplitLine(g, x, right, y, label, fine, OverlayTheme.AccentBlue, viewport);
                    shown++;
                }

                return DrawAdditionalToggle(g, c, "charges", x, right, y, citation.Lines.Count, shown,
                    "citation line", viewport);
            }

            if (arrest?.Charges != null)
            {
                int limit = expanded ? arrest.Charges.Count : Math.Min(3, arrest.Charges.Count);
                foreach (var ch in arrest.Charges.Take(limit))
                {
                    string label = ChargeMetadata.DisplayChargeLine(ch);
                    string detail = ChargeMetadata.DetailSummary(ch);
                    if (!string.IsNullOrWhiteSpace(detail)) label += "  + " + detail;
                    // The line colour follows the charge's effective tier through TierColor.
                    int effectiveTier = ChargeMetadata.EffectiveTier(ch);
                    y = DrawWrappedSplitLine(g, x, right, y, label,
                        ChargeTerms.PublicClassLabel(ch), TierColor(effectiveTier), viewport);
                    shown++;
                }

                return DrawAdditionalToggle(g, c, "charges", x, right, y, arrest.Charges.Count, shown,
                    "charge", viewport);
            }

            // Same 17-unit height that ChargeLinesHeight returns for this case.
            DrawMuted(g, x, y, "(source record unavailable)", viewport);
            return y + h;
        }

        /// <summary>
        /// Adds an indented note of at most two lines under a charge, with 2 units above and 4
        /// below; a blank note adds no height, matching DispositionNoteHeight.
        /// </summary>
        private static float DrawDispositionNote(Rage.Graphics g, float left, float right, float y,
            CourtChargeDisposition disposition, RectangleF viewport)
        {
            string note = FriendlyDispositionNote(disposition);
            if (string.IsNullOrWhiteSpace(note)) return y;
            float indent = OverlayTheme.S(8f);
            y += OverlayTheme.S(2f);
            y = DrawWrappedTextBlock(g, note, left + indent, right, y, OverlayTheme.TextMuted, viewport, 2);
            return y + OverlayTheme.S(4f);
        }

        /// <summary>
        /// Adds one row each for an appeal, a bench warrant and ordered probation. A probation
        /// violation without ProbationOrdered makes HasPostDispositionFlags true but adds no row
        /// here, leaving only the heading.
        /// </summary>
        private float DrawPostDispositionLines(Rage.Graphics g, RectangleF r, float y, CourtCase c,
            RectangleF viewport)
        {
            float x = r.X + OverlayTheme.S(14f);
            float right = r.Right - OverlayTheme.S(14f);
            if (c.AppealFiled)
            {
                // The appeal date is the resolution date, or "pending" while unresolved, followed
                // by the stored summary.
                string when = c.AppealResolvedAt.HasValue ? c.AppealResolvedAt.Value.ToLocalTime().ToString("yyyy-MM-dd") : "pending";
                y = DrawWrappedSplitLine(g, x, right, y, "Appeal", when + " - " + c.AppealSummary,
                    c.AppealGranted ? OverlayTheme.Warning : OverlayTheme.TextSecondary, viewport);
            }
            if (c.BenchWarrantIssued)
            {
                string when = c.BenchWarrantIssuedAt.HasValue ? c.BenchWarrantIssuedAt.Value.ToLocalTime().ToString("yyyy-MM-dd") : "issued";
                y = DrawWrappedSplitLine(g, x, right, y, "Bench warrant", when + " - unpaid citation",
                    OverlayTheme.Danger, viewport);
            }
            if (c.ProbationOrdered)
            {
                y = DrawWrappedSplitLine(g, x, right, y, "Probation", c.ProbationViolation ? "Violation reported" : "Ordered",
                    c.ProbationViolation ? OverlayTheme.Warning : OverlayTheme.Success, viewport);
            }
            return y;
        }

        /// <summary>
        /// Events are sorted by At, and the first three are shown unless the section is open.
        /// Labels use each event's wall-clock display time as month, day and time.
        /// </summary>
        private float DrawTimelineLines(Rage.Graphics g, RectangleF r, float y, CourtCase c, RectangleF viewport)
        {
            float x = r.X + OverlayTheme.S(14f);
            float right = r.Right - OverlayTheme.S(14f);
            int shown = 0;
            bool expanded = IsSectionExpanded(c, "timeline");
            int limit = expanded ? c.Timeline.Count : Math.Min(3, c.Timeline.Count);
            foreach (var t in c.Timeline.OrderBy(t => t.At).Take(limit))
            {
                string label = $"{ClockService.Display(t.AtWall, t.At).ToLocalTime():MM-dd HH:mm}  {t.Title}";
                y = DrawWrappedSplitLine(g, x, right, y, label, t.Detail, OverlayTheme.TextSecondary, viewport);
                shown++;
            }

            return DrawAdditionalToggle(g, c, "timeline", x, right, y, c.Timeline.Count, shown,
                "timeline event", viewport);
        }

        /// <summary>
        /// Evidence collapses to two items, not three as for charges and timeline;
        /// EvidenceLinesHeight uses the same limit.
        /// </summary>
        private float DrawEvidenceLines(Rage.Graphics g, RectangleF r, float y, CourtCase c,
            ArrestReport arrest, RectangleF viewport)
        {
            float x = r.X + OverlayTheme.S(14f);
            float right = r.Right - OverlayTheme.S(14f);
            int shown = 0;
            bool expanded = IsSectionExpanded(c, "evidence");
            int limit = expanded ? arrest.Evidence.Count : Math.Min(2, arrest.Evidence.Count);
            foreach (var e in arrest.Evidence.Take(limit))
            {
                string status = EvidenceStatus(arrest, e);
                string label = e.Description + "  ->  " + EvidenceRelevance.LinkedChargeDisplay(e);
                y = DrawWrappedSplitLine(g, x, right, y, label, status,
                    EvidenceStatusColor(arrest, e), viewport);
                shown++;
            }

            return DrawAdditionalToggle(g, c, "evidence", x, right, y, arrest.Evidence.Count, shown,
                "evidence item", viewport);
        }

        /// <summary>
        /// Adds each row, the open case's detail height and a gap after each row, then removes the
        /// final gap. Three closed rows at scale 1: 3 × (74 + 6) − 6 = 234.
        /// </summary>
        private float ComputeContentHeight(float rowH, float gap, float detailWidth)
        {
            if (_cases == null || _cases.Count == 0) return 0;
            float total = 0;
            foreach (var c in _cases)
            {
                total += rowH;
                if (_expandedCaseId == c.Id) total += DetailHeight(c, detailWidth);
                total += gap;
            }
            return Math.Max(0, total - gap);
        }

        /// <summary>
        /// Replays DrawCaseDetails without drawing: 10 top, 48 + 12 summary, the grid, 20 for the
        /// heading, outcome and sentence, then optional sections of 6 + 20 plus their content each,
        /// the 6 + 22 note, and 18 at the bottom. Split rows are measured with left 0 and right
        /// width − 28, matching the drawn inset of 14 on each side.
        /// </summary>
        private float DetailHeight(CourtCase c, float detailWidth)
        {
            var arrest = LinkedArrest(c);
            var citation = LinkedCitation(c);
            float height = OverlayTheme.S(10f);
            float left = 0;
            float right = Math.Max(0, detailWidth - OverlayTheme.S(28f));
            height += OverlayTheme.S(48f) + OverlayTheme.S(12f);
            height += DetailGridHeight(detailWidth);
            height += OverlayTheme.S(20f);
            height += WrappedSplitLineHeight(left, right, "Case outcome",
                c.Outcome == CaseOutcome.Unknown ? "PENDING" : c.Outcome.ToString().ToUpperInvariant());
            height += WrappedSplitLineHeight(left, right, "Sentence",
                string.IsNullOrWhiteSpace(c.Sentence) ? "Pending" : c.Sentence);
            height += OverlayTheme.S(6f);
            height += OverlayTheme.S(20f) + ChargeLinesHeight(c, citation, arrest, right);
            string courtReviewSummary = CourtReviewSummary(c);
            if (!string.IsNullOrWhiteSpace(courtReviewSummary)) height += OverlayTheme.S(6f) + OverlayTheme.S(20f)
                + WrappedTextHeight(courtReviewSummary, detailWidth - OverlayTheme.S(28f), 2);
            if (arrest?.Evidence != null && arrest.Evidence.Count > 0) height += OverlayTheme.S(6f) + OverlayTheme.S(20f)
                + EvidenceLinesHeight(c, arrest, right);
            if (HasPostDispositionFlags(c)) height += OverlayTheme.S(6f) + OverlayTheme.S(20f) + PostDispositionHeight(c, right);
            if (c.Timeline != null && c.Timeline.Count > 0) height += OverlayTheme.S(6f) + OverlayTheme.S(20f) + TimelineLinesHeight(c, right);
            height += OverlayTheme.S(6f) + OverlayTheme.S(22f)
                + WrappedTextHeight(BuildCourtNote(c, citation, arrest), detailWidth - OverlayTheme.S(28f),
                    maxLines: MaxWrappedDetailLines);
            return height + OverlayTheme.S(18f);
        }

        /// <summary>
        /// Follows DrawChargeLines branch for branch, with the same three-item limit and toggle
        /// rule, but registers no hits. The two must change together.
        /// </summary>
        private float ChargeLinesHeight(CourtCase c, Citation citation, ArrestReport arrest, float right)
        {
            float h = 0f;
            int shown = 0;
            bool expanded = IsSectionExpanded(c, "charges");
            if (c.ChargeDispositions != null && c.ChargeDispositions.Count > 0)
            {
                int limit = expanded ? c.ChargeDispositions.Count : Math.Min(3, c.ChargeDispositions.Count);
                foreach (var d in c.ChargeDispositions.Take(limit))
                {
                    string codeLine = d.ChargeCode + "  " + d.Description;
                    if (!string.IsNullOrWhiteSpace(d.EnhancementSummary)) codeLine += "  + " + d.EnhancementSummary;
                    string result = d.Outcome == CaseOutcome.Unknown ? "PENDING" : d.Outcome.ToString().ToUpperInvariant();
                    string tierLabel = ChargeTerms.PublicClassLabel(d.Tier, d.Severity, d.LegalClass, false);
                    string rightText = string.IsNullOrWhiteSpace(tierLabel) ? result : result + " / " + tierLabel;
                    h += WrappedSplitLineHeight(0f, right, codeLine, rightText);
                    h += DispositionNoteHeight(d, right);
                    shown++;
                }

                return h + AdditionalToggleHeight(c, "charges", c.ChargeDispositions.Count, shown);
            }

            if (citation?.Lines != null)
            {
                int limit = expanded ? citation.Lines.Count : Math.Min(3, citation.Lines.Count);
                foreach (var line in citation.Lines.Take(limit))
                {
                    h += WrappedSplitLineHeight(0f, right, line.ChargeCode + "  " + line.Description,
                        CitationMetadata.FineLabel(line, true));
                    shown++;
                }

                return h + AdditionalToggleHeight(c, "charges", citation.Lines.Count, shown);
            }

            if (arrest?.Charges != null)
            {
                int limit = expanded ? arrest.Charges.Count : Math.Min(3, arrest.Charges.Count);
                foreach (var ch in arrest.Charges.Take(limit))
                {
                    string label = ChargeMetadata.DisplayChargeLine(ch);
                    string detail = ChargeMetadata.DetailSummary(ch);
                    if (!string.IsNullOrWhiteSpace(detail)) label += "  + " + detail;
                    h += WrappedSplitLineHeight(0f, right, label,
                        ChargeTerms.PublicClassLabel(ch));
                    shown++;
                }

                return h + AdditionalToggleHeight(c, "charges", arrest.Charges.Count, shown);
            }

            return OverlayTheme.S(17f);
        }

        /// <summary>
        /// 2 + up to two wrapped lines + 4, at width right minus the 8-unit indent, as
        /// DrawDispositionNote draws it.
        /// </summary>
        private static float DispositionNoteHeight(CourtChargeDisposition disposition, float right)
        {
            string note = FriendlyDispositionNote(disposition);
            if (string.IsNullOrWhiteSpace(note)) return 0f;
            float indent = OverlayTheme.S(8f);
            float width = Math.Max(0f, right - indent);
            return OverlayTheme.S(2f) + WrappedTextHeight(note, width, 2) + OverlayTheme.S(4f);
        }

        /// <summary>
        /// Uses the same two-item limit and label text as DrawEvidenceLines, so the wrapped line
        /// counts match.
        /// </summary>
        private float EvidenceLinesHeight(CourtCase c, ArrestReport arrest, float right)
        {
            float h = 0f;
            int shown = 0;
            bool expanded = IsSectionExpanded(c, "evidence");
            int limit = expanded ? arrest.Evidence.Count : Math.Min(2, arrest.Evidence.Count);
            foreach (var e in arrest.Evidence.Take(limit))
            {
                string label = e.Description + "  ->  " + EvidenceRelevance.LinkedChargeDisplay(e);
                h += WrappedSplitLineHeight(0f, right, label, EvidenceStatus(arrest, e));
                shown++;
            }

            return h + AdditionalToggleHeight(c, "evidence", arrest.Evidence.Count, shown);
        }

        /// <summary>
        /// Sorts by At exactly as DrawTimelineLines does, so the same events are measured.
        /// </summary>
        private float TimelineLinesHeight(CourtCase c, float right)
        {
            float h = 0f;
            int shown = 0;
            bool expanded = IsSectionExpanded(c, "timeline");
            int limit = expanded ? c.Timeline.Count : Math.Min(3, c.Timeline.Count);
            foreach (var t in c.Timeline.OrderBy(t => t.At).Take(limit))
            {
                h += WrappedSplitLineHeight(0f, right,
                    $"{ClockService.Display(t.AtWall, t.At).ToLocalTime():MM-dd HH:mm}  {t.Title}", t.Detail);
                shown++;
            }

            return h + AdditionalToggleHeight(c, "timeline", c.Timeline.Count, shown);
        }

        /// <summary>
        /// Builds the same texts as DrawPostDispositionLines, so each row wraps to the same number
        /// of lines.
        /// </summary>
        private static float PostDispositionHeight(CourtCase c, float right)
        {
            float h = 0f;
            if (c.AppealFiled)
            {
                string when = c.AppealResolvedAt.HasValue ? c.AppealResolvedAt.Value.ToLocalTime().ToString("yyyy-MM-dd") : "pending";
                h += WrappedSplitLineHeight(0f, right, "Appeal", when + " - " + c.AppealSummary);
            }
            if (c.BenchWarrantIssued)
            {
                string when = c.BenchWarrantIssuedAt.HasValue ? c.BenchWarrantIssuedAt.Value.ToLocalTime().ToString("yyyy-MM-dd") : "issued";
                h += WrappedSplitLineHeight(0f, right, "Bench warrant", when + " - unpaid citation");
            }
            if (c.ProbationOrdered)
                h += WrappedSplitLineHeight(0f, right, "Probation", c.ProbationViolation ? "Violation reported" : "Ordered");
            return h;
        }

        /// <summary>
        /// A toggle line takes 17 units when the section is open (it becomes the collapse link) or
        /// when entries are hidden. Five collapsed dispositions with 3 shown give 17; two with both
        /// shown give 0.
        /// </summary>
        private float AdditionalToggleHeight(CourtCase c, string section, int total, int shown)
        {
            if (!IsSectionExpanded(c, section) && total <= shown) return 0f;
            return OverlayTheme.S(17f);
        }

        /// <summary>
        /// A null case is never expanded, so callers need not check for null first.
        /// </summary>
        private bool IsSectionExpanded(CourtCase c, string section)
        {
            return c != null && _expandedDetailSections.Contains(SectionKey(c, section));
        }

        /// <summary>
        /// The Guid "N" format is 32 hex digits with no dashes, followed by ":" and the section
        /// name.
        /// </summary>
        private static string SectionKey(CourtCase c, string section)
        {
            return c.Id.ToString("N") + ":" + section;
        }

        /// <summary>
        /// The threshold that picks the stacked key/value layout; DetailGridHeight uses the same
        /// test.
        /// </summary>
        private static bool UseCompactDetailGrid(float width)
        {
            return width < OverlayTheme.S(560f);
        }

        private static float DetailGridHeight(float width)
        {
            return UseCompactDetailGrid(width) ? OverlayTheme.S(196f) : OverlayTheme.S(104f);
        }

        /// <summary>
        /// Searches the store's citations in order on every call; an open case causes several
        /// searches per frame.
        /// </summary>
        private Citation LinkedCitation(CourtCase c)
        {
            return c?.CitationId == null ? null : _store.Citations.FirstOrDefault(x => x.Id == c.CitationId.Value);
        }

        private ArrestReport LinkedArrest(CourtCase c)
        {
            return c?.ArrestReportId == null ? null : _store.Arrests.FirstOrDefault(x => x.Id == c.ArrestReportId.Value);
        }

        /// <summary>
        /// Any case without an arrest id reads as a citation case, even when it has no citation id
        /// either.
        /// </summary>
        private string CaseType(CourtCase c)
        {
            return L.Source(c != null && c.ArrestReportId.HasValue ? "ARREST" : "CITATION");
        }

        /// <summary>
        /// Prefers the citation, then the arrest. One line gives its code and text; several give a
        /// count, for example "4 citation lines"; neither gives a placeholder.
        /// </summary>
        private string CasePrimarySummary(CourtCase c)
        {
            var citation = LinkedCitation(c);
            if (citation?.Lines != null && citation.Lines.Count > 0)
            {
                if (citation.Lines.Count == 1)
                    return citation.Lines[0].ChargeCode + " " + citation.Lines[0].Description;
                return $"{citation.Lines.Count} citation lines";
            }

            var arrest = LinkedArrest(c);
            if (arrest?.Charges != null && arrest.Charges.Count > 0)
            {
                if (arrest.Charges.Count == 1)
                    return ChargeMetadata.DisplayChargeLine(arrest.Charges[0]);
                return $"{arrest.Charges.Count} arrest charges";
            }

            return "Source record unavailable";
        }


        /// <summary>
        /// Uses the same source order as DrawChargeLines, so the count matches the number of lines
        /// that can be shown. A non-null citation line list counts even when it is empty.
        /// </summary>
        private int ChargeDisplayCount(CourtCase c)
        {
            if (c == null) return 0;
            if (c.ChargeDispositions != null && c.ChargeDispositions.Count > 0) return c.ChargeDispositions.Count;
            var citation = LinkedCitation(c);
            if (citation?.Lines != null) return citation.Lines.Count;
            return LinkedArrest(c)?.Charges?.Count ?? 0;
        }

        /// <summary>
        /// Open cases always get the waiting text. Closed cases keep their stored notes unless
        /// CourtLanguage says they need rewording, in which case a sentence is built from the
        /// outcome: first for a linked citation, otherwise from the arrest with its evidence.
        /// </summary>
        private static string BuildCourtNote(CourtCase c, Citation citation, ArrestReport arrest)
        {
            if (c == null) return "No case note entered.";
            if (c.Status != CaseStatus.Closed)
                return "The case is awaiting hearing. Final disposition and sentencing have not been entered.";
            if (!Court.CourtLanguage.NeedsFriendlyRefresh(c.Notes))
                return c.Notes.Trim();

            if (citation != null)
            {
                if (c.Outcome == CaseOutcome.Convicted)
                    return "The court sustained the filed citation and assessed fines with court costs.";
                if (c.Outcome == CaseOutcome.Dismissed)
                    return "The citation was dismissed before judgment; no fine was assessed.";
                return "The defendant was found not responsible on the citation.";
            }

            // Counts bagged evidence whose best linked score is at least 25, the same level at
            // which EvidenceStatus stops saying "Limited support"; with no arrest the count is 0.
            int supporting = arrest?.Evidence?.Count(e => e.IsBagged
                && EvidenceRelevance.BestLinkedScore(arrest, e) >= 25) ?? 0;
            if (c.Outcome == CaseOutcome.GuiltyPlea)
                return supporting <= 0
                    ? "The defendant entered a guilty plea; sentence was reduced under the plea agreement."
                    : "The defendant entered a guilty plea after review of the submitted evidence.";
            if (c.Outcome == CaseOutcome.Convicted)
                return supporting <= 0
                    ? "The prosecution secured a conviction based primarily on the filed arrest report."
                    : "The prosecution secured a conviction using relevant court-ready evidence.";
            if (c.Outcome == CaseOutcome.Dismissed)
                return "The case was dismissed after review of the filed charges and supporting record.";
            if (c.Outcome == CaseOutcome.Acquitted)
                return "The court found the defendant not guilty after the hearing.";
            return "Disposition entered.";
        }

        /// <summary>
        /// Returns null when there are no factors, so the caller skips the COURT REVIEW section.
        /// </summary>
        private static string CourtReviewSummary(CourtCase c)
        {
            var summary = FactorSummary(c);
            if (!string.IsNullOrWhiteSpace(summary)) return Court.CourtLanguage.ConsiderationSentence(summary);
            return null;
        }

        /// <summary>
        /// Splits each disposition's factors on commas, trims them, drops duplicates
        /// case-insensitively and keeps the first five. "speed, prior" and "Prior, weapon" give
        /// "speed, prior, weapon".
        /// </summary>
        private static string FactorSummary(CourtCase c)
        {
            if (c?.ChargeDispositions == null) return null;
            var factors = c.ChargeDispositions
                .Where(d => !string.IsNullOrWhiteSpace(d?.FactorSummary))
                .SelectMany(d => d.FactorSummary.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(f => f.Trim())
                .Where(f => f.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();
            return factors.Count == 0 ? null : string.Join(", ", factors);
        }

        /// <summary>
        /// A stored note is trimmed and kept unless it needs rewording; otherwise a sentence per
        /// outcome is built, with the evidence clause added. Outcomes not listed get the waiting
        /// text without any evidence clause.
        /// </summary>
        private static string FriendlyDispositionNote(CourtChargeDisposition disposition)
        {
            if (disposition == null) return null;
            if (!Court.CourtLanguage.NeedsFriendlyRefresh(disposition.CourtNote))
                return disposition.CourtNote.Trim();

            string evidence = FriendlyEvidenceSummary(disposition.EvidenceSummary);
            string support = string.IsNullOrWhiteSpace(evidence) ? string.Empty : " " + evidence + ".";
            switch (disposition.Outcome)
            {
                case CaseOutcome.Convicted:
                    return "The court sustained this charge." + support;
                case CaseOutcome.GuiltyPlea:
                    return "This charge resolved by plea agreement." + support;
                case CaseOutcome.Dismissed:
                    return "This charge was dismissed after review." + support;
                case CaseOutcome.NotGuilty:
                case CaseOutcome.Acquitted:
                    return "The defendant was found not guilty on this charge." + support;
                default:
                    return "Awaiting court disposition.";
            }
        }

        /// <summary>
        /// Replaces two known phrasings with plain wording. Other text is trimmed and loses
        /// trailing periods, so the caller's added "." is not doubled: "Two witnesses." becomes "
        /// Two witnesses.".
        /// </summary>
        private static string FriendlyEvidenceSummary(string evidence)
        {
            if (string.IsNullOrWhiteSpace(evidence)) return null;
            if (evidence.IndexOf("evidence score", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Supporting evidence was reviewed";
            if (evidence.IndexOf("No linked evidence", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Reviewed on the filed report";
            return evidence.Trim().TrimEnd('.');
        }

        /// <summary>
        /// Blank summaries read "Not yet reviewed"; the Replace calls are case-sensitive, so only
        /// exact phrasings are reworded.
        /// </summary>
        private static string FriendlyPriorRecord(string summary)
        {
            if (string.IsNullOrWhiteSpace(summary)) return "Not yet reviewed";
            return summary
                .Replace("No prior pdComp records for this subject", "No prior local records found")
                .Replace("Prior pdComp history:", "Prior local record:")
                .Replace("No repeat-offender history available", "Prior record unavailable");
        }

        private static bool HasPostDispositionFlags(CourtCase c)
        {
            // Also true for a probation violation alone, which opens the section even though no
            // row is drawn for it.
            return c != null && (c.AppealFiled || c.BenchWarrantIssued || c.ProbationOrdered || c.ProbationViolation);
        }

        /// <summary>
        /// The checks run in order. Unbagged gives "Not secured"; a score under 25 gives "Limited
        /// support"; needing analysis that is not done gives "Pending analysis"; analysed gives
        /// "Reviewed"; otherwise a score of 40 reads "Limited support" and 60 reads "Supports
        /// filing".
        /// </summary>
        private static string EvidenceStatus(ArrestReport arrest, EvidenceItem e)
        {
            if (e == null) return "Not reviewed";
            if (!e.IsBagged) return "Not secured";
            int matchScore = EvidenceRelevance.BestLinkedScore(arrest, e);
            if (matchScore < 25) return "Limited support";
            if (e.RequiresAnalysis && !e.HasBeenAnalyzed)
                return "Pending analysis";
            if (e.HasBeenAnalyzed) return "Reviewed";
            return matchScore < 50 ? "Limited support" : "Supports filing";
        }

        /// <summary>
        /// Uses the same score cut-offs, but an analysed item scoring 30 is coloured AccentLight
        /// even though its text says "Reviewed".
        /// </summary>
        private static Color EvidenceStatusColor(ArrestReport arrest, EvidenceItem e)
        {
            if (e == null || !e.IsBagged) return OverlayTheme.TextMuted;
            int matchScore = EvidenceRelevance.BestLinkedScore(arrest, e);
            if (matchScore < 25) return OverlayTheme.TextMuted;
            if (e.RequiresAnalysis && !e.HasBeenAnalyzed)
                return OverlayTheme.Warning;
            if (matchScore < 50) return OverlayTheme.AccentLight;
            return OverlayTheme.Success;
        }

        /// <summary>
        /// Writes "+2 additional charges (click to expand)" for 5 total with 3 shown, or "Showing
        /// all 5 charges (click to collapse)" when open. The 17-unit height is always added, even
        /// when the line is off screen, so the layout matches AdditionalToggleHeight.
        /// </summary>
        private float DrawAdditionalToggle(Rage.Graphics g, CourtCase c, string section, float left,
            float right, float y, int total, int shown, string noun, RectangleF viewport)
        {
            bool expanded = IsSectionExpanded(c, section);
            if (!expanded && total <= shown) return y;

            int remaining = Math.Max(0, total - shown);
            string label = expanded
                ? $"Showing all {total} {Plural(noun, total)} (click to collapse)"
                : $"+{remaining} additional {Plural(noun, remaining)} (click to expand)";
            float rowH = OverlayTheme.S(17f);
            if (LineVisible(y, rowH, viewport))
            {
                // The click area spans the full text width and reaches 2 units above the line, and
                // is registered only when the line is visible.
                RectangleF hit = new RectangleF(left, y - OverlayTheme.S(2f), right - left, OverlayTheme.S(18f));
                _detailToggleHits.Add((SectionKey(c, section), hit));
                DrawMuted(g, left, y, OverlayUI.TruncateToWidth(label, OverlayTheme.FontUI,
                    OverlayTheme.SizeSmall, right - left), viewport);
            }
            return y + rowH;
        }

        /// <summary>
        /// Only appends "s", so "evidence item" becomes "evidence items"; irregular plurals are not
        /// handled.
        /// </summary>
        private static string Plural(string noun, int count)
        {
            return count == 1 ? noun : noun + "s";
        }

        private static void DrawSection(Rage.Graphics g, float x, float y, string label, RectangleF viewport)
        {
            // A heading is skipped entirely unless its full height fits inside the viewport; the
            // caller still advances y.
            if (!LineVisible(y, OverlayTheme.SizeSmall, viewport)) return;

            OverlayUI.FillMasked(g, new RectangleF(x, y + OverlayTheme.S(2f), OverlayTheme.S(4f),
                OverlayTheme.SizeSmall - OverlayTheme.S(2f)), OverlayTheme.AccentBlue);
            OverlayUI.DrawTextMasked(g, L.Source(label), OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(x + OverlayTheme.S(10f), y), OverlayTheme.AccentLight);
        }

        private static void DrawKV(Rage.Graphics g, float x, float right, float y, string key,
            string value, RectangleF viewport)
        {
            if (!LineVisible(y, OverlayTheme.SizeSmall, viewport)) return;

            // Keys use a fixed 78-unit column, and the value is cut to the remaining width, down
            // to zero.
            float labelW = OverlayTheme.S(78f);
            OverlayUI.DrawTextMasked(g, L.Source(key), OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(x, y), OverlayTheme.TextMuted);
            string text = OverlayUI.TruncateToWidth(value ?? string.Empty, OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, Math.Max(0f, right - x - labelW));
            OverlayUI.DrawTextMasked(g, text, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(x + labelW, y), OverlayTheme.TextSecondary);
        }

        /// <summary>
        /// Wraps the label into the left column and the value into the right column, each to at
        /// most three lines. The block is as tall as the longer side. An off-screen block is
        /// skipped but still advances y by its full height.
        /// </summary>
        private static float DrawWrappedSplitLine(Rage.Graphics g, float left, float right, float y,
            string label, string value, Color valueColor, RectangleF viewport)
        {
            float labelW, valueW, valueX;
            SplitLineColumns(left, right, out labelW, out valueW, out valueX);
            float lineH = OverlayTheme.SizeSmall + OverlayTheme.S(4f);
            var labelLines = LimitedLines(label, labelW, maxLines: MaxWrappedDetailLines);
            var valueLines = LimitedLines(value, valueW, maxLines: MaxWrappedDetailLines);
            int count = Math.Max(1, Math.Max(labelLines.Count, valueLines.Count));
            float blockH = lineH * count + OverlayTheme.S(3f);
            // RowVisible accepts any overlap, so a partly shown block draws its clipped background
            // while DrawTextLine drops the cut-off lines.
            if (!RowVisible(y, blockH, viewport)) return y + blockH;

            DrawRectClipped(g, new RectangleF(left - OverlayTheme.S(4f), y - OverlayTheme.S(2f),
                right - left + OverlayTheme.S(8f), blockH), OverlayTheme.FieldBg, viewport);
            for (int i = 0; i < labelLines.Count; i++)
            {
                DrawTextLine(g, labelLines[i], OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    left, y + i * lineH, OverlayTheme.TextSecondary, viewport);
            }
            for (int i = 0; i < valueLines.Count; i++)
            {
                string text = OverlayUI.TruncateToWidth(valueLines[i], OverlayTheme.FontUI,
                    OverlayTheme.SizeSmall, valueW);
                SizeF s = Rage.Graphics.MeasureText(text, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                DrawTextLine(g, text, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    valueX + valueW - s.Width, y + i * lineH, valueColor, viewport);
            }
            return y + blockH;
        }

        /// <summary>
        /// Uses the same column split and line limit as DrawWrappedSplitLine, so every height sum
        /// matches what is drawn.
        /// </summary>
        private static float WrappedSplitLineHeight(float left, float right, string label, string value)
        {
            float labelW, valueW, valueX;
            SplitLineColumns(left, right, out labelW, out valueW, out valueX);
            int labelLines = LimitedLines(label, labelW, maxLines: MaxWrappedDetailLines).Count;
            int valueLines = LimitedLines(value, valueW, maxLines: MaxWrappedDetailLines).Count;
            int count = Math.Max(1, Math.Max(labelLines, valueLines));
            return (OverlayTheme.SizeSmall + OverlayTheme.S(4f)) * count + OverlayTheme.S(3f);
        }

        /// <summary>
        /// The value column is 34 % of the width, kept between 120 and 300 units, with a 12-unit
        /// gap before it. At scale 1: width 600 gives value 204 and label 384; width 1000 caps
        /// value at 300; width 200 raises value to 120 and leaves label 68.
        /// </summary>
        private static void SplitLineColumns(float left, float right,
            out float labelW, out float valueW, out float valueX)
        {
            float width = Math.Max(0f, right - left);
            valueW = Math.Min(Math.Max(OverlayTheme.S(120f), width * 0.34f), OverlayTheme.S(300f));
            valueX = right - valueW;
            labelW = Math.Max(0f, valueX - left - OverlayTheme.S(12f));
        }

        private static List<string> LimitedLines(string text, float width, int maxLines)
        {
            var lines = OverlayUI.WrapTextLines(text ?? string.Empty, OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, Math.Max(1f, width));
            // At least one line is always returned, even for empty text, so every split row is at
            // least one line tall.
            int limit = Math.Max(1, maxLines > 0 ? Math.Min(maxLines, lines.Count) : lines.Count);
            var output = new List<string>();
            for (int i = 0; i < limit; i++)
            {
                string line = i < lines.Count ? lines[i].Text : string.Empty;
                // When lines are dropped, the last kept line gets "..." and is cut back to the
                // width. Five wrapped lines with a maximum of 3 give three lines, the third ending
                // in "...".
                if (maxLines > 0 && i == limit - 1 && lines.Count > limit)
                    line = OverlayUI.TruncateToWidth(line + "...", OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall, width);
                output.Add(line);
            }
            return output;
        }

        private static void DrawMuted(Rage.Graphics g, float x, float y, string text, RectangleF viewport)
        {
            if (!LineVisible(y, OverlayTheme.SizeSmall, viewport)) return;
            OverlayUI.DrawTextMasked(g, text, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(x, y), OverlayTheme.TextMuted);
        }

        private static void DrawTextLine(Rage.Graphics g, string text, string font, float size,
            float x, float y, Color color, RectangleF viewport)
        {
            // Text is drawn only when the whole line fits vertically, so half-cut glyphs never
            // show at the viewport edges.
            if (!LineVisible(y, size, viewport)) return;
            OverlayUI.DrawTextMasked(g, text ?? string.Empty, font, size, new PointF(x, y), color);
        }

        /// <summary>
        /// Returns y plus one line height per kept line, the same count that WrappedTextHeight
        /// gives.
        /// </summary>
        private static float DrawWrappedTextBlock(Rage.Graphics g, string text, float left, float right,
            float y, Color color, RectangleF viewport, int maxLines = 3)
        {
            float width = Math.Max(0f, right - left);
            float lineH = OverlayTheme.SizeSmall + OverlayTheme.S(4f);
            var lines = OverlayUI.WrapTextLines(text ?? string.Empty, OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, width);
            // Uses the same line-limit rule as LimitedLines, including one line minimum for empty
            // text.
            int limit = Math.Max(1, maxLines > 0 ? Math.Min(maxLines, lines.Count) : lines.Count);
            for (int i = 0; i < limit; i++)
            {
                string line = i < lines.Count ? lines[i].Text : string.Empty;
                if (maxLines > 0 && i == limit - 1 && lines.Count > limit)
                    line = OverlayUI.TruncateToWidth(line + "...", OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall, width);
                DrawTextLine(g, line, OverlayTheme.FontUI, OverlayTheme.SizeSmall, left, y + lineH * i, color, viewport);
            }
            return y + lineH * limit;
        }

        /// <summary>
        /// Returns only the wrapped-line total; callers add the heading and gap spacing themselves.
        /// </summary>
        private static float WrappedTextHeight(string text, float width, int maxLines = 3)
        {
            float lineH = OverlayTheme.SizeSmall + OverlayTheme.S(4f);
            var lines = OverlayUI.WrapTextLines(text ?? string.Empty, OverlayTheme.FontUI,
                OverlayTheme.SizeSmall, Math.Max(0f, width));
            int limit = Math.Max(1, maxLines > 0 ? Math.Min(maxLines, lines.Count) : lines.Count);
            return lineH * limit;
        }

        private static bool LineVisible(float y, float h, RectangleF viewport)
        {
            // True only when the line lies fully within the viewport's top and bottom.
            return y >= viewport.Y && (y + h) <= viewport.Bottom;
        }

        private static bool RowVisible(float y, float h, RectangleF viewport)
        {
            // True on any vertical overlap, including a block that just touches an edge.
            return (y + h) >= viewport.Y && y <= viewport.Bottom;
        }

        private static bool FullyVisible(RectangleF rect, RectangleF viewport)
        {
            // Used for row headers, which are drawn whole or not at all.
            return rect.Y >= viewport.Y && rect.Bottom <= viewport.Bottom
                && rect.X >= viewport.X && rect.Right <= viewport.Right;
        }

        private static void DrawRectClipped(Rage.Graphics g, RectangleF rect, Color color, RectangleF viewport)
        {
            // Fills only the part of the rectangle inside the viewport; an empty intersection
            // draws nothing.
            var visible = RectangleF.Intersect(rect, viewport);
            if (visible.Width <= 0 || visible.Height <= 0) return;
            OverlayUI.FillMasked(g, visible, color);
        }

        private static string OfficerName(Citation citation, ArrestReport arrest)
        {
            // A citation officer name that is empty, but not null, does not fall back to the
            // arrest and is shown as "Unknown".
            var officer = citation?.OfficerName ?? arrest?.OfficerName;
            return string.IsNullOrWhiteSpace(officer) ? "Unknown" : officer;
        }

        private static string PersonnelLabel(string name, string style)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Unassigned";
            return string.IsNullOrWhiteSpace(style) ? name : $"{name} - {style}";
        }

        private static string ShortId(Guid id)
        {
            // The first 8 hex digits of the id in upper case, used as the short case number.
            return id.ToString("N").Substring(0, 8).ToUpperInvariant();
        }

        private static DateTime FiledWall(CourtCase c) => ClockService.Display(c.FiledAtWall, c.FiledAt);

        /// <summary>
        /// Moves the hearing by the same offset between stored time and wall time as the filing.
        /// Filed at 10:00 with wall time 14:00 and hearing at 10:30 gives 14:30; without a wall
        /// filing time, the raw hearing time is returned.
        /// </summary>
        private static DateTime? HearingWall(CourtCase c)
        {
            if (!c.FiledAtWall.HasValue || !c.HearingAt.HasValue)
                return c.HearingAt;
            return c.FiledAtWall.Value + (c.HearingAt.Value - c.FiledAt);
        }

        private static string HearingLine(CourtCase c)
        {
            // Empty when no hearing is set, so the header skips the line.
            return c.HearingAt.HasValue
                ? $"Hearing {HearingWall(c).Value.ToLocalTime():yyyy-MM-dd HH:mm}"
                : "";
        }

        /// <summary>
        /// The thumb size is the visible share of the content, at least 22 units. Its position is
        /// the offset as a share of the maximum. View 300, content 900 and a bar of 240 give a
        /// thumb of 80; at half the maximum offset it starts 80 below the top.
        /// </summary>
        private void DrawScrollIndicator(Rage.Graphics g, RectangleF b)
        {
            if (!_scroll.HasOverflow) return;
            float pad = OverlayTheme.S(24f);
            float top = b.Y + pad + OverlayTheme.S(54f);
            float barH = b.Bottom - top - pad;
            float thumbH = Math.Max(OverlayTheme.S(22f), barH * (_scroll.ViewHeight / Math.Max(_scroll.ViewHeight, _scroll.ContentHeight)));
            float thumbY = top + (barH - thumbH) * (_scroll.Offset / Math.Max(1f, _scroll.MaxOffset));
            OverlayUI.FillMasked(g, new RectangleF(b.Right - pad + OverlayTheme.S(8f), top, OverlayTheme.S(2f), barH), OverlayTheme.FieldBg);
            OverlayUI.FillMasked(g, new RectangleF(b.Right - pad + OverlayTheme.S(8f), thumbY, OverlayTheme.S(2f), thumbH), OverlayTheme.AccentLight);
        }

        /// <summary>
        /// Callers pass UTC now. A hearing 90 s away reads "HEARING IN 1m", 45 s reads "HEARING IN
        /// 45s", a past hearing reads "DUE", and no hearing reads "PENDING".
        /// </summary>
        private static string FormatStatus(CourtCase c, DateTime now)
        {
            if (c.Status == CaseStatus.Closed) return L.Source("CLOSED");
            if (!c.HearingAt.HasValue) return L.Source("PENDING");
            var until = c.HearingAt.Value - now;
            if (until.TotalSeconds < 0) return L.Source("DUE");
            int mins = (int)until.TotalMinutes;
            return mins <= 0
                ? L.Format("court.hearing_in_seconds", "HEARING IN {0}s", (int)until.TotalSeconds)
                : L.Format("court.hearing_in_minutes", "HEARING IN {0}m", mins);
        }

        /// <summary>
        /// Statuses not listed here, such as a plain pending one, use the warning colour.
        /// </summary>
        private static Color AccentForStatus(CaseStatus s)
        {
            switch (s)
            {
                case CaseStatus.Scheduled:  return OverlayTheme.AccentBlue;
                case CaseStatus.InProgress: return OverlayTheme.AccentLight;
                case CaseStatus.Closed:     return OverlayTheme.TextMuted;
                default:                    return OverlayTheme.Warning;
            }
        }

        private static Color TierColor(int tier)
        {
            // The tier is clamped first; any clamped value other than 1, 2 or 3 gets the danger
            // colour.
            switch (ChargeMetadata.ClampTier(tier))
            {
                case 1: return OverlayTheme.TextSecondary;
                case 2: return OverlayTheme.Warning;
                case 3: return OverlayTheme.AccentLight;
                default: return OverlayTheme.Danger;
            }
        }

        /// <summary>
        /// Guilty outcomes use the danger colour and cleared ones the success colour; Unknown and
        /// any other outcome are muted.
        /// </summary>
        private static Color ColorForOutcome(CaseOutcome o)
        {
            switch (o)
            {
                case CaseOutcome.Convicted:
                case CaseOutcome.GuiltyPlea: return OverlayTheme.Danger;
                case CaseOutcome.NotGuilty:
                case CaseOutcome.Acquitted:  return OverlayTheme.Success;
                case CaseOutcome.Dismissed:  return OverlayTheme.TextSecondary;
                default:                     return OverlayTheme.TextMuted;
            }
        }
    }
}
