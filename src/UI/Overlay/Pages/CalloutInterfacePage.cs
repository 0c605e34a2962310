/*
 * Shows the call context's callout history as an overlay page in one of two layouts, chosen by
 * OverlayTheme.IsIos: a scrollable card list, or a window with menu bar, toolbar, status bar, a
 * list pane and a detail pane. Draw stores the hit rectangles and row indexes that OnClick later
 * tests, and the cursor that OnScroll uses, so input is resolved against the last drawn frame.
 * Refresh copies CalloutHistory into a local list and keeps the selection on the same callout by
 * Id. OnEnter runs Refresh at once, and OnTick repeats it every 500 ms. Both layouts share
 * _callouts, _selectedIndex, _listScroll and _rowIndexes.
 */
using pdComp.Localization;
using pdComp.Tracking;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace pdComp.UI.Overlay.Pages
{
    internal class CalloutInterfacePage : IOverlayPage
    {
        /// <summary>
        /// May be null; Refresh then yields an empty list instead of reading history.
        /// </summary>
        private readonly CallContext _callContext;
        private readonly Config.PluginConfig _config;
        /// <summary>
        /// Local snapshot of the history, replaced as a whole on each Refresh, so drawing and click
        /// handling between refreshes work on one unchanging list.
        /// </summary>
        private List<CalloutLogEntry> _callouts = new List<CalloutLogEntry>();
        private readonly ScrollState _listScroll = new ScrollState();
        private readonly ScrollState _detailScroll = new ScrollState();
        /// <summary>
        /// Toolbar button bounds from the last windowed Draw; OnClick reacts only to an enabled
        /// button labelled Refresh.
        /// </summary>
        private List<Win2kChrome.ToolbarHit> _toolbarHits = new List<Win2kChrome.ToolbarHit>();
        /// <summary>
        /// Row rectangles from the last list-view draw, parallel to _rowIndexes by position.
        /// </summary>
        private List<RectangleF> _rowHits = new List<RectangleF>();
        /// <summary>
        /// Maps each hit rectangle (a list row or an iOS card) to its index in _callouts; a row
        /// whose tag is not an int gets -1, which OnClick's range check rejects.
        /// </summary>
        private List<int> _rowIndexes = new List<int>();
        /// <summary>
        /// Rectangles of the cards wholly inside the iOS viewport, cleared and rebuilt on each iOS
        /// draw.
        /// </summary>
        private readonly List<RectangleF> _iosCardHits = new List<RectangleF>();
        /// <summary>
        /// -1 means nothing is selected; Refresh sets it to 0 whenever the list is non-empty and
        /// the old selection can't be found.
        /// </summary>
        private int _selectedIndex = -1;
        private RectangleF _listPaneRect;
        private RectangleF _detailPaneRect;
        /// <summary>
        /// OnScroll gets no position, so it uses the cursor from the last Draw to decide which pane
        /// the wheel targets.
        /// </summary>
        private PointF _lastCursor;
        /// <summary>
        /// MinValue makes the first RefreshIfDue run at once, even if OnEnter was never called.
        /// </summary>
        private DateTime _nextRefreshAt = DateTime.MinValue;
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(500.0);

        public CalloutInterfacePage(CallContext callContext, Config.PluginConfig config)
        {
            _callContext = callContext;
            _config = config;
        }

        public string NavLabel { get { return "CALLOUTS"; } }
        public string Title { get { return "CALLOUTS"; } }

        /// <summary>
        /// Resets both scroll offsets and refreshes immediately, then schedules the next timed
        /// refresh so OnTick doesn't repeat it within the same 500 ms.
        /// </summary>
        public void OnEnter()
        {
            _listScroll.Offset = 0f;
            _detailScroll.Offset = 0f;
            Refresh();
            _nextRefreshAt = DateTime.UtcNow + RefreshInterval;
        }

        public void OnLeave()
        {
        }

        public void OnTick()
        {
            RefreshIfDue();
        }

        /// <summary>
        /// The iOS layout has only the card list, so all wheel input goes to it; otherwise the
        /// wheel scrolls the detail pane when the last drawn cursor is over it, and the list in
        /// every other case.
        /// </summary>
        public void OnScroll(int delta)
        {
            if (OverlayTheme.IsIos)
            {
                _listScroll.ScrollLines(delta);
                return;
            }

            if (_detailPaneRect.Contains(_lastCursor))
            {
                _detailScroll.ScrollLines(delta);
            }
            else
            {
                _listScroll.ScrollLines(delta);
            }
        }

        /// <summary>
        /// In the iOS layout the first card that contains the cursor selects its callout, and a
        /// click outside all cards does nothing. The windowed layout checks the toolbar, then the
        /// two scrollbars, then the list rows, and the first match consumes the click.
        /// </summary>
        public void OnClick(PointF cursor)
        {
            if (OverlayTheme.IsIos)
            {
                for (int i = 0; i < _iosCardHits.Count; i++)
                {
                    if (!_iosCardHits[i].Contains(cursor))
                    {
                        continue;
                    }

                    // Uses the stored index when there is one and otherwise the hit position; the
                    // range check stops a -1 or out-of-range index from selecting anything.
                    int index = i < _rowIndexes.Count ? _rowIndexes[i] : i;
                    if (index >= 0 && index < _callouts.Count)
                    {
                        _selectedIndex = index;
                        // A new selection always starts its detail view at the top.
                        _detailScroll.Offset = 0f;
                    }

                    return;
                }

                return;
            }

            foreach (Win2kChrome.ToolbarHit hit in _toolbarHits)
            {
                if (!hit.Enabled)
                {
                    continue;
                }

                if (hit.Bounds.Contains(cursor) && hit.Label == "Refresh")
                {
                    Refresh();
                    return;
                }
            }

            // A true result from either scrollbar ends handling before rows are tested, so a
            // scrollbar click isn't also read as a row click.
            if (_listScroll.HandleScrollbarClick(cursor))
            {
                return;
            }

            if (_detailScroll.HandleScrollbarClick(cursor))
            {
                return;
            }

            for (int i = 0; i < _rowHits.Count; i++)
            {
                if (_rowHits[i].Contains(cursor))
                {
                    int index = i < _rowIndexes.Count ? _rowIndexes[i] : i;
                    if (index >= 0 && index < _callouts.Count)
                    {
                        _selectedIndex = index;
                        _detailScroll.Offset = 0f;
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Saves the selected callout's Id before the list is replaced, so the selection can be
        /// restored by identity rather than position. Statuses are updated before the history is
        /// copied, so the copy carries them. An exception from either call leaves an empty list.
        /// </summary>
        private void Refresh()
        {
            Guid selectedId = _selectedIndex >= 0 && _selectedIndex < _callouts.Count ? _callouts[_selectedIndex].Id : Guid.Empty;
            try
            {
                _callContext?.UpdateCalloutStatuses();
                _callouts = (_callContext?.CalloutHistory ?? Array.Empty<CalloutLogEntry>()).ToList();
            }
            catch
            {
                _callouts = new List<CalloutLogEntry>();
            }

            // The selection follows its callout when newer ones are listed above it.
            if (selectedId != Guid.Empty) _selectedIndex = _callouts.FindIndex(c => c.Id == selectedId);
            // Example: with three callouts and the old Id gone, FindIndex gives -1 and the
            // selection falls back to 0; with no callouts it becomes -1.
            if (_callouts.Count == 0)
            {
                _selectedIndex = -1;
            }
            else if (_selectedIndex < 0 || _selectedIndex >= _callouts.Count)
            {
                _selectedIndex = 0;
            }
        }

        /// <summary>
        /// The next time is computed from the moment of the check, read before Refresh runs, not
        /// from when Refresh finished.
        /// </summary>
        private void RefreshIfDue()
        {
            DateTime now = DateTime.UtcNow;
            if (now < _nextRefreshAt)
            {
                return;
            }

            Refresh();
            _nextRefreshAt = now + RefreshInterval;
        }

        /// <summary>
        /// Records the cursor for OnScroll, then lays out from the top down: a 20-unit menu bar, a
        /// 34-unit toolbar, a 22-unit status bar pinned to the bottom, and the space between them
        /// split into the list and detail panes.
        /// </summary>
        public void Draw(Rage.Graphics g, RectangleF b, PointF cursor)
        {
            _lastCursor = cursor;

            if (OverlayTheme.IsIos)
            {
                DrawIos(g, b, cursor);
                return;
            }

            RectangleF menuRect = new RectangleF(b.X, b.Y, b.Width, OverlayTheme.S(20f));
            Win2kChrome.DrawMenuBar(g, menuRect, new[] { "File", "View", "Action", "Help" }, cursor);

            RectangleF toolbarRect = new RectangleF(b.X, menuRect.Bottom, b.Width, OverlayTheme.S(34f));
            // Only Refresh is enabled; Filter and Export are drawn disabled. The returned hits
            // feed OnClick.
            _toolbarHits = Win2kChrome.DrawToolbar(
                g,
                toolbarRect,
                new[]
                {
                    ToolbarButton.Of("Refresh", ToolbarIcon.Refresh, true),
                    ToolbarButton.Sep,
                    ToolbarButton.Of("Filter", ToolbarIcon.Filter, false),
                    ToolbarButton.Of("Export", ToolbarIcon.Save, false)
                },
                cursor);

            float statusH = OverlayTheme.S(22f);
            RectangleF statusRect = new RectangleF(b.X, b.Bottom - statusH, b.Width, statusH);
            // The status bar shows the count with a plural suffix (1 callout, 2 callouts), the
            // selected title passed through OverlayUI.Truncate with a limit of 44, and the clock
            // time from ClockService.
            string selected = _selectedIndex >= 0 && _selectedIndex < _callouts.Count ? _callouts[_selectedIndex].Title : "(none selected)";
            Win2kChrome.DrawStatusBar(
                g,
                statusRect,
                new[]
                {
                    string.Format("{0} callout{1}", _callouts.Count, _callouts.Count == 1 ? "" : "s"),
                    OverlayUI.Truncate(selected, 44),
                    ClockService.Now(_config).ToString("HH:mm:ss")
                });

            // The pane area is inset 6 units on the left, right and top and sits between toolbar
            // and status bar; the height subtracts 12 for the top and bottom margins.
            RectangleF paneArea = new RectangleF(
                b.X + OverlayTheme.S(6f),
                toolbarRect.Bottom + OverlayTheme.S(6f),
                b.Width - OverlayTheme.S(12f),
                statusRect.Y - toolbarRect.Bottom - OverlayTheme.S(12f));

            // Both pane rectangles are kept in fields so OnScroll can test the cursor against the
            // detail pane between frames.
            OverlayUI.SplitMasterDetail(paneArea, 0.46f, OverlayTheme.S(300f), OverlayTheme.S(280f), OverlayTheme.S(6f), out _listPaneRect, out _detailPaneRect);
            DrawListPane(g, _listPaneRect, cursor);
            DrawDetailPane(g, _detailPaneRect, cursor);
        }

        /// <summary>
        /// Builds one row per callout in list order and tags each row with its index, so after the
        /// list view scrolls or clips, the returned RowTags still map the visible row rectangles
        /// back to _callouts.
        /// </summary>
        private void DrawListPane(Rage.Graphics g, RectangleF pane, PointF cursor)
        {
            OverlayUI.DrawTextMasked(
                g,
                L.Source("Callout History"),
                OverlayTheme.FontTitle,
                OverlayTheme.SizeSmall,
                new PointF(pane.X + OverlayTheme.S(2f), pane.Y),
                OverlayTheme.ChromeText);

            RectangleF listRect = new RectangleF(pane.X, pane.Y + OverlayTheme.S(16f), pane.Width, pane.Height - OverlayTheme.S(16f));
            // The column ratios sum to 1.0 (0.16 + 0.42 + 0.18 + 0.24).
            var columns = new[]
            {
                new Win2kChrome.ListColumn { Header = "Time", WidthRatio = 0.16f },
                new Win2kChrome.ListColumn { Header = "Callout", WidthRatio = 0.42f },
                new Win2kChrome.ListColumn { Header = "Status", WidthRatio = 0.18f },
                new Win2kChrome.ListColumn { Header = "Data", WidthRatio = 0.24f, Numeric = true }
            };

            var rows = new List<Win2kChrome.ListRow>(_callouts.Count);
            for (int i = 0; i < _callouts.Count; i++)
            {
                CalloutLogEntry callout = _callouts[i];
                rows.Add(new Win2kChrome.ListRow
                {
                    Cells = new[]
                    {
                        TimeText(callout),
                        callout.Title ?? "Callout",
                        callout.Status ?? "Logged",
                        DataText(callout)
                    },
                    AccentColor = StatusColor(callout),
                    Tag = i
                });
            }

            Win2kChrome.ListViewResult result = Win2kChrome.DrawListView(g, listRect, columns, rows, _listScroll, cursor, _selectedIndex);
            _rowHits = result.RowRects;
            // Any tag that isn't an int becomes -1.
            _rowIndexes = result.RowTags
                .Select(t => t is int index ? index : -1)
                .ToList();
        }

        /// <summary>
        /// Draws a sunken frame holding either an empty-state message or the selected callout's
        /// scrollable details. Content is drawn under a clip first and its measured height is then
        /// given to _detailScroll. So this frame's scroll limits come from this frame's content,
        /// while the drawing used the offset clamped on the previous frame.
        /// </summary>
        private void DrawDetailPane(Rage.Graphics g, RectangleF pane, PointF cursor)
        {
            OverlayUI.DrawTextMasked(
                g,
                L.Source("Callout Data"),
                OverlayTheme.FontTitle,
                OverlayTheme.SizeSmall,
                new PointF(pane.X + OverlayTheme.S(2f), pane.Y),
                OverlayTheme.ChromeText);

            RectangleF outer = new RectangleF(pane.X, pane.Y + OverlayTheme.S(16f), pane.Width, pane.Height - OverlayTheme.S(16f));
            RectangleF inner = Win2kChrome.DrawSunkenFrame(g, outer, OverlayUI.GetWindowFaceColor());

            if (_selectedIndex < 0 || _selectedIndex >= _callouts.Count)
            {
                OverlayUI.DrawEmptyState(g, inner, "No callout selected", "Accepted callouts and their captured data appear here.");
                return;
            }

            CalloutLogEntry callout = _callouts[_selectedIndex];
            float scrollW = OverlayTheme.S(16f);
            // Content is inset 8 units on the left and top, and its width leaves room for the
            // 16-unit scrollbar plus margins.
            RectangleF content = new RectangleF(inner.X + OverlayTheme.S(8f), inner.Y + OverlayTheme.S(8f), inner.Width - scrollW - OverlayTheme.S(12f), inner.Height - OverlayTheme.S(16f));

            float contentHeight;
            using (OverlayUI.PushClip(content))
            {
                contentHeight = DrawDetailContent(g, content, callout, _detailScroll.Offset);
            }

            _detailScroll.ContentHeight = contentHeight;
            _detailScroll.ViewHeight = content.Height;
            _detailScroll.LineHeight = OverlayTheme.S(22f);
            _detailScroll.Clamp();
            // Fills the margins between the frame's inner edge and the content area with the
            // window face colour, covering any part of a row that reaches past the content edges.
            MaskOutsideContent(g, inner, content);

            RectangleF scrollRect = new RectangleF(inner.Right - scrollW - OverlayTheme.S(4f), inner.Y + OverlayTheme.S(4f), scrollW, inner.Height - OverlayTheme.S(8f));
            Win2kChrome.DrawScrollbar(g, scrollRect, _detailScroll, cursor);
        }

        /// <summary>
        /// Lays out the header, the summary box and the event log from top to bottom, starting at
        /// content.Y minus the scroll offset. Header, summary and event rows are drawn only when
        /// they overlap the viewport vertically, but y advances past each one in every case, so the
        /// returned height doesn't depend on the offset.
        /// </summary>
        private float DrawDetailContent(Rage.Graphics g, RectangleF content, CalloutLogEntry callout, float scrollOff)
        {
            float y = content.Y - scrollOff;
            float headerH = OverlayTheme.S(126f);

            if (IntersectsVertically(new RectangleF(content.X, y, content.Width, headerH), content))
            {
                // The title leaves 112 units on the right for the status badge. The 126-unit
                // header holds five 18-unit meta lines starting 36 units down (36 + 5 × 18 = 126).
                OverlayUI.DrawTextMasked(
                    g,
                    OverlayUI.TruncateToWidth(callout.Title ?? "Callout", OverlayTheme.FontUI, OverlayTheme.SizeSubheading, Math.Max(0f, content.Width - OverlayTheme.S(112f))),
                    OverlayTheme.FontUI,
                    OverlayTheme.SizeSubheading,
                    new PointF(content.X, y),
                    OverlayTheme.TextPrimary);

                string status = callout.Status ?? "Logged";
                SizeF statusSize = Rage.Graphics.MeasureText(status.ToUpperInvariant(), OverlayTheme.FontTitle, OverlayTheme.SizeSmall);
                // The badge is the measured upper-case status width plus 9 units on each side, and
                // the text is centred in it.
                float statusW = statusSize.Width + OverlayTheme.S(18f);
                RectangleF statusBadge = new RectangleF(content.Right - statusW, y + OverlayTheme.S(4f), statusW, OverlayTheme.S(22f));
                OverlayUI.FillMasked(g, statusBadge, StatusColor(callout));
                OverlayUI.DrawTextMasked(g, status.ToUpperInvariant(), OverlayTheme.FontTitle, OverlayTheme.SizeSmall, new PointF(statusBadge.X + (statusBadge.Width - statusSize.Width) / 2f, OverlayUI.CenterTextY(statusBadge, status.ToUpperInvariant(), OverlayTheme.FontTitle, OverlayTheme.SizeSmall)), Color.White);

                float rowY = y + OverlayTheme.S(36f);
                // Times are converted to local time; a missing time shows "-".
                DrawMetaLine(g, content.X, ref rowY, content.Width, "Accepted", callout.AcceptedAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "-");
                DrawMetaLine(g, content.X, ref rowY, content.Width, "Closed", callout.FinishedAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "-");
                DrawMetaLine(g, content.X, ref rowY, content.Width, "Location", string.IsNullOrWhiteSpace(callout.Location) ? "-" : callout.Location);
                DrawMetaLine(g, content.X, ref rowY, content.Width, "Priority", string.IsNullOrWhiteSpace(callout.Priority) ? "-" : callout.Priority);
                DrawMetaLine(g, content.X, ref rowY, content.Width, "Agency", string.IsNullOrWhiteSpace(callout.Agency) ? "-" : callout.Agency);
            }

            y += headerH + OverlayTheme.S(8f);

            float summaryH = OverlayTheme.S(58f);
            if (IntersectsVertically(new RectangleF(content.X, y, content.Width, summaryH), content))
            {
                RectangleF summary = OverlayUI.DrawGroupBox(g, new RectangleF(content.X, y, content.Width, summaryH), "Summary");
                // The summary box is split into three equal columns, one counter each for
                // subjects, plates and events.
                float counterW = summary.Width / 3f;
                DrawSummaryCounter(g, summary.X, summary.Y, counterW, "Subjects", callout.Subjects.Count);
                DrawSummaryCounter(g, summary.X + counterW, summary.Y, counterW, "Plates", callout.Plates.Count);
                DrawSummaryCounter(g, summary.X + counterW * 2f, summary.Y, counterW, "Events", callout.Events.Count);
            }

            y += summaryH + OverlayTheme.S(10f);

            float eventHeaderY = y;
            OverlayUI.DrawTextMasked(g, L.Source("EVENT LOG"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall, new PointF(content.X, eventHeaderY), OverlayTheme.AccentLight);
            y += OverlayTheme.S(24f);

            // With no events, the placeholder line still takes 24 units, so an empty log keeps a
            // fixed height.
            if (callout.Events.Count == 0)
            {
                if (IntersectsVertically(new RectangleF(content.X, y, content.Width, OverlayTheme.S(22f)), content))
                {
                    OverlayUI.DrawTextMasked(g, L.Source("(no call data captured)"), OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(content.X, y), OverlayTheme.TextMuted);
                }

                y += OverlayTheme.S(24f);
            }
            else
            {
                foreach (CallContextEvent evt in callout.Events)
                {
                    float rowH = OverlayTheme.S(22f);
                    if (IntersectsVertically(new RectangleF(content.X, y, content.Width, rowH), content))
                    {
                        // Each event line reads local time, kind, primary and detail, as in "14:05
                        // Kind Primary - Detail", cut to the content width; flagged events use the
                        // danger colour.
                        string line = string.Format(
                            "{0:HH:mm} {1} {2} - {3}",
                            evt.AtUtc.ToLocalTime(),
                            evt.Kind,
                            evt.Primary,
                            evt.Detail);
                        OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(line, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, content.Width)), OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(content.X, y), evt.IsFlagged ? OverlayTheme.Danger : OverlayTheme.TextSecondary);
                    }

                    y += rowH;
                }
            }

            // The height is measured from the unscrolled top plus an 8-unit bottom margin. Example
            // with S = 1 and three events: 126 + 8 + 58 + 10 + 24 + 3 × 22 = 292, returned as 300.
            return (y - (content.Y - scrollOff)) + OverlayTheme.S(8f);
        }

        /// <summary>
        /// Lays out one 88-unit card per callout with 8-unit gaps, shifted by the list scroll. Hits
        /// are recorded only for cards wholly inside the padded viewport, so a card that is only
        /// partly visible is neither drawn nor clickable.
        /// </summary>
        private void DrawIos(Rage.Graphics g, RectangleF b, PointF cursor)
        {
            RectangleF content = OverlayUI.DrawPageHeader(g, b, "Callouts", string.Format("{0} callout{1}", _callouts.Count, _callouts.Count == 1 ? "" : "s"));
            if (_callouts.Count == 0)
            {
                OverlayUI.DrawTextMasked(g, L.Source("No callouts captured yet."), OverlayTheme.FontUI, OverlayTheme.SizeBody, new PointF(content.X + OverlayTheme.S(20f), content.Y + OverlayTheme.S(40f)), OverlayTheme.TextMuted);
                return;
            }

            _iosCardHits.Clear();
            _rowIndexes.Clear();
            float pad = OverlayTheme.S(12f);
            float cardH = OverlayTheme.S(88f);
            float gap = OverlayTheme.S(8f);
            float y = content.Y + pad - _listScroll.Offset;
            float bottomLimit = content.Bottom - pad;

            for (int i = 0; i < _callouts.Count; i++)
            {
                RectangleF card = new RectangleF(content.X + pad, y, content.Width - pad * 2f, cardH);
                // A card that crosses either padded edge is skipped entirely rather than clipped.
                if (card.Y >= content.Y + pad && card.Bottom <= bottomLimit)
                {
                    _iosCardHits.Add(card);
                    _rowIndexes.Add(i);
                    DrawIosCard(g, card, _callouts[i], cursor, i == _selectedIndex);
                }

                y += cardH + gap;
            }

            // Assumes uniform card height; for example, 5 cards at 88 + 8 plus 12 padding top and
            // bottom give 504 units of content.
            _listScroll.ContentHeight = _callouts.Count * (cardH + gap) + pad * 2f;
            _listScroll.ViewHeight = content.Height;
            // One wheel line moves exactly one card plus its gap.
            _listScroll.LineHeight = cardH + gap;
            _listScroll.Clamp();
            DrawIosScrollbar(g, new RectangleF(content.Right - OverlayTheme.S(6f), content.Y, OverlayTheme.S(3f), content.Height), _listScroll);
        }

        /// <summary>
        /// The background is the selection colour first, then the hover colour, then the plain card
        /// colour. A 4-unit status bar sits at the left, and the title stops 86 units short of the
        /// right edge to leave room for the time drawn 72 units from that edge.
        /// </summary>
        private static void DrawIosCard(Rage.Graphics g, RectangleF row, CalloutLogEntry callout, PointF cursor, bool selected)
        {
            Color bg = selected ? OverlayTheme.SelectionSoftBg : row.Contains(cursor) ? OverlayTheme.CardBgHover : OverlayTheme.IosCard;
            OverlayUI.DrawIosCard(g, row, bg, OverlayTheme.CornerCard);
            Color status = StatusColor(callout);
            OverlayUI.FillMasked(g, new RectangleF(row.X + OverlayTheme.S(12f), row.Y + OverlayTheme.S(12f), OverlayTheme.S(4f), row.Height - OverlayTheme.S(24f)), status);
            float textX = row.X + OverlayTheme.S(24f);
            float maxX = row.Right - OverlayTheme.S(86f);
            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(callout.Title ?? "Callout", OverlayTheme.FontTitle, OverlayTheme.SizeBody, Math.Max(0f, maxX - textX)), OverlayTheme.FontTitle, OverlayTheme.SizeBody, new PointF(textX, row.Y + OverlayTheme.S(10f)), OverlayTheme.TextPrimary);
            string subtitle = (callout.Status ?? "Logged") + " | " + DataText(callout);
            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(subtitle, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, row.Right - OverlayTheme.S(24f) - textX)), OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(textX, row.Y + OverlayTheme.S(34f)), OverlayTheme.TextSecondary);
            if (!string.IsNullOrWhiteSpace(callout.Location))
            {
                OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(callout.Location, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, row.Right - OverlayTheme.S(24f) - textX)), OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(textX, row.Y + OverlayTheme.S(56f)), OverlayTheme.TextMuted);
            }
            OverlayUI.DrawTextMasked(g, TimeText(callout), OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(row.Right - OverlayTheme.S(72f), row.Y + OverlayTheme.S(10f)), OverlayTheme.TextMuted);
        }

        /// <summary>
        /// The label column is 30% of the width, kept within 54 to 78 units: at S = 1, a width of
        /// 200 gives 60 and a width of 400 gives 78. The value is cut to fit the remaining width,
        /// and y advances 18 units for the next line.
        /// </summary>
        private static void DrawMetaLine(Rage.Graphics g, float x, ref float y, float width, string label, string value)
        {
            float labelW = Math.Min(OverlayTheme.S(78f), Math.Max(OverlayTheme.S(54f), width * 0.30f));
            OverlayUI.DrawTextMasked(g, L.Source(label), OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y + OverlayTheme.S(2f)), OverlayTheme.TextSecondary);
            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(value ?? "-", OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, width - labelW - OverlayTheme.S(4f))), OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x + labelW, y + OverlayTheme.S(2f)), OverlayTheme.TextPrimary);
            y += OverlayTheme.S(18f);
        }

        /// <summary>
        /// The label is cut to leave room for the number plus 14 units. The number is then placed 7
        /// units after the label's measured width, so a short label pulls the number left.
        /// </summary>
        private static void DrawSummaryCounter(Rage.Graphics g, float x, float y, float width, string label, int value)
        {
            string count = value.ToString();
            SizeF countSize = Rage.Graphics.MeasureText(count, OverlayTheme.FontTitle, OverlayTheme.SizeBody);
            string localized = OverlayUI.TruncateToWidth(L.Source(label), OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, width - countSize.Width - OverlayTheme.S(14f)));
            OverlayUI.DrawTextMasked(g, localized, OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y + OverlayTheme.S(3f)), OverlayTheme.TextSecondary);
            SizeF labelSize = Rage.Graphics.MeasureText(localized, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
            OverlayUI.DrawTextMasked(g, count, OverlayTheme.FontTitle, OverlayTheme.SizeBody, new PointF(x + labelSize.Width + OverlayTheme.S(7f), y), OverlayTheme.AccentBlue);
        }

        /// <summary>
        /// The overlap test is strict, so a block that only touches a viewport edge counts as
        /// outside.
        /// </summary>
        private static bool IntersectsVertically(RectangleF rect, RectangleF viewport)
        {
            return rect.Bottom > viewport.Y && rect.Y < viewport.Bottom;
        }

        /// <summary>
        /// Paints up to four strips: full-width strips above and below, and side strips only as
        /// tall as the content, so the corners are painted once.
        /// </summary>
        private static void MaskOutsideContent(Rage.Graphics g, RectangleF inner, RectangleF content)
        {
            Color color = OverlayUI.GetWindowFaceColor();
            float topH = Math.Max(0f, content.Y - inner.Y);
            float bottomH = Math.Max(0f, inner.Bottom - content.Bottom);
            float leftW = Math.Max(0f, content.X - inner.X);
            float rightW = Math.Max(0f, inner.Right - content.Right);

            if (topH > 0f)
            {
                OverlayUI.FillMasked(g, new RectangleF(inner.X, inner.Y, inner.Width, topH), color);
            }

            if (bottomH > 0f)
            {
                OverlayUI.FillMasked(g, new RectangleF(inner.X, content.Bottom, inner.Width, bottomH), color);
            }

            if (leftW > 0f)
            {
                OverlayUI.FillMasked(g, new RectangleF(inner.X, content.Y, leftW, content.Height), color);
            }

            if (rightW > 0f)
            {
                OverlayUI.FillMasked(g, new RectangleF(content.Right, content.Y, rightW, content.Height), color);
            }
        }

        /// <summary>
        /// Draws only a thumb, and nothing when the content fits. Example: view 300, content 600
        /// and track 300 give pct 0.5, thumb 150 and travel 150; an offset of 150 out of a maximum
        /// of 300 puts the thumb at track.Y + 75.
        /// </summary>
        private static void DrawIosScrollbar(Rage.Graphics g, RectangleF track, ScrollState scroll)
        {
            if (scroll == null || scroll.ContentHeight <= scroll.ViewHeight || track.Height <= 0f)
            {
                return;
            }

            float pct = scroll.ViewHeight / Math.Max(scroll.ViewHeight, scroll.ContentHeight);
            float thumbH = Math.Max(OverlayTheme.S(28f), track.Height * pct);
            float maxTravel = Math.Max(0f, track.Height - thumbH);
            // At least 1, so the division below never divides by zero.
            float maxScroll = Math.Max(1f, scroll.ContentHeight - scroll.ViewHeight);
            float thumbY = track.Y + maxTravel * (scroll.Offset / maxScroll);
            OverlayUI.FillRoundedRect(g, new RectangleF(track.X, thumbY, track.Width, thumbH), OverlayTheme.ScrollbarThumb, track.Width / 2f);
        }

        /// <summary>
        /// Prefers the accepted time, then the displayed time, then the created time; if none is
        /// set, the result is "--:--".
        /// </summary>
        private static string TimeText(CalloutLogEntry callout)
        {
            DateTime? dt = callout?.AcceptedAtUtc ?? callout?.DisplayedAtUtc ?? callout?.CreatedAtUtc;
            return dt == null ? "--:--" : dt.Value.ToLocalTime().ToString("HH:mm");
        }

        /// <summary>
        /// Joins the optional priority and agency with three counts, as in "High, North, 2 subj, 1
        /// plate, 5 evt". The count labels stay singular for any number.
        /// </summary>
        private static string DataText(CalloutLogEntry callout)
        {
            if (callout == null)
            {
                return "0 events";
            }

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(callout.Priority))
            {
                parts.Add(callout.Priority);
            }

            if (!string.IsNullOrWhiteSpace(callout.Agency))
            {
                parts.Add(callout.Agency);
            }

            parts.Add($"{callout.Subjects.Count} subj");
            parts.Add($"{callout.Plates.Count} plate");
            parts.Add($"{callout.Events.Count} evt");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Upper-casing makes the match ignore case; a null, empty or unknown status gets the
        /// warning colour.
        /// </summary>
        private static Color StatusColor(CalloutLogEntry callout)
        {
            string normalized = (callout?.Status ?? string.Empty).ToUpperInvariant();
            switch (normalized)
            {
                case "ACTIVE":
                    return OverlayTheme.Success;
                case "CLOSED":
                    return OverlayTheme.AccentBlue;
                case "NOT ACCEPTED":
                    return OverlayTheme.TextMuted;
                default:
                    return OverlayTheme.Warning;
            }
        }
    }
}
