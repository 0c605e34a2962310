/*
 * Provides an overlay page for drafting, editing and filing a citation, with two modes: a form and
 * a searchable charge catalog. OnEnter calls ResetDraft, which fills the draft from the active
 * subject or a nearby ID-collected ped, the officer identity, a pullover or tagged vehicle plate
 * and the scene location. Each Draw pass records the hit rectangles of what it painted, and
 * OnClick tests the cursor against those rectangles from the latest frame, so clicks only work on
 * what was last drawn. Submit checks the draft, adds a copy to the RecordStore, then finds a live
 * ped whose persona matches the name and DOB and pushes the citation through the PR and STP
 * bridges. The private CatalogRenderer flattens category groups into one scrolling list and fills
 * the row hit list that catalog clicks read.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Rage;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Engine.Scripting.Entities;
using pdComp.Config;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Localization;
using pdComp.Storage;
using pdComp.Tracking;
using pdComp.UI.Audio;
using pdComp.UI.Input;
using pdComp.Integration;
using pdComp.World;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay.Pages
{
    /// <summary>Submitting a citation without collecting first is allowed.</summary>
    internal class NewCitationPage : IOverlayPage
    {
        /// <summary>
        /// Used both for auto-population, where only ID-collected peds are accepted, and for the
        /// handoff match, where it sets knownId; a null registry just makes knownId false there.
        /// </summary>
        private readonly KnownPedRegistry _peds;
        private readonly KnownVehicleRegistry _vehicles;
        private readonly RecordStore _store;
        private readonly ActiveSubject _active;
        private readonly PluginConfig _config;
        /// <summary>
        /// Never null after construction: a null catalog becomes an empty list, so DrawCatalog can
        /// rely on Count for its empty message.
        /// </summary>
        private readonly IReadOnlyList<CitationLine> _catalog;
        private readonly CallDataResetter _callData;
        /// <summary>
        /// Reset on both OnEnter and OnLeave; in the form it takes a click only after every other
        /// form target has missed.
        /// </summary>
        private readonly ClearCallDataButton _clearCallDataButton = new ClearCallDataButton();
        /// <summary>
        /// Working copy edited by the form; Submit files a separate Citation built from it, and
        /// ResetDraft replaces it with a fresh one.
        /// </summary>
        private Citation _draft = new Citation();
        private enum Mode { Form, Catalog }
        /// <summary>
        /// Form is the default; Add Charge switches to Catalog, and picking a row or pressing Back
        /// returns to Form.
        /// </summary>
        private Mode _mode;

        // Ped detected when the draft was reset; only used as a handoff target.
        private Ped _draftSubject;

        /// <summary>
        /// Set by DrawForm on each frame and read by OnClick; they start empty, so nothing hits
        /// before the first draw.
        /// </summary>
        private RectangleF _hitSubject, _hitDob, _hitOfficer, _hitPlate, _hitNotes,
                           _hitAddCharge, _hitSubmit, _hitReset;
        // Per-charge remove X on the right of each added charge row.
        private List<RectangleF> _hitRemoveLine = new List<RectangleF>();

        /// <summary>
        /// While true, every click goes to the help panel, and the form or catalog under it is
        /// masked from text drawing.
        /// </summary>
        private bool _showHelp;
        /// <summary>
        /// Only written when the help panel is drawn, so it describes the panel from the most
        /// recent frame.
        /// </summary>
        private ChargeEntryHelpOverlay.Hits _helpHits;

        // Catalog mode: back / SEARCH field / clear-search X.
        private RectangleF _hitBack;
        /// <summary>
        /// Covers the whole search bar, including the clear X inside it, so OnClick has to test the
        /// X first.
        /// </summary>
        private RectangleF _hitSearch;
        /// <summary>
        /// Set to RectangleF.Empty when there is no query, so a click in that spot cannot match.
        /// </summary>
        private RectangleF _hitClearSearch;
        /// <summary>
        /// Replaced on each non-iOS Draw; under the iOS theme it is never refreshed, and OnClick
        /// skips it completely.
        /// </summary>
        private List<Win2kChrome.ToolbarHit> _toolbarHits = new List<Win2kChrome.ToolbarHit>();

        /// <summary>
        /// All dependencies are stored as given, except the catalog, which falls back to an empty
        /// list. The groups are built once here, so any later change to the catalog's contents is
        /// not regrouped.
        /// </summary>
        public NewCitationPage(KnownPedRegistry peds, KnownVehicleRegistry vehicles,
            RecordStore store, ActiveSubject active,
            IReadOnlyList<CitationLine> catalog, CallDataResetter callData, PluginConfig config)
        {
            _peds = peds; _vehicles = vehicles; _store = store; _active = active;
            _config = config;
            _catalog = catalog ?? new List<CitationLine>();
            _callData = callData;
            // Must run after _catalog is assigned, since it reads it, and it seeds the collapsed
            // state for each category.
            BuildGroups();
        }

        public string NavLabel => "NEW CITATION";
        public string Title => _mode == Mode.Catalog ? "ADD CHARGE" : "NEW CITATION";

        /// <summary>
        /// Every visit starts from a freshly populated draft, so leaving the page drops any unsaved
        /// edits.
        /// </summary>
        public void OnEnter() { _clearCallDataButton.Reset(); _showHelp = false; ResetDraft(); }
        public void OnLeave() { _clearCallDataButton.Reset(); _showHelp = false; }
        public void OnTick() { }

        /// <summary>
        /// Each wheel notch moves three entries, and a positive delta scrolls up; from offset 2 a
        /// delta of 1 gives Max(0, -1) = 0. Scrolling is ignored in form mode.
        /// </summary>
        public void OnScroll(int delta)
        {
            if (_mode != Mode.Catalog) return;
            // Only the lower bound is clamped here; the renderer clamps the upper bound.
            _scrollOffset = Math.Max(0, _scrollOffset - delta * 3);
        }

        // Catalog browsing: collapsible groups + scroll window.
        // Each category starts collapsed until the user expands it.
        private readonly Dictionary<string, bool> _expanded = new Dictionary<string, bool>();
        /// <summary>
        /// Index of the first flattened catalog entry drawn; CatalogRenderer clamps it to the valid
        /// range during each render.
        /// </summary>
        private int _scrollOffset;
        /// <summary>
        /// Stored trimmed; an empty value means no filtering, and all categories then follow
        /// _expanded.
        /// </summary>
        private string _searchQuery = string.Empty;

        /// <summary>
        /// Category groups taken from the full catalog; DrawCatalog filters a copy of them on each
        /// frame and leaves this list unchanged.
        /// </summary>
        private List<(string Category, List<CitationLine> Items)> _groups =
            new List<(string, List<CitationLine>)>();
        /// <summary>
        /// Rebuilt on each catalog render, so header and charge clicks always hit the rows from the
        /// last frame.
        /// </summary>
        private List<RowHit> _rowHits = new List<RowHit>();

        /// <summary>
        /// Groups the catalog by each line's Category, with "Other" passed as the fallback
        /// category. It then registers each category as collapsed without overwriting a state that
        /// is already stored.
        /// </summary>
        private void BuildGroups()
        {
            _groups = CatalogGrouping.ByJsonCategoryOrder(
                _catalog, c => c.Category, fallbackCategory: "Other");
            foreach (var (cat, _) in _groups)
                if (!_expanded.ContainsKey(cat)) _expanded[cat] = false;
        }

        /// <summary>
        /// Rebuilds the draft from the world and the config, and returns the page to an unfiltered
        /// form at the top. With auto-population off, the name and DOB stay empty and no ped handle
        /// is kept; the plate has its own switch.
        /// </summary>
        private void ResetDraft()
        {
            _draft = new Citation();
            bool autoPopulate = AutoPopulateIdFields();
            // When an active subject exists, DetectSubject returns null on purpose, and the two
            // name and DOB lookups below then read the active subject's stored values.
            _draftSubject = autoPopulate ? DetectSubject() : null;
            _draft.SubjectFullName = autoPopulate ? SubjectNameOf(_draftSubject) : string.Empty;
            _draft.SubjectDob = autoPopulate ? SubjectDobOf(_draftSubject) : string.Empty;
            // The officer name is always filled, even when auto-population is off, so it carries
            // over from one draft to the next.
            _draft.OfficerName = OfficerIdentity.Current(_config);
            _draft.LicensePlate = AutoPopulateLicensePlates() ? DerivePlate() : string.Empty;
            _draft.Location = SceneHelper.GetLocationLabel();
            _draft.Notes = string.Empty;
            _mode = Mode.Form;
            _scrollOffset = 0;
            _searchQuery = string.Empty;
        }

        /// <summary>
        /// A missing config counts as enabled, so auto-population is the default.
        /// </summary>
        private bool AutoPopulateIdFields()
        {
            return _config == null || _config.AutoPopulateIdFields;
        }

        /// <summary>
        /// Same null rule as for ID fields: no config means plates are auto-filled.
        /// </summary>
        private bool AutoPopulateLicensePlates()
        {
            return _config == null || _config.AutoPopulateLicensePlates;
        }

        /// <summary>
        /// Returns a ped only when there is no active subject and the pullover suspect, or else the
        /// nearest ped within 30, still exists and has a collected ID. Otherwise it returns null.
        /// </summary>
        private Ped DetectSubject()
        {
            // The active subject is authoritative once it has been read.
            if (_active != null && _active.HasValue) return null;
            // Only a collected subject is meaningful to ticket; and we prefer
            // the pullover suspect (if any).
            var suspect = SceneHelper.GetCurrentPulloverSuspect()
                       ?? SceneHelper.GetNearestPed(30f);
            // A suspect without a collected ID is dropped here rather than falling back to the
            // nearest ped, so an uncollected pullover suspect gives no subject.
            return suspect != null && suspect.Exists() && _peds.HasCollectedId(suspect)
                ? suspect : null;
        }

        /// <summary>
        /// With no ped and an active subject, this returns the active subject's stored name, which
        /// is how ResetDraft fills the name when DetectSubject returns null. Otherwise it builds
        /// "Forename Surname" from the LSPDFR persona, or returns an empty string.
        /// </summary>
        private string SubjectNameOf(Ped p)
        {
            if (_active != null && _active.HasValue && p == null)
                return _active.FullName ?? string.Empty;
            if (p == null || !p.Exists()) return string.Empty;
            Persona persona = Functions.GetPersonaForPed(p);
            return persona == null ? string.Empty
                : persona.Forename + " " + persona.Surname;
        }

        /// <summary>
        /// Mirrors SubjectNameOf, but it gives the active subject's Dob or formats the persona
        /// birthday as yyyy-MM-dd, so 5 Jan 1990 becomes "1990-01-05", the format
        /// MatchesCitationSubject compares against.
        /// </summary>
        private string SubjectDobOf(Ped p)
        {
            if (_active != null && _active.HasValue && p == null)
                return _active.Dob ?? string.Empty;
            if (p == null || !p.Exists()) return string.Empty;
            Persona persona = Functions.GetPersonaForPed(p);
            return persona == null ? string.Empty
                : persona.Birthday.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Prefers the current pullover vehicle and falls back to the nearest tagged vehicle within
        /// 30 of the player. With neither, or with a null plate, it returns an empty string.
        /// </summary>
        private string DerivePlate()
        {
            var vehicle = SceneHelper.GetCurrentPulloverVehicle()
                       ?? _vehicles.GetNearestTagged(Game.LocalPlayer.Character.Position, 30f);
            return vehicle != null ? (vehicle.LicensePlate ?? string.Empty) : string.Empty;
        }

        // -- input --------------------------------------------------------
        public void OnClick(PointF cursor)
        {
            // While help is open, a click inside the panel closes it, and every click is consumed
            // so nothing behind the panel reacts.
            if (_showHelp)
            {
                if (_helpHits.Contains(cursor)) _showHelp = false;
                return;
            }
            // Toolbar buttons only exist in the Win2k chrome. A disabled button or a miss falls
            // through to the page hit tests below.
            if (!OverlayTheme.IsIos)
            {
                foreach (var bt in _toolbarHits)
                {
                    if (!bt.Enabled || !bt.Bounds.Contains(cursor)) continue;
                    // Save goes through Submit, so its checks still run even though the button is
                    // only enabled with charges in form mode.
                    if (bt.Label == "Save") { Submit(); return; }
                    // Cancel discards the draft by repopulating it, whichever mode is active.
                    if (bt.Label == "Cancel") { ResetDraft(); return; }
                    if (bt.Label == "Help") { _showHelp = true; return; }
                    if (bt.Label == "Add Charge")
                    {
                        _mode = Mode.Catalog;
                        _scrollOffset = 0;
                        return;
                    }
                    if (bt.Label == "Back") { _mode = Mode.Form; return; }
                }
            }

            // In catalog mode every click ends in this block, so the form targets below can never
            // fire from catalog coordinates that are left over.
            if (_mode == Mode.Catalog)
            {
                // BACK from catalog: return to the draft form, never close the page.
                if (_hitBack.Contains(cursor)) { _mode = Mode.Form; return; }
                // Clear the search first so a second X doesn't open the textbox.
                if (!string.IsNullOrEmpty(_searchQuery) && _hitClearSearch.Contains(cursor))
                {
                    _searchQuery = string.Empty;
                    _scrollOffset = 0;
                    return;
                }
                // SEARCH field: opens the keyboard; filters the listing client-side.
                if (_hitSearch.Contains(cursor))
                {
                    // A null result leaves the query unchanged; any other text is trimmed, and the
                    // list jumps back to the top so results are not scrolled past.
                    var typed = TextInputPrompt.Show("Search citations", _searchQuery ?? "");
                    if (typed != null) { _searchQuery = typed.Trim(); _scrollOffset = 0; }
                    return;
                }
                foreach (var hit in _rowHits)
                {
                    if (!hit.Rect.Contains(cursor)) continue;
                    if (hit.IsHeader)
                    {
                        // Header clicks only toggle while unfiltered, because during a search the
                        // renderer shows every group expanded and a toggle would have no visible
                        // effect.
                        if (string.IsNullOrEmpty(_searchQuery))
                            _expanded[hit.Category] = !_expanded[hit.Category];
                        return;
                    }
                    var line = hit.Item;
                    // A new CitationLine is copied field by field, so editing or removing draft
                    // lines never touches the catalog entry. Adding the same charge twice gives
                    // two separate lines.
                    _draft.Lines.Add(new CitationLine
                    {
                        ChargeCode = line.ChargeCode,
                        Description = line.Description,
                        Fine = line.Fine,
                        Category = line.Category,
                        Statute = line.Statute,
                        Points = line.Points,
                        Correctable = line.Correctable,
                        EnforcementType = line.EnforcementType,
                        AppearanceRequired = line.AppearanceRequired,
                        Notes = line.Notes
                    });
                    // After one charge is picked the page goes back to the form, so each extra
                    // charge needs another Add Charge.
                    _mode = Mode.Form;
                    return;
                }
                // A catalog click that hits nothing does nothing.
                return;
            }

            if (_hitSubject.Contains(cursor))
            {
                var v = TextInputPrompt.Show("Subject name", _draft.SubjectFullName ?? string.Empty);
                if (v != null)
                {
                    // The typed text is stored as entered, without trimming, unlike the officer
                    // name.
                    _draft.SubjectFullName = v;
                    // Editing the text makes the typed name authoritative; drop the
                    // stale ped handle.
                    if (!string.Equals(v, SubjectNameOf(_draftSubject),
                        StringComparison.OrdinalIgnoreCase))
                        _draftSubject = null;
                }
            }
            else if (_hitDob.Contains(cursor))
            {
                var v = TextInputPrompt.Show("Date of birth (YYYY-MM-DD)", _draft.SubjectDob ?? string.Empty);
                // The DOB is free text with no format check, yet a non-blank value must equal the
                // persona's yyyy-MM-dd form for the handoff to match.
                if (v != null) _draft.SubjectDob = v;
            }
            else if (_hitOfficer.Contains(cursor))
            {
                var v = TextInputPrompt.Show("Officer name", _draft.OfficerName ?? string.Empty);
                if (v != null)
                {
                    // Trimmed and then persisted through OfficerIdentity.Persist with the config,
                    // the same helper pair ResetDraft reads with OfficerIdentity.Current.
                    _draft.OfficerName = v.Trim();
                    OfficerIdentity.Persist(_config, _draft.OfficerName);
                }
            }
            else if (_hitPlate.Contains(cursor))
            {
                var v = TextInputPrompt.Show("License plate", _draft.LicensePlate ?? string.Empty);
                if (v != null) _draft.LicensePlate = v;
            }
            else if (_hitNotes.Contains(cursor))
            {
                // Notes take up to 240 characters in a multiline prompt; Location has no click
                // target and keeps its auto-filled label.
                var v = TextInputPrompt.Show("Notes", _draft.Notes ?? string.Empty, 240, multiline: true);
                if (v != null) _draft.Notes = v;
            }
            else if (_hitAddCharge.Contains(cursor))
            {
                _mode = Mode.Catalog;
                _scrollOffset = 0;
            }
            else if (_hitSubmit.Contains(cursor))
            {
                Submit();
            }
            else if (_hitReset.Contains(cursor))
            {
                ResetDraft();
            }
            else if (_clearCallDataButton.HandleClick(cursor, ClearCallData))
            {
                return;
            }
            else
            {
                // The remove rectangles come from the last DrawForm, so both counts bound the
                // loop. Only the first row hit is removed, and the loop stops because the indexes
                // shift after RemoveAt.
                for (int i = 0; i < _hitRemoveLine.Count && i < _draft.Lines.Count; i++)
                {
                    if (_hitRemoveLine[i].Contains(cursor)) { _draft.Lines.RemoveAt(i); break; }
                }
            }
        }

        /// <summary>
        /// Rejects a blank subject name or an empty charge list with a red notification and leaves
        /// the draft as it is. Otherwise it files the citation, plays a sound, tries the external
        /// handoffs, reports the outcome and resets the draft.
        /// </summary>
        private void Submit()
        {
            if (string.IsNullOrWhiteSpace(_draft.SubjectFullName))
            {
                Game.DisplayNotification("~r~pdComp: subject name required.");
                return;
            }
            if (_draft.Lines.Count == 0)
            {
                Game.DisplayNotification("~r~pdComp: add at least one charge.");
                return;
            }

            // Two timestamps are stored: IssuedAt as real UTC, and IssuedAtWall from ClockService
            // using the config.
            var issuedWall = ClockService.Now(_config);
            var citation = new Citation
            {
                SubjectFullName = _draft.SubjectFullName,
                SubjectDob = _draft.SubjectDob,
                OfficerName = _draft.OfficerName,
                LicensePlate = _draft.LicensePlate,
                Location = _draft.Location,
                Notes = _draft.Notes,
                IssuedAt = DateTime.UtcNow,
                IssuedAtWall = issuedWall,
                Lines = new List<CitationLine>(_draft.Lines)
            };
            // The local record is stored before any handoff, so a failed or skipped handoff still
            // leaves the citation filed.
            _store.Add(citation);
            SoundService.Play(PdSound.CitationPrinted);
            // May be null when no live ped matches; both bridges still get the call, and the
            // notification suffix reflects what each one returned.
            var citationTarget = ResolveSubjectForExternalHandoff(citation);
            bool pushed = PrCitationBridge.Push(citationTarget, citation);
            bool stpPushed = StpCitationBridge.Push(citationTarget, citation);
            Game.DisplayNotification(string.Format(
                "~g~pdComp: citation filed against {0}{1}.",
                citation.SubjectFullName, PushTargetText(pushed, stpPushed)));
            ResetDraft();
        }

        /// <summary>
        /// Clears the call data, passes the result to the notifier, then rebuilds the draft so
        /// auto-filled fields are read again after the clear.
        /// </summary>
        private void ClearCallData()
        {
            var result = _callData.Clear();
            _callData.NotifyCleared(result);
            ResetDraft();
        }

        /// <summary>
        /// Picks the live ped whose persona matches the citation's name and DOB, trying the draft
        /// subject, the active subject, the current pullover suspect and the nearest ped in turn.
        /// Returns null when none of them match.
        /// </summary>
        private Ped ResolveSubjectForExternalHandoff(Citation citation)
        {
            // Candidates are tried in a fixed order, and the first one that passes
            // MatchesCitationSubject wins. The first three may lack a collected ID; the nearest
            // ped within 30 needs one unless the PR bridge reports it stopped. Each rejection is
            // logged with its reason.
            if (citation == null) return null;

            if (TryResolveCandidate("draft subject", _draftSubject, citation,
                allowUncollectedId: true, out var resolved))
                return resolved;

            var active = GetActiveSubjectLivePed();
            if (TryResolveCandidate("active subject", active, citation,
                allowUncollectedId: true, out resolved))
                return resolved;

            var pullover = SceneHelper.GetCurrentPulloverSuspect();
            if (TryResolveCandidate("current pullover", pullover, citation,
                allowUncollectedId: true, out resolved))
                return resolved;

            var nearest = SceneHelper.GetNearestPed(30f);
            bool stopped = PrCitationBridge.IsPedStopped(nearest);
            if (TryResolveCandidate(
                stopped ? "nearest PR-stopped ped" : "nearest identified ped",
                nearest, citation, allowUncollectedId: stopped, out resolved))
                return resolved;

            Game.LogTrivial(string.Format(
                "[pdComp] Citation handoff skipped: no live ped matched subject '{0}' DOB '{1}'.",
                citation.SubjectFullName ?? string.Empty,
                citation.SubjectDob ?? string.Empty));
            return null;
        }

        /// <summary>
        /// Resolves the active subject's persona to a live ped through the registry. A lookup that
        /// throws is logged and treated as no ped, so the handoff goes on to the next candidate.
        /// </summary>
        private Ped GetActiveSubjectLivePed()
        {
            try
            {
                if (_active == null || !_active.HasValue) return null;
                return _peds?.GetLivePed(_active.Persona);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] Citation handoff active subject lookup failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Wraps MatchesCitationSubject and logs the source label either way; a null candidate is
        /// rejected without a log line to keep the log short for absent sources.
        /// </summary>
        private bool TryResolveCandidate(string source, Ped ped, Citation citation,
            bool allowUncollectedId, out Ped resolved)
        {
            resolved = null;
            if (!MatchesCitationSubject(ped, citation, allowUncollectedId,
                out var knownId, out var reason))
            {
                if (ped != null)
                    Game.LogTrivial(string.Format(
                        "[pdComp] Citation handoff candidate rejected ({0}): {1}.",
                        source, reason));
                return false;
            }

            resolved = ped;
            Game.LogTrivial(string.Format(
                "[pdComp] Citation handoff subject resolved via {0} (knownId={1}).",
                source, knownId));
            return true;
        }

        /// <summary>
        /// Checks run in order: the ped exists, its ID is collected if that is required, it has a
        /// persona, the name matches, and then the DOB matches. The first failure sets reason and
        /// returns false. Any exception also returns false, with its message as the reason.
        /// </summary>
        private bool MatchesCitationSubject(Ped ped, Citation citation,
            bool allowUncollectedId, out bool knownId, out string reason)
        {
            knownId = false;
            reason = "no candidate ped";
            if (ped == null || citation == null) return false;
            try
            {
                if (!ped.Exists())
                {
                    reason = "ped no longer exists";
                    return false;
                }
                // Computed before the allowUncollectedId check so the success log can report
                // whether the match was backed by a collected ID.
                knownId = _peds != null && _peds.HasCollectedId(ped);
                if (!knownId && !allowUncollectedId)
                {
                    reason = "ped has not been ID-collected";
                    return false;
                }

                var persona = Functions.GetPersonaForPed(ped);
                if (persona == null)
                {
                    reason = "no LSPDFR persona";
                    return false;
                }

                string pedName = NormalizeForCompare(
                    persona.Forename + " " + persona.Surname);
                string citeName = NormalizeForCompare(citation.SubjectFullName);
                // Both names pass through NormalizeForCompare and are compared ignoring case, so "
                // john   SMITH " matches the persona "John Smith".
                if (!string.Equals(pedName, citeName, StringComparison.OrdinalIgnoreCase))
                {
                    reason = "name mismatch '" + pedName + "' != '" + citeName + "'";
                    return false;
                }

                var dob = NormalizeForCompare(citation.SubjectDob);
                // A blank citation DOB skips this check, so a match rests on the name alone; a
                // filled one must equal yyyy-MM-dd exactly, and "1990-1-5" fails against
                // "1990-01-05".
                if (!string.IsNullOrWhiteSpace(dob))
                {
                    string actualDob = persona.Birthday.ToString("yyyy-MM-dd");
                    if (!string.Equals(actualDob, dob, StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "DOB mismatch '" + actualDob + "' != '" + dob + "'";
                        return false;
                    }
                }

                reason = "matched";
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                Game.LogTrivial("[pdComp] Citation handoff subject resolve failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Trims the value and collapses runs of spaces to one, so " Ann  Lee " becomes "Ann Lee";
        /// null or whitespace gives an empty string. Only the space character is split, so tabs
        /// stay.
        /// </summary>
        private static string NormalizeForCompare(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return string.Join(" ", value.Trim().Split(
                new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // -- draw ---------------------------------------------------------
        public void Draw(Graphics g, RectangleF b, PointF cursor)
        {
            // The iOS theme draws the current mode straight into the full bounds, with no menu,
            // toolbar, status bar or help overlay.
            if (OverlayTheme.IsIos)
            {
                if (_mode == Mode.Catalog) DrawCatalog(g, b, cursor);
                else DrawForm(g, b, cursor);
                return;
            }

            // The status bar is taken from the bottom, the menu and toolbar from the top, and the
            // page rectangle fills the space between them.
            float statusH = OverlayTheme.S(22f);
            var statusRect = new RectangleF(b.X, b.Bottom - statusH, b.Width, statusH);
            var menuHeight = OverlayTheme.S(20f);
            var toolbarHeight = OverlayTheme.S(34f);
            var menuRect = new RectangleF(b.X, b.Y, b.Width, menuHeight);
            Win2kChrome.DrawMenuBar(g, menuRect, new[] { "File", "Edit", "Charge", "Help" }, cursor);
            var toolbarRect = new RectangleF(b.X, menuRect.Bottom, b.Width, toolbarHeight);
            // The returned hit list replaces _toolbarHits, so OnClick matches buttons by the
            // labels drawn in this frame; the fourth slot shows Back in catalog mode and Add
            // Charge in the form.
            _toolbarHits = Win2kChrome.DrawToolbar(g, toolbarRect, new[]
            {
                ToolbarButton.Of("Save", ToolbarIcon.Save, _draft.Lines.Count > 0 && _mode == Mode.Form),
                ToolbarButton.Of("Cancel", ToolbarIcon.Cancel),
                ToolbarButton.Sep,
                ToolbarButton.Of(_mode == Mode.Catalog ? "Back" : "Add Charge",
                    _mode == Mode.Catalog ? ToolbarIcon.Back : ToolbarIcon.Add),
                ToolbarButton.Sep,
                ToolbarButton.Of("Help", ToolbarIcon.Help)
            }, cursor);
            decimal totalFine = 0;
            foreach (var line in _draft.Lines) totalFine += line.Fine;
            // The status bar shows the mode, then the charge count and the fine sum, so two lines
            // of 150 and 75 give "2 lines   $225". Last comes the subject name truncated to 28, or
            // "No subject" when it is null.
            Win2kChrome.DrawStatusBar(g, statusRect, new[]
            {
                _mode == Mode.Catalog ? "Catalog" : "Form",
                string.Format("{0} line{1}   ${2:0}", _draft.Lines.Count,
                    _draft.Lines.Count == 1 ? "" : "s", totalFine),
                OverlayUI.Truncate(_draft.SubjectFullName ?? "No subject", 28)
            });

            var page = new RectangleF(b.X, toolbarRect.Bottom, b.Width, statusRect.Y - toolbarRect.Bottom);
            // With help open, the panel bounds are pushed as text holes so the page text
            // underneath is not drawn through the panel.
            var holes = _showHelp
                ? new[] { ChargeEntryHelpOverlay.PanelBounds(b) }
                : null;
            using (OverlayUI.PushTextHoles(holes))
            {
                if (_mode == Mode.Catalog) DrawCatalog(g, page, cursor);
                else DrawForm(g, page, cursor);
            }
            // The help panel is drawn last so it sits on top, and its hits are captured for the
            // next OnClick.
            if (_showHelp) _helpHits = ChargeEntryHelpOverlay.Draw(g, b, cursor, ChargeEntryHelpKind.Citation);
        }

        /// <summary>
        /// Lays out six fields, the charge list and four buttons, and stores each clickable
        /// rectangle for OnClick. Below a width of OverlayTheme.S(560) the fields stack in one
        /// column; otherwise they pair up in two columns. For a page 800 wide with pad 24, each
        /// field is (800 - 72) / 2 = 364 wide.
        /// </summary>
        private void DrawForm(Graphics g, RectangleF b, PointF cursor)
        {
            float pad = OverlayTheme.S(24f);
            bool stackFields = b.Width < OverlayTheme.S(560f);
            float fieldW = stackFields ? (b.Width - 2 * pad) : ((b.Width - 3 * pad) / 2f);
            float fieldH = OverlayTheme.S(56f);
            float gap = OverlayTheme.S(10f);

            float y = b.Y + pad;
            _hitSubject = new RectangleF(b.X + pad, y, fieldW, fieldH);
            OverlayUI.DrawFormField(g, _hitSubject, cursor, "SUBJECT", _draft.SubjectFullName);
            _hitDob = stackFields
                ? new RectangleF(b.X + pad, _hitSubject.Bottom + gap, fieldW, fieldH)
                : new RectangleF(b.X + 2 * pad + fieldW, y, fieldW, fieldH);
            // When stacked, DOB goes below Subject; side by side, it takes the right column of the
            // same row.
            OverlayUI.DrawFormField(g, _hitDob, cursor, "DATE OF BIRTH", _draft.SubjectDob);

            float row2 = stackFields ? _hitDob.Bottom + gap : (_hitSubject.Bottom + gap);
            _hitPlate = new RectangleF(b.X + pad, row2, fieldW, fieldH);
            OverlayUI.DrawFormField(g, _hitPlate, cursor, "LICENSE PLATE", _draft.LicensePlate);
            _hitOfficer = stackFields
                ? new RectangleF(b.X + pad, _hitPlate.Bottom + gap, fieldW, fieldH)
                : new RectangleF(b.X + 2 * pad + fieldW, row2, fieldW, fieldH);
            OverlayUI.DrawFormField(g, _hitOfficer, cursor, "OFFICER", _draft.OfficerName);

            float row3 = stackFields ? _hitOfficer.Bottom + gap : (_hitPlate.Bottom + gap);
            float notesH = OverlayTheme.S(74f);
            var locationRect = new RectangleF(b.X + pad, row3, fieldW, notesH);
            // Location is drawn but given no stored hit rectangle, so it cannot be edited from the
            // form.
            OverlayUI.DrawFormField(g, locationRect, cursor, "LOCATION", _draft.Location, multiline: true);
            _hitNotes = stackFields
                ? new RectangleF(b.X + pad, locationRect.Bottom + gap, fieldW, notesH)
                : new RectangleF(b.X + 2 * pad + fieldW, row3, fieldW, notesH);
            OverlayUI.DrawFormField(g, _hitNotes, cursor, "NOTES", _draft.Notes);

            // The charge section starts below whichever field ends lowest: Notes when stacked, or
            // Location in two columns, where both have the same height.
            y = (stackFields ? _hitNotes.Bottom : (locationRect.Bottom)) + OverlayTheme.S(20f);
            OverlayUI.DrawTextMasked(g, L.Format("citation.charges_count", "CHARGES ({0})", _draft.Lines.Count), OverlayTheme.FontUI,
                OverlayTheme.SizeSubheading, new PointF(b.X + pad, y), OverlayTheme.AccentLight);
            y += OverlayTheme.S(30f);
            OverlayUI.FillMasked(g, new RectangleF(b.X + pad, y - OverlayTheme.S(4f),
                b.Width - 2 * pad, 1), OverlayTheme.DividerLine);
            y += OverlayTheme.S(8f);

            // Each charge with its own remove X, then the aggregate fine.
            decimal total = 0m;
            // Built in the same order as _draft.Lines, so index i of _hitRemoveLine removes line
            // i.
            var xRects = new List<RectangleF>(_draft.Lines.Count);
            float rowH = OverlayTheme.S(22f);
            float xSize = OverlayTheme.S(24f);
            foreach (var line in _draft.Lines)
            {
                // X on the right edge.
                var xRect = new RectangleF(b.Right - pad - xSize, y, xSize, rowH);
                xRects.Add(xRect);
                bool xHover = xRect.Contains(cursor);
                OverlayUI.FillMasked(g, xRect, xHover
                    ? OverlayTheme.Danger : OverlayTheme.FieldBg);
                var xm = Graphics.MeasureText("X", OverlayTheme.FontUI, OverlayTheme.SizeBody);
                OverlayUI.DrawTextMasked(g, "X", OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(xRect.X + (xRect.Width - xm.Width) / 2f,
                               xRect.Y + (xRect.Height - xm.Height) / 2f),
                    xHover ? OverlayTheme.TextOnAccent : OverlayTheme.Danger);

                // Fine pinned to its own column. Description then amount.
                var fineLabel = CitationMetadata.FineLabel(line, true);
                // The fine is placed right-aligned just left of the X, and its measured width then
                // limits the description.
                var fineSz = Graphics.MeasureText(fineLabel, OverlayTheme.FontUI, OverlayTheme.SizeBody);
                OverlayUI.DrawTextMasked(g, fineLabel, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(xRect.X - fineSz.Width - OverlayTheme.S(14f), y),
                    OverlayTheme.TextPrimary);

                // Description ellipsized against the fine-column edge.
                float descMax = xRect.X - fineSz.Width - OverlayTheme.S(28f);
                // The code and description share one string, cut to fit between the left pad and a
                // point 28 left of the fine; a negative space is clamped to zero.
                var desc = OverlayUI.TruncateToWidth(line.ChargeCode + "   " + line.Description,
                    OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    Math.Max(0f, descMax - (b.X + pad)));
                OverlayUI.DrawTextMasked(g, desc, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(b.X + pad, y), OverlayTheme.TextPrimary);

                y += OverlayTheme.S(28f);
                total += line.Fine;
            }
            // Swapped in after the loop, so removal always uses the rectangles matching the lines
            // just drawn.
            _hitRemoveLine = xRects;
            if (_draft.Lines.Count == 0)
            {
                var emptyHint = OverlayUI.TruncateToWidth(
                    L.Source("(no charges added - click + ADD CHARGE)"),
                    OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    Math.Max(0f, b.Width - 2 * pad));
                OverlayUI.DrawTextMasked(g, emptyHint, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(b.X + pad, y), OverlayTheme.TextMuted);
            }
            else
            {
                // The total is formatted with no decimals, so 120.50 plus 75 prints as "TOTAL
                // $196" after rounding.
                var totalLabel = L.Format("citation.total_fine", "TOTAL  ${0:0}", total);
                totalLabel = OverlayUI.TruncateToWidth(totalLabel, OverlayTheme.FontUI,
                    OverlayTheme.SizeSubheading, Math.Max(0f, b.Width - 2 * pad));
                var measure = Graphics.MeasureText(totalLabel, OverlayTheme.FontUI, OverlayTheme.SizeSubheading);
                OverlayUI.DrawTextMasked(g, totalLabel, OverlayTheme.FontUI, OverlayTheme.SizeSubheading,
                    new PointF(b.Right - pad - measure.Width, y + OverlayTheme.S(6f)),
                    OverlayTheme.AccentLight);
            }

            // Action buttons anchored to the bottom of the form.
            float btnH = OverlayTheme.S(44f);
            float btnGap = OverlayTheme.S(12f);
            // Buttons are anchored from the bottom. Stacked, they form a 2 by 2 grid (Add and
            // Submit, then Reset and Clear); otherwise all four sit in one row. The width splits
            // the space less the gaps, so an 800-wide page with pad 24 and gap 12 gives (800 - 48
            // - 36) / 4 = 179 each.
            float buttonY = b.Bottom - pad - (stackFields ? (btnH * 2 + btnGap) : btnH);
            float buttonW = stackFields
                ? (b.Width - 2 * pad - btnGap) / 2f
                : (b.Width - 2 * pad - 3 * btnGap) / 4f;
            _hitAddCharge = new RectangleF(b.X + pad, buttonY, buttonW, btnH);
            OverlayUI.DrawButton(g, _hitAddCharge,
                "+ ADD CHARGE", cursor);
            _hitSubmit = new RectangleF(_hitAddCharge.Right + btnGap, buttonY, buttonW, btnH);
            OverlayUI.DrawButton(g, _hitSubmit, "SUBMIT CITATION", cursor, OverlayTheme.Success);
            float resetY = stackFields ? buttonY + btnH + btnGap : buttonY;
            _hitReset = new RectangleF(stackFields ? b.X + pad : (_hitSubmit.Right + btnGap), resetY, buttonW, btnH);
            OverlayUI.DrawButton(g, _hitReset,
                "RESET FORM", cursor, OverlayTheme.Warning);
            var clearRect = stackFields
                ? new RectangleF(_hitReset.Right + btnGap, resetY, buttonW, btnH)
                : new RectangleF(_hitReset.Right + btnGap, resetY, buttonW, btnH);
            // The clear button draws itself in the last slot; its click is handled through
            // HandleClick in OnClick.
            _clearCallDataButton.Draw(g, clearRect, cursor);
        }

        // -- catalog drawing ---------------------------------------------
        private void DrawCatalog(Graphics g, RectangleF b, PointF cursor)
        {
            // Draws a back button, a search bar and then the grouped list, which is filtered in
            // place. It stores the back and search hit rectangles, and the renderer fills
            // _rowHits.
            var text = CatalogTypography.From(_config);

            // Chrome: [BACK] · SEARCH field, then category/row list.
            float pad = OverlayTheme.S(24f);
            float barH = OverlayTheme.S(36f);
            float gap = OverlayTheme.S(12f);
            var backRect = new RectangleF(b.X + pad, b.Y + pad, OverlayTheme.S(110f), barH);
            OverlayUI.DrawBackButton(g, backRect, cursor);
            _hitBack = backRect;
            var searchRect = new RectangleF(backRect.Right + gap, backRect.Y,
                b.Right - (backRect.Right + gap) - pad, barH);
            DrawSearchField(g, searchRect, cursor, text);
            _hitSearch = searchRect;

            float listTop = backRect.Bottom + OverlayTheme.S(14f);
            OverlayUI.FillMasked(g, new RectangleF(b.X + pad, listTop - 1f, b.Width - 2 * pad, 1),
                OverlayTheme.DividerLine);

            // An empty catalog shows a hint and returns early, so no row hits are built and clicks
            // below the bar do nothing.
            if (_catalog.Count == 0)
            {
                OverlayUI.DrawTextMasked(g, L.Source("Catalog empty. Edit data/citations.json."),
                    OverlayTheme.FontUI, text.BodySize,
                    new PointF(b.X + pad, listTop + OverlayTheme.S(16f)),
                    OverlayTheme.TextMuted);
                return;
            }

            // Apply the client-side search filter. Empty query shows everything.
            var query = _searchQuery ?? string.Empty;
            bool filtering = !string.IsNullOrEmpty(query);
            var groups = new List<(string, List<CitationLine>)>();
            foreach (var (cat, items) in _groups)
            {
                if (!filtering)
                {
                    groups.Add((cat, items));
                    continue;
                }
                // A line is kept when the query appears, ignoring case, in its code, description,
                // statute, notes or enforcement type. When the query matches the category name,
                // the whole group is kept. Groups left empty are dropped.
                var filtered = items.Where(it =>
                    (it.ChargeCode != null && it.ChargeCode.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (it.Description != null && it.Description.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (it.Statute != null && it.Statute.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (it.Notes != null && it.Notes.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (it.EnforcementType != null && it.EnforcementType.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    || cat.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
                if (filtered.Count > 0) groups.Add((cat, filtered));
            }
            // Passing null tells the renderer to expand every group, so search results are never
            // hidden inside collapsed categories.
            var expandedMap = filtering ? null : _expanded;

            // _scrollOffset is passed by ref so the renderer's clamp is written back, and _rowHits
            // is replaced with the list the renderer fills.
            CatalogRenderer.Render(
                g,
                new RectangleF(b.X + pad, listTop + OverlayTheme.S(8f), b.Width - 2 * pad,
                    b.Bottom - listTop - OverlayTheme.S(8f) - pad),
                cursor,
                text,
                groups: groups,
                expanded: expandedMap,
                scrollOffset: ref _scrollOffset,
                hits: (_rowHits = new List<RowHit>()),
                drawRow: (rect, line) =>
                {
                    // Each row shows the code in Consolas on its own line, the description with
                    // the fine at the right, and notes in small muted text when present; the
                    // vertical offsets come from the CatalogTypography.
                    var code = OverlayUI.TruncateToWidth(line.ChargeCode ?? "—",
                        "Consolas", text.SmallSize, Math.Max(0f, rect.Width - OverlayTheme.S(28f)));
                    OverlayUI.DrawTextMasked(g, code, "Consolas", text.SmallSize,
                        new PointF(rect.X + OverlayTheme.S(14f), rect.Y + text.CodeY),
                        OverlayTheme.AccentLight);

                    var fineLabel = CitationMetadata.FineLabel(line, true);
                    var fineSz = Graphics.MeasureText(fineLabel, OverlayTheme.FontUI, text.BodySize);
                    var desc = OverlayUI.TruncateToWidth(line.Description,
                        OverlayTheme.FontUI, text.BodySize,
                        Math.Max(0f, rect.Width - fineSz.Width - OverlayTheme.S(42f)));
                    OverlayUI.DrawTextMasked(g, desc, OverlayTheme.FontUI, text.BodySize,
                        new PointF(rect.X + OverlayTheme.S(14f), rect.Y + text.BodyY),
                        OverlayTheme.TextPrimary);
                    OverlayUI.DrawTextMasked(g, fineLabel, OverlayTheme.FontUI, text.BodySize,
                        new PointF(rect.Right - fineSz.Width - OverlayTheme.S(14f),
                            rect.Y + text.BodyY), OverlayTheme.TextPrimary);

                    if (!string.IsNullOrWhiteSpace(line.Notes))
                    {
                        var notes = OverlayUI.TruncateToWidth(line.Notes,
                            OverlayTheme.FontUI, text.SmallSize,
                            Math.Max(0f, rect.Width - OverlayTheme.S(28f)));
                        OverlayUI.DrawTextMasked(g, notes, OverlayTheme.FontUI, text.SmallSize,
                            new PointF(rect.X + OverlayTheme.S(14f), rect.Y + text.NoteY),
                            OverlayTheme.TextMuted);
                    }
                });
        }

        /// <summary>
        /// Paints the search bar with a blue left edge. It shows either the active query or a muted
        /// prompt, and adds a clear X only while filtering. The label is cut short to leave room
        /// for that X.
        /// </summary>
        private void DrawSearchField(Graphics g, RectangleF r, PointF cursor, CatalogTypography text)
        {
            bool hover = r.Contains(cursor);
            OverlayUI.FillMasked(g, r, hover ? OverlayTheme.SidebarItemHover : OverlayTheme.FieldBg);
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Y, OverlayTheme.S(3f), r.Height), OverlayTheme.AccentBlue);
            bool filtering = !string.IsNullOrEmpty(_searchQuery);
            var label = filtering ? L.Format("citation.search.active", "SEARCH:  {0}", _searchQuery) : L.Source("SEARCH:  click to filter citations by code, description, type, or category");
            float clearBtnW = filtering ? OverlayTheme.S(38f) : 0f;
            label = OverlayUI.TruncateToWidth(label, OverlayTheme.FontUI,
                text.BodySize, Math.Max(0f, r.Width - OverlayTheme.S(24f) - clearBtnW));
            var sz = Graphics.MeasureText(label, OverlayTheme.FontUI, text.BodySize);
            OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, text.BodySize,
                new PointF(r.X + OverlayTheme.S(12f), r.Y + (r.Height - sz.Height) / 2f),
                filtering ? OverlayTheme.TextPrimary : OverlayTheme.TextMuted);
            // X to clear. Only shown while a search is active.
            if (filtering)
            {
                float xSize = OverlayTheme.S(26f);
                var xRect = new RectangleF(r.Right - xSize - OverlayTheme.S(4f),
                    r.Y + OverlayTheme.S(4f), xSize, r.Height - OverlayTheme.S(8f));
                bool xHover = xRect.Contains(cursor);
                OverlayUI.FillMasked(g, xRect, xHover ? OverlayTheme.Danger : OverlayTheme.FieldBg);
                var xm = Graphics.MeasureText("X", OverlayTheme.FontUI, text.BodySize);
                OverlayUI.DrawTextMasked(g, "X", OverlayTheme.FontUI, text.BodySize,
                    new PointF(xRect.X + (xRect.Width - xm.Width) / 2f,
                               xRect.Y + (xRect.Height - xm.Height) / 2f),
                    xHover ? OverlayTheme.TextOnAccent : OverlayTheme.Danger);
                _hitClearSearch = xRect;
            }
            else
            {
                // Cleared while no query exists, so an X rectangle from an earlier frame cannot
                // catch clicks.
                _hitClearSearch = RectangleF.Empty;
            }
        }

        // -- shared catalog renderer (single hit list for draw + click) --

        private static class CatalogRenderer
        {
            /// <summary>
            /// Flattens the groups into headers plus the items of expanded groups; a null map
            /// expands all of them. It clamps the scroll offset, then draws from that entry down
            /// until the area is full, and adds a RowHit for each drawn row.
            /// </summary>
            public static void Render(
                Graphics g, RectangleF area, PointF cursor, CatalogTypography text,
                List<(string Category, List<CitationLine> Items)> groups,
                Dictionary<string, bool> expanded,
                ref int scrollOffset,
                List<RowHit> hits,
                Action<RectangleF, CitationLine> drawRow)
            {
                float headerH = text.HeaderHeight;
                float rowH = text.RowHeight;
                float gap = text.Gap;

                var entries = new List<(bool IsHeader, string Category, CitationLine Item)>();
                foreach (var (cat, items) in groups)
                {
                    entries.Add((true, cat, null));
                    if (expanded == null || (expanded.TryGetValue(cat, out bool isExpanded) && isExpanded))
                        foreach (var it in items) entries.Add((false, cat, it));
                }

                // The visible count uses the row height for every entry, headers included, so it
                // is an estimate. For an area 300 high with row plus gap 30, visible is 10; 25
                // entries give a max offset of 15.
                int visible = Math.Max(1, (int)(area.Height / (rowH + gap)));
                int max = Math.Max(0, entries.Count - visible);
                // Clamp scrollOffset before draw so consecutive header clicks see a
                // consistent position.
                if (scrollOffset > max) scrollOffset = max;
                if (scrollOffset < 0) scrollOffset = 0;

                float y = area.Y;
                for (int i = scrollOffset;
                    i < entries.Count && y < area.Bottom - OverlayTheme.S(4f); i++)
                {
                    var (isHeader, cat, item) = entries[i];
                    float h = isHeader ? headerH : rowH;
                    // An entry that would overflow the bottom is left out completely, so no partly
                    // drawn row gets a hit rectangle.
                    if (y + h > area.Bottom) break;
                    var row = new RectangleF(area.X, y, area.Width, h);

                    if (isHeader)
                    {
                        bool isExp = expanded == null
                            || (expanded.TryGetValue(cat, out bool e) && e);
                        bool hover = row.Contains(cursor);
                        OverlayUI.FillMasked(g, row, hover
                            ? OverlayTheme.SidebarItemHover : OverlayTheme.HeaderBg);
                        OverlayUI.FillMasked(g, new RectangleF(row.X, row.Y,
                            OverlayTheme.S(4f), row.Height), OverlayTheme.AccentBlue);
                        var arrow = isExp ? "v" : ">";
                        OverlayUI.DrawTextMasked(g, arrow, "Consolas", text.HeaderSize,
                            new PointF(row.X + OverlayTheme.S(14f),
                                row.Y + text.HeaderTextY), OverlayTheme.AccentLight);
                        // The count is the number of items in the group as passed in, so during a
                        // search it shows the filtered matches; with repeated category names, the
                        // first group with that name supplies it.
                        int count = groups.First(g2 => g2.Item1 == cat).Item2.Count;
                        var countStr = string.Format("{0}", count);
                        var countSz = Graphics.MeasureText(countStr, OverlayTheme.FontUI, text.HeaderSize);
                        var titleMaxW = Math.Max(0f, row.Right - countSz.Width - OverlayTheme.S(58f)
                            - (row.X + OverlayTheme.S(34f)));
                        var titleDraw = OverlayUI.TruncateToWidth(cat.ToUpperInvariant(),
                            OverlayTheme.FontUI, text.HeaderSize, titleMaxW);
                        OverlayUI.DrawTextMasked(g, titleDraw, OverlayTheme.FontUI, text.HeaderSize,
                            new PointF(row.X + OverlayTheme.S(34f),
                                row.Y + text.HeaderTextY), OverlayTheme.TextPrimary);
                        OverlayUI.DrawTextMasked(g, countStr, OverlayTheme.FontUI, text.HeaderSize,
                            new PointF(row.Right - countSz.Width - OverlayTheme.S(14f),
                                row.Y + text.HeaderTextY), OverlayTheme.TextSecondary);
                        hits.Add(new RowHit { IsHeader = true, Category = cat, Rect = row });
                    }
                    else
                    {
                        bool hover = row.Contains(cursor);
                        OverlayUI.FillMasked(g, row, hover
                            ? OverlayTheme.SidebarItemHover : OverlayTheme.FieldBg);
                        OverlayUI.FillMasked(g, new RectangleF(row.X, row.Y,
                            OverlayTheme.S(3f), row.Height), hover
                            ? OverlayTheme.AccentLight : OverlayTheme.AccentBlue);
                        drawRow(row, item);
                        hits.Add(new RowHit { IsHeader = false, Category = cat, Item = item, Rect = row });
                    }
                    y += h + gap;
                }

                // Scroll indicator.
                if (entries.Count > visible)
                {
                    float bw = OverlayTheme.S(2f);
                    float ch = area.Height - OverlayTheme.S(16f);
                    // The thumb is proportional but never shorter than OverlayTheme.S(20). With a
                    // track of 284, 10 visible and 25 entries it is 113.6 tall, and it moves (284
                    // - 113.6) * offset / 15 down the track.
                    float bh = Math.Max(OverlayTheme.S(20f), ch * visible / entries.Count);
                    float maxOffset = entries.Count - visible;
                    float by = area.Y + OverlayTheme.S(8f)
                        + (maxOffset > 0
                            ? (ch - bh) * scrollOffset / maxOffset
                            : 0f);
                    OverlayUI.FillMasked(g,
                        new RectangleF(area.Right - OverlayTheme.S(4f),
                            area.Y + OverlayTheme.S(8f), bw, ch),
                        OverlayTheme.FieldBg);
                    OverlayUI.FillMasked(g,
                        new RectangleF(area.Right - OverlayTheme.S(4f), by, bw, bh),
                        OverlayTheme.AccentLight);
                }
            }
        }

        /// <summary>
        /// Remembers what a drawn catalog row stood for; Item is null for headers, and Category
        /// lets a header click toggle its group.
        /// </summary>
        private struct RowHit
        {
            public bool IsHeader;
            public string Category;
            public CitationLine Item;
            public RectangleF Rect;
        }

        /// <summary>
        /// Builds the notification suffix from the two bridge results; when neither push happened
        /// it adds nothing.
        /// </summary>
        private static string PushTargetText(bool pr, bool stp)
        {
            if (pr && stp) return " and queued for PR/STP handoff";
            if (pr) return " and queued for PR handoff";
            if (stp) return " and queued for STP handoff";
            return string.Empty;
        }
    }
}
