/*
 * Runs an overlay page for writing an arrest report. A Form mode edits a draft ArrestReport, and
 * four picker modes (charge catalog, per-charge details, evidence-to-charge linking and STP item
 * search) are opened from it and lead back to it. Each frame, Draw paints the current mode and
 * stores the rectangles it painted in hit fields; OnClick then tests the cursor against those
 * rectangles, so a click acts on the layout of the previous frame. The modes share _mode, the
 * draft, the catalog selection map and one _scrollOffset. OnEnter resets the draft and forces an
 * evidence sync; OnTick repeats the sync at most once a second.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rage;
using LSPD_First_Response.Mod.API;
using pdComp.Config;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Integration;
using pdComp.Storage;
using pdComp.Tracking;
using pdComp.UI.Input;
using pdComp.World;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay.Pages
{
    /// <summary>
    /// Only the Form body's scrollbar thumb can be dragged with the pointer. The catalog, details,
    /// evidence-link and STP lists move only by wheel steps through _scrollOffset.
    /// </summary>
    internal class NewArrestPage : IOverlayPage, IOverlayPointerDragPage
    {
        private readonly KnownPedRegistry _peds;
        private readonly KnownVehicleRegistry _vehicles;
        private readonly RecordStore _store;
        private readonly ActiveSubject _active;
        private readonly PluginConfig _config;
        /// <summary>
        /// The charge source list. Its order sets the category group order and the order in which
        /// selected charges are appended to the draft.
        /// </summary>
        private readonly IReadOnlyList<ArrestCharge> _catalog;
        /// <summary>
        /// May be null. Every use goes through ?. or a null check. With no registry, the evidence
        /// section is empty, syncing returns at once and the STP button is hidden.
        /// </summary>
        private readonly EvidenceRegistry _evidence;
        private readonly CallDataResetter _callData;
        /// <summary>
        /// Draws and hit-tests its own button and runs a callback when clicked. It is Reset on both
        /// page enter and page leave, so no half-finished state from the button carries across
        /// visits.
        /// </summary>
        private readonly ClearCallDataButton _clearCallDataButton
            = new ClearCallDataButton();

        public NewArrestPage(KnownPedRegistry peds,
                             KnownVehicleRegistry vehicles,
                             RecordStore store,
                             ActiveSubject active,
                             IReadOnlyList<ArrestCharge> catalog,
                             EvidenceRegistry evidence,
                             CallDataResetter callData,
                             PluginConfig config)
        {
            _peds     = peds;
            _vehicles = vehicles;
            _store    = store;
            _active   = active;
            _config   = config;
            // A null catalog becomes an empty list, so later Count checks see zero and grouping
            // runs over nothing. DrawCatalog then shows its empty-catalog message.
            _catalog  = catalog ?? new List<ArrestCharge>();
            _evidence = evidence;
            _callData = callData;
            // Groups are built once. The catalog reference never changes after construction, so
            // neither do the groups or their order.
            BuildGroups();
        }

        public string NavLabel { get { return "NEW ARREST"; } }
        public string Title
        {
            get
            {
                // The header text follows _mode directly, so each picker retitles the page as soon
                // as _mode is switched, without any other bookkeeping.
                if (_mode == Mode.Catalog) return "ADD CHARGE";
                if (_mode == Mode.ChargeDetails) return "CHARGE DETAILS";
                if (_mode == Mode.EvidenceLink) return "LINK EVIDENCE";
                if (_mode == Mode.StpEvidence) return "ADD STP EVIDENCE";
                return "NEW ARREST REPORT";
            }
        }

        public void OnEnter()
        {
            // The help panel is closed on entry so the page never opens behind the modal that eats
            // every click.
            _clearCallDataButton.Reset();
            _showHelp = false;
            // OnEnter always builds a new draft, so a report in progress does not survive leaving
            // the page and coming back.
            ResetDraft();
            // Runs after ResetDraft because the bagged-evidence sync reads _draft.SubjectFullName;
            // forcing skips the one-second throttle so evidence for the new subject shows on the
            // first frame.
            SyncPrBaggedEvidence(force: true);
        }

        public void OnLeave()
        {
            _clearCallDataButton.Reset();
            _showHelp = false;
            // Pending catalog picks and the evidence-link picker are dropped, but _mode and the
            // draft stay as they are until the next OnEnter resets them.
            ClearCatalogSelection();
            ClearEvidenceLinkPicker();
        }

        public void OnTick()
        {
            // Called every tick but throttled inside SyncPrBaggedEvidence to one run per second.
            SyncPrBaggedEvidence(force: false);
        }

        public void OnScroll(int delta)
        {
            if (_mode == Mode.Form)
            {
                // The Form body scrolls by pixel lines through ScrollState, while the list modes
                // below scroll by whole entries.
                _formScroll.ScrollLines(delta);
                return;
            }
            // List modes jump three rows per wheel notch.
            if (_mode == Mode.Catalog
                || _mode == Mode.ChargeDetails
                || _mode == Mode.EvidenceLink
                || _mode == Mode.StpEvidence)
                _scrollOffset = Math.Max(0, _scrollOffset - delta * 3);
        }

        public bool TryBeginPointerDrag(PointF cursor)
        {
            // A drag starts only in Form mode and only when ScrollState reports the cursor on its
            // thumb. In other modes this returns false, so the host never routes drag moves here.
            return _mode == Mode.Form && _formScroll.TryBeginThumbDrag(cursor);
        }

        public void ContinuePointerDrag(PointF cursor)
        {
            if (_mode == Mode.Form)
                _formScroll.DragThumb(cursor);
        }

        public void EndPointerDrag()
        {
            // Ended without a mode check, so a thumb drag that began in Form mode is released even
            // if the mode changed mid-drag.
            _formScroll.EndThumbDrag();
        }

        // --- catalog -----------------------------------------------------

        private void BuildGroups()
        {
            // Groups charges by category in the order the categories appear in the catalog. A
            // charge whose Category is missing goes under "Other".
            _groups = CatalogGrouping.ByJsonCategoryOrder(
                _catalog, c => c.Category, "Other");
            foreach (var g in _groups)
            {
                var cat = g.Key;
                // Each category starts collapsed. An existing entry is left alone, so calling this
                // again would keep the user's open or closed state.
                if (!_expanded.ContainsKey(cat)) _expanded[cat] = false;
            }
        }

        private void ResetDraft()
        {
            // The evidence-link picker is cleared first, so no pending evidence id from the old
            // draft can be linked to a charge on the new one.
            ClearEvidenceLinkPicker();
            _draft = new ArrestReport();

            // Prefill the subject identity unless auto-populate is disabled.
            bool auto = AutoPopulateIdFields();
            // With auto-populate off, no scene lookup happens and both identity fields start
            // empty. With it on, a null subject can still yield a name and DOB from an active
            // identity session (see SubjectNameOf).
            Ped subject = auto ? DetectSubject() : null;

            _draft.SubjectFullName = auto ? SubjectNameOf(subject) : string.Empty;
            _draft.SubjectDob = auto ? SubjectDobOf(subject) : string.Empty;
            // Officer name and location are refilled on every reset, whatever the auto-populate
            // setting. Location is read from the scene at the time of the reset.
            _draft.OfficerName = OfficerIdentity.Current(_config);
            _draft.Location = SceneHelper.GetLocationLabel();
            _draft.Narrative = string.Empty;

            // Every picker's state is returned to the Form defaults: scroll positions, both search
            // queries, the detail charge and its chosen ids, pending catalog picks, and the saved
            // catalog scroll.
            _mode = Mode.Form;
            _scrollOffset = 0;
            _formScroll.Offset = 0f;
            _searchQuery = string.Empty;
            _stpEvidenceQuery = string.Empty;
            _detailCharge = null;
            _selectedModifierIds.Clear();
            _selectedEnhancementIds.Clear();
            _selectedCatalogCharges.Clear();
            _catalogScrollOffsetBeforeDetails = 0;
            _detailOptionHits = new List<DetailOptionHit>();
        }

        private bool AutoPopulateIdFields()
        {
            // A missing config counts as auto-populate enabled.
            return _config == null || _config.AutoPopulateIdFields;
        }


        private Ped DetectSubject()
        {
            // Skip the scene lookup while an identity session is active - treat
            // the session as authoritative. Without this, you'd see the
            // session name in the snapshot but ResetDraft would overwrite
            // it with the pullover suspect.
            if (_active != null && _active.HasValue) return null;
            // The pullover suspect wins. Otherwise the nearest ped within 30 is tried. The ped is
            // used only if it still exists and the KnownPedRegistry has its ID collected;
            // otherwise null is returned and the fields start empty.
            Ped byDocument = SceneHelper.GetCurrentPulloverSuspect() ?? SceneHelper.GetNearestPed(30f);
            return byDocument != null && byDocument.Exists() && _peds.HasCollectedId(byDocument)
                ? byDocument
                : null;
        }

        private string SubjectNameOf(Ped p)
        {
            // A null ped together with an active session yields the session's name. This is how
            // DetectSubject's null return for an active session still fills the field.
            if (_active != null && _active.HasValue && p == null) return _active.FullName ?? string.Empty;
            if (p == null || !p.Exists()) return string.Empty;
            var persona = Functions.GetPersonaForPed(p);
            // The name is Forename and Surname joined by one space. A missing persona gives an
            // empty string rather than a partial name.
            return persona == null ? string.Empty : persona.Forename + " " + persona.Surname;
        }

        private string SubjectDobOf(Ped p)
        {
            if (_active != null && _active.HasValue && p == null) return _active.Dob ?? string.Empty;
            if (p == null || !p.Exists()) return string.Empty;
            var persona = Functions.GetPersonaForPed(p);
            // The yyyy-MM-dd format matches the YYYY-MM-DD hint of the DOB input prompt in
            // OnClick.
            return persona == null ? string.Empty : persona.Birthday.ToString("yyyy-MM-dd");
        }

        // --- input -------------------------------------------------------

        public void OnClick(PointF cursor)
        {
            // Help is modal — eat every click so the user can't accidentally
            // submit, edit a field, or flip modes behind the overlay.
            if (_showHelp)
            {
                // While help is open, only a click inside the help panel's returned hit area
                // closes it. Every other click is dropped, and nothing else in this method runs.
                if (_helpHits.Contains(cursor)) _showHelp = false;
                return;
            }

            // XP toolbar: only drawn outside the iOS theme.
            if (!OverlayTheme.IsIos)
                foreach (var b in _toolbarHits)
                {
                    // Buttons are matched by label text, so renaming a toolbar label in Draw must
                    // be mirrored here. Disabled buttons, such as Save with no charges or Print,
                    // are skipped.
                    if (!b.Enabled || !b.Bounds.Contains(cursor)) continue;
                    if (b.Label == "Save")     { SubmitFromCurrentMode(); return; }
                    if (b.Label == "Cancel")   { ResetDraft();            return; }
                    if (b.Label == "Help")     { _showHelp = true;        return; }
                    if (b.Label == "Add Charge")
                    {
                        BeginCatalogSelection(); return;
                    }
                    if (b.Label == "Back")
                    {
                        // One toolbar slot serves as Back in every picker mode. From details it
                        // returns to the catalog with its saved scroll; from any other picker it
                        // drops pending catalog picks and returns to the form.
                        if (_mode == Mode.ChargeDetails) ReturnToCatalogFromDetails();
                        else
                        {
                            ClearCatalogSelection();
                            _mode = Mode.Form;
                        }
                        return;
                    }
                }

            // Each mode branch ends with return, so only the hit fields of the mode currently
            // showing are tested. Fields from other modes may still hold rectangles from older
            // frames.
            if (_mode == Mode.Catalog)
            {
                if (_hitBack.Contains(cursor))
                {
                    // Leaving the catalog by Back discards the unconfirmed picks. Only ADD
                    // SELECTED or submitting moves them into the draft.
                    ClearCatalogSelection();
                    _mode = Mode.Form;
                }
                else if (_hitCatalogAddSelected.Contains(cursor)) AddSelectedCatalogChargesToDraft(returnToForm: true);
                else if (_hitCatalogSubmit.Contains(cursor)) SubmitFromCurrentMode();
                else if (_hitCatalogClearSelected.Contains(cursor)) ClearCatalogSelection();
                else if (!string.IsNullOrEmpty(_searchQuery) && _hitClearSearch.Contains(cursor))
                {
                    // The clear-search X is tested before the search field, because the X lies
                    // inside the search rectangle.
                    _searchQuery = string.Empty;
                    _scrollOffset = 0;
                }
                else if (_hitSearch.Contains(cursor))
                {
                    // The prompt returns null when nothing is entered, leaving the query as it
                    // was. A new query is trimmed and the list jumps back to its top entry.
                    var s = TextInputPrompt.Show("Search charges", _searchQuery ?? "", 64);
                    if (s != null) { _searchQuery = s.Trim(); _scrollOffset = 0; }
                }
                else foreach (var rh in _rowHits)
                {
                    if (!rh.Rect.Contains(cursor)) continue;
                    if (rh.IsHeader)
                    {
                        // Headers toggle only without a search. During a search every matching
                        // group is listed open anyway, so a toggle would have no visible effect.
                        if (string.IsNullOrEmpty(_searchQuery)) _expanded[rh.Category] = !_expanded[rh.Category];
                    }
                    else
                    {
                        // The DETAILS button sits inside the row, so it is tested first. A click
                        // elsewhere on the row toggles a plain selection without details.
                        if (rh.DetailsRect.Contains(cursor))
                            BeginChargeDetails(rh.Item);
                        else
                            ToggleCatalogCharge(rh.Item);
                    }
                    // Row rectangles do not overlap, so the loop stops at the first row containing
                    // the cursor.
                    break;
                }
                return;
            }

            if (_mode == Mode.ChargeDetails)
            {
                // Skip selects the charge with empty modifier and enhancement lists; Add selects
                // it with the ids currently ticked. Both return to the catalog.
                if (_hitDetailBack.Contains(cursor)) ReturnToCatalogFromDetails();
                else if (_hitDetailSkip.Contains(cursor)) SelectDetailedCharge(includeDetails: false);
                else if (_hitDetailAdd.Contains(cursor)) SelectDetailedCharge(includeDetails: true);
                else
                {
                    foreach (var hit in _detailOptionHits)
                    {
                        if (!hit.Rect.Contains(cursor)) continue;
                        // Enhancements toggle on their own. Modifiers go through ToggleModifier so
                        // that modifiers sharing a group stay mutually exclusive.
                        if (hit.IsEnhancement) Toggle(_selectedEnhancementIds, hit.Id);
                        else ToggleModifier(hit.Id);
                        break;
                    }
                }
                return;
            }

            if (_mode == Mode.EvidenceLink)
            {
                // Cancel drops the pending evidence without linking anything.
                if (_hitEvidenceCancel.Contains(cursor))
                {
                    ClearEvidenceLinkPicker();
                    _mode = Mode.Form;
                }
                else
                {
                    foreach (var hit in _evidenceChargeHits)
                    {
                        if (!hit.Rect.Contains(cursor)) continue;
                        // The link is made by charge code, not by charge object. The picker then
                        // closes and the form returns, so each pick links one charge; adding more
                        // means opening the picker again from the evidence row.
                        if (_pendingEvidenceId != null)
                            _evidence?.Link(_pendingEvidenceId.Value, hit.Charge.ChargeCode);
                        ClearEvidenceLinkPicker();
                        _mode = Mode.Form;
                        break;
                    }
                }
                return;
            }

            if (_mode == Mode.StpEvidence)
            {
                // Back from the STP picker keeps the query and loaded items, but
                // BeginStpEvidencePicker reloads and clears them the next time it opens.
                if (_hitStpEvidenceBack.Contains(cursor))
                    _mode = Mode.Form;
                else if (!string.IsNullOrEmpty(_stpEvidenceQuery) && _hitStpEvidenceClear.Contains(cursor))
                {
                    _stpEvidenceQuery = string.Empty;
                    _scrollOffset = 0;
                }
                else if (_hitStpEvidenceSearch.Contains(cursor))
                {
                    var s = TextInputPrompt.Show("Search STP evidence", _stpEvidenceQuery ?? string.Empty, 64);
                    if (s != null) { _stpEvidenceQuery = s.Trim(); _scrollOffset = 0; }
                }
                else foreach (var hit in _stpEvidenceHits)
                {
                    if (!hit.Rect.Contains(cursor)) continue;
                    // One click adds one item and returns to the form, where the new evidence
                    // shows in the evidence section.
                    AddStpEvidence(hit.Item);
                    _mode = Mode.Form;
                    break;
                }
                return;
            }

            // Scrollbar arrows, track and thumb are tested before the form fields, so a click on
            // the bar never reaches a field or button under it.
            if (_formScroll.HandleScrollbarClick(cursor))
                return;

            // Form-mode clicks
            if (_hitSubject.Contains(cursor))
            {
                // Subject name and DOB are stored as typed, without trimming or format checks.
                // Submit requires only that the name is not blank.
                var s = TextInputPrompt.Show("Subject name", _draft.SubjectFullName ?? string.Empty, 64);
                if (s != null) _draft.SubjectFullName = s;
            }
            else if (_hitDob.Contains(cursor))
            {
                var s = TextInputPrompt.Show("Date of birth (YYYY-MM-DD)", _draft.SubjectDob ?? string.Empty, 64);
                if (s != null) _draft.SubjectDob = s;
            }
            else if (_hitOfficer.Contains(cursor))
            {
                // The officer name is trimmed and persisted to config, so OfficerIdentity.Current
                // can return it on the next ResetDraft.
                var s = TextInputPrompt.Show("Officer name", _draft.OfficerName ?? string.Empty, 64);
                if (s != null)
                {
                    _draft.OfficerName = s.Trim();
                    OfficerIdentity.Persist(_config, _draft.OfficerName);
                }
            }
            else if (_hitNarrative.Contains(cursor))
            {
                // The narrative allows up to 360 characters in a multiline prompt; the other
                // fields cap at 64.
                var s = TextInputPrompt.Show("Narrative", _draft.Narrative ?? string.Empty, 360, multiline: true);
                if (s != null) _draft.Narrative = s;
            }
            else if (_hitAddCharge.Contains(cursor))
            {
                BeginCatalogSelection();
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
            else if (_hitStpEvidence.Contains(cursor))
            {
                BeginStpEvidencePicker();
            }
            else
            {
                foreach (var hit in _evidenceHits)
                {
                    // LINK on an unlinked row and "+ LINK" on a linked row both go through
                    // LinkEvidence, which checks bagging and remaining charges before opening the
                    // picker.
                    if (hit.LinkRect.Contains(cursor))
                    {
                        LinkEvidence(hit.Id);
                        return;
                    }
                    if (hit.AddRect.Contains(cursor))
                    {
                        LinkEvidence(hit.Id);
                        return;
                    }
                    if (hit.UnlinkRect.Contains(cursor))
                    {
                        // On a linked row the wide button shows the linked charges, and clicking
                        // it unlinks the evidence.
                        _evidence?.Unlink(hit.Id);
                        return;
                    }
                }
                // Charge-row remove buttons
                for (int i = 0; i < _hitRemoveCharge.Count && i < _draft.Charges.Count; i++)
                {
                    if (_hitRemoveCharge[i].Contains(cursor))
                    {
                        _draft.Charges.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        private void Submit()
        {
            // A report needs a non-blank subject and at least one charge; either failure shows a
            // red notification and leaves the draft untouched.
            if (string.IsNullOrWhiteSpace(_draft.SubjectFullName))
            {
                Game.DisplayNotification("~r~pdComp: subject name required.");
                return;
            }
            if (_draft.Charges.Count == 0)
            {
                Game.DisplayNotification("~r~pdComp: add at least one charge.");
                return;
            }

            // Only evidence linked to one of the draft's charges is filed with the report.
            List<EvidenceItem> linked = new List<EvidenceItem>();
            // Evidence is taken from the items linked for this subject name, then narrowed to
            // items that share at least one charge code with the draft.
            if (_evidence != null)
            {
                linked = _evidence.LinkedForSubject(_draft.SubjectFullName)
                    .Where(e => EvidenceRelevance.HasLinkedChargeIn(_draft, e))
                    .ToList();
                // Each filed item's links are cut down to the codes present in this report.
                // Example: an item linked to codes A and C, filed with draft charges A and B,
                // keeps only A.
                foreach (var e in linked)
                    e.SetLinkedCharges(EvidenceRelevance.LinkedChargeCodesIn(_draft.Charges, e));
            }
            if (linked == null) linked = new List<EvidenceItem>();

            // ArrestedAt is UTC from the system clock, while ArrestedAtWall comes from
            // ClockService for the configured clock. The charges are copied into a new list, so
            // the report does not share the draft's list.
            var report = new ArrestReport
            {
                SubjectFullName = _draft.SubjectFullName,
                SubjectDob      = _draft.SubjectDob,
                OfficerName     = _draft.OfficerName,
                Location        = _draft.Location,
                Narrative       = _draft.Narrative,
                ArrestedAt      = DateTime.UtcNow,
                ArrestedAtWall  = ClockService.Now(_config),
                Charges         = new List<ArrestCharge>(_draft.Charges),
                Evidence        = linked
            };

            // After storing, the filed items are handed to RemoveFiledEvidence with the subject
            // name, so they are not offered again for the next report.
            _store.Add(report);
            _evidence?.RemoveFiledEvidence(linked, report.SubjectFullName);

            Game.DisplayNotification("~g~pdComp: arrest report filed against " + report.SubjectFullName + ".");
            // A successful submit clears the form at once. Subject, DOB and evidence are looked up
            // fresh for whoever the scene now shows.
            ResetDraft();
        }

        private void SubmitFromCurrentMode()
        {
            if (_mode == Mode.Catalog)
            {
                // Pending catalog picks are added first, so Save or SUBMIT from the catalog files
                // them too. If Submit then rejects the draft, the picks are already in it and the
                // page stays on the form.
                AddSelectedCatalogChargesToDraft(returnToForm: false);
                _mode = Mode.Form;
            }
            Submit();
        }

        private void ClearCallData()
        {
            // The result of Clear is passed on to NotifyCleared, which reports what was cleared.
            // The draft is then rebuilt from the scene.
            CallDataResetResult result = _callData.Clear();
            _callData.NotifyCleared(result);
            ResetDraft();
            // Evidence hit rectangles are dropped at once, so a click before the next frame cannot
            // target evidence ids that the clear removed.
            _evidenceHits = new List<EvidenceHit>();
        }

        private void LinkEvidence(Guid id)
        {
            // The item is looked up by id in the whole registry, not just this subject's list. An
            // id that is no longer present ends the attempt silently.
            var item = _evidence?.All.FirstOrDefault(e => e.Id == id);
            if (item == null)
                return;
            // Only bagged evidence can be linked; unbagged rows show the "BAG AT PATROL TRUNK"
            // hint instead of a button.
            if (!item.IsBagged)
            {
                Game.DisplayNotification("~r~pdComp: bag this evidence at the patrol vehicle trunk through PR first.");
                return;
            }

            if (_draft.Charges.Count == 0)
            {
                Game.DisplayNotification("~r~pdComp: add a charge before linking evidence.");
                return;
            }

            // Charges whose code is already linked to this item are left out. Example: draft
            // charges A, B and C with the item linked to B leave A and C to choose from.
            var availableCharges = _draft.Charges
                .Where(c => !item.IsLinkedTo(c.ChargeCode))
                .ToList();
            if (availableCharges.Count == 0)
            {
                Game.DisplayNotification("~y~pdComp: this evidence is already linked to every charge.");
                return;
            }

            BeginEvidenceLinkPicker(item, availableCharges);
        }

        private void BeginEvidenceLinkPicker(EvidenceItem item, List<ArrestCharge> charges)
        {
            _pendingEvidenceId = item.Id;
            _pendingEvidenceDescription = item.Description ?? "Evidence item";
            // Charges are sorted by relevance score, highest first, then by category and code
            // ignoring case, so the likeliest match comes first and ties keep a stable order.
            _pendingEvidenceCharges = charges
                .OrderByDescending(c => EvidenceRelevance.Score(item, c))
                .ThenBy(c => c.Category ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.ChargeCode ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Old row hits are dropped and the list starts at its first row, because _scrollOffset
            // is shared with the other list modes.
            _evidenceChargeHits = new List<ChargeChoiceHit>();
            _scrollOffset = 0;
            _mode = Mode.EvidenceLink;
        }

        private void ClearEvidenceLinkPicker()
        {
            // Clearing the id makes a stray EvidenceLink click link nothing. The Cancel rectangle
            // is also emptied so it cannot match until the picker is drawn again.
            _pendingEvidenceId = null;
            _pendingEvidenceDescription = string.Empty;
            _pendingEvidenceCharges = new List<ArrestCharge>();
            _evidenceChargeHits = new List<ChargeChoiceHit>();
            _hitEvidenceCancel = RectangleF.Empty;
        }

        private void BeginStpEvidencePicker()
        {
            // The item list is reloaded on each open. With no items, the page shows a notification
            // and stays on the form.
            _stpEvidenceItems = StpSearchCatalog.Load();
            if (_stpEvidenceItems.Count == 0)
            {
                Game.DisplayNotification("~r~pdComp: Stop The Ped search item XML files were not found.");
                return;
            }

            _stpEvidenceQuery = string.Empty;
            _stpEvidenceHits = new List<StpEvidenceHit>();
            _scrollOffset = 0;
            _mode = Mode.StpEvidence;
        }

        private void AddStpEvidence(StpSearchCatalogItem item)
        {
            // The evidence is tagged with the draft's current subject name and a vehicle location
            // label. A null result from ToEvidence means nothing is added and no notification is
            // shown.
            var evidence = StpSearchCatalog.ToEvidence(item, _draft.SubjectFullName, VehicleEvidenceLocation());
            if (evidence == null)
                return;

            _evidence?.AddOrUpdate(evidence);
            Game.DisplayNotification("~g~pdComp:~s~ evidence added - " + evidence.Description);
        }

        private void BeginChargeDetails(ArrestCharge source)
        {
            if (source == null)
                return;

            // The charge is passed to ChargeMetadata.Normalize before its modifiers and
            // enhancements are read here and in DrawChargeDetails.
            ChargeMetadata.Normalize(source);
            _detailCharge = source;
            // New case-insensitive sets are created so ids read back from an earlier selection
            // compare the same way ToggleModifier matches them.
            _selectedModifierIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _selectedEnhancementIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A charge already picked in the catalog reopens with the modifiers and enhancements
            // chosen before; null or blank ids are skipped.
            ArrestCharge existingSelection;
            if (_selectedCatalogCharges.TryGetValue(source, out existingSelection))
            {
                if (existingSelection.SelectedModifiers != null)
                    _selectedModifierIds = new HashSet<string>(existingSelection.SelectedModifiers
                        .Where(m => !string.IsNullOrWhiteSpace(m?.Id))
                        .Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
                if (existingSelection.SelectedEnhancements != null)
                    _selectedEnhancementIds = new HashSet<string>(existingSelection.SelectedEnhancements
                        .Where(e => !string.IsNullOrWhiteSpace(e?.Id))
                        .Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
            }

            _detailOptionHits = new List<DetailOptionHit>();
            // The catalog scroll position is saved because the details list reuses _scrollOffset;
            // ReturnToCatalogFromDetails restores it.
            _catalogScrollOffsetBeforeDetails = _scrollOffset;
            _scrollOffset = 0;
            _mode = Mode.ChargeDetails;
        }

        private void SelectDetailedCharge(bool includeDetails)
        {
            if (_detailCharge == null)
            {
                ReturnToCatalogFromDetails();
                return;
            }

            // Empty id sequences produce a plain charge even if boxes were ticked. Either way, an
            // earlier pick of the same catalog charge is replaced.
            SelectCatalogCharge(
                _detailCharge,
                includeDetails ? _selectedModifierIds : Enumerable.Empty<string>(),
                includeDetails ? _selectedEnhancementIds : Enumerable.Empty<string>());
            ReturnToCatalogFromDetails();
        }

        private void BeginCatalogSelection()
        {
            // Opening the catalog from the form always starts with no pending picks. Picks from an
            // earlier visit that was left by Back were already dropped.
            ClearCatalogSelection();
            _detailCharge = null;
            _selectedModifierIds.Clear();
            _selectedEnhancementIds.Clear();
            _detailOptionHits = new List<DetailOptionHit>();
            _scrollOffset = 0;
            _mode = Mode.Catalog;
        }

        private void ReturnToCatalogFromDetails()
        {
            _detailCharge = null;
            _selectedModifierIds.Clear();
            _selectedEnhancementIds.Clear();
            _detailOptionHits = new List<DetailOptionHit>();
            // The saved offset is restored as-is; DrawCatalog clamps it if the list is now
            // shorter.
            _scrollOffset = _catalogScrollOffsetBeforeDetails;
            _mode = Mode.Catalog;
        }

        private void ToggleCatalogCharge(ArrestCharge source)
        {
            if (source == null)
                return;

            // A click on a picked row unpicks it, discarding any details chosen for it. A click on
            // an unpicked row picks it with no details.
            if (_selectedCatalogCharges.ContainsKey(source))
            {
                _selectedCatalogCharges.Remove(source);
                return;
            }

            SelectCatalogCharge(source, null, null);
        }

        private void SelectCatalogCharge(ArrestCharge source,
                                         IEnumerable<string> modifiers,
                                         IEnumerable<string> enhancements)
        {
            if (source == null)
                return;

            // The map is keyed by the catalog source charge and holds the report copy built with
            // the chosen ids. A null copy leaves the map as it was.
            var selected = ChargeMetadata.CloneForReport(source, modifiers, enhancements);
            if (selected != null)
                _selectedCatalogCharges[source] = selected;
        }

        private void AddSelectedCatalogChargesToDraft(bool returnToForm)
        {
            // With nothing picked, the draft is unchanged but the selection is still cleared and,
            // if asked, the form is shown.
            if (_selectedCatalogCharges.Count > 0)
            {
                // Keep the NIBRS catalog order when adding, even though the
                // user may have clicked rows in a different order.
                var addedBySource = new HashSet<ArrestCharge>();
                if (_catalog != null)
                {
                    foreach (var source in _catalog)
                    {
                        // The set skips null catalog entries and a charge object that appears
                        // twice in the catalog, so each pick is appended at most once in this
                        // pass.
                        if (source == null || !addedBySource.Add(source)) continue;
                        ArrestCharge selected;
                        if (_selectedCatalogCharges.TryGetValue(source, out selected))
                            _draft.Charges.Add(selected);
                    }
                }
                // Picks whose source was not found in the catalog walk are appended afterwards, in
                // the map's enumeration order.
                foreach (var pair in _selectedCatalogCharges)
                    if (!addedBySource.Contains(pair.Key))
                        _draft.Charges.Add(pair.Value);
            }
            ClearCatalogSelection();
            if (returnToForm) _mode = Mode.Form;
        }

        private void ClearCatalogSelection()
        {
            _selectedCatalogCharges.Clear();
            // Footer hit rectangles are emptied with the selection, so a click before the
            // catalog's next draw cannot hit ADD, SUBMIT or CLEAR.
            _hitCatalogAddSelected = _hitCatalogSubmit = _hitCatalogClearSelected = RectangleF.Empty;
        }

        private bool IsCatalogChargeSelected(ArrestCharge charge)
        {
            return charge != null && _selectedCatalogCharges.ContainsKey(charge);
        }

        private static void Toggle(HashSet<string> set, string id)
        {
            if (string.IsNullOrWhiteSpace(id) || set == null) return;
            // HashSet.Add returns false when the id is present, so one call removes it and the
            // next adds it back. Blank ids and a null set are ignored.
            if (!set.Add(id)) set.Remove(id);
        }

        private void ToggleModifier(string id)
        {
            // The id must match a modifier of the detail charge, ignoring case; unknown ids do
            // nothing.
            if (_detailCharge?.Modifiers == null || string.IsNullOrWhiteSpace(id)) return;
            ChargeModifier selected = _detailCharge.Modifiers.FirstOrDefault(m =>
                string.Equals(m?.Id, id, StringComparison.OrdinalIgnoreCase));
            if (selected == null) return;
            // Clicking an already ticked modifier only unticks it, without touching the rest of
            // its group.
            if (_selectedModifierIds.Contains(id))
            {
                _selectedModifierIds.Remove(id);
                return;
            }
            // Modifiers that share a group are mutually exclusive.
            if (!string.IsNullOrWhiteSpace(selected.Group))
            {
                // Example: modifiers A and B share a group and A is ticked; ticking B removes A,
                // then adds B. A modifier with a blank group is left out of this step.
                foreach (ChargeModifier existing in _detailCharge.Modifiers)
                    if (existing != null && string.Equals(existing.Group, selected.Group, StringComparison.OrdinalIgnoreCase))
                        _selectedModifierIds.Remove(existing.Id);
            }
            _selectedModifierIds.Add(id);
        }

        // --- render ------------------------------------------------------

        private bool _showHelp;
        /// <summary>
        /// Set by the last help draw; OnClick uses its Contains to let a click in that area close
        /// the modal.
        /// </summary>
        private ChargeEntryHelpOverlay.Hits _helpHits;

        public void Draw(Graphics g, RectangleF b, PointF cursor)
        {
            // The iOS theme draws the mode body over the full bounds with no menu bar, toolbar,
            // status bar or help panel, and none of the toolbar hit handling in OnClick applies.
            if (OverlayTheme.IsIos)
            {
                if (_mode == Mode.Catalog) { DrawCatalog(g, b, cursor); return; }
                if (_mode == Mode.ChargeDetails) { DrawChargeDetails(g, b, cursor); return; }
                if (_mode == Mode.EvidenceLink) { DrawEvidenceLinkPicker(g, b, cursor); return; }
                if (_mode == Mode.StpEvidence) { DrawStpEvidencePicker(g, b, cursor); return; }
                DrawForm(g, b, cursor);
                return;
            }

            float currentY = b.Y;
            var menuRect = new RectangleF(b.X, currentY, b.Width, OverlayTheme.S(20));
            Win2kChrome.DrawMenuBar(g, menuRect, new[] { "File", "Edit", "Charge", "Evidence", "Help" }, cursor);
            currentY += menuRect.Height;

            var toolbarRect = new RectangleF(b.X, currentY, b.Width, OverlayTheme.S(34));
            // Every picker mode shows Back in the charge slot and Form shows Add Charge; OnClick's
            // toolbar branch relies on these exact label strings.
            string chargeButtonLabel = _mode == Mode.Catalog ? "Back"
                : _mode == Mode.ChargeDetails ? "Back"
                : _mode == Mode.EvidenceLink ? "Back"
                : _mode == Mode.StpEvidence ? "Back"
                : "Add Charge";
            ToolbarIcon chargeButtonIcon = _mode == Mode.Form ? ToolbarIcon.Add : ToolbarIcon.Back;
            // Save is live on the form once a charge exists, and in the catalog when either the
            // draft has charges or picks are pending, since SubmitFromCurrentMode adds the picks
            // first.
            bool saveEnabled = (_mode == Mode.Form && _draft.Charges.Count > 0)
                || (_mode == Mode.Catalog && (_draft.Charges.Count > 0 || _selectedCatalogCharges.Count > 0));
            // The returned hits are stored for the next click. Print is drawn disabled, so
            // OnClick's Enabled check skips it.
            _toolbarHits = Win2kChrome.DrawToolbar(g, toolbarRect, new[]
            {
                ToolbarButton.Of("Save", ToolbarIcon.Save, saveEnabled),
                ToolbarButton.Of("Cancel", ToolbarIcon.Cancel, true),
                ToolbarButton.Sep,
                ToolbarButton.Of(chargeButtonLabel, chargeButtonIcon, true),
                ToolbarButton.Sep,
                ToolbarButton.Of("Print", ToolbarIcon.Print, false),
                ToolbarButton.Of("Help", ToolbarIcon.Help, true)
            }, cursor);
            currentY += toolbarRect.Height;

            var statusRect = new RectangleF(b.X, b.Bottom - OverlayTheme.S(22), b.Width, OverlayTheme.S(22));
            int felonyCount = _draft.Charges.Count(IsPublicFelony);
            int pendingCount = _mode == Mode.Catalog ? _selectedCatalogCharges.Count : 0;
            // Example: two charges in the draft and three pending catalog picks give "2 added + 3
            // selected" with the felony count. Outside the catalog, one charge gives "1 charge"
            // and any other count adds "s".
            string statusText = pendingCount > 0
                ? string.Format("{0} added + {1} selected   {2}", _draft.Charges.Count, pendingCount, Localization.ChargeTerms.FelonyCount(felonyCount))
                : string.Format("{0} charge{1}   {2}", _draft.Charges.Count, _draft.Charges.Count == 1 ? string.Empty : "s", Localization.ChargeTerms.FelonyCount(felonyCount));
            Win2kChrome.DrawStatusBar(g, statusRect, new[]
            {
                _mode == Mode.Catalog ? "Catalog" : _mode == Mode.ChargeDetails ? "Details" : _mode == Mode.EvidenceLink ? "Evidence" : _mode == Mode.StpEvidence ? "STP Evidence" : "Form",
                statusText,
                OverlayUI.Truncate(_draft.SubjectFullName ?? "No subject", 28)
            });

            // The content area runs from under the toolbar to the top of the status bar, so each
            // mode's drawing fits between them.
            var content = new RectangleF(b.X, currentY,
                                         b.Width,
                                         statusRect.Y - currentY);

            // While help is open, mask body text that lies under its panel.
            RectangleF[] coverage = _showHelp ? new[] { ChargeEntryHelpOverlay.PanelBounds(b) } : null;

            // With help closed, coverage is null and no text holes are pushed. With help open,
            // body text drawn through the masked helpers is held off the panel area.
            using (OverlayUI.PushTextHoles(coverage))
            {
                if (_mode == Mode.Catalog) DrawCatalog(g, content, cursor);
                else if (_mode == Mode.ChargeDetails) DrawChargeDetails(g, content, cursor);
                else if (_mode == Mode.EvidenceLink) DrawEvidenceLinkPicker(g, content, cursor);
                else if (_mode == Mode.StpEvidence) DrawStpEvidencePicker(g, content, cursor);
                else DrawForm(g, content, cursor);
            }

            // Help is drawn last so it sits on top, and its hit area is refreshed each frame it
            // shows.
            if (_showHelp)
                _helpHits = ChargeEntryHelpOverlay.Draw(g, b, cursor, ChargeEntryHelpKind.Arrest);
        }

        // Reusable scroll state for the Form body. Hoisted out of DrawForm
        // so the scrollbar arrows/thumb persist between frames instead of
        // re-constructing on every paint — the state's fields double as
        // both scroll position and last-drawn rect cache.
        private readonly ScrollState _formScroll = new ScrollState();

        private void DrawForm(Graphics g, RectangleF b, PointF cursor)
        {
            float pad = OverlayTheme.S(24);
            // Below a set width the fields stack in one column. Example, if the pad is 24 on a
            // 1000-wide body: two columns of (1000 - 72) / 2 = 464, with the second column
            // starting 24 + 464 + 24 from the left edge.
            bool narrowForm = b.Width < OverlayTheme.S(560);
            float fw = narrowForm ? (b.Width - 2f * pad) : ((b.Width - 3f * pad) / 2f);
            float fh = OverlayTheme.S(56);
            float gapY = OverlayTheme.S(10);

            float bottomButtonHeight = OverlayTheme.S(44);
            float bottomButtonGap = OverlayTheme.S(12);
            // In the narrow layout the four footer buttons wrap to two rows, so the footer is two
            // button heights plus a gap.
            float formFooterHeight = narrowForm
                ? bottomButtonHeight * 2f + bottomButtonGap
                : bottomButtonHeight;
            float formFooterY = b.Bottom - pad - formFooterHeight;

            float col1 = b.X + pad;
            float col2 = b.X + 2 * pad + fw;
            float currentY = b.Y + pad;

            _hitSubject = new RectangleF(col1, currentY, fw, fh);
            OverlayUI.DrawFormField(g, _hitSubject, cursor, "SUBJECT", _draft.SubjectFullName);

            if (narrowForm)
            {
                // Narrow layout puts DOB under the subject; wide layout puts it beside the subject
                // in the second column.
                _hitDob = new RectangleF(col1, _hitSubject.Bottom + gapY, fw, fh);
            }
            else
            {
                _hitDob = new RectangleF(col2, currentY, fw, fh);
            }
            OverlayUI.DrawFormField(g, _hitDob, cursor, "DATE OF BIRTH", _draft.SubjectDob);

            // The officer row starts under whichever field ended lowest: DOB in the narrow layout,
            // the subject field in the wide one.
            float nextY = narrowForm ? _hitDob.Bottom + gapY : _hitSubject.Bottom + gapY;
            _hitOfficer = new RectangleF(col1, nextY, fw, fh);
            OverlayUI.DrawFormField(g, _hitOfficer, cursor, "OFFICER", _draft.OfficerName);

            RectangleF locRect;
            if (narrowForm)
                locRect = new RectangleF(col1, _hitOfficer.Bottom + gapY, fw, fh);
            else
                locRect = new RectangleF(col2, nextY, fw, fh);
            // Location is drawn dim and has no hit rectangle, so it shows the scene label captured
            // at reset but cannot be edited.
            OverlayUI.DrawFormField(g, locRect, cursor, "LOCATION", _draft.Location, dim: true);

            // The narrative spans the full width in both layouts and starts under location
            // (narrow) or under officer (wide).
            float narrativeStarts = narrowForm ? locRect.Bottom + gapY : _hitOfficer.Bottom + gapY;
            _hitNarrative = new RectangleF(col1, narrativeStarts,
                                           b.Width - 2f * pad, OverlayTheme.S(74));
            OverlayUI.DrawFormField(g, _hitNarrative, cursor, "NARRATIVE", _draft.Narrative);

            // Scrollable middle: charges list + evidence. The bottom buttons
            // remain pinned to their own footer because they are the main
            // action controls and should never scroll with the charge list.
            float bodyTop = _hitNarrative.Bottom + OverlayTheme.S(20);
            // The body ends above the footer, and its height is kept at zero or more so a very
            // short page gives an empty viewport rather than a negative one.
            float bodyBottomLimit = formFooterY - OverlayTheme.S(10);
            float bodyH = Math.Max(0f, bodyBottomLimit - bodyTop);

            // Clipped viewport: we keep `viewport` narrow enough to leave room
            // for the scrollbar column on the right when content overflows.
            _formScroll.LineHeight = OverlayTheme.S(38);
            // Content height is computed before drawing so Clamp can pull the offset back into
            // range, for example after charges were removed and the content got shorter.
            _formScroll.ContentHeight = ComputeFormBodyContentHeight();
            _formScroll.ViewHeight = bodyH;
            _formScroll.Clamp();

            // A scrollbar column is reserved only off iOS and only when content overflows; the
            // viewport shrinks by the bar width plus a gap to make room.
            float scrollBarW = !OverlayTheme.IsIos && _formScroll.HasOverflow ? OverlayTheme.S(16) : 0f;
            var viewport = new RectangleF(
                b.X + pad,
                bodyTop,
                Math.Max(0f, b.Width - 2f * pad - (scrollBarW > 0f ? scrollBarW + OverlayTheme.S(6) : 0f)),
                bodyH);

            // Drawing the body also rebuilds the charge-remove and evidence hit lists that OnClick
            // reads.
            DrawScrollableFormBody(g, viewport, cursor);

            // Scrollbar column to the right of the body (outside the clip).
            if (scrollBarW > 0f)
            {
                var track = new RectangleF(viewport.Right + OverlayTheme.S(6), viewport.Y, scrollBarW, viewport.Height);
                Win2kChrome.DrawScrollbar(g, track, _formScroll, cursor);
            }
            else
            {
                // Ensure stale scrollbar rects don't linger for hit-testing.
                ClearScrollbarHits(_formScroll);
                // The iOS theme gets a thin thumb with no hit areas; its rectangles were just
                // cleared, so scrollbar clicks do nothing there.
                if (OverlayTheme.IsIos && _formScroll.HasOverflow)
                    DrawThinIosScrollbar(g, new RectangleF(b.Right - pad - OverlayTheme.S(5), viewport.Y,
                                                           OverlayTheme.S(3), viewport.Height), _formScroll);
            }

            // Bottom actions — pinned below the scrollable body. They are buttons, not form content.
            float btnW = narrowForm
                ? (b.Width - 2f * pad - bottomButtonGap) / 2f
                : (b.Width - 2f * pad - 3f * bottomButtonGap) / 4f;
            // Wide layout fits four buttons in one row: (width - 2 pad - 3 gap) / 4 each. Narrow
            // layout fits two per row: (width - 2 pad - gap) / 2.
            float btnH = bottomButtonHeight;

            _hitAddCharge = new RectangleF(col1, formFooterY, btnW, btnH);
            OverlayUI.DrawButton(g, _hitAddCharge, "+ ADD CHARGE", cursor);

            _hitSubmit = new RectangleF(_hitAddCharge.Right + bottomButtonGap, formFooterY, btnW, btnH);
            OverlayUI.DrawButton(g, _hitSubmit, "SUBMIT REPORT", cursor, bg: OverlayTheme.Success);

            // In the narrow layout, RESET and clear-call-data move to the second row starting at
            // the left column; in the wide layout they continue the first row.
            float secondaryY = narrowForm ? formFooterY + bottomButtonHeight + bottomButtonGap : formFooterY;
            _hitReset = new RectangleF(narrowForm ? col1 : _hitSubmit.Right + bottomButtonGap, secondaryY, btnW, btnH);
            OverlayUI.DrawButton(g, _hitReset, "RESET FORM", cursor, bg: OverlayTheme.Warning);

            var clearCallDataRect = new RectangleF(_hitReset.Right + bottomButtonGap, secondaryY, btnW, btnH);
            _clearCallDataButton.Draw(g, clearCallDataRect, cursor);

        }

        /// <summary>
        /// Rows are laid out by offset-shifted y and drawn only when fully inside the viewport, so
        /// partly hidden rows vanish instead of being clipped. The return value is the laid-out
        /// height measured from the shifted top.
        /// </summary>
        private float DrawScrollableFormBody(Graphics g, RectangleF viewport, PointF cursor)
        {
            // Pre-size per-row hit-test rects to the real charge count so
            // row i's delete button is always at index i (evidence
            // hits are still rebuilt during evidence drawing).
            _hitRemoveCharge = new List<RectangleF>(_draft.Charges.Count);
            // Evidence hits start empty each frame and are added only for evidence rows that are
            // drawn.
            _evidenceHits = new List<EvidenceHit>();
            _hitStpEvidence = RectangleF.Empty;

            // With a zero-size viewport nothing is drawn and both hit lists stay empty, so form
            // clicks cannot remove charges or touch evidence.
            if (viewport.Width <= 0f || viewport.Height <= 0f)
                return 0f;

            // `visCursor` tracks the on-screen y for the next painted row.
            // Hit-test bounds compare against viewport; partial rows stay
            // hidden instead of being clipped.
            float viewportTop = viewport.Y - _formScroll.Offset;
            // Starting at viewport.Y minus the offset means a row at content y sits on screen at
            // viewport.Y + y - Offset. Example: offset 100 puts content y 150 at 50 below the
            // viewport top.
            float visCursor = viewportTop;

            // The heading and divider are placed even when hidden, so the rows below keep their
            // positions at any scroll offset.
            DrawTextIfFullyVisible(g, Localization.L.Format("arrest.charges_count", "CHARGES ({0})", _draft.Charges.Count),
                OverlayTheme.FontUI, OverlayTheme.SizeSubheading,
                new PointF(viewport.X, visCursor), OverlayTheme.AccentLight, viewport);
            visCursor += OverlayTheme.S(30);
            DrawDividerIfVisible(g, new RectangleF(viewport.X, visCursor - OverlayTheme.S(4), viewport.Width, 1f), viewport);
            visCursor += OverlayTheme.S(8);

            if (_draft.Charges.Count == 0)
            {
                string noneMsg = Localization.L.Source("(no charges added - click + ADD CHARGE)");
                noneMsg = OverlayUI.TruncateToWidth(noneMsg, OverlayTheme.FontUI, OverlayTheme.SizeBody, Math.Max(0f, viewport.Width));
                DrawTextIfFullyVisible(g, noneMsg, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(viewport.X, visCursor), OverlayTheme.TextMuted, viewport);
                visCursor += OverlayTheme.S(36);
            }
            else
            {
                // The felony count is taken over all draft charges, not only the visible rows, so
                // the summary line does not change with scrolling.
                int feloniesShown = _draft.Charges.Count(IsPublicFelony);
                float linkW = OverlayTheme.S(24);
                float linkH = OverlayTheme.S(22);
                foreach (var c in _draft.Charges)
                {
                    float rowY = visCursor;
                    float rowHActual = ChargeRowHeight(c);
                    var rowRect = new RectangleF(viewport.X, rowY, viewport.Width, rowHActual);
                    var removeRect = new RectangleF(viewport.Right - linkW, rowY, linkW, linkH);
                    bool hitShown = FullyVisible(rowRect, viewport);
                    // Hidden rows still add an Empty rectangle, which keeps index i in step with
                    // _draft.Charges for OnClick's remove loop.
                    _hitRemoveCharge.Add(hitShown ? removeRect : RectangleF.Empty);

                    if (hitShown)
                    {
                        // The tier color is used for the class label, so the label color follows
                        // the charge's effective tier.
                        Color tierColor = ColorForTier(ChargeMetadata.EffectiveTier(c));
                        bool rmHover = removeRect.Contains(cursor);

                        OverlayUI.FillMasked(g, removeRect, rmHover ? OverlayTheme.Danger : OverlayTheme.FieldBg);
                        SizeF xSize = Graphics.MeasureText("X", OverlayTheme.FontUI, OverlayTheme.SizeBody);
                        OverlayUI.DrawTextMasked(g, "X", OverlayTheme.FontUI, OverlayTheme.SizeBody,
                            new PointF(removeRect.X + (removeRect.Width - xSize.Width) / 2f,
                                       removeRect.Y + (removeRect.Height - xSize.Height) / 2f),
                            rmHover ? OverlayTheme.TextOnAccent : OverlayTheme.Danger);

                        // The class label is right-aligned just left of the X button, and the
                        // charge text gets whatever width is left.
                        string label = Localization.ChargeTerms.PublicClassLabelUpper(c);
                        SizeF labelSize = Graphics.MeasureText(label, OverlayTheme.FontUI, OverlayTheme.SizeBody);
                        OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                            new PointF(removeRect.X - labelSize.Width - OverlayTheme.S(14), rowY),
                            tierColor);

                        // The charge line and detail summary are truncated to stop S(28) short of
                        // the label's left edge, leaving a gap between text and label.
                        float zoneEnd = removeRect.X - labelSize.Width - OverlayTheme.S(28);
                        string chargeLine = OverlayUI.TruncateToWidth(ChargeMetadata.DisplayChargeLine(c), OverlayTheme.FontUI, OverlayTheme.SizeBody, Math.Max(0f, zoneEnd - viewport.X));
                        OverlayUI.DrawTextMasked(g, chargeLine, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                            new PointF(viewport.X, rowY), OverlayTheme.TextPrimary);

                        // Rows with a detail summary show it on a second, smaller, indented line;
                        // ChargeRowHeight adds the matching extra height.
                        string details = ChargeMetadata.DetailSummary(c);
                        if (!string.IsNullOrWhiteSpace(details))
                        {
                            details = OverlayUI.TruncateToWidth(details, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, zoneEnd - viewport.X));
                            OverlayUI.DrawTextMasked(g, details, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                                new PointF(viewport.X + OverlayTheme.S(14), rowY + OverlayTheme.S(21)), OverlayTheme.TextMuted);
                        }
                    }
                    // Hidden rows still advance the cursor by their full height, so every row
                    // after them keeps its position.
                    visCursor += rowHActual;
                }

                // With any felony, the summary gives the felony count in red. Otherwise it shows
                // the misdemeanor-or-lower text in the warning color.
                string tot = feloniesShown > 0
                    ? Localization.ChargeTerms.FelonyChargeSummary(feloniesShown)
                    : Localization.ChargeTerms.MisdemeanorOrLowerUpper();
                tot = OverlayUI.TruncateToWidth(tot, OverlayTheme.FontUI, OverlayTheme.SizeSubheading, Math.Max(0f, viewport.Width));
                SizeF totSize = Graphics.MeasureText(tot, OverlayTheme.FontUI, OverlayTheme.SizeSubheading);
                if (FullyVisible(new RectangleF(viewport.X, visCursor, viewport.Width, OverlayTheme.S(28)), viewport))
                {
                    OverlayUI.DrawTextMasked(g, tot, OverlayTheme.FontUI, OverlayTheme.SizeSubheading,
                        new PointF(viewport.Right - totSize.Width, visCursor + OverlayTheme.S(6)),
                        feloniesShown > 0 ? OverlayTheme.Danger : OverlayTheme.Warning);
                }
                visCursor += OverlayTheme.S(36);
            }

            // --- Evidence section (same scroll body) ----------------------
            visCursor = DrawEvidenceSection(g, viewport, cursor, visCursor);

            // The value is measured from the offset-shifted top, so it is the laid-out content
            // height, independent of the scroll offset.
            return visCursor - viewportTop;
        }

        /// <summary>
        /// Sums the heading, charge rows, summary line and evidence rows using the same
        /// ChargeRowHeight and EvidenceRowHeight helpers as the drawing pass, so the scroll range
        /// follows what is laid out.
        /// </summary>
        private float ComputeFormBodyContentHeight()
        {
            float h = OverlayTheme.S(30) + OverlayTheme.S(8); // "CHARGES (N)" heading + divider
            if (_draft.Charges.Count == 0)
            {
                h += OverlayTheme.S(36);
            }
            else
            {
                foreach (var c in _draft.Charges)
                    h += ChargeRowHeight(c);
                h += OverlayTheme.S(36); // bottom summary line
            }

            // Evidence section - heading + divider + one row per evidence
            // item, or a single "(none)" line.
            h += OverlayTheme.S(28) + OverlayTheme.S(6);
            // The evidence list is fetched for the current subject name, so editing the name
            // changes both the listed evidence and the scroll range.
            var evList = _evidence?.ForSubject(_draft.SubjectFullName) ?? new List<EvidenceItem>();
            if (evList.Count == 0)
                h += OverlayTheme.S(28);
            else
                h += evList.Sum(EvidenceRowHeight);

            // Bottom pad so the last row isn't flush against the action footer.
            h += OverlayTheme.S(12);
            return h;
        }

        private static float ChargeRowHeight(ArrestCharge charge)
        {
            // A row is one line tall, plus extra room when the charge has a detail summary for the
            // second line.
            return OverlayTheme.S(28) + (!string.IsNullOrWhiteSpace(ChargeMetadata.DetailSummary(charge)) ? OverlayTheme.S(10) : 0f);
        }

        private static float EvidenceRowHeight(EvidenceItem item)
        {
            // Only bagged evidence with links gets the taller row, which holds the linked-charges
            // button, the "+ LINK" button and the "Linked to" subtitle.
            return item != null && item.IsBagged && item.HasLinkedCharges()
                ? OverlayTheme.S(52)
                : OverlayTheme.S(28);
        }

        private float DrawEvidenceSection(Graphics g, RectangleF viewport, PointF cursor, float y)
        {
            var headingRow = new RectangleF(viewport.X, y, viewport.Width, OverlayTheme.S(24));
            DrawTextIfFullyVisible(g, Localization.L.Source("EVIDENCE"), OverlayTheme.FontUI, OverlayTheme.SizeSubheading,
                new PointF(viewport.X, y), OverlayTheme.AccentLight, viewport);
            _hitStpEvidence = RectangleF.Empty;
            // The STP button is offered only when STP evidence can be used and the heading row is
            // fully visible; otherwise its hit rectangle stays Empty.
            if (StpEvidenceAvailable() && FullyVisible(headingRow, viewport))
            {
                float addW = OverlayTheme.S(118);
                _hitStpEvidence = new RectangleF(viewport.Right - addW, y - OverlayTheme.S(2), addW, OverlayTheme.S(24));
                OverlayUI.DrawButton(g, _hitStpEvidence, "ADD STP ITEM", cursor, bg: OverlayTheme.AccentBlue);
            }
            y += OverlayTheme.S(28);

            DrawDividerIfVisible(g, new RectangleF(viewport.X, y - OverlayTheme.S(4), viewport.Width, 1f), viewport);
            y += OverlayTheme.S(6);

            // Evidence is listed by subject name, so with a blank or changed name the section
            // lists whatever ForSubject returns for that name.
            var evidence = _evidence?.ForSubject(_draft.SubjectFullName) ?? new List<EvidenceItem>();
            if (evidence.Count == 0)
            {
                DrawTextIfFullyVisible(g, Localization.L.Source("(no discovered evidence for this subject)"), OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(viewport.X, y), OverlayTheme.TextMuted, viewport);
                // The empty-state line returns early with its own bottom space and skips the
                // per-row bottom padding used below.
                return y + OverlayTheme.S(40);
            }

            // The right-hand button column is S(76) wide, and names start S(76) from the left to
            // clear the status column.
            float linkW = OverlayTheme.S(76);
            foreach (var e in evidence)
            {
                float rowH = EvidenceRowHeight(e);
                var rowRect = new RectangleF(viewport.X, y, viewport.Width, rowH);
                // Only fully visible rows are drawn and get hit entries; hidden rows still advance
                // y.
                if (FullyVisible(rowRect, viewport))
                {
                    Color eColor = ColorForEvidence(e);
                    string statusText = OverlayUI.TruncateToWidth(EvidenceStatus(e), OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, OverlayTheme.S(68)));
                    OverlayUI.DrawTextMasked(g, statusText, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                        new PointF(viewport.X, y + OverlayTheme.S(4)), ColorForEvidenceStatus(e));
                    float nameMax = viewport.Right - linkW - OverlayTheme.S(12);
                    string name = OverlayUI.TruncateToWidth(EvidenceDisplayName(e), OverlayTheme.FontUI, OverlayTheme.SizeBody,
                                                     Math.Max(0f, nameMax - (viewport.X + OverlayTheme.S(76))));
                    OverlayUI.DrawTextMasked(g, name, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        new PointF(viewport.X + OverlayTheme.S(76), y), eColor);

                    RectangleF link = RectangleF.Empty;
                    RectangleF add = RectangleF.Empty;
                    RectangleF unlink = RectangleF.Empty;
                    // A row has three states. Unbagged shows a hint and no buttons. Bagged without
                    // links shows LINK. Bagged with links shows a linked-charges button (click to
                    // unlink) above "+ LINK" (click to link another charge).
                    if (!e.IsBagged)
                    {
                        string barrier = OverlayUI.TruncateToWidth("BAG AT PATROL TRUNK", OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, viewport.Width));
                        SizeF barrierSize = Graphics.MeasureText(barrier, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                        OverlayUI.DrawTextMasked(g, barrier, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                            new PointF(viewport.Right - barrierSize.Width, y + OverlayTheme.S(3)), OverlayTheme.TextMuted);
                    }
                    else if (!e.HasLinkedCharges())
                    {
                        link = new RectangleF(viewport.Right - linkW, rowRect.Y, linkW, OverlayTheme.S(24));
                        OverlayUI.DrawButton(g, link, "LINK", cursor, bg: OverlayTheme.Success);
                    }
                    else
                    {
                        string linkedText = e.LinkedChargeDisplay(2);
                        unlink = new RectangleF(viewport.Right - linkW, rowRect.Y, linkW, OverlayTheme.S(23));
                        OverlayUI.DrawButton(g, unlink, linkedText, cursor, bg: OverlayTheme.AccentBlue);
                        add = new RectangleF(viewport.Right - linkW, rowRect.Y + OverlayTheme.S(27), linkW, OverlayTheme.S(21));
                        OverlayUI.DrawButton(g, add, "+ LINK", cursor, bg: OverlayTheme.Success);
                        string subtitle = OverlayUI.TruncateToWidth(Localization.L.Format("arrest.evidence_linked_to", "Linked to: {0}", e.LinkedChargeDisplay(3)), OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, nameMax - (viewport.X + OverlayTheme.S(76))));
                        OverlayUI.DrawTextMasked(g, subtitle, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                            new PointF(viewport.X + OverlayTheme.S(76), y + OverlayTheme.S(25)), OverlayTheme.TextMuted);
                    }

                    // Buttons not drawn in this row's state keep Empty rectangles, which OnClick's
                    // Contains tests never match.
                    _evidenceHits.Add(new EvidenceHit
                    {
                        Id = e.Id,
                        LinkRect = link,
                        AddRect = add,
                        UnlinkRect = unlink
                    });
                }
                y += rowH;
            }
            return y + OverlayTheme.S(12);
        }

        private static bool FullyVisible(RectangleF rect, RectangleF viewport)
        {
            // All four edges must lie inside the viewport; touching an edge counts as inside.
            return rect.Y >= viewport.Y
                && rect.Bottom <= viewport.Bottom
                && rect.X >= viewport.X
                && rect.Right <= viewport.Right;
        }

        private static void DrawTextIfFullyVisible(Graphics g,
                                                   string text,
                                                   string font,
                                                   float size,
                                                   PointF position,
                                                   Color color,
                                                   RectangleF viewport)
        {
            // Visibility is tested on a full-width box of the font size plus S(6), not on measured
            // text, so a line is drawn only when that whole box fits.
            var textRect = new RectangleF(viewport.X, position.Y, viewport.Width, size + OverlayTheme.S(6));
            if (!FullyVisible(textRect, viewport))
                return;
            OverlayUI.DrawTextMasked(g, text, font, size, position, color);
        }

        private static void DrawDividerIfVisible(Graphics g, RectangleF divider, RectangleF viewport)
        {
            // Only the divider's top y is tested against the viewport, because the line is one
            // pixel tall.
            if (divider.Y < viewport.Y || divider.Y > viewport.Bottom)
                return;
            OverlayUI.FillMasked(g, divider, OverlayTheme.DividerLine);
        }

        private static void DrawThinIosScrollbar(Graphics g, RectangleF track, ScrollState scroll)
        {
            if (scroll == null || !scroll.HasOverflow || track.Height <= 0f)
                return;

            // Example: view 200, content 800 and track 200 give ratio 0.25, so the thumb is the
            // larger of S(28) and 50. Travel is 200 minus the thumb height, and an offset of 300
            // out of 600 puts the thumb halfway down that travel.
            float ratio = scroll.ViewHeight / Math.Max(scroll.ViewHeight, scroll.ContentHeight);
            float thumbHeight = Math.Max(OverlayTheme.S(28), track.Height * ratio);
            float travel = Math.Max(0f, track.Height - thumbHeight);
            // The larger of 1 and the maximum offset is used as the divisor, so no division by
            // zero occurs even when content barely exceeds the view.
            float maxOffset = Math.Max(1f, scroll.ContentHeight - scroll.ViewHeight);
            float thumbY = track.Y + travel * (scroll.Offset / maxOffset);
            var thumb = new RectangleF(track.X, thumbY, track.Width, thumbHeight);
            OverlayUI.FillRoundedRect(g, thumb, OverlayTheme.ScrollbarThumb, track.Width / 2f);
        }

        private static void ClearScrollbarHits(ScrollState scroll)
        {
            if (scroll == null)
                return;
            // These are the rectangles ScrollState keeps from its last drawn bar. Emptying them
            // stops clicks and drags on a bar that is not drawn this frame.
            scroll.UpArrow = scroll.DownArrow =
                scroll.TrackAbove = scroll.TrackBelow = scroll.Thumb = RectangleF.Empty;
        }

        private void DrawCatalog(Graphics g, RectangleF b, PointF cursor)
        {
            // Catalog row heights and text sizes come from config through CatalogTypography.
            CatalogTypography catalogType = CatalogTypography.From(_config);
            float pad = OverlayTheme.S(24);

            // Footer hits are emptied first, so an empty catalog, which returns before the footer
            // is drawn, leaves no live footer buttons.
            _hitCatalogAddSelected = _hitCatalogSubmit = _hitCatalogClearSelected = RectangleF.Empty;

            // Back
            var back = new RectangleF(b.X + pad, b.Y + pad,
                                       OverlayTheme.S(110), OverlayTheme.S(36));
            OverlayUI.DrawBackButton(g, back, cursor);
            _hitBack = back;

            // Search bar
            float searchH = OverlayTheme.S(36);
            var search = new RectangleF(back.Right + OverlayTheme.S(12), back.Y,
                                        b.Right - (back.Right + OverlayTheme.S(12)) - pad, searchH);
            DrawSearchField(g, search, cursor, catalogType);
            _hitSearch = search;

            // Divider below the search bar, all the way across so it lines up
            // with the edges of the rest of the screen.
            float listTop = back.Bottom + OverlayTheme.S(14);
            OverlayUI.FillMasked(g, new RectangleF(b.X + pad, listTop - 1, b.Width - 2 * pad, 1),
                OverlayTheme.DividerLine);

            // With an empty catalog, only Back and search stay live, and OnClick finds no rows.
            if (_catalog.Count == 0)
            {
                OverlayUI.DrawTextMasked(g, Localization.L.Source("Catalog empty. Edit data/charges.json."), OverlayTheme.FontUI, catalogType.BodySize,
                    new PointF(b.X + pad, listTop + OverlayTheme.S(16)), OverlayTheme.TextMuted);
                return;
            }

            // The footer is drawn first because its top y sets where the list ends.
            float footerY = DrawCatalogFooter(g, b, pad, cursor);

            var listRect = new RectangleF(b.X + pad, listTop + OverlayTheme.S(8),
                                          b.Width - 2 * pad,
                                          Math.Max(0f, footerY - listTop - OverlayTheme.S(20)));

            float headerH = catalogType.HeaderHeight;
            float rowH = catalogType.RowHeight;
            float rowGap = catalogType.Gap;

            _rowHits = new List<RowHit>();
            string query = _searchQuery ?? string.Empty;
            bool searching = query.Length > 0;

            // Build a flat list of (isHeader, category, charge) entries.
            var entries = new List<(bool isHeader, string cat, ArrestCharge charge)>();
            foreach (var grp in _groups)
            {
                var cat = grp.Key;
                List<ArrestCharge> visibleItems;
                if (searching)
                {
                    // A query matches case-insensitively anywhere in code, description, statute,
                    // notes, court notes, any modifier or enhancement label, or the category name.
                    // A category-name match keeps every item in that group.
                    visibleItems = grp.Items.Where(it =>
                            (it.ChargeCode ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (it.Description ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (it.Statute ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (it.Notes ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (it.CourtNotes ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (it.Modifiers != null && it.Modifiers.Any(m =>
                                (m.Label ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)) ||
                            (it.Enhancements != null && it.Enhancements.Any(e =>
                                (e.Label ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)) ||
                            cat.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                        .ToList();
                    // While searching, groups with no match are left out entirely, header
                    // included.
                    if (visibleItems.Count == 0) continue;
                }
                else
                {
                    visibleItems = grp.Items;
                }

                // Without a search every header is listed and items follow only when the group is
                // open; with a search, matched items always follow their header.
                entries.Add((true, cat, null));
                if (searching || (_expanded.TryGetValue(cat, out var isOpen) && isOpen))
                {
                    foreach (var it in visibleItems)
                        entries.Add((false, cat, it));
                }
            }

            // Visible rows are estimated from item row height plus gap, even though headers use
            // their own height. Example: a 500-high list with rows of 44 and gaps of 6 gives 10.
            int visibleRows = Math.Max(1, (int)(listRect.Height / (rowH + rowGap)));
            // Example: 23 entries and 10 visible rows cap the offset at 13, so scrolling never
            // leaves blank space below the last entry.
            if (_scrollOffset > Math.Max(0, entries.Count - visibleRows))
                _scrollOffset = Math.Max(0, entries.Count - visibleRows);

            float curY = listRect.Y;
            for (int i = _scrollOffset; i < entries.Count && curY < listRect.Bottom - OverlayTheme.S(4); i++)
            {
                var e = entries[i];
                float entryH = e.isHeader ? headerH : rowH;
                // An entry that would cross the list bottom ends the loop, so rows are never drawn
                // partly.
                if (curY + entryH > listRect.Bottom) break;
                var rect = new RectangleF(listRect.X, curY, listRect.Width, entryH);

                if (e.isHeader)
                {
                    bool openOrSearch = searching || (_expanded.TryGetValue(e.cat, out var fOpen) && fOpen);
                    bool hover = rect.Contains(cursor);

                    OverlayUI.FillMasked(g, rect, hover ? OverlayTheme.SidebarItemHover : OverlayTheme.HeaderBg);
                    OverlayUI.FillMasked(g, new RectangleF(rect.X, rect.Y, OverlayTheme.S(4), rect.Height),
                        OverlayTheme.AccentBlue);

                    string chevron = openOrSearch ? "v" : ">";
                    OverlayUI.DrawTextMasked(g, chevron, "Consolas", catalogType.HeaderSize,
                        new PointF(rect.X + OverlayTheme.S(14), rect.Y + catalogType.HeaderTextY),
                        OverlayTheme.AccentLight);
                    // The count shows the group's full size from _groups, not the number of search
                    // matches.
                    var categoryCount = _groups.First(g2 => g2.Key == e.cat).Items.Count;
                    string countStr = string.Format("{0}", categoryCount);
                    SizeF cs = Graphics.MeasureText(countStr, OverlayTheme.FontUI, catalogType.HeaderSize);
                    float catRightLimit = rect.Right - cs.Width - OverlayTheme.S(58);
                    string cat = OverlayUI.TruncateToWidth(e.cat.ToUpperInvariant(), OverlayTheme.FontUI, catalogType.HeaderSize, Math.Max(0f, catRightLimit - (rect.X + OverlayTheme.S(34))));
                    OverlayUI.DrawTextMasked(g, cat, OverlayTheme.FontUI, catalogType.HeaderSize,
                        new PointF(rect.X + OverlayTheme.S(34), rect.Y + catalogType.HeaderTextY),
                        OverlayTheme.TextPrimary);
                    OverlayUI.DrawTextMasked(g, countStr, OverlayTheme.FontUI, catalogType.HeaderSize,
                        new PointF(rect.Right - cs.Width - OverlayTheme.S(14), rect.Y + catalogType.HeaderTextY),
                        OverlayTheme.TextSecondary);

                    _rowHits.Add(new RowHit { IsHeader = true, Category = e.cat, Rect = rect });
                }
                else
                {
                    bool hover = rect.Contains(cursor);
                    ArrestCharge it = e.charge;
                    bool selected = IsCatalogChargeSelected(it);
                    ArrestCharge selection;
                    // The pick's copy is fetched so its detail summary can replace the catalog
                    // note on the row's second line.
                    _selectedCatalogCharges.TryGetValue(it, out selection);

                    OverlayUI.FillMasked(g, rect, hover ? OverlayTheme.SidebarItemHover : OverlayTheme.FieldBg);

                    // The left rail is green for a picked row, light while hovered, and blue
                    // otherwise.
                    Color rail = selected ? OverlayTheme.Success
                        : hover ? OverlayTheme.AccentLight
                        : OverlayTheme.AccentBlue;
                    OverlayUI.FillMasked(g, new RectangleF(rect.X, rect.Y, OverlayTheme.S(3), rect.Height), rail);

                    string checkbox = selected ? "[x]" : "[ ]";
                    OverlayUI.DrawTextMasked(g, checkbox, "Consolas", catalogType.BodySize,
                        new PointF(rect.X + OverlayTheme.S(12), rect.Y + catalogType.BodyY),
                        selected ? OverlayTheme.Success : OverlayTheme.TextMuted);

                    float contentLeft = rect.X + OverlayTheme.S(48);
                    string code = OverlayUI.TruncateToWidth(it.ChargeCode ?? "—", "Consolas", catalogType.SmallSize, Math.Max(0f, rect.Right - contentLeft - OverlayTheme.S(18)));
                    OverlayUI.DrawTextMasked(g, code, "Consolas", catalogType.SmallSize,
                        new PointF(contentLeft, rect.Y + catalogType.CodeY),
                        selected ? OverlayTheme.Success : OverlayTheme.AccentLight);

                    string tag = Localization.ChargeTerms.PublicClassLabelUpper(it);
                    Color tagColor = ColorForTier(ChargeMetadata.EffectiveTier(it));
                    // The value DrawBadge returns is subtracted from the row's right edge to find
                    // where the description must stop.
                    float badgeX = OverlayUI.DrawBadge(g, rect.Right - OverlayTheme.S(12), rect.Y + catalogType.BodyY + catalogType.BodySize / 2f,
                        tag, tagColor, catalogType.SmallSize);

                    RectangleF detailsRect = RectangleF.Empty;
                    // The DETAILS button is drawn only for charges with selectable details, and
                    // the description then ends before it; other rows keep an Empty DetailsRect.
                    bool hasDetailPrompt = ChargeMetadata.HasSelectableDetails(it);
                    float descRight = rect.Right - OverlayTheme.S(12) - badgeX - OverlayTheme.S(10);
                    if (hasDetailPrompt)
                    {
                        float detailsWidth = OverlayTheme.S(72);
                        float detailsHeight = OverlayTheme.S(24);
                        detailsRect = new RectangleF(descRight - detailsWidth,
                            rect.Y + (rect.Height - detailsHeight) / 2f, detailsWidth, detailsHeight);
                        OverlayUI.DrawButton(g, detailsRect, "DETAILS", cursor,
                            bg: OverlayTheme.AccentBlue, textSize: catalogType.SmallSize);
                        descRight = detailsRect.X - OverlayTheme.S(8);
                    }

                    string detailsHint = hasDetailPrompt ? "  + details" : string.Empty;
                    string desc = OverlayUI.TruncateToWidth((it.Description ?? string.Empty) + detailsHint, OverlayTheme.FontUI, catalogType.BodySize,
                                               Math.Max(0f, descRight - contentLeft));
                    OverlayUI.DrawTextMasked(g, desc, OverlayTheme.FontUI, catalogType.BodySize,
                        new PointF(contentLeft, rect.Y + catalogType.BodyY), OverlayTheme.TextPrimary);

                    string noteSrc = ChargeMetadata.DetailSummary(selection);
                    // The second line shows the pick's detail summary if any, else the charge
                    // notes, else the court notes.
                    string note = !string.IsNullOrWhiteSpace(noteSrc) ? noteSrc
                        : !string.IsNullOrWhiteSpace(it.Notes) ? it.Notes
                        : it.CourtNotes;
                    if (!string.IsNullOrWhiteSpace(note))
                    {
                        string noteTrunc = OverlayUI.TruncateToWidth(note, OverlayTheme.FontUI, catalogType.SmallSize,
                                                       Math.Max(0f, descRight - contentLeft));
                        OverlayUI.DrawTextMasked(g, noteTrunc, OverlayTheme.FontUI, catalogType.SmallSize,
                            new PointF(contentLeft, rect.Y + catalogType.NoteY), OverlayTheme.TextMuted);
                    }

                    _rowHits.Add(new RowHit { IsHeader = false, Category = e.cat, Item = it, Rect = rect, DetailsRect = detailsRect });
                }
                curY += entryH + rowGap;
            }

            if (entries.Count > visibleRows)
            {
                float scrollBarH = listRect.Height - OverlayTheme.S(16f);
                // Example: a 400-high bar, 10 visible of 40 entries, gives a 100-high thumb. With
                // max offset 30 and offset 15, it sits 150 down the bar, halfway through its 300
                // of travel.
                float thumbH = Math.Max(OverlayTheme.S(20f), scrollBarH * visibleRows / entries.Count);
                float maxOffset = entries.Count - visibleRows;
                float thumbY = listRect.Y + OverlayTheme.S(8f) + (maxOffset > 0f ? (scrollBarH - thumbH) * _scrollOffset / maxOffset : 0f);

                OverlayUI.FillMasked(g, new RectangleF(listRect.Right - OverlayTheme.S(4), listRect.Y + OverlayTheme.S(8), OverlayTheme.S(2), scrollBarH), OverlayTheme.FieldBg);
                OverlayUI.FillMasked(g, new RectangleF(listRect.Right - OverlayTheme.S(4), thumbY, OverlayTheme.S(2), thumbH), OverlayTheme.AccentLight);
            }
        }

        private float DrawCatalogFooter(Graphics g, RectangleF b, float pad, PointF cursor)
        {
            float footerH = OverlayTheme.S(40);
            float gap = OverlayTheme.S(10);
            float y = b.Bottom - pad - footerH;
            // Three equal buttons share the width: (width - 2 pad - 2 gap) / 3 each.
            float w = (b.Width - 2f * pad - 2f * gap) / 3f;
            int selected = _selectedCatalogCharges.Count;

            _hitCatalogAddSelected = new RectangleF(b.X + pad, y, w, footerH);
            _hitCatalogSubmit = new RectangleF(_hitCatalogAddSelected.Right + gap, y, w, footerH);
            _hitCatalogClearSelected = new RectangleF(_hitCatalogSubmit.Right + gap, y, w, footerH);

            string addLabel = Localization.L.Format("arrest.add_selected_charges", "ADD SELECTED ({0})", selected);
            // Add and clear are greyed when nothing is picked but stay clickable; adding with no
            // picks just returns to the form.
            OverlayUI.DrawButton(g, _hitCatalogAddSelected, addLabel, cursor,
                bg: selected > 0 ? OverlayTheme.Success : OverlayTheme.TextMuted);
            OverlayUI.DrawButton(g, _hitCatalogSubmit, "SUBMIT REPORT", cursor, bg: OverlayTheme.Success);
            OverlayUI.DrawButton(g, _hitCatalogClearSelected, "CLEAR SELECTED", cursor,
                bg: selected > 0 ? OverlayTheme.Warning : OverlayTheme.TextMuted);
            // Returns the footer top so DrawCatalog can end its list above it.
            return y;
        }

        private void DrawStpEvidencePicker(Graphics g, RectangleF b, PointF cursor)
        {
            float pad = OverlayTheme.S(24);

            var back = new RectangleF(b.X + pad, b.Y + pad, OverlayTheme.S(110), OverlayTheme.S(36));
            OverlayUI.DrawBackButton(g, back, cursor);
            _hitStpEvidenceBack = back;

            float searchH = OverlayTheme.S(36);
            var search = new RectangleF(back.Right + OverlayTheme.S(12), back.Y,
                                        b.Right - (back.Right + OverlayTheme.S(12)) - pad, searchH);
            DrawStpEvidenceSearchField(g, search, cursor);
            _hitStpEvidenceSearch = search;

            float listTop = back.Bottom + OverlayTheme.S(14);
            OverlayUI.FillMasked(g, new RectangleF(b.X + pad, listTop - 1, b.Width - 2 * pad, 1), OverlayTheme.DividerLine);

            var listRect = new RectangleF(b.X + pad, listTop + OverlayTheme.S(8),
                                          b.Width - 2 * pad, b.Bottom - listTop - OverlayTheme.S(8) - pad);
            float rowH = OverlayTheme.S(44);
            float rowGap = OverlayTheme.S(4);
            string query = _stpEvidenceQuery ?? string.Empty;
            // An empty or blank query lists every item; otherwise description, scope or tier must
            // contain the query, ignoring case.
            List<StpSearchCatalogItem> visible = _stpEvidenceItems
                .Where(i => string.IsNullOrWhiteSpace(query)
                         || (i.Description ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                         || (i.Scope ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                         || (i.Tier ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // Rows here are all one height, so the visible-row count and offset clamp are exact.
            // Example: 12 items with 5 visible cap the offset at 7.
            int visibleRows = Math.Max(1, (int)(listRect.Height / (rowH + rowGap)));
            if (_scrollOffset > Math.Max(0, visible.Count - visibleRows))
                _scrollOffset = Math.Max(0, visible.Count - visibleRows);

            _stpEvidenceHits = new List<StpEvidenceHit>();
            if (visible.Count == 0)
            {
                OverlayUI.DrawTextMasked(g, Localization.L.Source("No Stop The Ped evidence items match that search."), OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(listRect.X, listRect.Y + OverlayTheme.S(12)), OverlayTheme.TextMuted);
                return;
            }

            float y = listRect.Y;
            for (int i = _scrollOffset; i < visible.Count && y < listRect.Bottom - OverlayTheme.S(4); i++)
            {
                var item = visible[i];
                if (y + rowH > listRect.Bottom) break;
                var rect = new RectangleF(listRect.X, y, listRect.Width, rowH);
                bool hover = rect.Contains(cursor);
                OverlayUI.FillMasked(g, rect, hover ? OverlayTheme.SidebarItemHover : OverlayTheme.FieldBg);
                OverlayUI.FillMasked(g, new RectangleF(rect.X, rect.Y, OverlayTheme.S(3), rect.Height), ColorForStpTier(item.Tier));

                // A missing scope shows as "Item" and a missing tier as "Green", matching
                // ColorForStpTier's fallback color.
                string header = (item.Scope ?? "Item").ToUpperInvariant() + " | " + (item.Tier ?? "Green").ToUpperInvariant();
                header = OverlayUI.TruncateToWidth(header, "Consolas", OverlayTheme.SizeSmall, Math.Max(0f, rect.Width - OverlayTheme.S(28)));
                OverlayUI.DrawTextMasked(g, header, "Consolas", OverlayTheme.SizeSmall,
                    new PointF(rect.X + OverlayTheme.S(14), rect.Y + OverlayTheme.S(6)), ColorForStpTier(item.Tier));
                string desc = OverlayUI.TruncateToWidth(item.Description ?? string.Empty, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                                               Math.Max(0f, rect.Width - OverlayTheme.S(28)));
                OverlayUI.DrawTextMasked(g, desc, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(rect.X + OverlayTheme.S(14), rect.Y + OverlayTheme.S(22)), OverlayTheme.TextPrimary);

                _stpEvidenceHits.Add(new StpEvidenceHit { Item = item, Rect = rect });
                y += rowH + rowGap;
            }

            if (visible.Count > visibleRows)
            {
                float scrollBarH = listRect.Height - OverlayTheme.S(16f);
                float thumbH = Math.Max(OverlayTheme.S(20f), scrollBarH * visibleRows / visible.Count);
                float maxOffset = visible.Count - visibleRows;
                float thumbY = listRect.Y + OverlayTheme.S(8f) + (maxOffset > 0f ? (scrollBarH - thumbH) * _scrollOffset / maxOffset : 0f);

                OverlayUI.FillMasked(g, new RectangleF(listRect.Right - OverlayTheme.S(4), listRect.Y + OverlayTheme.S(8), OverlayTheme.S(2), scrollBarH), OverlayTheme.FieldBg);
                OverlayUI.FillMasked(g, new RectangleF(listRect.Right - OverlayTheme.S(4), thumbY, OverlayTheme.S(2), thumbH), OverlayTheme.AccentLight);
            }
        }

        private void DrawChargeDetails(Graphics g, RectangleF b, PointF cursor)
        {
            float pad = OverlayTheme.S(24);
            var back = new RectangleF(b.X + pad, b.Y + pad, OverlayTheme.S(110), OverlayTheme.S(36));
            OverlayUI.DrawBackButton(g, back, cursor);
            _hitDetailBack = back;

            if (_detailCharge == null)
            {
                OverlayUI.DrawTextMasked(g, Localization.L.Source("No charge selected."), OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(back.Right + OverlayTheme.S(16), back.Y + OverlayTheme.S(8)), OverlayTheme.TextMuted);
                return;
            }

            // The preview is built with the ids ticked right now, so the subtitle shows the charge
            // line as it would look if selected with these details.
            var preview = ChargeMetadata.CloneForReport(_detailCharge, _selectedModifierIds, _selectedEnhancementIds);
            string title = OverlayUI.TruncateToWidth(_detailCharge.Description ?? "Charge details", OverlayTheme.FontUI,
                OverlayTheme.SizeSubheading, Math.Max(0f, b.Right - pad - back.Right - OverlayTheme.S(16)));
            OverlayUI.DrawTextMasked(g, title, OverlayTheme.FontUI, OverlayTheme.SizeSubheading,
                new PointF(back.Right + OverlayTheme.S(16), back.Y + OverlayTheme.S(2)), OverlayTheme.AccentLight);
            string subtitle = OverlayUI.TruncateToWidth(ChargeMetadata.DisplayChargeLine(preview), OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                Math.Max(0f, b.Right - pad - back.Right - OverlayTheme.S(16)));
            OverlayUI.DrawTextMasked(g, subtitle, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(back.Right + OverlayTheme.S(16), back.Y + OverlayTheme.S(24)), OverlayTheme.TextSecondary);

            float headerBottom = back.Bottom;
            // Notes are preferred over court notes and wrapped to at most two lines beside the
            // Back button.
            string notes = !string.IsNullOrWhiteSpace(_detailCharge.Notes) ? _detailCharge.Notes : _detailCharge.CourtNotes;
            if (!string.IsNullOrWhiteSpace(notes))
            {
                float noteX = back.Right + OverlayTheme.S(16);
                float noteMaxWidth = Math.Max(0f, b.Right - pad - noteX);
                var lines = OverlayUI.WrapTextLines(notes, OverlayTheme.FontUI, OverlayTheme.SizeSmall, noteMaxWidth)
                    .Take(2)
                    .Select(line => line.Text)
                    .ToList();
                float notesStep = OverlayTheme.SizeSmall + OverlayTheme.S(3);
                float noteY = back.Bottom + OverlayTheme.S(8);
                for (int i = 0; i < lines.Count; i++)
                    OverlayUI.DrawTextMasked(g, lines[i], OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                        new PointF(noteX, noteY + i * notesStep), OverlayTheme.TextMuted);
                // The header ends under the last drawn note line, so the option list starts lower
                // when notes are present.
                headerBottom = noteY + lines.Count * notesStep;
            }

            float actionH = OverlayTheme.S(40);
            float actionGap = OverlayTheme.S(12);
            float actionY = b.Bottom - pad - actionH;
            float actionW = (b.Width - 2f * pad - actionGap) / 2f;
            _hitDetailSkip = new RectangleF(b.X + pad, actionY, actionW, actionH);
            _hitDetailAdd = new RectangleF(_hitDetailSkip.Right + actionGap, actionY, actionW, actionH);
            // The Add button reads "SELECT WITH DETAILS" once any modifier or enhancement is
            // ticked, and "SELECT CHARGE" otherwise.
            string addLabel = _selectedModifierIds.Count + _selectedEnhancementIds.Count > 0
                ? Localization.L.Source("SELECT WITH DETAILS")
                : Localization.L.Source("SELECT CHARGE");
            OverlayUI.DrawButton(g, _hitDetailSkip, "NO DETAILS", cursor, bg: OverlayTheme.Warning);
            OverlayUI.DrawButton(g, _hitDetailAdd, addLabel, cursor, bg: OverlayTheme.Success);

            // The list starts below whichever is lower, the Back button or the notes, so notes
            // never overlap the options.
            float listTop = Math.Max(back.Bottom + OverlayTheme.S(16), headerBottom + OverlayTheme.S(12));
            OverlayUI.FillMasked(g, new RectangleF(b.X + pad, listTop - 1, b.Width - 2f * pad, 1),
                OverlayTheme.DividerLine);
            listTop += OverlayTheme.S(8);

            // Modifiers come first under a facts heading, then enhancements under their own
            // heading. Null entries are skipped, and a heading appears only when its list has
            // items.
            var entries = new List<(bool heading, string title, bool enhancement, string id, string label, string code, string notes, bool selected)>();
            if (_detailCharge.Modifiers != null && _detailCharge.Modifiers.Count > 0)
            {
                entries.Add((true, Localization.L.Source("CHARGE FACTS"), false, null, null, null, null, false));
                foreach (ChargeModifier m in _detailCharge.Modifiers)
                {
                    if (m == null) continue;
                    // A modifier without its own code shows its statute in the code column.
                    entries.Add((false, null, false, m.Id, m.Label, m.Code ?? m.Statute, m.Notes, _selectedModifierIds.Contains(m.Id)));
                }
            }
            if (_detailCharge.Enhancements != null && _detailCharge.Enhancements.Count > 0)
            {
                entries.Add((true, Localization.L.Source("SENTENCING ENHANCEMENTS"), true, null, null, null, null, false));
                foreach (ChargeEnhancement e in _detailCharge.Enhancements)
                {
                    if (e == null) continue;
                    entries.Add((false, null, true, e.Id, e.Label, e.Code, e.Notes, _selectedEnhancementIds.Contains(e.Id)));
                }
            }

            var listRect = new RectangleF(b.X + pad, listTop, b.Width - 2f * pad,
                Math.Max(0f, actionY - listTop - OverlayTheme.S(12)));
            float headingH = OverlayTheme.S(28);
            float rowH = OverlayTheme.S(50);
            float rowGap = OverlayTheme.S(5);
            // As in the catalog, the row count uses option row height, so headings can let a few
            // more rows fit than counted.
            int visibleRows = Math.Max(1, (int)(listRect.Height / (rowH + rowGap)));
            if (_scrollOffset > Math.Max(0, entries.Count - visibleRows))
                _scrollOffset = Math.Max(0, entries.Count - visibleRows);

            _detailOptionHits = new List<DetailOptionHit>();
            float y = listRect.Y;
            for (int i = _scrollOffset; i < entries.Count && y < listRect.Bottom - OverlayTheme.S(4); i++)
            {
                var e = entries[i];
                float heightForRow = e.heading ? headingH : rowH;
                if (y + heightForRow > listRect.Bottom) break;
                var rect = new RectangleF(listRect.X, y, listRect.Width, heightForRow);
                if (e.heading)
                {
                    OverlayUI.FillMasked(g, rect, OverlayTheme.HeaderBg);
                    OverlayUI.FillMasked(g, new RectangleF(rect.X, rect.Y, OverlayTheme.S(4), rect.Height), OverlayTheme.AccentBlue);
                    OverlayUI.DrawTextMasked(g, e.title, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                        new PointF(rect.X + OverlayTheme.S(14), rect.Y + OverlayTheme.S(7)), OverlayTheme.AccentLight);
                }
                else
                {
                    bool hover = rect.Contains(cursor);
                    OverlayUI.FillMasked(g, rect, hover ? OverlayTheme.SidebarItemHover : OverlayTheme.FieldBg);
                    Color rail = e.selected ? OverlayTheme.Success : OverlayTheme.AccentBlue;
                    OverlayUI.FillMasked(g, new RectangleF(rect.X, rect.Y, OverlayTheme.S(3), rect.Height), rail);
                    string checkbox = e.selected ? "[x]" : "[ ]";
                    OverlayUI.DrawTextMasked(g, checkbox, "Consolas", OverlayTheme.SizeBody,
                        new PointF(rect.X + OverlayTheme.S(12), rect.Y + OverlayTheme.S(8)), e.selected ? OverlayTheme.Success : OverlayTheme.TextMuted);
                    float contentX = rect.X + OverlayTheme.S(48);
                    string code = string.IsNullOrWhiteSpace(e.code) ? "" : e.code;
                    SizeF codeSize = Graphics.MeasureText(code, "Consolas", OverlayTheme.SizeSmall);
                    string label = OverlayUI.TruncateToWidth(e.label ?? "Detail", OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        Math.Max(0f, rect.Right - contentX - codeSize.Width - OverlayTheme.S(24)));
                    OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        new PointF(contentX, rect.Y + OverlayTheme.S(7)), OverlayTheme.TextPrimary);
                    if (!string.IsNullOrWhiteSpace(code))
                        OverlayUI.DrawTextMasked(g, code, "Consolas", OverlayTheme.SizeSmall,
                            new PointF(rect.Right - codeSize.Width - OverlayTheme.S(12), rect.Y + OverlayTheme.S(9)), OverlayTheme.AccentLight);
                    // Without notes, a fallback line describes what ticking the option does.
                    string supporting = OverlayUI.TruncateToWidth(e.notes ?? (e.enhancement ? "Enhancement alleged if proven" : "Adjusts charge level"),
                        OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, rect.Right - contentX - OverlayTheme.S(18)));
                    OverlayUI.DrawTextMasked(g, supporting, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                        new PointF(contentX, rect.Y + OverlayTheme.S(29)), OverlayTheme.TextMuted);
                    // Headings get no hit entry, so only option rows can be toggled.
                    _detailOptionHits.Add(new DetailOptionHit
                    {
                        IsEnhancement = e.enhancement,
                        Id = e.id,
                        Rect = rect
                    });
                }
                y += heightForRow + rowGap;
            }

            if (entries.Count > visibleRows)
            {
                float scrollBarH = listRect.Height - OverlayTheme.S(16f);
                float thumbH = Math.Max(OverlayTheme.S(20f), scrollBarH * visibleRows / entries.Count);
                float maxOffset = entries.Count - visibleRows;
                float thumbY = listRect.Y + OverlayTheme.S(8f) + (maxOffset > 0f ? (scrollBarH - thumbH) * _scrollOffset / maxOffset : 0f);

                OverlayUI.FillMasked(g, new RectangleF(listRect.Right - OverlayTheme.S(4), listRect.Y + OverlayTheme.S(8), OverlayTheme.S(2), scrollBarH), OverlayTheme.FieldBg);
                OverlayUI.FillMasked(g, new RectangleF(listRect.Right - OverlayTheme.S(4), thumbY, OverlayTheme.S(2), thumbH), OverlayTheme.AccentLight);
            }
        }

        private void DrawEvidenceLinkPicker(Graphics g, RectangleF b, PointF cursor)
        {
            float pad = OverlayTheme.S(24);
            var cancel = new RectangleF(b.X + pad, b.Y + pad, OverlayTheme.S(110), OverlayTheme.S(36));
            OverlayUI.DrawButton(g, cancel, "CANCEL", cursor, bg: OverlayTheme.Warning);
            _hitEvidenceCancel = cancel;

            float headingX = cancel.Right + OverlayTheme.S(16);
            string heading = OverlayUI.TruncateToWidth(Localization.L.Source("SELECT CHARGE TO LINK"), OverlayTheme.FontUI, OverlayTheme.SizeSubheading,
                Math.Max(0f, b.Right - pad - headingX));
            OverlayUI.DrawTextMasked(g, heading, OverlayTheme.FontUI, OverlayTheme.SizeSubheading,
                new PointF(headingX, cancel.Y + OverlayTheme.S(4)), OverlayTheme.AccentLight);
            string label = OverlayUI.TruncateToWidth(Localization.L.Format("arrest.evidence_label", "EVIDENCE: {0}", _pendingEvidenceDescription), OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                Math.Max(0f, b.Right - pad - headingX));
            OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(headingX, cancel.Y + OverlayTheme.S(25)), OverlayTheme.TextMuted);

            float listTop = cancel.Bottom + OverlayTheme.S(18);
            OverlayUI.FillMasked(g, new RectangleF(b.X + pad, listTop - OverlayTheme.S(4), b.Width - 2f * pad, 1),
                OverlayTheme.DividerLine);
            listTop += OverlayTheme.S(8);

            _evidenceChargeHits = new List<ChargeChoiceHit>();
            // This can show when the pending charge list is empty, though LinkEvidence opens the
            // picker only when at least one charge is available.
            if (_pendingEvidenceCharges.Count == 0)
            {
                OverlayUI.DrawTextMasked(g, Localization.L.Source("No charges are available to link."), OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(b.X + pad, listTop + OverlayTheme.S(16)), OverlayTheme.TextMuted);
                return;
            }

            var listRect = new RectangleF(b.X + pad, listTop, b.Width - 2f * pad, b.Bottom - pad - listTop);
            float rowH = OverlayTheme.S(54);
            float rowGap = OverlayTheme.S(6);
            int visibleRows = Math.Max(1, (int)(listRect.Height / (rowH + rowGap)));
            if (_scrollOffset > Math.Max(0, _pendingEvidenceCharges.Count - visibleRows))
                _scrollOffset = Math.Max(0, _pendingEvidenceCharges.Count - visibleRows);

            int drawn = 0;
            // The loop stops on the page bottom instead of listRect, so row layout uses listTop
            // directly.
            for (int i = _scrollOffset; i < _pendingEvidenceCharges.Count; i++)
            {
                ArrestCharge charge = _pendingEvidenceCharges[i];
                if (listTop + rowH > b.Bottom - pad) break;
                var rect = new RectangleF(b.X + pad, listTop, b.Width - 2f * pad, rowH);
                bool hover = rect.Contains(cursor);
                OverlayUI.FillMasked(g, rect, hover ? OverlayTheme.SidebarItemHover : OverlayTheme.FieldBg);
                OverlayUI.FillMasked(g, new RectangleF(rect.X, rect.Y, OverlayTheme.S(3), rect.Height),
                    hover ? OverlayTheme.AccentLight : ColorForTier(ChargeMetadata.EffectiveTier(charge)));

                string badge = OverlayUI.TruncateToWidth(charge.ChargeCode ?? "-", "Consolas", OverlayTheme.SizeSmall,
                    Math.Max(0f, rect.Width - OverlayTheme.S(28)));
                OverlayUI.DrawTextMasked(g, badge, "Consolas", OverlayTheme.SizeSmall,
                    new PointF(rect.X + OverlayTheme.S(14), rect.Y + OverlayTheme.S(7)), OverlayTheme.AccentLight);

                string tag = Localization.ChargeTerms.PublicClassLabelUpper(charge);
                SizeF tagSize = Graphics.MeasureText(tag, OverlayTheme.FontUI, OverlayTheme.SizeBody);
                // The pending item is looked up again for every row, so the score comes from the
                // registry's current copy of the evidence.
                int score = EvidenceRelevance.Score(CurrentPendingEvidence(), charge);
                string relevance = RelevanceTag(score);
                if (!string.IsNullOrWhiteSpace(relevance)) tag = relevance + "  " + tag;
                tagSize = Graphics.MeasureText(tag, OverlayTheme.FontUI, OverlayTheme.SizeBody);

                string caption = OverlayUI.TruncateToWidth(charge.Description, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                                                 Math.Max(0f, rect.Width - tagSize.Width - OverlayTheme.S(42)));
                OverlayUI.DrawTextMasked(g, caption, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(rect.X + OverlayTheme.S(14), rect.Y + OverlayTheme.S(27)), OverlayTheme.TextPrimary);
                // Scores of 50 and above draw the tag in the success color; lower scores use the
                // charge's tier color.
                OverlayUI.DrawTextMasked(g, tag, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(rect.Right - tagSize.Width - OverlayTheme.S(14), rect.Y + OverlayTheme.S(27)),
                    score >= 50 ? OverlayTheme.Success : ColorForTier(ChargeMetadata.EffectiveTier(charge)));

                _evidenceChargeHits.Add(new ChargeChoiceHit { Charge = charge, Rect = rect });
                listTop += rowH + rowGap;
                drawn++;
            }

            // When rows are cut off and space remains, a line counts the charges below. Example: 9
            // charges, offset 0 and 6 drawn show "+3".
            if (_pendingEvidenceCharges.Count > _scrollOffset + drawn && listTop < b.Bottom - pad)
            {
                string more = OverlayUI.TruncateToWidth(Localization.L.Format("arrest.additional_charges", "+{0} additional charge(s)", _pendingEvidenceCharges.Count - _scrollOffset - drawn), OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    Math.Max(0f, b.Width - 2f * pad));
                OverlayUI.DrawTextMasked(g, more, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(b.X + pad, listTop), OverlayTheme.TextMuted);
            }

            if (_pendingEvidenceCharges.Count > visibleRows)
            {
                float scrollBarH = listRect.Height - OverlayTheme.S(16f);
                float thumbH = Math.Max(OverlayTheme.S(20f), scrollBarH * visibleRows / _pendingEvidenceCharges.Count);
                float maxOffset = _pendingEvidenceCharges.Count - visibleRows;
                float thumbY = listRect.Y + OverlayTheme.S(8f) + (maxOffset > 0f ? (scrollBarH - thumbH) * _scrollOffset / maxOffset : 0f);

                OverlayUI.FillMasked(g, new RectangleF(listRect.Right - OverlayTheme.S(4), listRect.Y + OverlayTheme.S(8), OverlayTheme.S(2), scrollBarH), OverlayTheme.FieldBg);
                OverlayUI.FillMasked(g, new RectangleF(listRect.Right - OverlayTheme.S(4), thumbY, OverlayTheme.S(2), thumbH), OverlayTheme.AccentLight);
            }
        }

        private EvidenceItem CurrentPendingEvidence()
        {
            // Without a pending id there is no item to score against, and null is returned.
            if (_pendingEvidenceId == null) return null;
            return _evidence?.All.FirstOrDefault(e => e.Id == _pendingEvidenceId.Value);
        }

        private static string RelevanceTag(int score)
        {
            // Tags by score band: 70 and up MATCH, 50 to 69 LIKELY, 25 to 49 LOW, and below 25 no
            // tag.
            if (score >= 70) return Localization.L.Source("MATCH");
            if (score >= 50) return Localization.L.Source("LIKELY");
            if (score >= 25) return Localization.L.Source("LOW");
            return string.Empty;
        }

        private void DrawSearchField(Graphics g, RectangleF r, PointF cursor, CatalogTypography text)
        {
            bool hover = r.Contains(cursor);
            OverlayUI.FillMasked(g, r, hover ? OverlayTheme.SidebarItemHover : OverlayTheme.FieldBg);
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Y, OverlayTheme.S(3), r.Height), OverlayTheme.AccentBlue);

            bool hasQuery = !string.IsNullOrEmpty(_searchQuery);
            string display = hasQuery
                ? Localization.L.Format("arrest.search.active", "SEARCH:  {0}", _searchQuery)
                : Localization.L.Source("SEARCH:  click to filter charges by code, description, or category");
            // With a query, the text is truncated to leave room for the X, whose rectangle becomes
            // the clear-search hit; without one, the hit is emptied so OnClick's test cannot
            // match.
            float closeWidth = hasQuery ? OverlayTheme.S(38) : 0f;
            display = OverlayUI.TruncateToWidth(display, OverlayTheme.FontUI, text.BodySize, Math.Max(0f, r.Width - OverlayTheme.S(24) - closeWidth));
            SizeF sz = Graphics.MeasureText(display, OverlayTheme.FontUI, text.BodySize);
            OverlayUI.DrawTextMasked(g, display, OverlayTheme.FontUI, text.BodySize,
                new PointF(r.X + OverlayTheme.S(12), r.Y + (r.Height - sz.Height) / 2f),
                hasQuery ? OverlayTheme.TextPrimary : OverlayTheme.TextMuted);

            if (hasQuery)
            {
                float closeSize = OverlayTheme.S(26);
                var closeRect = new RectangleF(r.Right - closeSize - OverlayTheme.S(4), r.Y + OverlayTheme.S(4),
                    closeSize, r.Height - OverlayTheme.S(8));
                bool closeHover = closeRect.Contains(cursor);
                OverlayUI.FillMasked(g, closeRect, closeHover ? OverlayTheme.Danger : OverlayTheme.FieldBg);
                SizeF x = Graphics.MeasureText("X", OverlayTheme.FontUI, text.BodySize);
                OverlayUI.DrawTextMasked(g, "X", OverlayTheme.FontUI, text.BodySize,
                    new PointF(closeRect.X + (closeRect.Width - x.Width) / 2f,
                               closeRect.Y + (closeRect.Height - x.Height) / 2f),
                    closeHover ? OverlayTheme.TextOnAccent : OverlayTheme.Danger);
                _hitClearSearch = closeRect;
            }
            else
            {
                _hitClearSearch = RectangleF.Empty;
            }
        }

        private void DrawStpEvidenceSearchField(Graphics g, RectangleF r, PointF cursor)
        {
            bool hover = r.Contains(cursor);
            OverlayUI.FillMasked(g, r, hover ? OverlayTheme.SidebarItemHover : OverlayTheme.FieldBg);
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Y, OverlayTheme.S(3), r.Height), OverlayTheme.AccentBlue);

            bool hasQuery = !string.IsNullOrEmpty(_stpEvidenceQuery);
            // Same layout as the catalog search field, but fixed body text size and a fixed-height
            // vertical centering instead of measured text.
            string display = hasQuery ? "SEARCH:  " + _stpEvidenceQuery : "SEARCH:  click to filter STP items by item, scope, or tier";
            float closeWidth = hasQuery ? OverlayTheme.S(38) : 0f;
            display = OverlayUI.TruncateToWidth(display, OverlayTheme.FontUI, OverlayTheme.SizeBody, Math.Max(0f, r.Width - OverlayTheme.S(24) - closeWidth));
            OverlayUI.DrawTextMasked(g, display, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                new PointF(r.X + OverlayTheme.S(12), r.Y + (r.Height - OverlayTheme.S(16)) / 2f),
                hasQuery ? OverlayTheme.TextPrimary : OverlayTheme.TextMuted);

            if (hasQuery)
            {
                float closeSize = OverlayTheme.S(26);
                var closeRect = new RectangleF(r.Right - closeSize - OverlayTheme.S(4), r.Y + OverlayTheme.S(4),
                    closeSize, r.Height - OverlayTheme.S(8));
                bool closeHover = closeRect.Contains(cursor);
                OverlayUI.FillMasked(g, closeRect, closeHover ? OverlayTheme.Danger : OverlayTheme.FieldBg);
                SizeF x = Graphics.MeasureText("X", OverlayTheme.FontUI, OverlayTheme.SizeBody);
                OverlayUI.DrawTextMasked(g, "X", OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(closeRect.X + (closeRect.Width - x.Width) / 2f,
                               closeRect.Y + (closeRect.Height - x.Height) / 2f),
                    closeHover ? OverlayTheme.TextOnAccent : OverlayTheme.Danger);
                // The clear rectangle exists only while a query is set, and OnClick checks the
                // query before testing it.
                _hitStpEvidenceClear = closeRect;
            }
            else
            {
                _hitStpEvidenceClear = RectangleF.Empty;
            }
        }

        private static Color ColorForTier(int tier)
        {
            // Tiers are clamped first. 1 is secondary text, 2 warning, 3 accent, and 4 or any
            // other value danger.
            switch (ChargeMetadata.ClampTier(tier))
            {
                case 1: return OverlayTheme.TextSecondary;
                case 2: return OverlayTheme.Warning;
                case 3: return OverlayTheme.AccentLight;
                case 4: return OverlayTheme.Danger;
                default: return OverlayTheme.Danger;
            }
        }

        private static Color ColorForStpTier(string tier)
        {
            // Red and Yellow are matched ignoring case; anything else, including null, is treated
            // as green.
            if (string.Equals(tier, "Red", StringComparison.OrdinalIgnoreCase)) return OverlayTheme.Danger;
            if (string.Equals(tier, "Yellow", StringComparison.OrdinalIgnoreCase)) return OverlayTheme.Warning;
            return OverlayTheme.Success;
        }

        private static bool IsPublicFelony(ArrestCharge charge)
        {
            return ChargeMetadata.IsPublicFelony(charge);
        }

        private static Color ColorForEvidence(EvidenceItem item)
        {
            // Verified, Strong and Moderate get their own colors; any other strength uses plain
            // text color.
            switch (item.Strength)
            {
                case EvidenceStrength.Verified: return OverlayTheme.Danger;
                case EvidenceStrength.Strong:   return OverlayTheme.Warning;
                case EvidenceStrength.Moderate: return OverlayTheme.AccentLight;
                default:                        return OverlayTheme.TextPrimary;
            }
        }

        private static string EvidenceStatus(EvidenceItem item)
        {
            // Status follows bagging and analysis. Unbagged is FOUND; bagged items needing
            // analysis are UNTESTED or TESTED; other bagged items are BAGGED.
            if (!item.IsBagged) return Localization.L.Source("FOUND");
            if (item.RequiresAnalysis && !item.HasBeenAnalyzed) return Localization.L.Source("UNTESTED");
            if (item.RequiresAnalysis && item.HasBeenAnalyzed) return Localization.L.Source("TESTED");
            return Localization.L.Source("BAGGED");
        }

        private static string EvidenceDisplayName(EvidenceItem item)
        {
            if (item == null)
                return string.Empty;

            string foundOn = item.FoundOn ?? string.Empty;
            // Evidence shared across subjects is prefixed with where it was found, so the same
            // item listed under several subjects shows its source.
            if (EvidenceRegistry.IsSharedAcrossSubjects(item) && !string.IsNullOrWhiteSpace(foundOn))
                return "[" + foundOn + "] " + item.Description;

            return item.Description;
        }

        private static Color ColorForEvidenceStatus(EvidenceItem item)
        {
            // Warning color marks items still needing action: unbagged, or needing analysis not
            // yet done.
            if (!item.IsBagged) return OverlayTheme.Warning;
            if (item.RequiresAnalysis && !item.HasBeenAnalyzed) return OverlayTheme.Warning;
            return OverlayTheme.Success;
        }

        private bool StpEvidenceAvailable()
        {
            // The STP button needs an evidence registry and an active record provider that
            // RecordProviderFactory identifies as STP.
            return _evidence != null && Main.Records != null && RecordProviderFactory.IsStpProvider(Main.Records);
        }

        private void SyncPrBaggedEvidence(bool force)
        {
            if (_evidence == null) return;
            DateTime now = DateTime.UtcNow;
            // Unforced calls within one second of the last run return early; forced calls always
            // run and reset the timer.
            if (!force && (now - _lastEvidenceSync).TotalSeconds < 1.0)
                return;
            _lastEvidenceSync = now;
            // The two syncs have separate try blocks, so a failure in the vehicle sync still lets
            // the bagged sync run.
            try
            {
                SyncPrVehicleSearchEvidence();
            }
            catch (Exception ex)
            {
                LogEvidenceSyncError("vehicle", ex);
            }
            try
            {
                // Bagged items are synced for the draft's current subject name.
                PrEvidenceInventoryBridge.SyncBaggedEvidence(_evidence, _draft.SubjectFullName);
            }
            catch (Exception ex)
            {
                LogEvidenceSyncError("bagged", ex);
            }
        }

        private void SyncPrVehicleSearchEvidence()
        {
            // No existing pullover vehicle means no vehicle search sync this round.
            Vehicle pulloverVehicle = TryGetCurrentPulloverVehicle();
            if (pulloverVehicle == null) return;
            PrEvidenceInventoryBridge.SyncVehicleSearchEvidence(
                _evidence,
                pulloverVehicle,
                null);
        }

        private Vehicle TryGetCurrentPulloverVehicle()
        {
            try
            {
                // Lookup failures are logged under their own stage and treated as no vehicle, so
                // callers only need a null check.
                Vehicle v = SceneHelper.GetCurrentPulloverVehicle();
                return v != null && v.Exists() ? v : null;
            }
            catch (Exception ex)
            {
                LogEvidenceSyncError("pullover vehicle", ex);
                return null;
            }
        }

        private string VehicleEvidenceLocation()
        {
            // The pullover vehicle is tried first, then the nearest tagged vehicle within 30 of
            // the player. Example: plate " ab12cd " gives "Vehicle AB12CD"; no vehicle or a blank
            // plate gives "Vehicle".
            Vehicle vehicle = TryGetCurrentPulloverVehicle() ?? _vehicles?.GetNearestTagged(Game.LocalPlayer.Character.Position, 30f);
            if (vehicle == null || !vehicle.Exists())
                return "Vehicle";

            string plate = vehicle.LicensePlate;
            return string.IsNullOrWhiteSpace(plate)
                ? "Vehicle"
                : "Vehicle " + plate.Trim().ToUpperInvariant();
        }

        private void LogEvidenceSyncError(string stage, Exception ex)
        {
            DateTime now = DateTime.UtcNow;
            // One log line at most every ten seconds, shared across all stages; errors in between
            // are dropped.
            if ((now - _lastEvidenceSyncError).TotalSeconds < 10)
                return;
            _lastEvidenceSyncError = now;
            Game.LogTrivial("[pdComp] PR evidence " + stage + " sync skipped: " + ex.Message);
        }

        /// <summary>
        /// One drawn catalog entry. Headers carry only the category; item rows carry the catalog
        /// charge and the DETAILS rectangle, which is Empty when the charge has no details.
        /// </summary>
        private struct RowHit
        {
            public bool IsHeader;
            public string Category;
            public ArrestCharge Item;
            public RectangleF Rect;
            public RectangleF DetailsRect;
        }

        /// <summary>
        /// One drawn option in the details list. Id is a modifier id or an enhancement id,
        /// depending on IsEnhancement.
        /// </summary>
        private struct DetailOptionHit
        {
            public bool IsEnhancement;
            public string Id;
            public RectangleF Rect;
        }

        private struct StpEvidenceHit
        {
            public StpSearchCatalogItem Item;
            public RectangleF Rect;
        }

        private struct ChargeChoiceHit
        {
            public ArrestCharge Charge;
            public RectangleF Rect;
        }

        /// <summary>
        /// One visible evidence row's buttons. At most the rectangles for its state are set; the
        /// rest stay Empty.
        /// </summary>
        private struct EvidenceHit
        {
            public Guid Id;
            public RectangleF LinkRect;
            public RectangleF AddRect;
            public RectangleF UnlinkRect;
        }

        /// <summary>
        /// Form is the base mode. Each picker is entered from the form or the catalog and returns
        /// to one of them.
        /// </summary>
        private enum Mode { Form, Catalog, ChargeDetails, EvidenceLink, StpEvidence }

        private List<Win2kChrome.ToolbarHit> _toolbarHits = new List<Win2kChrome.ToolbarHit>();
        /// <summary>
        /// Replaced by ResetDraft on every enter, submit, reset and call-data clear.
        /// </summary>
        private ArrestReport _draft     = new ArrestReport();
        private Mode         _mode      = Mode.Form;

        /// <summary>
        /// Rebuilt each form draw with one rectangle per draft charge, in draft order.
        /// </summary>
        private List<RectangleF> _hitRemoveCharge = new List<RectangleF>();
        private List<EvidenceHit> _evidenceHits = new List<EvidenceHit>();
        /// <summary>
        /// Index of the first visible entry, shared by the catalog, details, evidence-link and STP
        /// lists. Each picker resets it on entry, and each draw clamps its upper bound.
        /// </summary>
        private int          _scrollOffset      = 0;
        /// <summary>
        /// Open or closed state per category name; every group starts closed.
        /// </summary>
        private readonly Dictionary<string, bool> _expanded = new Dictionary<string, bool>();

        private string _searchQuery = string.Empty;
        private string _stpEvidenceQuery = string.Empty;
        private DateTime _lastEvidenceSync = DateTime.MinValue;
        private DateTime _lastEvidenceSyncError = DateTime.MinValue;

        private List<(string Key, List<ArrestCharge> Items)> _groups
            = new List<(string, List<ArrestCharge>)>();
        private List<RowHit> _rowHits = new List<RowHit>();

        private RectangleF _hitSubject, _hitDob, _hitOfficer, _hitNarrative;
        private RectangleF _hitAddCharge, _hitSubmit, _hitReset, _hitBack;
        private RectangleF _hitSearch, _hitClearSearch;
        private RectangleF _hitCatalogAddSelected, _hitCatalogSubmit, _hitCatalogClearSelected;
        /// <summary>
        /// Maps each picked catalog charge to its report copy with chosen details. Keying by source
        /// lets a re-pick replace the copy and keeps the catalog order when adding.
        /// </summary>
        private readonly Dictionary<ArrestCharge, ArrestCharge> _selectedCatalogCharges
            = new Dictionary<ArrestCharge, ArrestCharge>();
        private RectangleF _hitEvidenceCancel;
        private RectangleF _hitStpEvidence, _hitStpEvidenceBack, _hitStpEvidenceSearch, _hitStpEvidenceClear;
        private List<StpSearchCatalogItem> _stpEvidenceItems = new List<StpSearchCatalogItem>();
        private List<StpEvidenceHit> _stpEvidenceHits = new List<StpEvidenceHit>();
        /// <summary>
        /// Catalog scroll saved while the details list borrows _scrollOffset.
        /// </summary>
        private int _catalogScrollOffsetBeforeDetails;
        private string _pendingEvidenceDescription = string.Empty;
        private List<ArrestCharge> _pendingEvidenceCharges = new List<ArrestCharge>();
        private List<ChargeChoiceHit> _evidenceChargeHits = new List<ChargeChoiceHit>();
        /// <summary>
        /// Evidence waiting for a charge choice; null when no link picker is open.
        /// </summary>
        private Guid? _pendingEvidenceId;
        private ArrestCharge _detailCharge;
        /// <summary>
        /// Ticked ids for the charge on the details screen, compared ignoring case. The sets are
        /// copied into the pick only when it is selected with details.
        /// </summary>
        private HashSet<string> _selectedModifierIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _selectedEnhancementIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<DetailOptionHit> _detailOptionHits = new List<DetailOptionHit>();
        private RectangleF _hitDetailBack, _hitDetailAdd, _hitDetailSkip;
    }
}
