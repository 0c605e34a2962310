/*
 * Keeps a sorted, de-duplicated list of plates drawn from tagged vehicles and from active BOLOs,
 * and shows the file for one looked-up plate. Every draw, click and scroll first checks
 * OverlayTheme.IsIos: that theme gets a card grid and a separate detail screen, and the Win2k
 * theme gets a browser with a list pane beside a docked detail pane. A click on a plate runs
 * Lookup. Lookup finds a live vehicle in the registry or the world, gets or builds a
 * VehicleRecord, merges its registered owner with known ped data and plays an outcome sound. The
 * draw methods store hit rectangles for cards, rows, toolbar buttons, back, BOLO and owner-record,
 * and the next OnClick tests them, so a click acts on the layout of the previous frame. Two
 * ScrollState objects hold the list and detail scroll positions; the draw code sets their content
 * and view heights and clamps them after drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Localization;
using pdComp.Tracking;
using pdComp.UI.Audio;
using pdComp.UI.Input;
using Rage;
using Graphics = Rage.Graphics;

namespace pdComp.UI.Overlay.Pages
{
    // Vehicle/plate lookup page: lists tagged and BOLO plates and shows
    // registration, status and registered owner details for a looked-up plate.
    internal class VehicleLookupPage : IOverlayPage, IOverlayPointerDragPage
    {
        /// <summary>
        /// _records builds a record for a live vehicle, _vehicles supplies tagged plates, imported
        /// records and plate metadata, _peds supplies known owner records, _bolos holds active
        /// BOLOs, and _boloSync is told when a BOLO is issued or cleared.
        /// </summary>
        private readonly IRecordProvider _records;
        private readonly KnownVehicleRegistry _vehicles;
        private readonly KnownPedRegistry _peds;
        private readonly VehicleBoloRegistry _bolos;
        private readonly IVehicleBoloSync _boloSync;

        public string NavLabel => "VEHICLE LOOKUP";
        /// <summary>
        /// In the Win2k layout _mode does not change what is drawn. Lookup still sets Detail, so
        /// the title reads VEHICLE RECORD after any lookup until OnEnter puts the page back to
        /// Grid.
        /// </summary>
        public string Title => _mode == Mode.Detail ? "VEHICLE RECORD" : "VEHICLE LOOKUP";

        /// <summary>
        /// Grid and Detail switch the iOS drawing and the iOS click handling between the card grid
        /// and the record screen.
        /// </summary>
        private enum Mode { Grid, Detail }
        private Mode _mode = Mode.Grid;

        /// <summary>
        /// Holds trimmed, upper-case plates in sorted order. RefreshPlates replaces the whole list
        /// instead of editing it, and every index-based field below refers to this list.
        /// </summary>
        private List<string> _plates = new List<string>();
        /// <summary>
        /// Runs parallel to _plates, one rectangle per plate. RefreshPlates resizes it with the
        /// list, so index i is always valid in the OnClick card loop, and DrawGrid sets cards that
        /// were not drawn to Empty.
        /// </summary>
        private RectangleF[] _cardHits = new RectangleF[0];
        /// <summary>
        /// The hit rectangles below come from the last draw. _ownerRecordHit is reset to Empty at
        /// the start of each detail draw, so a hidden owner button cannot take clicks.
        /// </summary>
        private RectangleF _searchHit;
        private RectangleF _backHit;
        private RectangleF _boloHit;
        private RectangleF _ownerRecordHit;
        /// <summary>
        /// When true, the registered-owner summary rows are expanded. It is cleared on every lookup
        /// and on OnEnter.
        /// </summary>
        private bool _showOwnerRecord;
        /// <summary>
        /// _detailPlate is the plate as it was clicked or typed, and it may not be in _plates.
        /// _detailVehicle is set only when a live vehicle was found. _detailStatus is the message
        /// drawn when there is no record.
        /// </summary>
        private string _detailPlate;
        private Vehicle _detailVehicle;
        private VehicleRecord _detailRecord;
        private string _detailStatus;
        /// <summary>
        /// OnScroll routes the wheel by testing _listPaneRect against _lastCursor. Draw saves
        /// _lastCursor because OnScroll gets no cursor.
        /// </summary>
        private RectangleF _listPaneRect;
        private RectangleF _detailPaneRect;
        private PointF _lastCursor;
        /// <summary>
        /// _listScroll serves both the iOS card grid and the Win2k list view, and _detailScroll
        /// serves both detail layouts.
        /// </summary>
        private readonly ScrollState _listScroll = new ScrollState();
        private readonly ScrollState _detailScroll = new ScrollState();

        // Win2k-only dynamic state.
        private List<RectangleF> _listRowHits = new List<RectangleF>();
        /// <summary>
        /// Maps each visible list row to its index in _plates, using the row tags from the last
        /// draw. A row whose tag is not an int maps to -1.
        /// </summary>
        private List<int> _listRowIndexes = new List<int>();
        /// <summary>
        /// Replaced every Win2k frame by the toolbar draw call. OnClick walks it to find the
        /// pressed button.
        /// </summary>
        private List<Win2kChrome.ToolbarHit> _toolbarHits = new List<Win2kChrome.ToolbarHit>();
        /// <summary>
        /// Index into _plates, or -1 for no selection. Only Win2k row clicks set it, and
        /// RefreshPlates moves it when the list changes.
        /// </summary>
        private int _selectedIndex = -1;

        /// <summary>
        /// Only stores the collaborators. Nothing is checked here, and the methods below test most
        /// of them for null before use.
        /// </summary>
        public VehicleLookupPage(IRecordProvider records, KnownVehicleRegistry vehicles, KnownPedRegistry peds,
            VehicleBoloRegistry bolos, IVehicleBoloSync boloSync)
        {
            _records = records;
            _vehicles = vehicles;
            _peds = peds;
            _bolos = bolos;
            _boloSync = boloSync;
        }

        /// <summary>
        /// Returns to the grid and clears the previous lookup so that no earlier record shows on
        /// entry. _selectedIndex is left alone, so the Win2k selection survives leaving and
        /// re-entering the page.
        /// </summary>
        public void OnEnter()
        {
            _mode = Mode.Grid;
            RefreshPlates();
            _detailPlate = null;
            _detailVehicle = null;
            _detailRecord = null;
            _detailStatus = null;
            _ownerRecordHit = RectangleF.Empty;
            _showOwnerRecord = false;
            _listScroll.Offset = 0f;
            _detailScroll.Offset = 0f;
        }
        public void OnLeave() { }
        /// <summary>
        /// Rebuilds the plate list every tick. RefreshPlates returns early when the content is
        /// unchanged, so the hit arrays and the selection stay stable between frames.
        /// </summary>
        public void OnTick() => RefreshPlates();

        public void OnScroll(int delta)
        {
            // On iOS only one screen is visible at a time, so the mode alone decides which scroll
            // state gets the wheel.
            if (OverlayTheme.IsIos)
            {
                if (_mode == Mode.Grid) { _listScroll.ScrollLines(delta); return; }
                _detailScroll.ScrollLines(delta);
                return;
            }
            // In Win2k both panes are visible. The wheel scrolls the list when the last drawn
            // cursor is inside the list pane, and the detail pane otherwise.
            if (_listPaneRect.Contains(_lastCursor)) { _listScroll.ScrollLines(delta); return; }
            _detailScroll.ScrollLines(delta);
        }

        /// <summary>
        /// Thumb dragging is offered only in the Win2k layout. The list scrollbar is tried first,
        /// and the detail scrollbar gets the drag only if the list declines it.
        /// </summary>
        public bool TryBeginPointerDrag(PointF cursor)
        {
            if (OverlayTheme.IsIos) return false;
            if (_listScroll.TryBeginThumbDrag(cursor)) return true;
            return _detailScroll.TryBeginThumbDrag(cursor);
        }

        /// <summary>
        /// Both scroll states get every move and every end. The page does not track which one began
        /// the drag.
        /// </summary>
        public void ContinuePointerDrag(PointF cursor)
        {
            _listScroll.DragThumb(cursor);
            _detailScroll.DragThumb(cursor);
        }

        public void EndPointerDrag()
        {
            _listScroll.EndThumbDrag();
            _detailScroll.EndThumbDrag();
        }

        /// <summary>
        /// Sources that are null add nothing. Blank entries are dropped and the rest are trimmed
        /// and upper-cased before de-duplication. For example, " abc123", "XYZ9", "abc123" and ""
        /// become ABC123 and XYZ9. OrderBy uses the default string comparer.
        /// </summary>
        private void RefreshPlates()
        {
            IEnumerable<string> registered = _vehicles?.AllTaggedPlates() ?? Enumerable.Empty<string>();
            IEnumerable<string> bolos = _bolos?.All.Select(b => b.Plate) ?? Enumerable.Empty<string>();
            var list = registered.Concat(bolos)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim().ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p)
                .ToList();
            // When the content is unchanged, nothing is replaced. This keeps the current _cardHits
            // rectangles and _selectedIndex for the clicks that follow.
            if (list.SequenceEqual(_plates, StringComparer.OrdinalIgnoreCase)) return;
            // The selected plate is read before the list is replaced, so the selection can be
            // found again in the new list.
            string selected = _selectedIndex >= 0 && _selectedIndex < _plates.Count ? _plates[_selectedIndex] : null;
            _plates = list;
            // Fresh rectangles are all Empty until the next DrawGrid fills them, so no card is
            // clickable between a list change and the next draw.
            _cardHits = new RectangleF[_plates.Count];
            // The selection follows its plate to the plate's new index, and is dropped when the
            // plate has left the list, because the draw code indexes _plates[_selectedIndex]
            // without a bounds check.
            _selectedIndex = selected == null ? -1 : _plates.FindIndex(p => string.Equals(p, selected, StringComparison.OrdinalIgnoreCase));
        }

        public void OnClick(PointF cursor)
        {
            if (OverlayTheme.IsIos)
            {
                // On the iOS record screen only the back, BOLO and owner-record buttons react,
                // tested in that order. Any other click is swallowed.
                if (_mode == Mode.Detail)
                {
                    if (_backHit.Contains(cursor)) { _mode = Mode.Grid; return; }
                    if (_boloHit.Contains(cursor)) { ToggleBolo(); return; }
                    if (_ownerRecordHit.Contains(cursor)) { ToggleOwnerRecord(); return; }
                    return;
                }
                if (_searchHit.Contains(cursor))
                {
                    // An empty or whitespace-only answer is ignored. Otherwise the trimmed text is
                    // looked up as typed, without upper-casing, and it may be a plate that is not
                    // on the list.
                    string typed = TextInputPrompt.Show("Licence plate", string.Empty, 64, false);
                    if (!string.IsNullOrWhiteSpace(typed)) Lookup(typed.Trim());
                    return;
                }
                // Cards that were not drawn hold RectangleF.Empty, whose zero size contains no
                // point, so only visible cards can be hit.
                for (int i = 0; i < _plates.Count; i++)
                    if (_cardHits[i].Contains(cursor)) { Lookup(_plates[i]); return; }
                return;
            }

            // Win2k: toolbar first.
            foreach (var tb in _toolbarHits)
            {
                // Disabled buttons are skipped. Print is always created disabled, so only Find,
                // Refresh and a BOLO button that is enabled by a selection reach the switch.
                if (!tb.Enabled || !tb.Bounds.Contains(cursor)) continue;
                switch (tb.Label)
                {
                    case "Find": { string t = TextInputPrompt.Show("Licence plate", string.Empty, 64, false); if (!string.IsNullOrWhiteSpace(t)) Lookup(t.Trim()); return; }
                    // After rebuilding the list, the selected plate is looked up again so the
                    // detail pane shows fresh data. If the selection has left the list, the old
                    // detail stays as it was.
                    case "Refresh": RefreshPlates(); if (_selectedIndex >= 0 && _selectedIndex < _plates.Count) Lookup(_plates[_selectedIndex]); return;
                    // ToggleBolo acts on _detailPlate. A row click sets that to the selected
                    // plate, but after Find it is the typed plate.
                    case "BOLO": ToggleBolo(); return;
                }
            }

            // The owner button and the two scrollbars are tested before the rows, so a click on a
            // scrollbar never also selects a row.
            if (_ownerRecordHit.Contains(cursor)) { ToggleOwnerRecord(); return; }
            if (_listScroll.HandleScrollbarClick(cursor)) return;
            if (_detailScroll.HandleScrollbarClick(cursor)) return;

            for (int i = 0; i < _listRowHits.Count; i++)
            {
                if (!_listRowHits[i].Contains(cursor)) continue;
                // This is the fallback used when a row has no usable tag. For example, with Offset
                // 50 and LineHeight 20, topVisible is 2, so visible row 3 maps to plate 5.
                int topVisible = (int)Math.Floor(_listScroll.Offset / _listScroll.LineHeight);
                int idx = i < _listRowIndexes.Count && _listRowIndexes[i] >= 0 ? _listRowIndexes[i] : topVisible + i;
                // Row rectangles come from the previous frame, so the index is checked against the
                // current list in case it has shrunk since then.
                if (idx >= 0 && idx < _plates.Count)
                {
                    _selectedIndex = idx;
                    Lookup(_plates[idx]);
                    _detailScroll.Offset = 0f;
                }
                return;
            }
        }

        private void Lookup(string plate)
        {
            // All detail state is reset before the search, so nothing from the previous plate can
            // show if this lookup finds nothing.
            _detailScroll.Offset = 0f;
            _detailPlate = plate;
            _detailVehicle = null;
            _detailRecord = null;
            _detailStatus = null;
            _ownerRecordHit = RectangleF.Empty;
            _showOwnerRecord = false;

            // A vehicle tagged in the registry is tried first. The world scan below runs only if
            // the registry has no match.
            Vehicle v = _vehicles.FindByPlate(plate);
            if (v == null)
            {
                // Fall back to searching all world vehicles.
                foreach (Vehicle wv in Rage.World.GetAllVehicles())
                {
                    // Vehicles that no longer exist are skipped. Plates are compared trimmed and
                    // without regard to case, and the first match wins.
                    if (!wv.Exists()) continue;
                    string wp = wv.LicensePlate;
                    if (string.Equals(wp?.Trim(), plate.Trim(), StringComparison.OrdinalIgnoreCase)) { v = wv; break; }
                }
            }

            if (v == null)
            {
                // With no live vehicle, the imported record for the plate is used if there is one.
                // Its owner is still merged with known ped data.
                _detailRecord = _vehicles?.FindRecordByPlate(plate);
                if (_detailRecord != null)
                {
                    EnrichRegisteredOwner(_detailRecord);
                    _detailStatus = L.Source("Using imported plate-check data; no live vehicle is currently linked.");
                }
                else
                {
                    // When nothing is found, a placeholder record with Unknown fields keeps the
                    // detail view drawable. The method plays Denied and returns before the general
                    // outcome sound, which would otherwise judge the placeholder record.
                    _detailStatus = L.Format("vehicle.no_live_record_for_plate", "No live record found for plate '{0}'.", plate);
                    _detailRecord = BuildPlateOnlyRecord(plate);
                    ApplyLookupMetadata(_detailRecord, plate);
                    SoundService.Play(PdSound.Denied);
                    _mode = Mode.Detail;
                    return;
                }
            }
            else
            {
                _detailVehicle = v;
                // A live vehicle's record comes from the record provider. Metadata is applied
                // before the owner is merged, and both helpers return at once for a null record,
                // which leaves the No data message.
                _detailRecord = _records.GetVehicleRecord(v);
                ApplyLookupMetadata(_detailRecord, plate);
                EnrichRegisteredOwner(_detailRecord);
                if (_detailRecord == null) _detailStatus = L.Source("No data.");
            }

            // The owner, possibly already merged, is marked in the ped registry whenever a record
            // names one.
            if (_detailRecord?.Owner != null)
                _peds?.MarkRecord(_detailRecord.Owner);

            _mode = Mode.Detail;
            PlayLookupOutcomeSound(_detailRecord, plate);
        }

        /// <summary>
        /// Nothing happens when there is no owner. The owner is merged again on each toggle, so ped
        /// data learned since the lookup appears in the summary.
        /// </summary>
        private void ToggleOwnerRecord()
        {
            if (_detailRecord?.Owner == null) return;
            EnrichRegisteredOwner(_detailRecord);
            _showOwnerRecord = !_showOwnerRecord;
            _peds?.MarkRecord(_detailRecord.Owner);
        }

        /// <summary>
        /// The only match is an exact full-name lookup, and with no match the owner is kept as it
        /// was. A match replaces record.Owner with a new merged object, which changes the shared
        /// record in place.
        /// </summary>
        private void EnrichRegisteredOwner(VehicleRecord record)
        {
            if (record?.Owner == null || _peds == null) return;
            PedRecord known = _peds.FindRecordByExactName(record.Owner.FullName);
            if (known == null) return;
            record.Owner = MergeOwnerRecord(record.Owner, known);
        }

        /// <summary>
        /// The known record wins for names, date of birth, gender, licence, permits, warrant reason
        /// and advisory, while the owner's own address is preferred. Flags are OR-ed and counts
        /// take the larger value: known TimesStopped 2 and owner 5 give 5. Properties not listed
        /// here are not copied to the new record.
        /// </summary>
        private static PedRecord MergeOwnerRecord(PedRecord owner, PedRecord known)
        {
            if (owner == null) return known;
            if (known == null) return owner;
            return new PedRecord
            {
                FirstName = Prefer(known.FirstName, owner.FirstName),
                LastName = Prefer(known.LastName, owner.LastName),
                DateOfBirth = known.DateOfBirth ?? owner.DateOfBirth,
                Gender = Prefer(known.Gender, owner.Gender),
                Address = Prefer(owner.Address, known.Address),
                LicenseStatus = known.LicenseStatus != default(DocumentStatus) || owner.LicenseStatus == default(DocumentStatus) ? known.LicenseStatus : owner.LicenseStatus,
                LicenseExpiry = known.LicenseExpiry ?? owner.LicenseExpiry,
                WeaponPermitStatus = known.WeaponPermitStatus != DocumentStatus.None ? known.WeaponPermitStatus : owner.WeaponPermitStatus,
                HuntingPermitStatus = known.HuntingPermitStatus != DocumentStatus.None ? known.HuntingPermitStatus : owner.HuntingPermitStatus,
                FishingPermitStatus = known.FishingPermitStatus != DocumentStatus.None ? known.FishingPermitStatus : owner.FishingPermitStatus,
                IsWanted = known.IsWanted || owner.IsWanted,
                WarrantReason = Prefer(known.WarrantReason, owner.WarrantReason),
                IsOnParole = known.IsOnParole || owner.IsOnParole,
                IsOnProbation = known.IsOnProbation || owner.IsOnProbation,
                TimesStopped = Math.Max(known.TimesStopped, owner.TimesStopped),
                CitationCount = Math.Max(known.CitationCount, owner.CitationCount),
                AdvisoryText = Prefer(known.AdvisoryText, owner.AdvisoryText)
            };
        }

        /// <summary>
        /// Prefer("  Smith ", "Jones") gives "Smith". Prefer("  ", "Jones") gives "Jones", and the
        /// fallback is returned untrimmed.
        /// </summary>
        private static string Prefer(string incoming, string fallback)
        {
            return string.IsNullOrWhiteSpace(incoming) ? fallback : incoming.Trim();
        }

        private void PlayLookupOutcomeSound(VehicleRecord r, string plate)
        {
            // The order is: no record gives Denied; stolen or BOLO gives BoloHit; a registration
            // or insurance problem gives Alert; otherwise LookupHit.
            if (r == null) { SoundService.Play(PdSound.Denied); return; }
            // HasBolo counts both the record's own BOLO flag and an active registry BOLO for the
            // plate.
            bool bolo = HasBolo(r);
            if (r.IsStolen || bolo) { SoundService.Play(PdSound.BoloHit); return; }
            // Registration and insurance are both checked, and either one is enough for Alert.
            bool docProblem = IsDocProblem(r.RegistrationStatus) || IsDocProblem(r.InsuranceStatus);
            SoundService.Play(docProblem ? PdSound.Alert : PdSound.LookupHit);
        }
        /// <summary>
        /// Any status other than the enum's default value counts as a problem, whatever the named
        /// value is.
        /// </summary>
        private static bool IsDocProblem(DocumentStatus s) => s != default(DocumentStatus);

        private void ToggleBolo()
        {
            // The plate comes from the current detail view, and the record's plate is used only
            // when no plate was looked up. With no detail shown, the method does nothing.
            string plate = _detailPlate ?? _detailRecord?.LicensePlate;
            if (string.IsNullOrWhiteSpace(plate)) return;
            if (_bolos != null && _bolos.IsActive(plate))
            {
                // The sync layer is told first, while the vehicle can still be resolved, and then
                // the registry entry is removed. The list is then rebuilt, so a plate that was
                // listed only because of its BOLO drops out.
                _boloSync?.Clear(ResolveDetailVehicle(plate), plate);
                _bolos.Clear(plate);
                RefreshPlates();
                Game.DisplayNotification($"~b~pdComp:~s~ BOLO cleared for {plate.Trim().ToUpperInvariant()}.");
                return;
            }
            Vehicle current = ResolveDetailVehicle(plate);
            // A new BOLO always carries the fixed reason shown here. Create may return null, and
            // in that case no sync, refresh or notification happens.
            var bolo = _bolos?.Create(plate, "Fleeing and Evading", current);
            if (bolo != null)
            {
                _boloSync?.Sync(current, bolo);
                RefreshPlates();
                Game.DisplayNotification($"~r~pdComp BOLO:~s~ {bolo.Plate} flagged for {bolo.Reason}.");
            }
        }

        /// <summary>
        /// The cached detail vehicle is tried first, then the registry, then a scan of the world. A
        /// cached or registry vehicle that no longer exists is passed over, and null means no match
        /// was found.
        /// </summary>
        private Vehicle ResolveDetailVehicle(string plate)
        {
            if (_detailVehicle != null && _detailVehicle.Exists()) return _detailVehicle;
            Vehicle v = _vehicles?.FindByPlate(plate);
            if (v != null && v.Exists()) return v;
            // A blank plate stops here, before the world scan, because it could only match
            // vehicles with empty plates.
            if (string.IsNullOrWhiteSpace(plate)) return null;
            foreach (Vehicle wv in Rage.World.GetAllVehicles())
            {
                if (wv == null || !wv.Exists()) continue;
                if (string.Equals(wv.LicensePlate?.Trim(), plate.Trim(), StringComparison.OrdinalIgnoreCase)) return wv;
            }
            return null;
        }

        /// <summary>
        /// Builds the placeholder used when no record exists. Both document statuses are None,
        /// which FormatDoc shows as NONE and ColorForVehicleDoc colours as danger.
        /// </summary>
        private static VehicleRecord BuildPlateOnlyRecord(string plate)
        {
            return new VehicleRecord
            {
                LicensePlate = plate?.Trim(),
                Make = "Unknown",
                Model = "Unknown",
                Color = "Unknown",
                RegistrationStatus = DocumentStatus.None,
                InsuranceStatus = DocumentStatus.None
            };
        }

        /// <summary>
        /// The looked-up plate is preferred over the record's own plate. The CI ALPR flag is only
        /// ever set to true here and never cleared.
        /// </summary>
        private void ApplyLookupMetadata(VehicleRecord record, string plate)
        {
            if (record == null || _vehicles == null) return;
            string lookup = !string.IsNullOrWhiteSpace(plate) ? plate : record.LicensePlate;
            _vehicles.ApplyKnownMetadata(record, lookup);
            if (_vehicles.IsCalloutInterfaceAlpr(lookup))
                record.IsCalloutInterfaceAlpr = true;
        }

        /// <summary>
        /// Checks three sources in turn: the record's own flag, the looked-up plate, and then the
        /// record's plate. The list and grid pass a null record and rely on the plate alone.
        /// </summary>
        private bool IsCalloutInterfaceAlpr(string plate, VehicleRecord record)
        {
            if (record != null && record.IsCalloutInterfaceAlpr) return true;
            if (_vehicles == null) return false;
            if (!string.IsNullOrWhiteSpace(plate) && _vehicles.IsCalloutInterfaceAlpr(plate)) return true;
            return record != null && !string.IsNullOrWhiteSpace(record.LicensePlate)
                && _vehicles.IsCalloutInterfaceAlpr(record.LicensePlate);
        }

        /// <summary>
        /// Tags come in the order BOLO, ALPR, CI. With none, the result is an empty string. A BOLO
        /// plus CI plate gives "BOLO | CI ALPR", or "BOLO + CI" when compact.
        /// </summary>
        private string PlateFlagText(string plate, bool compact)
        {
            bool bolo = _bolos != null && _bolos.IsActive(plate);
            bool ci = IsCalloutInterfaceAlpr(plate, null);
            // The ALPR hit is read from the imported record for the plate, so a plate with no
            // imported record never shows ALPR here.
            bool alpr = IsPdCompAlprHit(_vehicles?.FindRecordByPlate(plate));
            var tags = new List<string>();
            if (bolo) tags.Add("BOLO");
            if (alpr) tags.Add(compact ? "ALPR" : "ALPR HIT");
            if (ci) tags.Add(compact ? "CI" : "CI ALPR");
            return string.Join(compact ? " + " : " | ", tags);
        }

        public void Draw(Graphics g, RectangleF b, PointF cursor)
        {
            // The cursor is kept for OnScroll before the theme dispatch, so wheel routing uses the
            // position of the latest frame.
            _lastCursor = cursor;
            if (OverlayTheme.IsIos)
            {
                if (_mode == Mode.Grid) DrawGrid(g, b, cursor);
                else DrawDetail(g, b, cursor);
                return;
            }
            DrawWin2kVehicleBrowser(g, b, cursor);
        }

        // ------------------------------------------------------------------
        // Win2k (classic) vehicle / plate browser
        // ------------------------------------------------------------------
        private void DrawWin2kVehicleBrowser(Graphics g, RectangleF b, PointF cursor)
        {
            RectangleF menuRect = new RectangleF(b.X, b.Y, b.Width, OverlayTheme.S(20f));
            // The menu bar is only drawn. Its result is not kept, so OnClick never tests it.
            Win2kChrome.DrawMenuBar(g, menuRect, new[] { "File", "Edit", "View", "BOLO", "Help" }, cursor);

            // The label is decided before any drawing, from the current selection. It is painted
            // over the toolbar caption after the panes are drawn.
            string boloLabel = _selectedIndex >= 0 && _bolos != null && _bolos.IsActive(_plates[_selectedIndex])
                ? "Clear BOLO" : "Issue BOLO";

            RectangleF toolbarRect = new RectangleF(b.X, menuRect.Bottom, b.Width, OverlayTheme.S(34f));
            // The toolbar hit list is rebuilt every frame. The BOLO button is enabled only while a
            // row is selected, and Print is always disabled.
            _toolbarHits = Win2kChrome.DrawToolbar(g, toolbarRect, new[]
            {
                ToolbarButton.Of("Find",    ToolbarIcon.Find,    true),
                ToolbarButton.Of("Refresh", ToolbarIcon.Refresh, true),
                ToolbarButton.Sep,
                ToolbarButton.Of("BOLO", ToolbarIcon.BoloFlag, _selectedIndex >= 0),
                ToolbarButton.Sep,
                ToolbarButton.Of("Print", ToolbarIcon.Print, false),
            }, cursor);

            float statusH = OverlayTheme.S(22f);
            RectangleF statusRect = new RectangleF(b.X, b.Bottom - statusH, b.Width, statusH);
            int activeBolos = _bolos?.All.Count() ?? 0;
            // The status bar shows the plate count, correctly pluralised, then the active BOLO
            // count, then the selected plate or a placeholder.
            string selectedPlate = (_selectedIndex >= 0 && _selectedIndex < _plates.Count)
                ? _plates[_selectedIndex] : "(none selected)";
            Win2kChrome.DrawStatusBar(g, statusRect, new[]
            {
                string.Format("{0} plate{1}", _plates.Count, _plates.Count == 1 ? "" : "s"),
                string.Format("Active BOLOs: {0}", activeBolos),
                selectedPlate
            });

            // The content area sits between the toolbar and the status bar, with a margin passed
            // through OverlayTheme.S on each side.
            RectangleF contentArea = new RectangleF(
                b.X + OverlayTheme.S(6f), toolbarRect.Bottom + OverlayTheme.S(6f),
                b.Width - OverlayTheme.S(12f), statusRect.Y - toolbarRect.Bottom - OverlayTheme.S(12f));
            // The list pane rectangle is kept for wheel routing in OnScroll.
            OverlayUI.SplitMasterDetail(contentArea, 0.32f, OverlayTheme.S(220f), OverlayTheme.S(300f), OverlayTheme.S(6f),
                out RectangleF listPane, out RectangleF detailPane);
            _listPaneRect = listPane; _detailPaneRect = detailPane;

            // The list pane is drawn before the detail pane, and each one overwrites its own hit
            // state.
            DrawWin2kListPane(g, listPane, cursor);
            DrawWin2kDetailPane(g, detailPane, cursor);

            // Relabel the BOLO toolbar button to match the selected plate's state.
            if (_selectedIndex >= 0)
            {
                foreach (var t in _toolbarHits)
                {
                    // The caption area is covered with the button face colour, or the hover colour
                    // when the cursor is over it, and the new label is written on top. The cover
                    // starts at the caption x computed from these offsets. If the toolbar places
                    // its caption elsewhere, the old text shows around the cover.
                    if (t.Label == "BOLO" && !string.IsNullOrEmpty(boloLabel))
                    {
                        float iconWH = OverlayTheme.S(16f);
                        float captionX = t.Bounds.X + OverlayTheme.S(6f) + iconWH + OverlayTheme.S(4f);
                        float captionY = OverlayUI.CenterTextY(t.Bounds, boloLabel, OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                        float captionW = t.Bounds.Right - captionX - OverlayTheme.S(6f);
                        RectangleF cover = new RectangleF(captionX - 1f, t.Bounds.Y + 2f, captionW + 2f, t.Bounds.Height - 4f);
                        OverlayUI.FillMasked(g, cover, t.Bounds.Contains(cursor) ? OverlayTheme.ToolbarCoverHover : OverlayTheme.ButtonFace);
                        OverlayUI.DrawTextMasked(g, boloLabel, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                            new PointF(captionX, captionY), OverlayTheme.ChromeText);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one list row per plate, tagged with its index in _plates. The list view and the
        /// row mapping rely on that tag to turn a clicked row back into a plate.
        /// </summary>
        private void DrawWin2kListPane(Graphics g, RectangleF pane, PointF cursor)
        {
            OverlayUI.DrawTextMasked(g, L.Source("Plates"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                new PointF(pane.X + OverlayTheme.S(2f), pane.Y), OverlayTheme.ChromeText);
            float listY = pane.Y + OverlayTheme.S(16f);
            RectangleF listBox = new RectangleF(pane.X, listY, pane.Width, pane.Height - OverlayTheme.S(16f));

            var columns = new Win2kChrome.ListColumn[]
            {
                new Win2kChrome.ListColumn { Header = "Plate", WidthRatio = 0.46f },
                new Win2kChrome.ListColumn { Header = "Flag", WidthRatio = 0.54f, Numeric = true }
            };
            var rows = new List<Win2kChrome.ListRow>(_plates.Count);
            for (int i = 0; i < _plates.Count; i++)
            {
                string plate = _plates[i];
                bool bolo = _bolos != null && _bolos.IsActive(plate);
                bool ci = IsCalloutInterfaceAlpr(plate, null);
                bool alpr = IsPdCompAlprHit(_vehicles?.FindRecordByPlate(plate));
                // BOLO and ALPR hits get the danger accent, CI alone gets the warning accent, and
                // other plates get no bar.
                Color? accentBar = bolo || alpr ? (Color?)OverlayTheme.Danger : ci ? (Color?)OverlayTheme.Warning : null;
                rows.Add(new Win2kChrome.ListRow
                {
                    Cells = new[] { plate, PlateFlagText(plate, false) },
                    AccentColor = accentBar,
                    Tag = i
                });
            }
            // The list view scrolls with _listScroll and highlights _selectedIndex. Its row
            // rectangles and tags are kept for the next OnClick.
            Win2kChrome.ListViewResult res = Win2kChrome.DrawListView(g, listBox, columns, rows,
                _listScroll, cursor, _selectedIndex);
            _listRowHits = res.RowRects;
            // Tags that are not ints become -1, which OnClick replaces with an index worked out
            // from the scroll offset.
            _listRowIndexes = res.RowTags.Select(t => t is int n ? n : -1).ToList();
        }

        private void DrawWin2kDetailPane(Graphics g, RectangleF pane, PointF cursor)
        {
            // The owner button exists only while an owner field is drawn, so its hit is cleared
            // before the draw in case the field is scrolled away or not drawn.
            _ownerRecordHit = RectangleF.Empty;
            OverlayUI.DrawTextMasked(g, L.Source("Vehicle Detail"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                new PointF(pane.X + OverlayTheme.S(2f), pane.Y), OverlayTheme.ChromeText);
            float innerY = pane.Y + OverlayTheme.S(16f);
            RectangleF inner = new RectangleF(pane.X, innerY, pane.Width, pane.Height - OverlayTheme.S(16f));
            RectangleF content = Win2kChrome.DrawSunkenFrame(g, inner, OverlayUI.GetWindowFaceColor());
            // With no record, the status message from the last lookup is centred, or a prompt when
            // no lookup has run. Nothing else is drawn and the scrollbar is skipped.
            if (_detailRecord == null)
            {
                string msg = _detailStatus ?? "Select a plate from the list to view the record.";
                SizeF ms = Graphics.MeasureText(msg, OverlayTheme.FontUI, OverlayTheme.SizeBody);
                OverlayUI.DrawTextMasked(g, msg, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(content.X + (content.Width - ms.Width) / 2f, content.Y + content.Height / 2f - ms.Height / 2f),
                    OverlayTheme.TextMuted);
                return;
            }

            float scrollSb = OverlayTheme.S(16f);
            // The inset leaves room for the scrollbar on the right and a margin on each side.
            RectangleF contentInset = new RectangleF(
                content.X + OverlayTheme.S(8f), content.Y + OverlayTheme.S(8f),
                content.Width - scrollSb - OverlayTheme.S(12f), content.Height - OverlayTheme.S(16f));
            float contentH;
            // Content is drawn under a clip. It returns its full height measured from the
            // unscrolled top, which feeds the scroll state.
            using (OverlayUI.PushClip(contentInset))
            {
                contentH = DrawWin2kDetailContent(g, contentInset, _detailScroll.Offset, cursor);
            }
            // Heights are known only after drawing, so Clamp corrects the offset for the next
            // frame. The current frame was drawn with the old offset.
            _detailScroll.ContentHeight = contentH;
            _detailScroll.ViewHeight = contentInset.Height;
            _detailScroll.Clamp();

            // The docked inspector is a sunken inset/list area, so mask any
            // partial content purely back to that inset area.
            MaskOutsideContent(g, content, contentInset);

            // The scrollbar sits in the strip that the inset left free on the right.
            RectangleF scrollRect = new RectangleF(content.Right - scrollSb - OverlayTheme.S(4f), content.Y + OverlayTheme.S(4f),
                scrollSb, content.Height - OverlayTheme.S(8f));
            Win2kChrome.DrawScrollbar(g, scrollRect, _detailScroll, cursor);

            // Sunken highlight outline around the whole detail area.
            OverlayUI.FillMasked(g, new RectangleF(inner.X, inner.Y, inner.Width, 1f), OverlayTheme.ButtonShadow);
            OverlayUI.FillMasked(g, new RectangleF(inner.X, inner.Y, 1f, inner.Height), OverlayTheme.ButtonShadow);
            OverlayUI.FillMasked(g, new RectangleF(inner.X, inner.Bottom - 1f, inner.Width, 1f), OverlayTheme.ButtonHighlight);
            OverlayUI.FillMasked(g, new RectangleF(inner.Right - 1f, inner.Y, 1f, inner.Height), OverlayTheme.ButtonHighlight);
        }

        /// <summary>
        /// Lays out from content.Y minus the scroll offset and draws each block only if it overlaps
        /// the visible band. For example, with offset 100 and a 54-high header, the header ends 46
        /// above the view and is skipped. The y of the blocks still advances.
        /// </summary>
        private float DrawWin2kDetailContent(Graphics g, RectangleF content, float scrollOff, PointF cursor)
        {
            VehicleRecord r = _detailRecord;
            float y = content.Y - scrollOff;

            float headerH = Win2kVehicleHeaderHeight(content.Width);
            if (y + headerH > content.Y && y < content.Bottom)
            {
                string plate = _detailPlate ?? "—";
                bool stolen = r != null && r.IsStolen; bool bolo = HasBolo(r); bool alpr = IsPdCompAlprHit(r);
                bool ci = IsCalloutInterfaceAlpr(_detailPlate, r);
                string statusText; Color annCol;
                // The badge shows the first that applies: STOLEN, BOLO ACTIVE, ALPR HIT, CI ALPR,
                // then ON FILE.
                if (stolen) { statusText = "STOLEN"; annCol = OverlayTheme.Danger; }
                else if (bolo) { statusText = "BOLO ACTIVE"; annCol = OverlayTheme.Danger; }
                else if (alpr) { statusText = "ALPR HIT"; annCol = OverlayTheme.Danger; }
                else if (ci) { statusText = "CI ALPR"; annCol = OverlayTheme.Warning; }
                else { statusText = "ON FILE"; annCol = OverlayTheme.Success; }
                SizeF annS = Graphics.MeasureText(statusText, OverlayTheme.FontTitle, OverlayTheme.SizeSmall);
                float annW = annS.Width + OverlayTheme.S(20f);

                // Status badge sits beside the plate when wide enough, otherwise below it.
                bool headerInline = content.Width >= OverlayTheme.S(300f);
                // Inline, the badge is right-aligned 12 below the header top. Stacked, it sits at
                // the left 44 down. Win2kVehicleHeaderHeight uses the same 300 threshold to make
                // the header taller when stacked.
                RectangleF annR = new RectangleF(headerInline ? content.Right - annW : content.X,
                    headerInline ? y + OverlayTheme.S(12f) : y + OverlayTheme.S(44f), annW, OverlayTheme.S(22f));

                OverlayUI.FillMasked(g, annR, annCol);
                OverlayUI.DrawTextMasked(g, statusText, OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                    new PointF(annR.X + (annR.Width - annS.Width) / 2f, OverlayUI.CenterTextY(annR, statusText, OverlayTheme.FontTitle, OverlayTheme.SizeSmall)), Color.White);

                // The plate is truncated to the space left of an inline badge, or to the full
                // width when the badge is stacked below.
                float nameMaxW = headerInline ? annR.X - OverlayTheme.S(8f) : content.Right;
                plate = OverlayUI.TruncateToWidth(plate, "Consolas", OverlayTheme.SizeJumbo, Math.Max(0f, nameMaxW - content.X));
                OverlayUI.DrawTextMasked(g, plate, "Consolas", OverlayTheme.SizeJumbo, new PointF(content.X, y), OverlayTheme.TextPrimary);
            }
            y += headerH;

            float gap = OverlayTheme.S(10f);
            // Narrow panes stack the vehicle box above the documents box. Wider panes place them
            // side by side and advance by the taller of the two.
            bool compactLayout = content.Width < OverlayTheme.S(520f);
            float infoH = VehicleInfoBoxHeight(content.Width);
            float docsH = VehicleDocsBoxHeight(content.Width);
            if (compactLayout)
            {
                RectangleF infoRect = new RectangleF(content.X, y, content.Width, infoH);
                if (infoRect.Bottom > content.Y && infoRect.Y < content.Bottom) DrawVehicleInfoBox(g, infoRect, r);
                y += infoH + gap;
                RectangleF docsRect = new RectangleF(content.X, y, content.Width, docsH);
                if (docsRect.Bottom > content.Y && docsRect.Y < content.Bottom) DrawVehicleDocumentsBox(g, docsRect, r);
                y += docsH + OverlayTheme.S(10f);
            }
            else
            {
                float colW = (content.Width - gap) / 2f;
                RectangleF infoRect = new RectangleF(content.X, y, colW, infoH);
                if (infoRect.Bottom > content.Y && infoRect.Y < content.Bottom) DrawVehicleInfoBox(g, infoRect, r);
                RectangleF docsRect = new RectangleF(content.X + colW + gap, y, colW, docsH);
                if (docsRect.Bottom > content.Y && docsRect.Y < content.Bottom) DrawVehicleDocumentsBox(g, docsRect, r);
                y += Math.Max(infoH, docsH) + OverlayTheme.S(10f);
            }

            // r is never null here because the pane returns early when no record is loaded. The
            // owner box height depends on whether the summary is expanded and an owner exists.
            float ownerH = VehicleOwnerBoxHeight(content.Width, _showOwnerRecord && r.Owner != null);
            RectangleF ownerRect = new RectangleF(content.X, y, content.Width, ownerH);
            if (ownerRect.Bottom > content.Y && ownerRect.Y < content.Bottom) DrawOwnerBox(g, ownerRect, r.Owner, cursor);
            y += ownerH;

            // The returned height is the distance from the unscrolled top to the final y. It is
            // the same whatever the current offset.
            return y - (content.Y - scrollOff);
        }

        // ---- Win2k-local layout sizers (pixel-perfect to draw methods) ----
        private static float Win2kVehicleHeaderHeight(float width) => width < OverlayTheme.S(300f) ? OverlayTheme.S(72f) : OverlayTheme.S(54f);
        /// <summary>
        /// Each sizer reserves a group-box frame plus a number of field rows, and these heights
        /// must track the draw methods or blocks will overlap or leave gaps. Vehicle and documents
        /// each reserve six rows.
        /// </summary>
        private static float VehicleInfoBoxHeight(float width) => OverlayTheme.S(42f) + Win2kFieldHeight(width) * 6f;
        private static float VehicleDocsBoxHeight(float width) => OverlayTheme.S(42f) + Win2kFieldHeight(width) * 6f;
        /// <summary>
        /// Collapsed, the owner box holds Owner and DOB. Expanded, it holds those two plus the six
        /// summary rows, and the extra amount covers the 4 gap and the 20 heading in DrawOwnerBox.
        /// </summary>
        private static float VehicleOwnerBoxHeight(float width, bool expanded)
            => OverlayTheme.S(42f) + Win2kFieldHeight(width) * (expanded ? 8f : 2f) + (expanded ? OverlayTheme.S(24f) : 0f);
        /// <summary>
        /// Below the 170 width, the field draw methods stack the label over the value, and each row
        /// needs more height.
        /// </summary>
        private static float Win2kFieldHeight(float width) => width < OverlayTheme.S(170f) ? OverlayTheme.S(38f) : OverlayTheme.S(24f);

        /// <summary>
        /// Missing text values show as "-". This box draws five fields.
        /// </summary>
        private static void DrawVehicleInfoBox(Graphics g, RectangleF box, VehicleRecord r)
        {
            RectangleF cb = OverlayUI.DrawGroupBox(g, box, "Vehicle");
            float x = cb.X, fy = cb.Y, w = cb.Width;
            DrawWin2kField(g, x, ref fy, w, "Make", r.Make ?? "-", OverlayTheme.TextPrimary);
            DrawWin2kField(g, x, ref fy, w, "Model", r.Model ?? "-", OverlayTheme.TextPrimary);
            DrawWin2kField(g, x, ref fy, w, "Color", r.Color ?? "-", OverlayTheme.TextPrimary);
            DrawWin2kField(g, x, ref fy, w, "Secondary", string.IsNullOrWhiteSpace(r.SecondaryColor) ? "-" : r.SecondaryColor, OverlayTheme.TextPrimary);
            DrawWin2kField(g, x, ref fy, w, "VIN", string.IsNullOrWhiteSpace(r.Vin) ? "-" : r.Vin, OverlayTheme.TextPrimary);
        }

        private void DrawVehicleDocumentsBox(Graphics g, RectangleF box, VehicleRecord r)
        {
            RectangleF cb = OverlayUI.DrawGroupBox(g, box, "Documents");
            float x = cb.X, fy = cb.Y, w = cb.Width;
            // Each document status is coloured by ColorForVehicleDoc, and the text comes from
            // FormatDoc, which adds the expiry when one is set.
            DrawWin2kField(g, x, ref fy, w, "Reg.",
                FormatDoc(r.RegistrationStatus, r.RegistrationExpiry), ColorForVehicleDoc(r.RegistrationStatus));
            DrawWin2kField(g, x, ref fy, w, "Insurance",
                FormatDoc(r.InsuranceStatus, r.InsuranceExpiry), ColorForVehicleDoc(r.InsuranceStatus));
            DrawWin2kField(g, x, ref fy, w, "Stolen?", r.IsStolen ? "YES" : "Clean",
                r.IsStolen ? OverlayTheme.Danger : OverlayTheme.Success);
            DrawWin2kField(g, x, ref fy, w, "BOLO", BoloText(r), HasBolo(r) ? OverlayTheme.Danger : OverlayTheme.Success);
            DrawWin2kField(g, x, ref fy, w, "ALPR", AlprText(r), IsPdCompAlprHit(r) ? OverlayTheme.Danger : OverlayTheme.TextSecondary);
            // CI ALPR is computed twice, once for the text and once for the colour, from the same
            // plate and record.
            DrawWin2kField(g, x, ref fy, w, "CI ALPR", IsCalloutInterfaceAlpr(_detailPlate, r) ? "YES" : "No",
                IsCalloutInterfaceAlpr(_detailPlate, r) ? OverlayTheme.Warning : OverlayTheme.TextSecondary);
        }

        /// <summary>
        /// With no owner, two muted placeholder rows are drawn and no RO button is offered. The
        /// summary appears only when expanded, after the 4 gap and 20 heading counted by
        /// VehicleOwnerBoxHeight.
        /// </summary>
        private void DrawOwnerBox(Graphics g, RectangleF box, PedRecord owner, PointF cursor)
        {
            RectangleF cb = OverlayUI.DrawGroupBox(g, box, "Registered Owner");
            float x = cb.X, fy = cb.Y, w = cb.Width;
            if (owner == null)
            {
                DrawWin2kField(g, x, ref fy, w, "Owner", "Unknown", OverlayTheme.TextMuted);
                DrawWin2kField(g, x, ref fy, w, "DOB", "—", OverlayTheme.TextMuted);
                return;
            }
            DrawWin2kOwnerField(g, x, ref fy, w, "Owner", owner.FullName, cursor);
            DrawWin2kField(g, x, ref fy, w, "DOB", owner.DateOfBirth?.ToString("yyyy-MM-dd") ?? "—", OverlayTheme.TextPrimary);
            if (!_showOwnerRecord) return;
            fy += OverlayTheme.S(4f);
            OverlayUI.DrawTextMasked(g, L.Source("RO SUMMARY"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                new PointF(x, fy), OverlayTheme.AccentBlue);
            fy += OverlayTheme.S(20f);
            foreach (var row in OwnerSummaryRows(owner))
                DrawWin2kField(g, x, ref fy, w, row.label, row.value, row.color);
        }

        /// <summary>Owner field with embedded "RO Record" button, Win2k edition.</summary>
        private void DrawWin2kOwnerField(Graphics g, float x, ref float y, float width, string label, string value, PointF cursor)
        {
            // The value sits in a field shortened to make room for the RO button on the right.
            // Both layouts set _ownerRecordHit and advance y by Win2kFieldHeight, so the sizer and
            // the click target stay consistent.
            label = L.Source(label); value = L.Source(value);
            float gap = OverlayTheme.S(6f);
            float valW = width < OverlayTheme.S(300f) ? OverlayTheme.S(72f) : OverlayTheme.S(96f);
            string btn = _showOwnerRecord ? "Hide RO" : "RO Record";

            if (width < OverlayTheme.S(170f))
            {
                // Compressed stacked labels: narrow panes can't fit
                // a label column and valW-wide value field side by side.
                string lab = OverlayUI.TruncateToWidth(label, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, width));
                OverlayUI.DrawTextMasked(g, lab, OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y), OverlayTheme.TextSecondary);
                // The button is right-aligned and limited to the available width. The value field
                // takes what is left, less the gap.
                RectangleF btnR = new RectangleF(x + Math.Max(0f, width - valW), y + OverlayTheme.S(14f), Math.Min(valW, width), OverlayTheme.S(20f));
                RectangleF fieldR = new RectangleF(x, y + OverlayTheme.S(14f), Math.Max(0f, btnR.X - x - gap), OverlayTheme.S(20f));
                Win2kChrome.DrawSunkenFrame(g, fieldR, OverlayTheme.FieldBg);
                string valStacked = OverlayUI.TruncateToWidth(value ?? string.Empty, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, fieldR.Width - OverlayTheme.S(12f)));
                OverlayUI.DrawTextMasked(g, valStacked, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(fieldR.X + OverlayTheme.S(6f), OverlayUI.CenterTextY(fieldR, valStacked, OverlayTheme.FontUI, OverlayTheme.SizeSmall)), OverlayTheme.TextPrimary);
                OverlayUI.DrawButton(g, btnR, btn, cursor, null, OverlayTheme.SizeSmall);
                _ownerRecordHit = btnR;
                y += Win2kFieldHeight(width);
                return;
            }

            // The label column is 26 percent of the width, held between the two scaled bounds.
            // This is narrower than in DrawWin2kField because the button also needs room.
            float labelW = Math.Min(OverlayTheme.S(72f), Math.Max(OverlayTheme.S(46f), width * 0.26f));
            string lab2 = OverlayUI.TruncateToWidth(label, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, labelW - OverlayTheme.S(4f)));
            OverlayUI.DrawTextMasked(g, lab2, OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y + OverlayTheme.S(4f)), OverlayTheme.TextSecondary);
            RectangleF btnBox = new RectangleF(x + width - valW, y, valW, OverlayTheme.S(20f));
            RectangleF field = new RectangleF(x + labelW, y, Math.Max(0f, width - labelW - valW - gap), OverlayTheme.S(20f));
            Win2kChrome.DrawSunkenFrame(g, field, OverlayTheme.FieldBg);
            string valStr = OverlayUI.TruncateToWidth(value ?? string.Empty, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, field.Width - OverlayTheme.S(12f)));
            OverlayUI.DrawTextMasked(g, valStr, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(field.X + OverlayTheme.S(6f), OverlayUI.CenterTextY(field, valStr, OverlayTheme.FontUI, OverlayTheme.SizeSmall)), OverlayTheme.TextPrimary);
            OverlayUI.DrawButton(g, btnBox, btn, cursor, null, OverlayTheme.SizeSmall);
            _ownerRecordHit = btnBox;
            y += Win2kFieldHeight(width);
        }

        /// <summary>
        /// Label and value are passed through L.Source before measuring. Every path truncates text
        /// to its field, so long values never spill over.
        /// </summary>
        private static void DrawWin2kField(Graphics g, float x, ref float y, float width, string label, string value, Color valueColor)
        {
            label = L.Source(label);
            value = L.Source(value);
            if (width < OverlayTheme.S(170f))
            {
                // Stacked label-over-value layout for narrow panes.
                string lab = OverlayUI.TruncateToWidth(label, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, width));
                OverlayUI.DrawTextMasked(g, lab, OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y), OverlayTheme.TextSecondary);
                RectangleF field = new RectangleF(x, y + OverlayTheme.S(14f), Math.Max(0f, width), OverlayTheme.S(20f));
                Win2kChrome.DrawSunkenFrame(g, field, OverlayTheme.FieldBg);
                string val = OverlayUI.TruncateToWidth(value ?? string.Empty, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, field.Width - OverlayTheme.S(12f)));
                OverlayUI.DrawTextMasked(g, val, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(field.X + OverlayTheme.S(6f), OverlayUI.CenterTextY(field, val, OverlayTheme.FontUI, OverlayTheme.SizeSmall)), valueColor);
                y += Win2kFieldHeight(width);
                return;
            }
            // The label column is 36 percent of the width, held between the two scaled bounds. The
            // value field takes the rest of the width.
            float labelW = Math.Min(OverlayTheme.S(72f), Math.Max(OverlayTheme.S(46f), width * 0.36f));
            string lbl = OverlayUI.TruncateToWidth(label, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, labelW - OverlayTheme.S(4f)));
            OverlayUI.DrawTextMasked(g, lbl, OverlayTheme.FontUI, OverlayTheme.SizeSmall, new PointF(x, y + OverlayTheme.S(4f)), OverlayTheme.TextSecondary);
            RectangleF field2 = new RectangleF(x + labelW, y, Math.Max(0f, width - labelW), OverlayTheme.S(20f));
            Win2kChrome.DrawSunkenFrame(g, field2, OverlayTheme.FieldBg);
            string valStr = OverlayUI.TruncateToWidth(value ?? string.Empty, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, field2.Width - OverlayTheme.S(12f)));
            OverlayUI.DrawTextMasked(g, valStr, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(field2.X + OverlayTheme.S(6f), OverlayUI.CenterTextY(field2, valStr, OverlayTheme.FontUI, OverlayTheme.SizeSmall)), valueColor);
            y += Win2kFieldHeight(width);
        }

        /// <summary>
        /// Returns six rows, which is the count VehicleOwnerBoxHeight adds when expanded. A null
        /// owner gives an empty array.
        /// </summary>
        private static (string label, string value, Color color)[] OwnerSummaryRows(PedRecord owner)
        {
            if (owner == null) return new (string, string, Color)[0];
            string warrantReason = WarrantReasonResolver.ForPedRecord(owner);
            // A wanted owner with no resolved reason shows Active. A reason or advisory longer
            // than 38 characters is truncated.
            string warrant = owner.IsWanted ? (string.IsNullOrWhiteSpace(warrantReason) ? "Active" : OverlayUI.Truncate(warrantReason, 38)) : "Clear";
            string adv = string.IsNullOrWhiteSpace(owner.AdvisoryText) ? "None" : OverlayUI.Truncate(owner.AdvisoryText, 38);
            return new (string, string, Color)[]
            {
                ("Age", FormatOwnerAge(owner), OverlayTheme.TextPrimary),
                ("License", FormatDoc(owner.LicenseStatus, owner.LicenseExpiry), ColorForOwnerLicense(owner.LicenseStatus)),
                ("Warrants", warrant, owner.IsWanted ? OverlayTheme.Danger : OverlayTheme.Success),
                ("Parole", owner.IsOnParole ? "Active" : "None", owner.IsOnParole ? OverlayTheme.Warning : OverlayTheme.TextPrimary),
                ("Probation", owner.IsOnProbation ? "Active" : "None", owner.IsOnProbation ? OverlayTheme.Warning : OverlayTheme.TextPrimary),
                ("Advisory", adv, string.IsNullOrWhiteSpace(owner.AdvisoryText) ? OverlayTheme.TextMuted : OverlayTheme.Warning)
            };
        }

        /// <summary>
        /// Age is the year difference, less one when this year's birthday is still ahead. It is
        /// based on the UTC date. A result outside 0 to 129, such as one from a future birth date,
        /// shows Unknown.
        /// </summary>
        private static string FormatOwnerAge(PedRecord owner)
        {
            if (owner == null || owner.DateOfBirth == null) return "Unknown";
            DateTime now = DateTime.UtcNow.Date;
            DateTime d = owner.DateOfBirth.Value.Date;
            int age = now.Year - d.Year;
            if (d > now.AddYears(-age)) age--;
            return age >= 0 && age < 130 ? age.ToString() : "Unknown";
        }

        /// <summary>
        /// A licence status of None is coloured as danger, the same as suspended or revoked. Values
        /// not listed get the muted colour.
        /// </summary>
        private static Color ColorForOwnerLicense(DocumentStatus s)
        {
            switch (s)
            {
                case DocumentStatus.Valid: return OverlayTheme.Success;
                case DocumentStatus.Expired: return OverlayTheme.Warning;
                case DocumentStatus.Suspended:
                case DocumentStatus.Revoked:
                case DocumentStatus.None:
                    return OverlayTheme.Danger;
                default: return OverlayTheme.TextMuted;
            }
        }

        /// <summary>
        /// Fills the four bands between the outer rectangle and the inner one with the window face
        /// colour. This hides anything drawn past the inset. A side with no gap is skipped.
        /// </summary>
        private static void MaskOutsideContent(Graphics g, RectangleF inner, RectangleF content)
        {
            Color maskColor = OverlayUI.GetWindowFaceColor();
            float top = Math.Max(0f, content.Y - inner.Y);
            float bottom = Math.Max(0f, inner.Bottom - content.Bottom);
            float left = Math.Max(0f, content.X - inner.X);
            float right = Math.Max(0f, inner.Right - content.Right);
            if (top > 0f) OverlayUI.FillMasked(g, new RectangleF(inner.X, inner.Y, inner.Width, top), maskColor);
            if (bottom > 0f) OverlayUI.FillMasked(g, new RectangleF(inner.X, content.Bottom, inner.Width, bottom), maskColor);
            if (left > 0f) OverlayUI.FillMasked(g, new RectangleF(inner.X, content.Y, left, content.Height), maskColor);
            if (right > 0f) OverlayUI.FillMasked(g, new RectangleF(content.Right, content.Y, right, content.Height), maskColor);
        }

        /// <summary>
        /// The header subtitle counts the plates on file. A click anywhere in the search bar opens
        /// the typed lookup in OnClick.
        /// </summary>
        private void DrawGrid(Graphics g, RectangleF b, PointF cursor)
        {
            RectangleF header = OverlayUI.DrawPageHeader(g, b, "Vehicles",
                $"{_plates.Count} plate{(_plates.Count == 1 ? "" : "s")} on file");

            float pad = OverlayTheme.S(16f);
            float searchH = OverlayTheme.IsIos ? OverlayTheme.S(60f) : OverlayTheme.S(44f);
            RectangleF searchRect = new RectangleF(header.X + pad, header.Y + pad, header.Width - pad * 2f, searchH);
            OverlayUI.DrawSearchBar(g, searchRect, cursor,
                OverlayTheme.IsIos ? "Search by plate" : "MANUAL PLATE SEARCH",
                "click to type");
            _searchHit = searchRect;

            float listY = searchRect.Bottom + pad;
            // An empty list shows a hint instead of cards, and scroll state and card hits are not
            // touched.
            if (_plates.Count == 0)
            {
                DrawEmptyState(g, new RectangleF(header.X + pad, listY, header.Width - pad * 2f, header.Bottom - listY - pad),
                    "No Plates On File", "Run a plate manually or pull over a vehicle to tag its plate.");
                return;
            }

            int columns = OverlayTheme.IsIos ? 4 : 5;
            float gap = OverlayTheme.S(12f);
            float cardW = (header.Width - pad * 2f - (columns - 1) * gap) / columns;
            float cardH = OverlayTheme.IsIos ? OverlayTheme.S(96f) : OverlayTheme.S(74f);
            // The row count is rounded up. For example, 11 plates in 4 columns give (11 + 3) / 4 =
            // 3 rows.
            int rowCount = (_plates.Count + columns - 1) / columns;
            RectangleF list = new RectangleF(header.X + pad, listY, header.Width - pad * 2f,
                Math.Max(0f, header.Bottom - listY - pad));

            // The content height has no trailing gap after the last row. LineHeight is one card
            // row plus its gap.
            _listScroll.ContentHeight = rowCount * (cardH + gap) - gap;
            _listScroll.ViewHeight = list.Height;
            _listScroll.LineHeight = cardH + gap;
            _listScroll.Clamp();

            // All hits are cleared first, so cards skipped below cannot be clicked through
            // rectangles from an earlier frame.
            for (int i = 0; i < _cardHits.Length; i++) _cardHits[i] = RectangleF.Empty;

            for (int i = 0; i < _plates.Count; i++)
            {
                int row = i / columns, col = i % columns;
                RectangleF r = new RectangleF(
                    header.X + pad + col * (cardW + gap),
                    listY + (row * (cardH + gap)) - _listScroll.Offset,
                    cardW, cardH);
                // Only cards that fit wholly inside the list area are drawn and made clickable. A
                // partly visible card is left out.
                if (r.Y < list.Y || r.Bottom > list.Bottom) continue;
                _cardHits[i] = r;
                DrawPlateCard(g, r, _plates[i], cursor,
                    _bolos != null && _bolos.IsActive(_plates[i]),
                    IsCalloutInterfaceAlpr(_plates[i], null),
                    IsPdCompAlprHit(_vehicles?.FindRecordByPlate(_plates[i])));
            }
            if (OverlayTheme.IsIos)
                DrawIosScrollbar(g, new RectangleF(header.Right - OverlayTheme.S(6f), list.Y, OverlayTheme.S(3f), list.Height), _listScroll);
        }

        private static void DrawEmptyState(Graphics g, RectangleF r, string title, string subtitle)
        {
            float middleY = r.Y + r.Height / 2f - OverlayTheme.S(20f);
            SizeF t = Graphics.MeasureText(title, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading);
            OverlayUI.DrawTextMasked(g, title, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading,
                new PointF(r.X + (r.Width - t.Width) / 2f, middleY), OverlayTheme.TextSecondary);
            SizeF s = Graphics.MeasureText(subtitle, OverlayTheme.FontUI, OverlayTheme.SizeBody);
            OverlayUI.DrawTextMasked(g, subtitle, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                new PointF(r.X + (r.Width - s.Width) / 2f, middleY + OverlayTheme.S(28f)), OverlayTheme.TextMuted);
        }

        /// <summary>
        /// For example, with view 400, content 1000 and a 400 track, the ratio is 0.4 and the thumb
        /// is 160 high, leaving a travel of 240. With offset 300 of the 600 maximum, the thumb top
        /// is at track.Y + 120. The thumb never gets shorter than the scaled minimum.
        /// </summary>
        private static void DrawIosScrollbar(Graphics g, RectangleF track, ScrollState scroll)
        {
            if (scroll == null || scroll.ContentHeight <= scroll.ViewHeight || track.Height <= 0f) return;
            float ratio = scroll.ViewHeight / Math.Max(scroll.ViewHeight, scroll.ContentHeight);
            float thumbH = Math.Max(OverlayTheme.S(28f), track.Height * ratio);
            float travel = Math.Max(0f, track.Height - thumbH);
            // maxOff is held at 1 or more so the division cannot be by zero.
            float maxOff = Math.Max(1f, scroll.ContentHeight - scroll.ViewHeight);
            float thumbY = track.Y + travel * (scroll.Offset / maxOff);
            OverlayUI.FillRoundedRect(g, new RectangleF(track.X, thumbY, track.Width, thumbH),
                OverlayTheme.ScrollbarThumb, track.Width / 2f);
        }

        private static void DrawPlateCard(Graphics g, RectangleF r, string plate, PointF cursor, bool bolo, bool calloutInterfaceAlpr, bool pdCompAlpr)
        {
            bool hover = r.Contains(cursor);
            // The accent shows the first that applies: BOLO or ALPR hit in danger, CI ALPR in
            // warning, otherwise the blue accent.
            Color accent = bolo ? OverlayTheme.Danger
                : pdCompAlpr ? OverlayTheme.Danger
                : calloutInterfaceAlpr ? OverlayTheme.Warning
                : OverlayTheme.AccentBlue;

            if (OverlayTheme.IsIos)
            {
                Color bg = hover ? OverlayTheme.CardBgHover : OverlayTheme.IosCard;
                OverlayUI.DrawIosCard(g, r, bg, OverlayTheme.CornerCard);
                OverlayUI.FillRoundedRect(g, new RectangleF(r.X + OverlayTheme.S(10f), r.Y + OverlayTheme.S(10f),
                    r.Width - OverlayTheme.S(20f), OverlayTheme.S(4f)), accent, OverlayTheme.S(2f));

                SizeF plateSize = Graphics.MeasureText(plate, "Consolas", OverlayTheme.SizeHeading);
                OverlayUI.DrawTextMasked(g, plate, "Consolas", OverlayTheme.SizeHeading,
                    new PointF(r.X + (r.Width - plateSize.Width) / 2f, r.Y + (r.Height - plateSize.Height) / 2f + OverlayTheme.S(4f)), OverlayTheme.TextPrimary);
                if (bolo || calloutInterfaceAlpr || pdCompAlpr)
                {
                    string flagText = PlateCardFlagText(bolo, calloutInterfaceAlpr, pdCompAlpr, true);
                    SizeF sb = Graphics.MeasureText(flagText, OverlayTheme.FontTitle, OverlayTheme.SizeSmall);
                    float bw = sb.Width + OverlayTheme.S(16f);
                    RectangleF badge = new RectangleF(r.Right - bw - OverlayTheme.S(10f),
                        r.Bottom - OverlayTheme.S(22f), bw, OverlayTheme.S(16f));
                    // The badge colour follows the same priority as the accent bar, using the iOS
                    // system colours.
                    Color bc = bolo || pdCompAlpr ? OverlayTheme.IosSystemRed
                        : (calloutInterfaceAlpr ? OverlayTheme.IosSystemOrange : OverlayTheme.IosSystemBlue);
                    OverlayUI.FillRoundedRect(g, badge, bc, badge.Height / 2f);
                    OverlayUI.DrawTextMasked(g, flagText, OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                        new PointF(badge.X + (badge.Width - sb.Width) / 2f, OverlayUI.CenterTextY(badge, flagText, OverlayTheme.FontTitle, OverlayTheme.SizeSmall)), Color.White);
                }
                return;
            }

            // The Win2k card draws the flags as coloured text at the bottom left instead of as a
            // pill badge.
            OverlayUI.DrawSunkenBevel(g, r, hover ? OverlayTheme.FieldBgHover : OverlayTheme.FieldBg);
            OverlayUI.FillMasked(g, new RectangleF(r.X + 1f, r.Y + 1f, r.Width - 2f, OverlayTheme.S(3f)), accent);
            SizeF s2 = Graphics.MeasureText(plate, "Consolas", OverlayTheme.SizeHeading);
            OverlayUI.DrawTextMasked(g, plate, "Consolas", OverlayTheme.SizeHeading,
                new PointF(r.X + (r.Width - s2.Width) / 2f, r.Y + (r.Height - s2.Height) / 2f), OverlayTheme.TextPrimary);
            if (bolo || calloutInterfaceAlpr || pdCompAlpr)
            {
                string flagText2 = PlateCardFlagText(bolo, calloutInterfaceAlpr, pdCompAlpr, true);
                OverlayUI.DrawTextMasked(g, flagText2, OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                    new PointF(r.X + OverlayTheme.S(6f), r.Bottom - OverlayTheme.SizeSmall - OverlayTheme.S(4f)),
                    bolo || pdCompAlpr ? OverlayTheme.Danger : OverlayTheme.Warning);
            }
        }

        /// <summary>
        /// Uses the same tag order as PlateFlagText, but takes flags already computed by the
        /// caller. Both card paths ask for the compact form.
        /// </summary>
        private static string PlateCardFlagText(bool bolo, bool calloutInterfaceAlpr, bool pdCompAlpr, bool compact)
        {
            var tags = new List<string>();
            if (bolo) tags.Add("BOLO");
            if (pdCompAlpr) tags.Add(compact ? "ALPR" : "ALPR HIT");
            if (calloutInterfaceAlpr) tags.Add(compact ? "CI" : "CI ALPR");
            return string.Join(compact ? " + " : " | ", tags);
        }

        private void DrawDetail(Graphics g, RectangleF b, PointF cursor)
        {
            if (OverlayTheme.IsIos) DrawDetailIos(g, b, cursor);
            else DrawDetailWin2k(g, b, cursor);
        }

        /// <summary>
        /// The subtitle shows the first that applies: stolen, BOLO, ALPR hit, CI ALPR, then plain
        /// vehicle file.
        /// </summary>
        private void DrawDetailWin2k(Graphics g, RectangleF b, PointF cursor)
        {
            _ownerRecordHit = RectangleF.Empty;
            string plate = _detailPlate ?? "UNKNOWN";
            RectangleF header = OverlayUI.DrawPageHeader(g, b, plate,
                _detailRecord != null && _detailRecord.IsStolen ? "STOLEN" : HasBolo(_detailRecord) ? "BOLO ACTIVE" : IsPdCompAlprHit(_detailRecord) ? "ALPR HIT" : IsCalloutInterfaceAlpr(_detailPlate, _detailRecord) ? "Callout Interface ALPR" : "Vehicle file");
            RectangleF back = new RectangleF(header.X + OverlayTheme.S(8f), header.Y + OverlayTheme.S(2f), OverlayTheme.S(96f), OverlayTheme.S(28f));
            OverlayUI.DrawButton(g, back, "< Back", cursor, null, null);
            _backHit = back;

            // BOLO toggle
            bool hasBolo = _bolos != null && _bolos.IsActive(_detailPlate);
            // The BOLO button is right-aligned in the header. Its label and colour follow the
            // registry state for _detailPlate.
            _boloHit = new RectangleF(header.Right - OverlayTheme.S(168f), header.Y + OverlayTheme.S(2f),
                OverlayTheme.S(160f), OverlayTheme.S(28f));
            OverlayUI.DrawButton(g, _boloHit, hasBolo ? "CLEAR BOLO" : "ISSUE BOLO", cursor,
                hasBolo ? OverlayTheme.Warning : OverlayTheme.Danger, null);

            float y = back.Bottom + OverlayTheme.S(12f);
            float pad = OverlayTheme.S(12f);

            // With no record, only the status text is drawn below the buttons.
            if (_detailRecord == null)
            {
                OverlayUI.DrawTextMasked(g, _detailStatus ?? "No record.", OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(header.X + pad, y + OverlayTheme.S(16f)), OverlayTheme.TextMuted);
                return;
            }

            VehicleRecord r = _detailRecord;
            // Three pads, at the left, middle and right, are taken from the width before it is
            // split into two equal columns.
            float colW = (header.Width - pad * 3f) / 2f;
            RectangleF infoBox = new RectangleF(header.X + pad, y, colW, header.Bottom - y - pad);
            RectangleF docsBox = new RectangleF(infoBox.Right + pad, y, colW, header.Bottom - y - pad);

            RectangleF infoRect = OverlayUI.DrawGroupBox(g, infoBox, "Vehicle");
            RectangleF docsRect = OverlayUI.DrawGroupBox(g, docsBox, "Documents & Status");
            OverlayUI.DrawTable(g, infoRect, infoRect.Y, null, new (string, string, Color?)[]
            {
                ("Make", r.Make, null),
                ("Model", r.Model, null),
                ("Color", r.Color, null),
                ("Secondary", string.IsNullOrWhiteSpace(r.SecondaryColor) ? "—" : r.SecondaryColor, null),
                ("VIN", string.IsNullOrWhiteSpace(r.Vin) ? "—" : r.Vin, null),
                ("Owner", r.Owner?.FullName ?? "Unknown", null)
            }, 0.38f);
            OverlayUI.DrawTable(g, docsRect, docsRect.Y, null, new (string, string, Color?)[]
            {
                ("Registration", FormatDoc(r.RegistrationStatus, r.RegistrationExpiry), ColorForVehicleDoc(r.RegistrationStatus)),
                ("Insurance", FormatDoc(r.InsuranceStatus, r.InsuranceExpiry), ColorForVehicleDoc(r.InsuranceStatus)),
                ("Stolen?", r.IsStolen ? "STOLEN" : "Clean", r.IsStolen ? OverlayTheme.Danger : OverlayTheme.Success),
                ("BOLO", BoloText(r), HasBolo(r) ? OverlayTheme.Danger : OverlayTheme.Success),
                ("ALPR", AlprText(r), IsPdCompAlprHit(r) ? OverlayTheme.Danger : OverlayTheme.TextSecondary),
                ("CI ALPR", IsCalloutInterfaceAlpr(_detailPlate, r) ? "YES" : "No",
                    IsCalloutInterfaceAlpr(_detailPlate, r) ? OverlayTheme.Warning : OverlayTheme.TextSecondary)
            }, 0.38f);
        }

        /// <summary>
        /// Everything but the back button is placed from viewport.Y minus the scroll offset. The
        /// back button has a fixed hit area and is drawn last, after masking, so scrolled content
        /// never covers it.
        /// </summary>
        private void DrawDetailIos(Graphics g, RectangleF b, PointF cursor)
        {
            _ownerRecordHit = RectangleF.Empty;
            RectangleF back = new RectangleF(b.X, b.Y, OverlayTheme.S(120f), OverlayTheme.S(32f));
            _backHit = back;

            RectangleF viewport = new RectangleF(b.X, back.Bottom + OverlayTheme.S(6f), b.Width, Math.Max(0f, b.Bottom - back.Bottom - OverlayTheme.S(6f)));
            string plate = _detailPlate ?? "UNKNOWN";

            float y = viewport.Y - _detailScroll.Offset;
            RectangleF plateCard = new RectangleF(b.X, y, b.Width, OverlayTheme.S(120f));
            bool hasBolo = _bolos != null && _bolos.IsActive(_detailPlate);
            bool stolen = _detailRecord != null && _detailRecord.IsStolen;
            bool alprHit = IsPdCompAlprHit(_detailRecord);
            bool calloutInterfaceAlpr = IsCalloutInterfaceAlpr(_detailPlate, _detailRecord);
            // The status tag shows the first that applies: STOLEN, BOLO, ALPR HIT, CI ALPR, then
            // ON FILE.
            string status = stolen ? "STOLEN" : HasBolo(_detailRecord) ? "BOLO" : alprHit ? "ALPR HIT" : calloutInterfaceAlpr ? "CI ALPR" : "ON FILE";
            // Each block is drawn only when it overlaps the viewport vertically, and
            // MaskOutsideViewport later hides the parts that stick out.
            if (IntersectsVertically(plateCard, viewport))
            {
                OverlayUI.DrawIosCard(g, plateCard, OverlayTheme.IosCard, OverlayTheme.CornerCard);
                SizeF ps = Graphics.MeasureText(plate, "Consolas", OverlayTheme.SizeJumbo);
                OverlayUI.DrawTextMasked(g, plate, "Consolas", OverlayTheme.SizeJumbo,
                    new PointF(plateCard.X + OverlayTheme.S(24f), plateCard.Y + (plateCard.Height - ps.Height) / 2f), OverlayTheme.TextPrimary);
                Color tagCol = stolen ? OverlayTheme.IosSystemRed : HasBolo(_detailRecord) ? OverlayTheme.IosSystemRed
                    : (alprHit ? OverlayTheme.IosSystemRed : calloutInterfaceAlpr ? OverlayTheme.IosSystemOrange : OverlayTheme.IosSystemGreen);
                SizeF tagSize = Graphics.MeasureText(status, OverlayTheme.FontTitle, OverlayTheme.SizeBody);
                float tagW = tagSize.Width + OverlayTheme.S(28f);
                RectangleF tag = new RectangleF(plateCard.Right - tagW - OverlayTheme.S(20f), plateCard.Y + (plateCard.Height - OverlayTheme.S(32f)) / 2f, tagW, OverlayTheme.S(32f));
                OverlayUI.FillRoundedRect(g, tag, tagCol, tag.Height / 2f);
                OverlayUI.DrawTextMasked(g, status, OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                    new PointF(tag.X + (tag.Width - tagSize.Width) / 2f, OverlayUI.CenterTextY(tag, status, OverlayTheme.FontTitle, OverlayTheme.SizeBody)), Color.White);
            }

            float toggleY = y + plateCard.Height + OverlayTheme.S(12f);
            RectangleF toggle = new RectangleF(b.Right - OverlayTheme.S(200f), toggleY, OverlayTheme.S(200f), OverlayTheme.S(40f));
            // The BOLO hit is Empty while the toggle is scrolled out of view, so a hidden button
            // takes no clicks.
            _boloHit = IntersectsVertically(toggle, viewport)
                ? toggle
                : RectangleF.Empty;
            if (IntersectsVertically(toggle, viewport))
                OverlayUI.DrawButton(g, toggle, hasBolo ? "Clear BOLO" : "Issue BOLO", cursor,
                    hasBolo ? OverlayTheme.IosSystemOrange : OverlayTheme.IosSystemRed, null);

            if (_detailRecord == null)
            {
                PointF errPt = new PointF(b.X, toggleY + OverlayTheme.S(16f));
                if (errPt.Y >= viewport.Y && errPt.Y <= viewport.Bottom)
                    OverlayUI.DrawTextMasked(g, _detailStatus ?? "No record.", OverlayTheme.FontUI, OverlayTheme.SizeBody, errPt, OverlayTheme.TextMuted);
                // Adding the offset back turns the scrolled bottom into a fixed content height.
                // With offset 30, toggleY is 30 higher, and adding 30 gives the same height.
                _detailScroll.ContentHeight = Math.Max(0f, toggleY + OverlayTheme.S(56f) - viewport.Y + _detailScroll.Offset);
                _detailScroll.ViewHeight = viewport.Height;
                _detailScroll.Clamp();
                DrawIosScrollbar(g, new RectangleF(b.Right - OverlayTheme.S(6f), viewport.Y, OverlayTheme.S(3f), viewport.Height), _detailScroll);
                MaskOutsideViewport(g, b, viewport);
                OverlayUI.DrawBackButton(g, back, cursor);
                return;
            }

            VehicleRecord r = _detailRecord;
            float gap = OverlayTheme.S(14f);
            // The tables start 56 below the top of the toggle, which leaves room for the 40-high
            // button.
            y = toggleY + OverlayTheme.S(56f);
            float colW = (b.Width - gap) / 2f;
            RectangleF infoBox = new RectangleF(b.X, y, colW, b.Bottom - y);
            RectangleF docsBox = new RectangleF(b.X + colW + gap, y, colW, b.Bottom - y);

            var infoRows = new (string, string, Color?)[]
            {
                ("Make", r.Make, null),
                ("Model", r.Model, null),
                ("Color", r.Color, null),
                ("Secondary", string.IsNullOrWhiteSpace(r.SecondaryColor) ? "—" : r.SecondaryColor, null),
                ("VIN", string.IsNullOrWhiteSpace(r.Vin) ? "—" : r.Vin, null),
                ("Owner", r.Owner?.FullName ?? "Unknown", null)
            };
            var docsRows = new (string, string, Color?)[]
            {
                ("Registration", FormatDoc(r.RegistrationStatus, r.RegistrationExpiry), ColorForVehicleDoc(r.RegistrationStatus)),
                ("Insurance", FormatDoc(r.InsuranceStatus, r.InsuranceExpiry), ColorForVehicleDoc(r.InsuranceStatus)),
                ("Stolen?", r.IsStolen ? "STOLEN" : "Clean", r.IsStolen ? OverlayTheme.Danger : OverlayTheme.Success),
                ("BOLO", BoloText(r), HasBolo(r) ? OverlayTheme.Danger : OverlayTheme.Success),
                ("ALPR", AlprText(r), IsPdCompAlprHit(r) ? OverlayTheme.IosSystemRed : OverlayTheme.TextSecondary),
                ("CI ALPR", IsCalloutInterfaceAlpr(_detailPlate, r) ? "YES" : "No",
                    IsCalloutInterfaceAlpr(_detailPlate, r) ? OverlayTheme.IosSystemOrange : OverlayTheme.TextSecondary)
            };

            // This height must match what DrawTable uses. A six-row titled table is S(22) + 6 ×
            // S(36) + S(14).
            float infoTableH = IosTableHeight(infoRows.Length, true);
            float docsTableH = IosTableHeight(docsRows.Length, true);

            if (IntersectsVertically(new RectangleF(infoBox.X, y, infoBox.Width, infoTableH), viewport))
                OverlayUI.DrawTable(g, infoBox, y, "Vehicle", infoRows, 0.38f);
            if (IntersectsVertically(new RectangleF(docsBox.X, y, docsBox.Width, docsTableH), viewport))
                OverlayUI.DrawTable(g, docsBox, y, "Documents", docsRows, 0.38f);

            // The owner button and the summary go under the vehicle table, in the left column
            // only.
            float summaryY = y + infoTableH;

            if (r.Owner != null)
            {
                RectangleF ownerBtn = new RectangleF(infoBox.X, summaryY, Math.Min(infoBox.Width, OverlayTheme.S(168f)), OverlayTheme.S(34f));
                if (IntersectsVertically(ownerBtn, viewport))
                {
                    OverlayUI.DrawButton(g, ownerBtn, _showOwnerRecord ? "Hide RO" : "RO Record", cursor, OverlayTheme.IosSystemBlue, null);
                    // The owner hit is set only while the button is in view. Otherwise it stays
                    // Empty from the start of the draw.
                    _ownerRecordHit = ownerBtn;
                }
                summaryY = ownerBtn.Bottom + OverlayTheme.S(10f);
                if (_showOwnerRecord)
                {
                    var summaryRows = OwnerSummaryRows(r.Owner)
                        .Select(row => (row.label, row.value, (Color?)row.color))
                        .ToArray();
                    float summaryTableH = IosTableHeight(summaryRows.Length, true);
                    if (IntersectsVertically(new RectangleF(infoBox.X, summaryY, infoBox.Width, summaryTableH), viewport))
                        OverlayUI.DrawTable(g, infoBox, summaryY, "RO Summary", summaryRows, 0.38f);
                    summaryY += summaryTableH;
                }
            }

            // The scrollable height runs to whichever column ends lower: the left column with its
            // owner summary, or the documents table.
            float contentBottom = Math.Max(summaryY, y + docsTableH);
            _detailScroll.ContentHeight = Math.Max(0f, contentBottom - viewport.Y + _detailScroll.Offset);
            _detailScroll.ViewHeight = viewport.Height;
            // One wheel line is set to one table row.
            _detailScroll.LineHeight = OverlayTheme.S(36f);
            _detailScroll.Clamp();
            DrawIosScrollbar(g, new RectangleF(b.Right - OverlayTheme.S(6f), viewport.Y, OverlayTheme.S(3f), viewport.Height), _detailScroll);
            MaskOutsideViewport(g, b, viewport);
            OverlayUI.DrawBackButton(g, back, cursor);
        }

        /// <summary>
        /// Only the vertical extents are compared. Horizontal overlap is not checked.
        /// </summary>
        private static bool IntersectsVertically(RectangleF rect, RectangleF viewport) => rect.Bottom > viewport.Y && rect.Y < viewport.Bottom;
        /// <summary>
        /// The bands above and below the viewport are painted with the background colour, which
        /// covers content that scrolled past its edges.
        /// </summary>
        private static void MaskOutsideViewport(Graphics g, RectangleF bounds, RectangleF viewport)
        {
            if (viewport.Y > bounds.Y)
                OverlayUI.FillMasked(g, new RectangleF(bounds.X, bounds.Y, bounds.Width, viewport.Y - bounds.Y), OverlayTheme.IosBackground);
            if (viewport.Bottom < bounds.Bottom)
                OverlayUI.FillMasked(g, new RectangleF(bounds.X, viewport.Bottom, bounds.Width, bounds.Bottom - viewport.Bottom), OverlayTheme.IosBackground);
        }
        /// <summary>
        /// An optional title strip, a fixed height per row and bottom padding, matching the row
        /// height used as the scroll line.
        /// </summary>
        private static float IosTableHeight(int rowCount, bool hasTitle) => (hasTitle ? OverlayTheme.S(22f) : 0f) + rowCount * OverlayTheme.S(36f) + OverlayTheme.S(14f);

        /// <summary>
        /// Either the record's own BOLO flag or an active registry BOLO counts. The registry is
        /// checked under the record's plate, or under _detailPlate when the record has none.
        /// </summary>
        private bool HasBolo(VehicleRecord r) => r != null && (r.HasActiveBolos || (_bolos != null && _bolos.IsActive(r.LicensePlate ?? _detailPlate)));
        private static bool IsPdCompAlprHit(VehicleRecord r) => r != null && r.IsPdCompAlprHit;
        private static string AlprText(VehicleRecord r)
        {
            // With no hit, the text is None. Otherwise it is the record's summary as stored.
            if (!IsPdCompAlprHit(r)) return "None";
            return r.AlprHitSummary;
        }
        /// <summary>
        /// A registry BOLO's reason takes priority, then the record's own summary, then a generic
        /// Active BOLO. Each is truncated to 38 characters.
        /// </summary>
        private string BoloText(VehicleRecord r)
        {
            if (r == null) return "None";
            var bolo = _bolos?.Get(r.LicensePlate ?? _detailPlate);
            if (bolo != null) return OverlayUI.Truncate(bolo.Reason, 38);
            return r.HasActiveBolos ? OverlayUI.Truncate(r.BoloSummary ?? "Active BOLO", 38) : "None";
        }

        /// <summary>
        /// Uses the same mapping as ColorForOwnerLicense: None is danger and unlisted values are
        /// muted.
        /// </summary>
        private static Color ColorForVehicleDoc(DocumentStatus s)
        {
            switch (s)
            {
                case DocumentStatus.Valid: return OverlayTheme.Success;
                case DocumentStatus.Expired: return OverlayTheme.Warning;
                case DocumentStatus.Suspended:
                case DocumentStatus.Revoked:
                case DocumentStatus.None:
                    return OverlayTheme.Danger;
                default: return OverlayTheme.TextMuted;
            }
        }

        /// <summary>
        /// None gives NONE and other values give their enum name. An expiry adds an " (exp …)"
        /// suffix in yyyy-MM-dd form, so an expired status with a date reads Expired (exp …).
        /// </summary>
        private static string FormatDoc(DocumentStatus s, DateTime? expiry)
        {
            string baseText = s == DocumentStatus.None ? "NONE" : s.ToString();
            if (expiry != null) return baseText + $" (exp {expiry:yyyy-MM-dd})";
            return baseText;
        }
    }
}
