/*
 * Runs a report page for the overlay with three modes. The list mode shows new-report tiles, the
 * current call, recent callouts and filed reports. The editor mode fills in a draft, and the
 * detail mode shows one filed report. Each Draw pass lays the page out and records hit rectangles
 * in fields, and OnClick tests those rectangles, so a click always acts on the layout of the last
 * drawn frame. Reports and the call snapshot are re-read on entry and then at most every 500 ms
 * from OnTick. Submitting a draft cleans it into a GeneralReport, schedules its review, stores it
 * and opens its detail view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rage;
using pdComp.Config;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Localization;
using pdComp.Storage;
using pdComp.Tracking;
using pdComp.UI.Input;
using pdComp.World;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay.Pages
{
    /// <summary>
    /// Mobile Data Terminal report list/editor.
    /// </summary>
    internal class ReportCenterPage : IOverlayPage, IOverlayPointerDragPage
    {
        /// <summary>
        /// Source of filed reports; may be null, in which case the list stays empty and Add is
        /// skipped.
        /// </summary>
        private readonly RecordStore _store;
        /// <summary>
        /// Supplies the live call snapshot, per-callout snapshots and callout history; every use
        /// tolerates null by falling back to an empty snapshot or list.
        /// </summary>
        private readonly CallContext _callContext;
        /// <summary>
        /// Used only as a fallback subject name when a draft's call snapshot has no subjects.
        /// </summary>
        private readonly ActiveSubject _active;
        private readonly KnownVehicleRegistry _vehicles;
        /// <summary>
        /// Read for the auto-populate switches, officer identity and the clock; a null config
        /// behaves as if both auto-populate options were on.
        /// </summary>
        private readonly PluginConfig _config;

        /// <summary>
        /// The current mode drives Title, the toolbar's enabled buttons, which draw method runs and
        /// how clicks and scrolls are routed.
        /// </summary>
        private Mode _mode = Mode.List;
        /// <summary>
        /// The report being edited; it is non-null only between StartDraft and SubmitDraft, and
        /// editor clicks dereference it without a null check.
        /// </summary>
        private DraftReport _draft;
        /// <summary>
        /// The report shown in Detail mode. Refresh re-resolves it by Id, and DrawDetail returns to
        /// List when it is null.
        /// </summary>
        private GeneralReport _selected;
        /// <summary>
        /// Index of the first filed report drawn in the list. It is kept between 0 and Count - 1 by
        /// OnScroll and Refresh.
        /// </summary>
        private int _scrollOffset;
        /// <summary>
        /// Minimum gap between automatic re-reads of the store and call context, so a per-frame
        /// OnTick does not rebuild the sorted list every frame.
        /// </summary>
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Passed as the length limit for the three multiline fields, so the prompt gets no
        /// practical cap for them.
        /// </summary>
        private const int LongReportTextMaxLength = int.MaxValue;

        /// <summary>
        /// Hit rectangles written during Draw and read by OnClick. The tile and back/submit
        /// rectangles keep whatever the last drawn mode left in them.
        /// </summary>
        private RectangleF _incidentHit, _uofHit, _damageHit, _deathHit, _backHit, _submitHit;
        private RectangleF _officerHit, _locationHit, _subjectHit, _plateHit, _specificHit, _narrativeHit, _dispoHit;
        /// <summary>
        /// Id and rectangle of every report row drawn in the last list frame; DrawList clears and
        /// refills it each frame.
        /// </summary>
        private readonly List<(Guid id, RectangleF r)> _rowHits = new List<(Guid id, RectangleF r)>();
        /// <summary>
        /// Id and rectangle of every callout-history row drawn in the last list frame, used to
        /// start a draft for that specific callout.
        /// </summary>
        private readonly List<(Guid id, RectangleF r)> _calloutRowHits = new List<(Guid id, RectangleF r)>();
        /// <summary>
        /// Toolbar button hits from the last Win2k-style Draw. This list is not refreshed under the
        /// iOS theme, where OnClick skips it.
        /// </summary>
        private List<Win2kChrome.ToolbarHit> _toolbarHits = new List<Win2kChrome.ToolbarHit>();
        /// <summary>
        /// Newest-first copy of the store's reports, rebuilt by Refresh; row indices and
        /// _scrollOffset refer to this list.
        /// </summary>
        private List<GeneralReport> _reports = new List<GeneralReport>();
        /// <summary>
        /// Call snapshot cached at the last Refresh, shown by the list's current-call strip.
        /// </summary>
        private CallContextSnapshot _snapshot = new CallContextSnapshot();

        /// <summary>
        /// Separate scroll states for the editor form and the detail view, so each keeps its own
        /// offset and thumb drag.
        /// </summary>
        private readonly ScrollState _editorScroll = new ScrollState();
        private readonly ScrollState _detailScroll = new ScrollState();

        public string NavLabel => "REPORTS";
        /// <summary>
        /// The page title changes only in Editor mode; Detail and List both show the center title.
        /// </summary>
        public string Title => _mode == Mode.Editor ? "NEW REPORT" : "REPORT CENTER";

        public ReportCenterPage(RecordStore store, CallContext callContext, ActiveSubject active,
                                KnownVehicleRegistry vehicles, PluginConfig config)
        {
            _store = store;
            _callContext = callContext;
            _active = active;
            _vehicles = vehicles;
            _config = config;
        }

        /// <summary>
        /// Resets to the list at the top, clears both sub-scroll offsets and refreshes at once. It
        /// then delays the next timed refresh by a full interval, since data was just read.
        /// </summary>
        public void OnEnter()
        {
            _mode = Mode.List;
            _scrollOffset = 0;
            _editorScroll.Offset = 0f;
            _detailScroll.Offset = 0f;
            Refresh();
            _nextRefreshAt = DateTime.UtcNow + RefreshInterval;
        }

        public void OnLeave() { }

        /// <summary>
        /// Called every tick; the actual re-read is throttled by RefreshIfDue.
        /// </summary>
        public void OnTick() => RefreshIfDue();

        /// <summary>
        /// Starts at MinValue, so the first RefreshIfDue runs at once if OnTick comes before
        /// OnEnter.
        /// </summary>
        private DateTime _nextRefreshAt = DateTime.MinValue;

        /// <summary>
        /// Routes the wheel to whichever scroll state the current mode owns; only List mode moves
        /// _scrollOffset directly.
        /// </summary>
        public void OnScroll(int delta)
        {
            if (_mode == Mode.Editor) { _editorScroll.ScrollLines(delta); return; }
            if (_mode == Mode.Detail) { _detailScroll.ScrollLines(delta); return; }
            // The list offset moves two rows per wheel step, against the sign of delta. For
            // example, offset 4 with delta 1 gives 2, and with 10 reports it can never exceed 9.
            var max = Math.Max(0, _reports.Count - 1);
            _scrollOffset = Math.Max(0, Math.Min(max, _scrollOffset - delta * 2));
        }

        /// <summary>
        /// Only the editor and detail views have draggable scrollbar thumbs; the list's indicator
        /// is drawn but not interactive.
        /// </summary>
        public bool TryBeginPointerDrag(PointF cursor)
        {
            if (_mode == Mode.Editor) return _editorScroll.TryBeginThumbDrag(cursor);
            if (_mode == Mode.Detail) return _detailScroll.TryBeginThumbDrag(cursor);
            return false;
        }

        public void ContinuePointerDrag(PointF cursor)
        {
            if (_mode == Mode.Editor) _editorScroll.DragThumb(cursor);
            else if (_mode == Mode.Detail) _detailScroll.DragThumb(cursor);
        }

        /// <summary>
        /// Ends drags on both scroll states, so a drag still ends cleanly if the mode changed
        /// mid-drag.
        /// </summary>
        public void EndPointerDrag()
        {
            _editorScroll.EndThumbDrag();
            _detailScroll.EndThumbDrag();
        }

        /// <summary>
        /// Re-reads reports sorted by CreatedAt with the newest first, and takes a fresh call
        /// snapshot. It re-finds the selected report by Id, so Detail shows the stored copy; if
        /// that report is gone, _selected becomes null. Finally it pulls the list offset back
        /// within range when reports shrink.
        /// </summary>
        private void Refresh()
        {
            _reports = (_store?.Reports ?? Array.Empty<GeneralReport>())
                .OrderByDescending(r => r.CreatedAt)
                .ToList();
            _snapshot = _callContext?.Snapshot ?? new CallContextSnapshot();
            if (_selected != null) _selected = _reports.FirstOrDefault(r => r.Id == _selected.Id);
            if (_scrollOffset > Math.Max(0, _reports.Count - 1)) _scrollOffset = Math.Max(0, _reports.Count - 1);
        }

        /// <summary>
        /// Refreshes only once the interval has passed. The next deadline is measured from this
        /// check's time, not from the previous deadline, so missed intervals are not made up.
        /// </summary>
        private void RefreshIfDue()
        {
            var now = DateTime.UtcNow;
            if (now < _nextRefreshAt) return;
            Refresh();
            _nextRefreshAt = now + RefreshInterval;
        }

        /// <summary>
        /// Dispatches a click against the hit rectangles recorded by the last Draw. Win2k toolbar
        /// buttons are checked first, but only for enabled ones, and then the click is handled by
        /// mode. In List mode, tiles start typed drafts, callout rows start an Incident draft with
        /// that callout's snapshot, and report rows open Detail.
        /// </summary>
        public void OnClick(PointF cursor)
        {
            if (!OverlayTheme.IsIos)
            {
                foreach (var b in _toolbarHits)
                {
                    if (!b.Enabled || !b.Bounds.Contains(cursor)) continue;
                    // Save is acted on only in the editor and Cancel only outside the list; a
                    // disabled or mismatched button falls through to the mode handling below.
                    if (b.Label == "Save" && _mode == Mode.Editor) { SubmitDraft(); return; }
                    if (b.Label == "Cancel" && _mode != Mode.List) { _mode = Mode.List; return; }
                }
            }

            if (_mode == Mode.List)
            {
                if (_incidentHit.Contains(cursor)) { StartDraft(GeneralReportType.Incident); return; }
                if (_uofHit.Contains(cursor)) { StartDraft(GeneralReportType.UseOfForce); return; }
                if (_damageHit.Contains(cursor)) { StartDraft(GeneralReportType.VehicleDamage); return; }
                if (_deathHit.Contains(cursor)) { StartDraft(GeneralReportType.DeathReport); return; }
                foreach (var (id, r) in _calloutRowHits)
                {
                    if (r.Contains(cursor))
                    {
                        // Uses the snapshot of the clicked callout rather than the live call, so
                        // the draft is filled from that call's data.
                        var snapshot = _callContext?.SnapshotForCallout(id) ?? new CallContextSnapshot();
                        StartDraft(GeneralReportType.Incident, snapshot);
                        return;
                    }
                }
                foreach (var (id, r) in _rowHits)
                {
                    if (r.Contains(cursor))
                    {
                        // The row may point to a report removed since the last frame; in that case
                        // the mode stays List and the click is consumed.
                        _selected = _reports.FirstOrDefault(x => x.Id == id);
                        if (_selected != null)
                        {
                            _detailScroll.Offset = 0f;
                            _mode = Mode.Detail;
                        }
                        return;
                    }
                }
                return;
            }

            if (_mode == Mode.Detail)
            {
                if (_backHit.Contains(cursor)) { _mode = Mode.List; return; }
                // In Detail mode, any click that is not Back goes to the scrollbar, which handles
                // track and arrow clicks itself.
                _detailScroll.HandleScrollbarClick(cursor);
                return;
            }

            // From here on the mode is Editor. Back drops to the list but keeps _draft, and
            // StartDraft replaces it on the next draft.
            if (_backHit.Contains(cursor)) { _mode = Mode.List; return; }
            if (_submitHit.Contains(cursor)) { SubmitDraft(); return; }
            // A click consumed by the editor scrollbar must not also open a field prompt under it.
            if (_editorScroll.HandleScrollbarClick(cursor)) return;

            // Field rectangles are empty when scrolled out of view, so only visible fields can be
            // clicked.
            if (_officerHit.Contains(cursor))
            {
                EditField("Officer", v =>
                {
                    // The officer name is trimmed and persisted to config, so later drafts start
                    // with it through OfficerIdentity.Current.
                    _draft.OfficerName = v?.Trim();
                    OfficerIdentity.Persist(_config, _draft.OfficerName);
                }, _draft.OfficerName, 48);
                return;
            }
            if (_locationHit.Contains(cursor)) { EditField("Location", v => _draft.Location = v, _draft.Location, 80); return; }
            if (_subjectHit.Contains(cursor)) { EditField("Subject", v => _draft.SubjectFullName = v, _draft.SubjectFullName, 80); return; }
            // Plates are trimmed and upper-cased on entry; a null entry stays null through the
            // conditional access.
            if (_plateHit.Contains(cursor)) { EditField("License plate", v => _draft.LicensePlate = v?.Trim().ToUpperInvariant(), _draft.LicensePlate, 16); return; }
            // The long text fields open a multiline prompt, and the type-specific one is titled
            // with the draft type's label.
            if (_specificHit.Contains(cursor)) { EditField(SpecificLabel(_draft.Type), v => _draft.TypeSpecificSummary = v, _draft.TypeSpecificSummary, LongReportTextMaxLength, multiline: true); return; }
            if (_narrativeHit.Contains(cursor)) { EditField("Narrative", v => _draft.Narrative = v, _draft.Narrative, LongReportTextMaxLength, multiline: true); return; }
            if (_dispoHit.Contains(cursor)) { EditField("Disposition", v => _draft.Disposition = v, _draft.Disposition, LongReportTextMaxLength, multiline: true); return; }
        }

        /// <summary>
        /// Shows a modal text prompt pre-filled with the current value, or empty for null. It
        /// applies the result only when the prompt returns non-null, so a null result leaves the
        /// field unchanged.
        /// </summary>
        private void EditField(string title, System.Action<string> setter, string value, int max, bool multiline = false)
        {
            var v = TextInputPrompt.Show(title, value ?? string.Empty, max, multiline);
            if (v != null) setter(v);
        }

        private void StartDraft(GeneralReportType type)
        {
            StartDraft(type, null);
        }

        /// <summary>
        /// Builds a fresh draft. The snapshot used is the passed callout snapshot, else the live
        /// call snapshot, else an empty one. With auto-fill on, the subject comes from the
        /// snapshot's first subject, else the active subject, and the plate from the snapshot's
        /// first plate, else the first tagged vehicle plate. With auto-fill off, both start empty.
        /// </summary>
        private void StartDraft(GeneralReportType type, CallContextSnapshot selectedCallout)
        {
            var snap = selectedCallout ?? _callContext?.Snapshot ?? new CallContextSnapshot();
            var autoId = AutoPopulateIdFields();
            var autoPlates = AutoPopulateLicensePlates();
            // FirstOrDefault yields null for an empty subject list, which IsNullOrWhiteSpace
            // treats like empty, so the active-subject fallback still applies.
            var autoSubject = autoId ? snap.Subjects.FirstOrDefault() : string.Empty;
            if (autoId && string.IsNullOrWhiteSpace(autoSubject) && _active != null && _active.HasValue)
                autoSubject = _active.FullName;
            var autoPlate = autoPlates ? snap.Plates.FirstOrDefault() : string.Empty;
            // The tagged-plate fallback may itself yield null when no vehicles are tagged or the
            // registry is null; the field then shows as not entered.
            if (autoPlates && string.IsNullOrWhiteSpace(autoPlate))
                autoPlate = _vehicles?.AllTaggedPlates().FirstOrDefault();
            // Location prefers the callout's location, then the scene label, then "Unknown".
            // Disposition starts as pending review. Only the first 24 snapshot events are copied
            // into the draft's context lines.
            _draft = new DraftReport
            {
                Type = type,
                OfficerName = OfficerIdentity.Current(_config),
                Location = !string.IsNullOrWhiteSpace(snap.CalloutLocation)
                    ? snap.CalloutLocation
                    : SceneHelper.GetLocationLabel() ?? "Unknown",
                SubjectFullName = autoSubject,
                LicensePlate = autoPlate,
                CalloutId = snap.CalloutId,
                CalloutTitle = snap.CalloutTitle,
                CalloutSource = !string.IsNullOrWhiteSpace(snap.CalloutTitle) ? snap.CalloutTitle
                                : string.IsNullOrWhiteSpace(snap.Source) ? "pdComp" : snap.Source,
                CallSummary = BuildCallSummary(snap),
                Disposition = "Pending review",
                Context = snap.Events.Take(24).Select(ToReportLine).ToList()
            };
            // The form is scrolled to the top, so a new draft never opens at the previous draft's
            // offset.
            _editorScroll.Offset = 0f;
            _mode = Mode.Editor;
        }

        private bool AutoPopulateIdFields()
        {
            // A missing config counts as enabled, so drafts auto-fill by default.
            return _config == null || _config.AutoPopulateIdFields;
        }

        private bool AutoPopulateLicensePlates()
        {
            return _config == null || _config.AutoPopulateLicensePlates;
        }

        /// <summary>
        /// Turns the draft into a stored report. Clean maps blank fields to null and trims the
        /// rest, and review scheduling runs on the report before it is added to the store. The page
        /// then shows the new report in Detail mode and refreshes. If the store does not return the
        /// report on that refresh, _selected becomes null and the next draw falls back to List.
        /// </summary>
        private void SubmitDraft()
        {
            if (_draft == null) return;
            var report = new GeneralReport
            {
                Type = _draft.Type,
                CreatedAtWall = ClockService.Now(_config),
                OfficerName = Clean(_draft.OfficerName),
                Location = Clean(_draft.Location),
                SubjectFullName = Clean(_draft.SubjectFullName),
                LicensePlate = Clean(_draft.LicensePlate),
                CalloutId = _draft.CalloutId,
                CalloutTitle = Clean(_draft.CalloutTitle),
                CalloutSource = Clean(_draft.CalloutSource),
                CallSummary = Clean(_draft.CallSummary),
                TypeSpecificSummary = Clean(_draft.TypeSpecificSummary),
                Narrative = Clean(_draft.Narrative),
                Disposition = Clean(_draft.Disposition),
                Context = _draft.Context ?? new List<ReportContextLine>()
            };
            ReportReviewEngine.ScheduleNew(report, _config);
            _store?.Add(report);
            _selected = report;
            _draft = null;
            _detailScroll.Offset = 0f;
            _mode = Mode.Detail;
            // The notification text uses game colour codes before the plugin name, followed by the
            // report type label.
            Game.DisplayNotification("~b~pdComp:~s~ " + TypeLabel(report.Type) + " filed.");
            Refresh();
        }

        /// <summary>
        /// The iOS theme draws the mode view over the whole bounds. The Win2k theme stacks a menu
        /// bar, a toolbar and a status bar, and gives the mode view the space between the toolbar
        /// and the status bar.
        /// </summary>
        public void Draw(Graphics g, RectangleF b, PointF cursor)
        {
            if (OverlayTheme.IsIos)
            {
                if (_mode == Mode.Editor) DrawEditor(g, b, cursor);
                else if (_mode == Mode.Detail) DrawDetail(g, b, cursor);
                else DrawList(g, b, cursor);
                return;
            }

            var menu = new RectangleF(b.X, b.Y, b.Width, OverlayTheme.S(20));
            Win2kChrome.DrawMenuBar(g, menu, new[] { "File", "Edit", "View", "Help" }, cursor);

            // Toolbar enablement mirrors OnClick. New is enabled only in List and Save only in
            // Editor, Cancel is enabled outside List, and Print is always disabled.
            bool canSave = _mode == Mode.Editor;
            var toolbar = new RectangleF(b.X, menu.Bottom, b.Width, OverlayTheme.S(34));
            // The returned hit list replaces the previous frame's, and OnClick reads it on the
            // next click.
            _toolbarHits = Win2kChrome.DrawToolbar(g, toolbar, new[]
            {
                ToolbarButton.Of("New", ToolbarIcon.New, _mode == Mode.List),
                ToolbarButton.Of("Save", ToolbarIcon.Save, canSave),
                ToolbarButton.Of("Cancel", ToolbarIcon.Cancel, _mode != Mode.List),
                ToolbarButton.Sep,
                ToolbarButton.Of("Print", ToolbarIcon.Print, false)
            }, cursor);

            float statusH = OverlayTheme.S(22);
            var status = new RectangleF(b.X, b.Bottom - statusH, b.Width, statusH);
            var modeLabel = _mode == Mode.Editor ? "Editing" : (_mode == Mode.Detail ? "Viewing" : "List");
            // The report count is read straight from the store, so it can differ from _reports
            // between timed refreshes.
            Win2kChrome.DrawStatusBar(g, status, new[] {
                "Mode: " + modeLabel,
                $"Reports: {_store?.Reports?.Count ?? 0}",
                ClockService.Now(_config).ToString("HH:mm:ss") });

            var content = new RectangleF(b.X, toolbar.Bottom, b.Width, status.Y - toolbar.Bottom);

            if (_mode == Mode.Editor) { DrawEditor(g, content, cursor); return; }
            if (_mode == Mode.Detail) { DrawDetail(g, content, cursor); return; }
            DrawList(g, content, cursor);
        }

        // --------------------------------------------------------------
        // List mode — reports list + report-type tiles
        // --------------------------------------------------------------
        private void DrawList(Graphics g, RectangleF b, PointF cursor)
        {
            // Row hit lists are rebuilt from scratch every frame, so rows scrolled out or removed
            // can no longer be clicked.
            _rowHits.Clear();
            _calloutRowHits.Clear();
            float pad = OverlayTheme.S(24);
            float y = b.Y + pad;

            OverlayUI.DrawTextMasked(g, L.Source("REPORT CENTER"),
                OverlayTheme.FontUI,
                OverlayTheme.SizeSubheading,
                new PointF(b.X + pad, y),
                OverlayTheme.AccentLight);

            y += OverlayTheme.S(34);

            float tileGap = OverlayTheme.S(12);
            // Four equal tiles share the padded width minus three gaps. For example, width 1000
            // with pad 24 and gap 12 gives (1000 - 48 - 36) / 4 = 229 per tile.
            float tw = (b.Width - pad * 2 - tileGap * 3) / 4f;
            float th = OverlayTheme.S(48);
            _incidentHit = new RectangleF(b.X + pad, y, tw, th);
            _uofHit = new RectangleF(_incidentHit.Right + tileGap, y, tw, th);
            _damageHit = new RectangleF(_uofHit.Right + tileGap, y, tw, th);
            _deathHit = new RectangleF(_damageHit.Right + tileGap, y, tw, th);
            DrawReportTypeTile(g, _incidentHit, "INCIDENT", OverlayTheme.AccentBlue, cursor);
            DrawReportTypeTile(g, _uofHit, "UOF", OverlayTheme.Danger, cursor);
            DrawReportTypeTile(g, _damageHit, "VEH DAMAGE", OverlayTheme.Warning, cursor);
            DrawReportTypeTile(g, _deathHit, "DEATH", OverlayTheme.Danger, cursor);

            // Fixed vertical bands follow the tiles: the context strip is 66 high in an 84 band,
            // and the callout picker is 124 high in a 142 band. Each band leaves 18 below its
            // panel.
            y += th + OverlayTheme.S(18);
            DrawContextStrip(g, new RectangleF(b.X + pad, y, b.Width - pad * 2, OverlayTheme.S(66)));
            y += OverlayTheme.S(84);
            DrawCalloutPicker(g, new RectangleF(b.X + pad, y, b.Width - pad * 2, OverlayTheme.S(124)), cursor);
            y += OverlayTheme.S(142);
            OverlayUI.DrawTextMasked(g, $"FILED REPORTS ({_reports.Count})",
                OverlayTheme.FontUI,
                OverlayTheme.SizeSubheading,
                new PointF(b.X + pad, y),
                OverlayTheme.AccentLight);
            y += OverlayTheme.S(30);

            OverlayUI.FillMasked(g, new RectangleF(b.X + pad, y, b.Width - pad * 2, 1), OverlayTheme.DividerLine);
            y += OverlayTheme.S(12);

            // With no reports, the placeholder is drawn and the scroll indicator is skipped.
            if (_reports.Count == 0)
            {
                OverlayUI.DrawTextMasked(g, L.Source("(no supplemental reports filed)"),
                    OverlayTheme.FontUI,
                    OverlayTheme.SizeBody,
                    new PointF(b.X + pad, y + OverlayTheme.S(12)),
                    OverlayTheme.TextMuted);
                return;
            }

            float rowH = OverlayTheme.S(58);
            int visible = 0;
            // Rows are drawn from the scroll offset down until the next 58-high row would cross
            // the bottom padding. Rows are spaced 63 apart, and visible counts how many fit for
            // the indicator.
            for (int i = _scrollOffset; i < _reports.Count; i++)
            {
                if (y + rowH > b.Bottom - pad) break;
                var row = new RectangleF(b.X + pad, y, b.Width - pad * 2, rowH);
                DrawReportRow(g, row, _reports[i], cursor);
                _rowHits.Add((_reports[i].Id, row));
                y += rowH + OverlayTheme.S(5);
                visible++;
            }
            // The indicator spans the whole padded page height, not just the rows area.
            DrawScrollIndicator(g, new RectangleF(b.X + pad, b.Y + pad, b.Width - pad * 2, b.Height - pad * 2), visible);
        }

        // --------------------------------------------------------------
        // Editor mode
        // --------------------------------------------------------------
        private void DrawEditor(Graphics g, RectangleF b, PointF cursor)
        {
            if (_draft == null) return;
            // Hit rectangles are cleared first, so a field that is not drawn this frame cannot
            // take a click.
            ClearEditorHits();
            float pad = OverlayTheme.IsIos ? OverlayTheme.S(20) : OverlayTheme.S(16);
            float headerH = OverlayTheme.S(34);
            _backHit = new RectangleF(b.X + pad, b.Y + pad, OverlayTheme.S(104), headerH);
            _submitHit = new RectangleF(b.Right - pad - OverlayTheme.S(160), b.Y + pad, OverlayTheme.S(160), headerH);
            OverlayUI.DrawBackButton(g, _backHit, cursor);
            OverlayUI.DrawButton(g, _submitHit, "FILE REPORT", cursor, OverlayTheme.Success);
            var titleText = OverlayUI.TruncateToWidth(TypeLabel(_draft.Type), OverlayTheme.FontUI, OverlayTheme.SizeHeading, Math.Max(0, _submitHit.X - (_backHit.Right + OverlayTheme.S(20))));
            OverlayUI.DrawTextMasked(g, titleText, OverlayTheme.FontUI, OverlayTheme.SizeHeading, new PointF(_backHit.Right + OverlayTheme.S(14), b.Y + pad + (headerH - OverlayTheme.SizeHeading) / 2f - OverlayTheme.S(1)), OverlayTheme.TextPrimary);

            // Form rows live in a scrollable sub-region; the call-data panel
            // stays docked on the right when there is room for it.
            float rowH = OverlayTheme.S(46);
            float bodyH = OverlayTheme.S(84);
            float textH = OverlayTheme.S(122);
            float bigH = OverlayTheme.S(74);
            float gap = OverlayTheme.S(8);
            float scrollTop = _backHit.Bottom + OverlayTheme.S(14);
            float viewportH = Math.Max(0, b.Bottom - scrollTop - pad);
            // Content height is four single-line rows, three taller text fields and six gaps. In
            // unscaled units that is 46*4 + 84 + 122 + 74 + 8*6 = 512.
            float totalH = rowH * 4 + bodyH + textH + bigH + gap * 6;

            _editorScroll.LineHeight = OverlayTheme.S(38);
            _editorScroll.ContentHeight = totalH;
            _editorScroll.ViewHeight = viewportH;
            // The scroll state is re-sized every frame before use, so a resized page or window
            // re-clamps the offset.
            _editorScroll.Clamp();

            // The scrollbar takes width only when the content overflows the viewport, and the form
            // narrows by its width plus a 6 gap.
            float scrollbarW = _editorScroll.HasOverflow ? OverlayTheme.S(16) : 0f;
            // Below 720 wide, the form takes the full width and the context panel is hidden.
            // Otherwise the form gets 60% of the width, but never less than 220.
            bool stacked = b.Width < OverlayTheme.S(720);
            float formW = stacked ? (b.Width - pad * 2) : (b.Width * 0.6f - pad);
            float formAreaW = Math.Max(OverlayTheme.S(220), formW - (scrollbarW > 0 ? scrollbarW + OverlayTheme.S(6) : 0f));
            if (stacked) formAreaW = Math.Max(0, b.Width - pad * 2 - (scrollbarW > 0 ? scrollbarW + OverlayTheme.S(6) : 0f));

            var formArea = new RectangleF(b.X + pad, scrollTop, formAreaW, viewportH);
            var scrollbarArea = RectangleF.Empty;
            // The context panel starts after the scrollbar when one is shown, else right after the
            // form, and gets whatever width remains.
            float contextStartX = formArea.Right + pad;
            if (scrollbarW > 0f)
            {
                scrollbarArea = new RectangleF(formArea.Right + OverlayTheme.S(6), formArea.Y, scrollbarW, formArea.Height);
                contextStartX = scrollbarArea.Right + pad;
            }
            float contextW = Math.Max(0, b.Right - pad - contextStartX);
            var contextArea = new RectangleF(contextStartX, scrollTop, contextW, viewportH);

            // Fields start above the viewport top by the scroll offset, and each Field call
            // advances y by its height plus the gap.
            float y = formArea.Y - _editorScroll.Offset;
            using (OverlayUI.PushClip(formArea))
            {
                _officerHit = Field(g, formArea, formArea, ref y, rowH, gap, "OFFICER", _draft.OfficerName, cursor);
                _locationHit = Field(g, formArea, formArea, ref y, rowH, gap, "LOCATION", _draft.Location, cursor);
                _subjectHit = Field(g, formArea, formArea, ref y, rowH, gap, "SUBJECT", _draft.SubjectFullName, cursor);
                _plateHit = Field(g, formArea, formArea, ref y, rowH, gap, "PLATE", _draft.LicensePlate, cursor);
                _specificHit = Field(g, formArea, formArea, ref y, bodyH, gap, SpecificLabel(_draft.Type), _draft.TypeSpecificSummary, cursor);
                _narrativeHit = Field(g, formArea, formArea, ref y, textH, gap, "NARRATIVE", _draft.Narrative, cursor);
                _dispoHit = Field(g, formArea, formArea, ref y, bigH, gap, "DISPOSITION", _draft.Disposition, cursor);
            }

            if (scrollbarW > 0f)
                Win2kChrome.DrawScrollbar(g, scrollbarArea, _editorScroll, cursor);

            // The call-data panel appears only in the wide layout, and only when at least 180 is
            // left for it.
            if (!stacked && contextArea.Width >= OverlayTheme.S(180))
            {
                DrawContextPanel(g, contextArea, _draft.Context);
                return;
            }
        }

        /// <summary>
        /// Shows one filed report. It sizes the content, adds a scrollbar on overflow, then draws a
        /// stacked or two-column layout clipped to the viewport, skipping parts that fall outside
        /// it.
        /// </summary>
        private void DrawDetail(Graphics g, RectangleF b, PointF cursor)
        {
            // A report removed by Refresh sends the page back to the list instead of drawing stale
            // data.
            if (_selected == null) { _mode = Mode.List; return; }
            float pad = OverlayTheme.S(24);
            _backHit = new RectangleF(b.X + pad, b.Y + pad, OverlayTheme.S(108), OverlayTheme.S(36));
            OverlayUI.DrawBackButton(g, _backHit, cursor);
            var titleText = OverlayUI.TruncateToWidth(TypeLabel(_selected.Type), OverlayTheme.FontUI, OverlayTheme.SizeHeading, Math.Max(0, b.Right - pad - (_backHit.Right + OverlayTheme.S(16))));
            OverlayUI.DrawTextMasked(g, titleText, OverlayTheme.FontUI, OverlayTheme.SizeHeading, new PointF(_backHit.Right + OverlayTheme.S(16), b.Y + pad + OverlayTheme.S(1)), OverlayTheme.TextPrimary);

            float contentTop = _backHit.Bottom + OverlayTheme.S(18);
            bool stacked = b.Width < OverlayTheme.S(720);
            float viewportH = Math.Max(0, b.Bottom - contentTop - pad);
            float viewportW = Math.Max(0, b.Width - pad * 2);
            // Content height depends on the text wrap width, so it is measured first at the full
            // width.
            float totalH = DetailContentHeight(viewportW, stacked, pad);
            _detailScroll.LineHeight = OverlayTheme.S(38);
            _detailScroll.ContentHeight = totalH;
            _detailScroll.ViewHeight = viewportH;
            _detailScroll.Clamp();

            float scrollbarW = _detailScroll.HasOverflow ? OverlayTheme.S(16) : 0f;
            // When a scrollbar is needed, the viewport narrows, and the narrower width can wrap
            // text onto more lines. The height is therefore measured again and the offset
            // re-clamped.
            if (scrollbarW > 0f)
            {
                viewportW = Math.Max(0, b.Width - pad * 2 - scrollbarW - OverlayTheme.S(6));
                totalH = DetailContentHeight(viewportW, stacked, pad);
                _detailScroll.ContentHeight = totalH;
                _detailScroll.Clamp();
            }
            var viewport = new RectangleF(b.X + pad, contentTop, viewportW, _detailScroll.ViewHeight);
            var scrollbar = scrollbarW > 0f
                ? new RectangleF(viewport.Right + OverlayTheme.S(6), viewport.Y, scrollbarW, viewport.Height)
                : RectangleF.Empty;
            // Drawing starts above the viewport by the scroll offset; every block below is placed
            // relative to this moving y.
            float y = viewport.Y - _detailScroll.Offset;

            using (OverlayUI.PushClip(viewport))
            {
                if (stacked)
                {
                    // The stacked layout has the report table, then the text blocks, then a
                    // 140-high context panel, one below the other.
                    var table = new RectangleF(viewport.X, y, viewport.Width, ReportTableHeight());
                    if (IntersectsViewport(table, viewport))
                        OverlayUI.DrawTable(g, table, y, "REPORT", ReportRows(), 0.34f);
                    y += table.Height + OverlayTheme.S(10);
                    // The detail area's height is what remains of the measured content below the
                    // table; DrawTextBlock only uses its X and width.
                    var detail = new RectangleF(viewport.X, y, viewport.Width, totalH - (y - (viewport.Y - _detailScroll.Offset)));
                    DrawTextBlock(g, detail, viewport, ref y, SpecificLabel(_selected.Type), _selected.TypeSpecificSummary);
                    DrawTextBlock(g, detail, viewport, ref y, "NARRATIVE", _selected.Narrative);
                    if (HasReviewFeedback(_selected))
                        DrawTextBlock(g, detail, viewport, ref y, "REVIEW FEEDBACK", ReviewFeedbackText(_selected));
                    // The context panel is cut to the visible part of the viewport before drawing,
                    // so its line count matches what can be seen.
                    var context = new RectangleF(viewport.X, y + OverlayTheme.S(8), viewport.Width, OverlayTheme.S(140));
                    if (IntersectsViewport(context, viewport))
                        DrawContextPanel(g, BoundToViewport(context, viewport), _selected.Context);
                }
                else
                {
                    // The two-column layout splits the width minus pad evenly. The table goes on
                    // the left and the text blocks plus the context panel go on the right, each
                    // column starting at the same y.
                    float leftW = (viewport.Width - pad) / 2f;
                    var left = new RectangleF(viewport.X, y, leftW, totalH);
                    var right = new RectangleF(left.Right + pad, y, leftW, totalH);
                    if (IntersectsViewport(new RectangleF(left.X, y, left.Width, ReportTableHeight()), viewport))
                        OverlayUI.DrawTable(g, left, y, "REPORT", ReportRows(), 0.34f);
                    float rightY = y;
                    DrawTextBlock(g, right, viewport, ref rightY, SpecificLabel(_selected.Type), _selected.TypeSpecificSummary);
                    DrawTextBlock(g, right, viewport, ref rightY, "NARRATIVE", _selected.Narrative);
                    if (HasReviewFeedback(_selected))
                        DrawTextBlock(g, right, viewport, ref rightY, "REVIEW FEEDBACK", ReviewFeedbackText(_selected));
                    // The right-column context panel fills down to the measured content bottom,
                    // with at least 120 of height.
                    var context = new RectangleF(right.X, rightY + OverlayTheme.S(8), right.Width, Math.Max(OverlayTheme.S(120), right.Bottom - rightY - OverlayTheme.S(8)));
                    if (IntersectsViewport(context, viewport))
                        DrawContextPanel(g, BoundToViewport(context, viewport), _selected.Context);
                }
            }

            if (scrollbarW > 0f)
                Win2kChrome.DrawScrollbar(g, scrollbar, _detailScroll, cursor);
        }

        /// <summary>
        /// Returns the scrollable height of the detail view for a given width. The stacked form
        /// adds the table, a 10 gap, each text block and, after an 8 gap, the 140 context panel.
        /// The two-column form returns the taller of the fixed table and the right column, whose
        /// panel is 120. Text widths are at least 120.
        /// </summary>
        private float DetailContentHeight(float viewportWidth, bool compact, float gap)
        {
            if (_selected == null) return 0;
            var tableH = ReportTableHeight();
            if (compact)
            {
                var width = Math.Max(OverlayTheme.S(120), viewportWidth);
                var feedbackH = HasReviewFeedback(_selected) ? TextBlockHeight(width, ReviewFeedbackText(_selected)) : 0f;
                // Review feedback is counted only when HasReviewFeedback would also draw it, so
                // the measured and drawn heights agree.
                return tableH + OverlayTheme.S(10) + TextBlockHeight(width, _selected.TypeSpecificSummary) + TextBlockHeight(width, _selected.Narrative) + feedbackH + OverlayTheme.S(8) + OverlayTheme.S(140);
            }
            // gap is the page pad, matching the split between the columns used by DrawDetail.
            var leftW = Math.Max(OverlayTheme.S(120), (viewportWidth - gap) / 2f);
            var right = TextBlockHeight(leftW, _selected.TypeSpecificSummary) + TextBlockHeight(leftW, _selected.Narrative) + (HasReviewFeedback(_selected) ? TextBlockHeight(leftW, ReviewFeedbackText(_selected)) : 0f) + OverlayTheme.S(8) + OverlayTheme.S(120);
            return Math.Max(tableH, right);
        }

        private static float ReportTableHeight()
        {
            // The report table has a fixed height, because it always has the same nine rows.
            return OverlayTheme.S(278);
        }

        /// <summary>
        /// Builds the report table as label, value and optional colour. A null colour leaves the
        /// table's default colour.
        /// </summary>
        private (string, string, System.Drawing.Color?)[] ReportRows()
        {
            return new[]
            {
                ("Date", ClockService.Display(_selected.CreatedAtWall, _selected.CreatedAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), (System.Drawing.Color?)null),
                ("Officer", _selected.OfficerName, (System.Drawing.Color?)null),
                ("Location", _selected.Location, (System.Drawing.Color?)null),
                ("Callout", string.IsNullOrWhiteSpace(_selected.CalloutTitle) ? _selected.CalloutSource : _selected.CalloutTitle, (System.Drawing.Color?)OverlayTheme.AccentLight),
                ("Subject", _selected.SubjectFullName, (System.Drawing.Color?)null),
                ("Plate", _selected.LicensePlate, (System.Drawing.Color?)null),
                ("Source", _selected.CalloutSource, (System.Drawing.Color?)OverlayTheme.TextSecondary),
                ("Disposition", _selected.Disposition, (System.Drawing.Color?)OverlayTheme.AccentLight),
                ("Review", ReviewStatusLabel(_selected), (System.Drawing.Color?)ReviewStatusColor(_selected))
            };
        }

        /// <summary>
        /// Draws one form field at y when it intersects the viewport, and always advances y by its
        /// height plus the gap, so later fields keep their positions. It returns an empty rectangle
        /// for hidden fields, so OnClick cannot hit them.
        /// </summary>
        private RectangleF Field(Graphics g, RectangleF area, RectangleF viewport, ref float y, float h, float gap, string label, string value, PointF cursor)
        {
            var r = new RectangleF(area.X, y, area.Width, h);
            bool visible = IntersectsViewport(r, viewport);
            if (visible)
                OverlayUI.DrawFormField(g, r, cursor, label, string.IsNullOrWhiteSpace(value) ? "(click to enter)" : value);
            y += h + gap;
            return visible ? r : RectangleF.Empty;
        }

        /// <summary>
        /// Win2k-style tile for creating a report of one type, with an accent
        /// stripe and a "NEW" caption above the type label.
        /// </summary>
        private static void DrawReportTypeTile(Graphics g, RectangleF r, string label, Color accent, PointF cursor)
        {
            // The tile reacts to hover through the cursor passed in each frame; clicks are handled
            // in OnClick through the stored tile rectangles.
            bool hover = r.Contains(cursor);
            OverlayUI.DrawRaisedBevel(g, r, hover ? OverlayTheme.ButtonFaceHover : OverlayTheme.ButtonFace);
            // The accent stripe sits inside the 2-pixel bevel edge on the left.
            OverlayUI.FillMasked(g, new RectangleF(r.X + 2, r.Y + 2, OverlayTheme.S(4), r.Height - 4), accent);

            OverlayUI.DrawTextMasked(g, L.Source("NEW"),
                OverlayTheme.FontUI,
                OverlayTheme.SizeSmall,
                new PointF(r.X + OverlayTheme.S(12), r.Y + OverlayTheme.S(7)),
                OverlayTheme.TextMuted);

            // The type label is truncated to the tile width minus its left inset, so narrow tiles
            // clip the label rather than overflow.
            var labelText = OverlayUI.TruncateToWidth(L.Source(label), OverlayTheme.FontTitle, OverlayTheme.SizeBody, Math.Max(0, r.Width - OverlayTheme.S(18)));
            OverlayUI.DrawTextMasked(g, labelText,
                OverlayTheme.FontTitle,
                OverlayTheme.SizeBody,
                new PointF(r.X + OverlayTheme.S(12), r.Y + OverlayTheme.S(23)),
                accent);
        }

        /// <summary>
        /// Summarises the cached call snapshot in one truncated line: title or source, priority,
        /// and counts of subjects, plates and events.
        /// </summary>
        private void DrawContextStrip(Graphics g, RectangleF r)
        {
            OverlayUI.DrawPanel(g, r, null);
            float x = r.X + OverlayTheme.S(16);
            float y = r.Y + OverlayTheme.S(10);
            OverlayUI.DrawTextMasked(g, L.Source("CURRENT CALL"),
                OverlayTheme.FontUI,
                OverlayTheme.SizeSmall,
                new PointF(x, y),
                OverlayTheme.AccentLight);
            y += OverlayTheme.S(24);
            // Falls back from the callout title to the snapshot source, then to a generic session
            // label.
            string title = !string.IsNullOrWhiteSpace(_snapshot.CalloutTitle)
                ? _snapshot.CalloutTitle
                : (string.IsNullOrWhiteSpace(_snapshot.Source) ? "pdComp session" : _snapshot.Source);
            // The priority segment is left out entirely when blank, so no empty separator appears.
            string priority = string.IsNullOrWhiteSpace(_snapshot.CalloutPriority)
                ? string.Empty
                : " | " + _snapshot.CalloutPriority;
            var core = $"{title}{priority} | {_snapshot.Subjects.Count} subject(s) | {_snapshot.Plates.Count} plate(s) | {_snapshot.Events.Count} event(s)";
            OverlayUI.DrawTextMasked(g,
                OverlayUI.TruncateToWidth(core, OverlayTheme.FontUI, OverlayTheme.SizeBody, Math.Max(0, r.Right - x - OverlayTheme.S(12))),
                OverlayTheme.FontUI,
                OverlayTheme.SizeBody,
                new PointF(x, y),
                OverlayTheme.TextSecondary);
        }

        /// <summary>
        /// Callout history picker — lists recent callouts captured by pdComp so
        /// the officer can open a report pre-populated with a specific call's
        /// subjects, plates, timeline, and source.
        /// </summary>
        private void DrawCalloutPicker(Graphics g, RectangleF r, PointF cursor)
        {
            OverlayUI.DrawPanel(g, r, "CALLOUT HISTORY");
            // History entries are drawn in list order, and at most the first four are shown.
            var callouts = _callContext?.CalloutHistory ?? System.Array.Empty<CalloutLogEntry>();
            float x = r.X + OverlayTheme.S(14);
            float y = r.Y + OverlayTheme.S(34);
            float rowH = OverlayTheme.S(24);

            if (callouts.Count == 0)
            {
                OverlayUI.DrawTextMasked(g, L.Source("(no callouts captured)"),
                    OverlayTheme.FontUI,
                    OverlayTheme.SizeSmall,
                    new PointF(x, y),
                    OverlayTheme.TextMuted);
                return;
            }

            int maxRows = Math.Min(4, callouts.Count);
            for (int i = 0; i < maxRows; i++)
            {
                var entry = callouts[i];
                var rr = new RectangleF(x, y, r.Right - x - OverlayTheme.S(10), rowH);
                // Each drawn row is registered for clicks, and OnClick uses its Id to fetch that
                // callout's snapshot.
                _calloutRowHits.Add((entry.Id, rr));
                if (rr.Contains(cursor)) OverlayUI.FillMasked(g, rr, OverlayTheme.CardBgHover);
                OverlayUI.FillMasked(g, new RectangleF(rr.X, rr.Bottom - 1, rr.Width, 1), OverlayTheme.DividerLine);

                // The title takes up to 48% of the row, and the metadata starts at the midpoint,
                // leaving a small gap between them.
                var titleText = OverlayUI.TruncateToWidth(entry.Title ?? "Callout", OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0, rr.Width * 0.48f));
                float textY = OverlayUI.CenterTextY(rr, titleText, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                OverlayUI.DrawTextMasked(g, titleText,
                    OverlayTheme.FontUI,
                    OverlayTheme.SizeSmall,
                    new PointF(rr.X + OverlayTheme.S(4), textY),
                    OverlayTheme.TextPrimary);
                // Time is the accepted time, else the creation time, in local time. Status
                // defaults to "Logged", and the priority segment appears only when present.
                var meta = $"{(entry.AcceptedAtUtc ?? entry.CreatedAtUtc).ToLocalTime():HH:mm} | {(entry.Status ?? "Logged")}{(string.IsNullOrWhiteSpace(entry.Priority) ? string.Empty : " | " + entry.Priority)} | {entry.Events.Count} event(s)";
                OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(meta, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0, rr.Right - (rr.X + rr.Width * 0.5f) - OverlayTheme.S(4))),
                    OverlayTheme.FontUI,
                    OverlayTheme.SizeSmall,
                    new PointF(rr.X + rr.Width * 0.5f, textY),
                    OverlayTheme.TextMuted);
                y += rowH;
            }
        }

        /// <summary>
        /// Draws one filed-report row with a type-coloured stripe, a type label, a subject line,
        /// and a metadata line of date, location and review status.
        /// </summary>
        private void DrawReportRow(Graphics g, RectangleF row, GeneralReport report, PointF cursor)
        {
            bool hover = row.Contains(cursor);
            var accent = TypeColor(report.Type);
            OverlayUI.FillMasked(g, row, hover ? OverlayTheme.CardBgHover : OverlayTheme.FieldBg);
            OverlayUI.FillMasked(g, new RectangleF(row.X, row.Y, OverlayTheme.S(4), row.Height), accent);
            OverlayUI.FillMasked(g, new RectangleF(row.X, row.Bottom - 1, row.Width, 1), OverlayTheme.DividerLine);

            var typeText = OverlayUI.TruncateToWidth(TypeLabel(report.Type), OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0, OverlayTheme.S(96)));
            OverlayUI.DrawTextMasked(g, typeText,
                OverlayTheme.FontUI,
                OverlayTheme.SizeSmall,
                new PointF(row.X + OverlayTheme.S(14), row.Y + OverlayTheme.S(10)),
                accent);

            float subjectX = row.X + OverlayTheme.S(122);
            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(SubjectLine(report), OverlayTheme.FontUI, OverlayTheme.SizeBody, Math.Max(0, row.Right - subjectX - OverlayTheme.S(12))),
                OverlayTheme.FontUI,
                OverlayTheme.SizeBody,
                new PointF(row.X + OverlayTheme.S(122), row.Y + OverlayTheme.S(8)),
                OverlayTheme.TextPrimary);

            var reviewLabel = ReviewStatusLabel(report);
            var meta = $"{ClockService.Display(report.CreatedAtWall, report.CreatedAt).ToLocalTime():yyyy-MM-dd HH:mm} | {report.Location}";
            // The review status is appended only when it carries news, that is, for statuses other
            // than None and Filed.
            if (!string.IsNullOrWhiteSpace(reviewLabel) && report.ReviewStatus != GeneralReportReviewStatus.None && report.ReviewStatus != GeneralReportReviewStatus.Filed)
                meta += " | " + reviewLabel;
            OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(meta, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0, row.Right - subjectX - OverlayTheme.S(12))),
                OverlayTheme.FontUI,
                OverlayTheme.SizeSmall,
                new PointF(row.X + OverlayTheme.S(122), row.Y + OverlayTheme.S(33)),
                OverlayTheme.TextMuted);
        }

        /// <summary>
        /// Draws call-data lines inside a titled panel. It shows as many lines as fit below the
        /// title, at least one, and draws flagged lines in the danger colour.
        /// </summary>
        private void DrawContextPanel(Graphics g, RectangleF r, IReadOnlyList<ReportContextLine> lines)
        {
            OverlayUI.DrawPanel(g, r, "CALL DATA");
            float x = r.X + OverlayTheme.S(14);
            float y = r.Y + OverlayTheme.S(38);
            float lineH = OverlayTheme.S(20);
            if (lines == null || lines.Count == 0)
            {
                OverlayUI.DrawTextMasked(g, L.Source("(no call data captured)"),
                    OverlayTheme.FontUI,
                    OverlayTheme.SizeSmall,
                    new PointF(x, y),
                    OverlayTheme.TextMuted);
                return;
            }
            // Fit count is floor((bottom - y - 10) / 20). For example, a 140-high panel leaves 140
            // - 38 - 10 = 92, which gives 4 lines.
            int max = Math.Max(1, (int)((r.Bottom - y - OverlayTheme.S(10)) / lineH));
            foreach (var line in lines.Take(max))
            {
                Color color = line.IsFlagged ? OverlayTheme.Danger : OverlayTheme.TextSecondary;
                // Each line reads as local time, kind, primary text and detail.
                var text = $"{line.AtUtc.ToLocalTime():HH:mm} {line.Kind} {line.Primary} - {line.Detail}";
                OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(text, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0, r.Right - x - OverlayTheme.S(12))),
                    OverlayTheme.FontUI,
                    OverlayTheme.SizeSmall,
                    new PointF(x, y),
                    color);
                y += lineH;
            }
        }

        /// <summary>
        /// Draws a titled, wrapped text block at y, clipped to the part visible in the viewport. It
        /// always advances y by title, text and an 8 gap, whether drawn or not, matching
        /// TextBlockHeight.
        /// </summary>
        private void DrawTextBlock(Graphics g, RectangleF area, RectangleF viewport, ref float y, string title, string value)
        {
            float titleH = OverlayTheme.S(22);
            float valueH = WrappedTextHeight(area.Width, value);
            var section = new RectangleF(area.X, y, area.Width, titleH + valueH);
            bool visible = IntersectsViewport(section, viewport);
            if (visible)
            {
                using (OverlayUI.PushClip(BoundToViewport(section, viewport)))
                {
                    OverlayUI.DrawTextMasked(g, OverlayUI.TruncateToWidth(title, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0, area.Width)),
                        OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall,
                        new PointF(area.X, y),
                        OverlayTheme.AccentLight);
                    var textRect = new RectangleF(area.X, y + titleH, area.Width, valueH);
                    OverlayUI.DrawWrappedText(g,
                        textRect,
                        string.IsNullOrWhiteSpace(value) ? "-" : value,
                        OverlayTheme.FontUI,
                        OverlayTheme.SizeSmall,
                        OverlayTheme.TextSecondary,
                        maxLines: 0);
                }
            }
            y += titleH + valueH + OverlayTheme.S(8);
        }

        /// <summary>
        /// Must match the advance in DrawTextBlock (22 title, wrapped text, 8 gap), because the
        /// detail view's scroll height is computed from it.
        /// </summary>
        private static float TextBlockHeight(float width, string value)
        {
            return OverlayTheme.S(22) + WrappedTextHeight(width, value) + OverlayTheme.S(8);
        }

        /// <summary>
        /// Text height is wrapped line count times SizeSmall + 4, never less than one line. A
        /// non-positive width returns one line without wrapping. Blank text is measured as a dash,
        /// the same as it is drawn.
        /// </summary>
        private static float WrappedTextHeight(float width, string value)
        {
            float lineH = OverlayTheme.SizeSmall + OverlayTheme.S(4);
            if (width <= 0) return lineH;
            int lines = OverlayUI.WrapTextLines(string.IsNullOrWhiteSpace(value) ? "-" : value, OverlayTheme.FontUI, OverlayTheme.SizeSmall, width).Count;
            return Math.Max(lineH, lines * lineH);
        }

        private void ClearEditorHits()
        {
            _officerHit = _locationHit = _subjectHit = _plateHit = _specificHit = _narrativeHit = _dispoHit = _deathHit =
            RectangleF.Empty;
        }

        /// <summary>
        /// True only for a non-empty rectangle that overlaps a non-empty viewport; touching edges
        /// do not count, because the comparisons are strict.
        /// </summary>
        private static bool IntersectsViewport(RectangleF r, RectangleF viewport)
        {
            return r.Width > 0 && r.Height > 0 && viewport.Width > 0 && viewport.Height > 0 &&
                   r.Right > viewport.X && r.X < viewport.Right && r.Bottom > viewport.Y && r.Y < viewport.Bottom;
        }

        /// <summary>
        /// Returns the overlap of the two rectangles. Width and height are floored at zero, so
        /// disjoint inputs give an empty rectangle at the clamped corner.
        /// </summary>
        private static RectangleF BoundToViewport(RectangleF r, RectangleF viewport)
        {
            float left = Math.Max(r.X, viewport.X);
            float top = Math.Max(r.Y, viewport.Y);
            float right = Math.Min(r.Right, viewport.Right);
            float bottom = Math.Min(r.Bottom, viewport.Bottom);
            return new RectangleF(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        /// <summary>
        /// Draws a passive 2-wide bar right of the list, only when some reports are off-screen. Bar
        /// height is proportional to the visible share, at least 22. Its position follows the
        /// offset over the maximum offset; for example, 20 reports, 5 visible and height 400 give a
        /// 100 bar, and offset 3 of 15 puts it 60 down.
        /// </summary>
        private void DrawScrollIndicator(Graphics g, RectangleF r, int visible)
        {
            if (_reports.Count <= visible || visible <= 0) return;
            float trackX = r.Right + OverlayTheme.S(8);
            float barH = Math.Max(OverlayTheme.S(22), r.Height * visible / _reports.Count);
            float maxOffset = Math.Max(1, _reports.Count - visible);
            float barY = r.Y + (r.Height - barH) * Math.Min(_scrollOffset, maxOffset) / maxOffset;
            OverlayUI.FillMasked(g, new RectangleF(trackX, r.Y, OverlayTheme.S(2), r.Height), OverlayTheme.FieldBg);
            OverlayUI.FillMasked(g, new RectangleF(trackX, barY, OverlayTheme.S(2), barH), OverlayTheme.AccentLight);
        }

        /// <summary>
        /// Copies a captured call event field by field into the report's own context line type.
        /// </summary>
        private static ReportContextLine ToReportLine(CallContextEvent e)
        {
            return new ReportContextLine
            {
                AtUtc = e.AtUtc,
                Kind = e.Kind,
                Primary = e.Primary,
                Detail = e.Detail,
                Source = e.Source,
                IsFlagged = e.IsFlagged
            };
        }

        /// <summary>
        /// Builds a one-line call summary: source label, optional priority and agency, then
        /// subject, plate and event counts. A null snapshot or one without events gives the no-data
        /// sentence instead.
        /// </summary>
        private static string BuildCallSummary(CallContextSnapshot snap)
        {
            if (snap == null || snap.Events.Count == 0)
                return L.Source("No captured call data.");
            var source = !string.IsNullOrWhiteSpace(snap.CalloutTitle) ? snap.CalloutTitle
                : (string.IsNullOrWhiteSpace(snap.Source) ? "pdComp" : snap.Source);
            var details = new List<string>();
            if (!string.IsNullOrWhiteSpace(snap.CalloutPriority)) details.Add("Priority " + snap.CalloutPriority);
            if (!string.IsNullOrWhiteSpace(snap.CalloutAgency)) details.Add("Agency " + snap.CalloutAgency);
            details.Add($"{snap.Subjects.Count} subject(s)");
            details.Add($"{snap.Plates.Count} plate(s)");
            details.Add($"{snap.Events.Count} captured event(s)");
            return source + ": " + string.Join(", ", details) + ".";
        }

        /// <summary>
        /// Row headline precedence is subject name, then plate, then a fixed placeholder.
        /// </summary>
        private static string SubjectLine(GeneralReport report)
        {
            if (!string.IsNullOrWhiteSpace(report.SubjectFullName)) return report.SubjectFullName;
            if (!string.IsNullOrWhiteSpace(report.LicensePlate)) return report.LicensePlate;
            return "No primary subject";
        }

        /// <summary>
        /// Blank or whitespace values become null; anything else is trimmed.
        /// </summary>
        private static string Clean(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Feedback is shown for the four statuses that carry review content; None and Filed have
        /// no feedback block.
        /// </summary>
        private static bool HasReviewFeedback(GeneralReport report)
        {
            if (report == null) return false;
            return report.ReviewStatus == GeneralReportReviewStatus.Pending ||
                   report.ReviewStatus == GeneralReportReviewStatus.Reviewed ||
                   report.ReviewStatus == GeneralReportReviewStatus.FollowUpSuggested ||
                   report.ReviewStatus == GeneralReportReviewStatus.DetectiveFollowUp;
        }

        /// <summary>
        /// Joins the reviewer role, summary and up to four non-blank trimmed notes on separate
        /// lines. With none of these present, it returns the status label, so the block is never
        /// empty.
        /// </summary>
        private static string ReviewFeedbackText(GeneralReport report)
        {
            if (report == null) return string.Empty;
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(report.ReviewerRole))
                lines.Add("Reviewer: " + report.ReviewerRole);
            if (!string.IsNullOrWhiteSpace(report.ReviewSummary))
                lines.Add(report.ReviewSummary);
            if (report.ReviewNotes != null)
            {
                foreach (var note in report.ReviewNotes.Where(n => !string.IsNullOrWhiteSpace(n)).Take(4))
                    lines.Add("- " + note.Trim());
            }
            return lines.Count > 0 ? string.Join("\n", lines) : ReviewStatusLabel(report);
        }

        /// <summary>
        /// Maps review status to a localised label; None and any unlisted status read as not
        /// reviewed.
        /// </summary>
        private static string ReviewStatusLabel(GeneralReport report)
        {
            if (report == null) return string.Empty;
            switch (report.ReviewStatus)
            {
                case GeneralReportReviewStatus.Pending: return L.Source("Pending review");
                case GeneralReportReviewStatus.Reviewed: return L.Source("Reviewed");
                case GeneralReportReviewStatus.FollowUpSuggested: return L.Source("Follow-up suggested");
                case GeneralReportReviewStatus.DetectiveFollowUp: return L.Source("Detective follow-up");
                case GeneralReportReviewStatus.Filed: return L.Source("Filed");
                default: return L.Source("Not reviewed");
            }
        }

        /// <summary>
        /// Colour for the table's Review row. Filed, None and unlisted statuses use the secondary
        /// text colour.
        /// </summary>
        private static Color ReviewStatusColor(GeneralReport report)
        {
            if (report == null) return OverlayTheme.TextMuted;
            switch (report.ReviewStatus)
            {
                case GeneralReportReviewStatus.Pending: return OverlayTheme.TextMuted;
                case GeneralReportReviewStatus.Reviewed: return OverlayTheme.Success;
                case GeneralReportReviewStatus.FollowUpSuggested: return OverlayTheme.Warning;
                case GeneralReportReviewStatus.DetectiveFollowUp: return OverlayTheme.AccentGold;
                default: return OverlayTheme.TextSecondary;
            }
        }

        /// <summary>
        /// Headline label per report type; unlisted types, including Incident, read as an incident
        /// report.
        /// </summary>
        private static string TypeLabel(GeneralReportType type)
        {
            switch (type)
            {
                case GeneralReportType.UseOfForce: return L.Source("USE OF FORCE REPORT");
                case GeneralReportType.VehicleDamage: return L.Source("VEHICLE DAMAGE");
                case GeneralReportType.DeathReport: return L.Source("DEATH REPORT");
                default: return L.Source("INCIDENT REPORT");
            }
        }

        /// <summary>
        /// Heading for the type-specific text field, used in the editor, its prompt and the detail
        /// view.
        /// </summary>
        private static string SpecificLabel(GeneralReportType type)
        {
            switch (type)
            {
                case GeneralReportType.UseOfForce: return L.Source("USE OF FORCE SUMMARY");
                case GeneralReportType.VehicleDamage: return L.Source("DAMAGE DETAILS");
                case GeneralReportType.DeathReport: return L.Source("DEATH INVESTIGATION SUMMARY");
                default: return L.Source("INCIDENT SUMMARY");
            }
        }

        /// <summary>
        /// Accent colour for rows; use of force and death share the danger colour.
        /// </summary>
        private static Color TypeColor(GeneralReportType type)
        {
            switch (type)
            {
                case GeneralReportType.UseOfForce: return OverlayTheme.Danger;
                case GeneralReportType.VehicleDamage: return OverlayTheme.Warning;
                case GeneralReportType.DeathReport: return OverlayTheme.Danger;
                default: return OverlayTheme.AccentBlue;
            }
        }

        /// <summary>
        /// Mutable working copy of a report while editing. Fields may be null or blank until
        /// SubmitDraft cleans them.
        /// </summary>
        private class DraftReport
        {
            public GeneralReportType Type;
            public string OfficerName;
            public string Location;
            public string SubjectFullName;
            public string LicensePlate;
            public Guid? CalloutId;
            public string CalloutTitle;
            public string CalloutSource;
            public string CallSummary;
            public string TypeSpecificSummary;
            public string Narrative;
            public string Disposition;
            public List<ReportContextLine> Context = new List<ReportContextLine>();
        }

        /// <summary>
        /// List shows tiles and filed reports, Editor edits _draft, and Detail shows _selected.
        /// </summary>
        private enum Mode { List, Editor, Detail }
    }
}
