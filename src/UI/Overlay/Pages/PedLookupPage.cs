/*
 * Drives the ped lookup page of the overlay in two layouts. When OverlayTheme.IsIos is set, it
 * shows a scrolling grid of collected ID cards that opens a single-subject detail view. Otherwise
 * it draws a Win2k-style records browser with a toolbar, a subject list and a detail pane side by
 * side. Each tick the KnownPedRegistry contents are copied into the name-sorted _cards list. A
 * click or a manual search then resolves a Persona to a PedRecord, builds prior history from
 * stored warnings, marks the subject active and plays an outcome sound. Draw saves the hit
 * rectangles, cursor and scroll extents that the next OnClick, OnScroll and drag calls read, so
 * input always acts on the previous frame's layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using LSPD_First_Response.Engine.Scripting.Entities;
using Rage;
using pdComp.Config;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Integration;
using pdComp.Localization;
using pdComp.Storage;
using pdComp.Tracking;
using pdComp.UI.Audio;
using pdComp.UI.Input;
using pdComp.World;

namespace pdComp.UI.Overlay.Pages
{
    /// <summary>
    /// One instance holds the state of both layouts: mode, selection, scroll offsets and the hit
    /// rectangles captured while drawing. These persist between frames and are reset in OnEnter.
    /// Photo slots are reported to MugshotSlots while drawing the grid or iOS detail, and through
    /// GetMugshotSlots for the Win2k pane.
    /// </summary>
    internal class PedLookupPage : IOverlayPage, IOverlayPointerDragPage, IOverlayMugshotPage
    {
        /// <summary>
        /// Loaded once in the constructor. If loading throws, _licenseTemplate stays null and
        /// DrawCard falls back to filling the card with the theme card colour.
        /// </summary>
        private const string LicenseTemplatePath = "Plugins/LSPDFR/pdComp/assets/Driver License.png";

        /// <summary>
        /// Scales the height of the hole cut for a headshot relative to its photo rect. At 1 the
        /// cutout is exactly the photo rect.
        /// </summary>
        private const float MugshotCutoutHeightRatio = 1f;

        /// <summary>
        /// Slack allowed by FullyVisible on every edge. For example, a rect whose top sits 0.4
        /// above the viewport top still counts as fully visible, while one at 0.6 above does not.
        /// </summary>
        private const float VisibilityEpsilon = 0.5f;

        /// <summary>
        /// Only the IsIos drawing and click paths branch on the mode. The Win2k browser shows list
        /// and detail together, although Title still reads _mode in both themes.
        /// </summary>
        private enum Mode { Grid, Detail }

        private readonly KnownPedRegistry _peds;
        private readonly ActiveSubject _active;
        private readonly PedMugshotRegistry _mugshots;
        private readonly MugshotSlots _mugshotSlots;
        private readonly RecordStore _store;
        private readonly PluginConfig _config;
        /// <summary>
        /// May be null; Lookup then keeps the record built from the Persona itself.
        /// </summary>
        private readonly IRecordProvider _records;
        /// <summary>
        /// Not null after construction, because the constructor replaces a null catalog with an
        /// empty list; the same holds for _chargeCatalog.
        /// </summary>
        private readonly IReadOnlyList<CitationLine> _citationCatalog;
        private readonly IReadOnlyList<ArrestCharge> _chargeCatalog;
        /// <summary>
        /// Null when the template file failed to load.
        /// </summary>
        private readonly Rage.Texture _licenseTemplate;
        private Mode _mode;
        /// <summary>
        /// Sorted by FullName and replaced as a whole by RefreshCards, never edited in place, so
        /// index-based state must be remapped whenever it changes.
        /// </summary>
        private List<Persona> _cards = new List<Persona>();
        /// <summary>
        /// Parallel to _cards and reallocated with it. DrawGrid empties every entry each frame and
        /// fills only the cards drawn fully inside the grid, so off-screen cards cannot be clicked.
        /// </summary>
        private RectangleF[] _cardHits = new RectangleF[0];
        /// <summary>
        /// Search bar rect from the last DrawGrid, tested by the IsIos click path.
        /// </summary>
        private RectangleF _searchHit;
        /// <summary>
        /// Shared by both layouts: it scrolls the card grid under IsIos and the subject list pane
        /// in the Win2k browser.
        /// </summary>
        private readonly ScrollState _listScroll = new ScrollState();
        private readonly ScrollState _detailScroll = new ScrollState();
        /// <summary>
        /// Back button rect from the last DrawDetailIos.
        /// </summary>
        private RectangleF _backHit;

        // Windows 2000 detail state
        private Persona _detailPersona;
        /// <summary>
        /// Either built from a Persona, replaced by a live provider record, or found by name alone.
        /// It may be set while _detailPersona is null, in which case no mugshot is shown.
        /// </summary>
        private PedRecord _detailRecord;
        /// <summary>
        /// Rebuilt whenever _detailRecord changes or a warning is added, so the history table
        /// includes warnings written through GiveWarning.
        /// </summary>
        private PriorPedHistory _detailHistory;
        /// <summary>
        /// Message shown in place of a record, such as the no-record text from SearchManually. It
        /// is null whenever a record is loaded.
        /// </summary>
        private string _detailStatus;
        /// <summary>
        /// Filled by DrawWin2kListPane each frame with the rects of the drawn rows. _listRowIndexes
        /// at the same position holds that row's index into _cards, or -1 when its tag was not an
        /// int.
        /// </summary>
        private List<RectangleF> _listRowHits = new List<RectangleF>();
        private List<int> _listRowIndexes = new List<int>();
        /// <summary>
        /// Returned by Win2kChrome.DrawToolbar every frame. OnClick matches clicks against these
        /// labels, so a button label change must also be made in OnClick's switch.
        /// </summary>
        private List<Win2kChrome.ToolbarHit> _toolbarHits = new List<Win2kChrome.ToolbarHit>();
        /// <summary>
        /// Index into _cards, or -1 for no selection. RefreshCards remaps it when the list changes,
        /// and the Win2k list pane uses it to highlight a row.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Pane rects from the last Win2k draw. OnScroll uses _listPaneRect to decide which pane
        /// receives the wheel.
        /// </summary>
        private RectangleF _listPaneRect, _detailPaneRect;
        /// <summary>
        /// Cursor from the last Draw, kept because OnScroll receives only a delta.
        /// </summary>
        private PointF _lastCursor;
        /// <summary>
        /// Empty whenever the toggle row was not drawn fully visible, so Contains fails and a click
        /// cannot hit a hidden row.
        /// </summary>
        private RectangleF _priorMoreHit = RectangleF.Empty;
        /// <summary>
        /// Set only while the iOS header card is fully on screen, and emptied at the start of every
        /// DrawDetailIos.
        /// </summary>
        private RectangleF _giveWarningHit = RectangleF.Empty;
        /// <summary>
        /// When false, BuildPriorRows lists at most three history entries. Lookup and
        /// SearchManually reset it for each new subject.
        /// </summary>
        private bool _priorExpanded;

        public string NavLabel => "PED LOOKUP";
        public string Title => _mode == Mode.Detail ? "PED RECORD" : "PED LOOKUP";

        public PedLookupPage(
            KnownPedRegistry peds,
            ActiveSubject active,
            PedMugshotRegistry mugshots,
            MugshotSlots mugshotSlots,
            RecordStore store,
            PluginConfig config,
            IRecordProvider records,
            IReadOnlyList<CitationLine> citationCatalog,
            IReadOnlyList<ArrestCharge> chargeCatalog)
        {
            _peds = peds;
            _active = active;
            _mugshots = mugshots;
            _mugshotSlots = mugshotSlots;
            _store = store;
            _config = config;
            _records = records;
            // Null catalogs become empty lists so PedHistoryBuilder.Build always receives a list.
            _citationCatalog = citationCatalog ?? new List<CitationLine>();
            _chargeCatalog = chargeCatalog ?? new List<ArrestCharge>();
            // A missing or unreadable template is logged and tolerated, so the page still works
            // without it.
            try
            {
                _licenseTemplate = Rage.Game.CreateTextureFromFile(LicenseTemplatePath);
            }
            catch (Exception ex)
            {
                Rage.Game.LogTrivial("[pdComp] Driver license template load failed: " + ex.Message);
            }
        }

        // ================================================================= Lifecycle

        public void OnEnter()
        {
            // Each entry starts in grid mode with no subject loaded and both scroll offsets at the
            // top. The toggle and warning hit rects are emptied so that a click arriving before
            // the first Draw cannot trigger them.
            _mode = Mode.Grid;
            RefreshCards();
            _detailPersona = null;
            _detailRecord = null;
            _detailHistory = null;
            _detailStatus = null;
            _selectedIndex = -1;
            _listScroll.Offset = _detailScroll.Offset = 0f;
            _priorExpanded = false;
            _priorMoreHit = RectangleF.Empty;
            _giveWarningHit = RectangleF.Empty;
        }

        public void OnLeave()
        {
            // Empties the slot list this page filled through Replace, so headshots placed for this
            // page are not left registered after leaving.
            _mugshotSlots?.Clear();
        }

        public void OnTick()
        {
            // Re-sorts the registry every tick. RefreshCards replaces _cards only when the
            // contents changed, so an unchanged list costs one query and one comparison.
            RefreshCards();
        }

        public void OnScroll(int delta)
        {
            // Under IsIos only one view is shown, so the wheel goes to whichever is visible. In
            // the Win2k layout it goes to the list pane when the last drawn cursor was over it,
            // and to the detail pane otherwise, including over the toolbar or status bar.
            if (OverlayTheme.IsIos)
            {
                if (_mode == Mode.Grid) _listScroll.ScrollLines(delta);
                else _detailScroll.ScrollLines(delta);
                return;
            }
            if (_listPaneRect.Contains(_lastCursor)) _listScroll.ScrollLines(delta);
            else _detailScroll.ScrollLines(delta);
        }

        public bool TryBeginPointerDrag(PointF cursor)
        {
            // Thumb dragging exists only in the Win2k layout. The list thumb is tried first, and
            // the || short-circuit means the detail thumb is not tried once the list accepts.
            if (OverlayTheme.IsIos) return false;
            return _listScroll.TryBeginThumbDrag(cursor) || _detailScroll.TryBeginThumbDrag(cursor);
        }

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
        /// Runs every tick. Lists and hit arrays are replaced only when the sorted collection
        /// differs, which avoids allocating each frame. The selection follows the same persona into
        /// the new list and is dropped if that persona is gone, so _cards is never indexed out of range.
        /// </summary>
        private void RefreshCards()
        {
            List<Persona> list = _peds.AllCollected().OrderBy(p => p.FullName).ToList();
            // The count comparison is cheap and skips SequenceEqual whenever the sizes differ.
            if (list.Count != _cards.Count || !list.SequenceEqual(_cards))
            {
                // The selected persona must be read from the old list before _cards is replaced,
                // because the same index may point at someone else afterwards.
                Persona selected = _selectedIndex >= 0 && _selectedIndex < _cards.Count ? _cards[_selectedIndex] : null;
                _cards = list;
                _cardHits = new RectangleF[_cards.Count];
                // Matches by name, ignoring case, so a persona is tracked across instances. If two
                // entries share a name, FindIndex picks the first in sorted order.
                _selectedIndex = selected != null ? _cards.FindIndex(p => string.Equals(p.FullName, selected.FullName, StringComparison.OrdinalIgnoreCase)) : -1;
            }
        }

        public void OnClick(PointF cursor)
        {
            // The IsIos path handles only the back button, warning button and prior toggle in
            // detail mode, and the search bar and cards in grid mode.
            if (OverlayTheme.IsIos)
            {
                if (_mode == Mode.Detail)
                {
                    // Going back keeps the loaded subject; only the mode changes.
                    if (_backHit.Contains(cursor)) { _mode = Mode.Grid; return; }
                    if (_giveWarningHit.Contains(cursor)) GiveWarning();
                    else if (_priorMoreHit.Contains(cursor)) TogglePriorExpanded();
                    return;
                }

                if (_searchHit.Contains(cursor))
                {
                    // A null or blank answer is ignored; otherwise the trimmed text is searched.
                    string query = TextInputPrompt.Show("Subject name", string.Empty, 64, false);
                    if (!string.IsNullOrWhiteSpace(query)) SearchManually(query.Trim());
                    return;
                }
                // Cards not drawn this frame have an empty hit rect, so only visible cards
                // respond. _cardHits and _cards have the same length because RefreshCards
                // reallocates both together.
                for (int i = 0; i < _cards.Count; i++)
                {
                    if (_cardHits[i].Contains(cursor)) { Lookup(_cards[i]); return; }
                }
                return;
            }

            // The prior-history toggle is tested before the toolbar and list. The return keeps a
            // click on it from also selecting a row.
            if (_priorMoreHit.Contains(cursor)) { TogglePriorExpanded(); return; }

            // Disabled buttons are skipped before bounds are tested, so Print, which is drawn
            // disabled, and Warning without a record or Clear without a selection do nothing.
            foreach (var btn in _toolbarHits)
            {
                if (!btn.Enabled) continue;
                if (!btn.Bounds.Contains(cursor)) continue;
                switch (btn.Label)
                {
                    case "Find":
                        string query = TextInputPrompt.Show("Subject name", string.Empty, 64, false);
                        if (!string.IsNullOrWhiteSpace(query)) SearchManually(query.Trim());
                        return;
                    case "Refresh":
                        // Picks up registry changes, then re-runs the lookup for the
                        // still-selected persona so the live record and history are refreshed.
                        RefreshCards();
                        if (_selectedIndex >= 0 && _selectedIndex < _cards.Count)
                            Lookup(_cards[_selectedIndex]);
                        return;
                    case "Warning":
                        GiveWarning();
                        return;
                    case "Clear":
                        // Clears the selection and the loaded subject, and also the ActiveSubject.
                        // Mode and scroll offsets are left as they are.
                        _selectedIndex = -1;
                        _detailPersona = null;
                        _detailRecord = null;
                        _detailHistory = null;
                        _detailStatus = null;
                        _giveWarningHit = RectangleF.Empty;
                        _active?.Clear();
                        return;
                }
            }

            // Scrollbar clicks are consumed before row hits because the scrollbar may overlap the
            // list area.
            if (_listScroll.HandleScrollbarClick(cursor)) return;
            if (_detailScroll.HandleScrollbarClick(cursor)) return;
            for (int i = 0; i < _listRowHits.Count; i++)
            {
                if (_listRowHits[i].Contains(cursor))
                {
                    // Fallback for rows without an int tag: they are assumed to start at the first
                    // visible line. For example, Offset 72 and LineHeight 24 give firstVisible 3,
                    // so the row hit at i = 2 maps to card 5.
                    int firstVisible = (int)Math.Floor(_listScroll.Offset / _listScroll.LineHeight);
                    int idx = i < _listRowIndexes.Count && _listRowIndexes[i] >= 0
                        ? _listRowIndexes[i]
                        : firstVisible + i;
                    // The index comes from the previous frame's drawing, so it is bounds-checked
                    // against the current list, which RefreshCards may have shrunk since.
                    if (idx >= 0 && idx < _cards.Count)
                    {
                        _selectedIndex = idx;
                        Lookup(_cards[idx]);
                        _detailScroll.Offset = 0f;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Tries four sources in order: the first registry persona matching the name, then a stored
        /// record by name, then the police computer bridge, and finally a no-record message with
        /// the denied sound. Prior-history expansion and detail scroll are reset first, since every
        /// branch shows a different subject.
        /// </summary>
        private void SearchManually(string query)
        {
            _priorExpanded = false;
            _priorMoreHit = RectangleF.Empty;
            _detailScroll.Offset = 0f;
            Persona persona = null;
            // Only the first match is used; any other results from SearchByName are ignored.
            foreach (Persona p in _peds.SearchByName(query))
            {
                persona = p;
                break;
            }
            if (persona == null)
            {
                // A record found by name alone has no Persona, so no mugshot is shown,
                // ActiveSubject is not set and MarkRecord is not called on this path.
                PedRecord localHit = _peds.FindRecordByName(query);
                if (localHit != null)
                {
                    _detailPersona = null;
                    _detailRecord = localHit;
                    _detailHistory = BuildHistory(_detailRecord);
                    _detailStatus = null;
                    _mode = Mode.Detail;
                    PlayLookupOutcomeSound(_detailRecord);
                    return;
                }

                if (TryLookupLspdfrPoliceComputerPersona(query))
                    return;

                _detailPersona = null;
                _detailRecord = null;
                _detailHistory = null;
                // Localized through L.Format, with the English text as the fallback format and the
                // query as argument 0.
                _detailStatus = L.Format("ped.no_record_for", "No record found for '{0}'.", query);
                _mode = Mode.Detail;
                SoundService.Play(PdSound.Denied);
                return;
            }
            Lookup(persona);
        }

        private void Lookup(Persona persona)
        {
            _priorExpanded = false;
            _priorMoreHit = RectangleF.Empty;
            _detailScroll.Offset = 0f;
            _detailPersona = persona;
            // The record built from the Persona is the fallback. It has none of the address,
            // parole, probation or permit data a provider record can carry.
            _detailRecord = BuildRecord(persona);

            Ped livePed = null;
            try
            {
                livePed = _peds.GetLivePed(persona);
                // A live provider record replaces the fallback only when the ped is still alive in
                // the world and a provider exists; otherwise BuildRecord's result stays.
                PedRecord live = livePed != null && _records != null
                    ? _records.GetPedRecord(livePed)
                    : null;
                if (live != null) _detailRecord = live;
            }
            catch (Exception ex)
            {
                Rage.Game.LogTrivial("[pdComp] Ped provider lookup failed: " + ex.Message);
            }

            // History is built after the final record is chosen, so it keys on the provider
            // record's name when one was used.
            _detailHistory = BuildHistory(_detailRecord);
            _detailStatus = null;
            _active.Set(persona);
            _peds?.MarkRecord(_detailRecord);
            _mode = Mode.Detail;
            // Sent after the page state is set. livePed is null when the ped was not found or the
            // lookup threw.
            SignalLspdfrPoliceComputerLookup(livePed, persona);
            PlayLookupOutcomeSound(_detailRecord);
        }

        private bool TryLookupLspdfrPoliceComputerPersona(string query)
        {
            // Returns false both when compatibility is off and when the bridge finds nothing, so
            // SearchManually goes on to its no-record branch.
            if (!LspdfrPoliceComputerCompatibilityEnabled())
                return false;

            Persona persona = LspdfrPoliceComputerBridge.TryFindPersona(query);
            if (persona == null)
                return false;

            // The persona is registered with the registry before Lookup, then handled like any
            // collected persona.
            _peds?.MarkPersona(persona);
            Lookup(persona);
            return true;
        }

        private void SignalLspdfrPoliceComputerLookup(Ped livePed, Persona persona)
        {
            if (!LspdfrPoliceComputerCompatibilityEnabled())
                return;

            LspdfrPoliceComputerBridge.SignalPedLookup(livePed, persona, persona?.FullName);
        }

        private bool LspdfrPoliceComputerCompatibilityEnabled()
        {
            // A missing config counts as enabled.
            return _config == null || _config.LspdfrPoliceComputerLookupCompatibility;
        }

        private PriorPedHistory BuildHistory(PedRecord record)
        {
            // Warnings are matched on the record's FullName. With a null record or a blank name
            // none are passed, yet Build is still called with the possibly null record.
            string subjectName = record?.FullName;
            IEnumerable<PedWarning> warnings = string.IsNullOrWhiteSpace(subjectName)
                ? System.Linq.Enumerable.Empty<PedWarning>()
                : (_store?.WarningsForSubject(subjectName) ?? System.Linq.Enumerable.Empty<PedWarning>());
            return PedHistoryBuilder.Build(record, _citationCatalog, _chargeCatalog, warnings);
        }

        /// <summary>
        /// Appends a warning for the loaded subject and refreshes the history table. It reports
        /// rather than throws when no subject is loaded or the store is missing.
        /// </summary>
        private void GiveWarning()
        {
            // The record's name wins over the persona's, so a provider record's spelling is used
            // when one replaced the built record.
            string subjectName = _detailRecord?.FullName ?? _detailPersona?.FullName;
            if (string.IsNullOrWhiteSpace(subjectName))
            {
                Rage.Game.DisplayNotification("~r~pdComp: select a subject before giving a warning.");
                return;
            }

            // A null answer means the prompt was cancelled and nothing is stored. An empty or
            // whitespace answer becomes "Warning issued".
            string reason = TextInputPrompt.Show("Warning reason", "Verbal warning");
            if (reason == null) return;
            reason = string.IsNullOrWhiteSpace(reason) ? "Warning issued" : reason.Trim();

            // Checked after the prompt, so a missing store is reported only once the user has
            // entered a reason.
            if (_store == null)
            {
                Rage.Game.DisplayNotification("~r~pdComp: warning store unavailable.");
                return;
            }

            // The date of birth comes from the record as yyyy-MM-dd, and otherwise from the
            // persona's Birthday. IssuedAt is UTC, independent of the machine's time zone.
            PedWarning w = new PedWarning
            {
                SubjectFullName = subjectName,
                SubjectDob = _detailRecord?.DateOfBirth?.ToString("yyyy-MM-dd") ?? _detailPersona?.Birthday.ToString("yyyy-MM-dd"),
                OfficerName = OfficerIdentity.Current(_config),
                Location = SceneHelper.GetLocationLabel(),
                Reason = reason,
                IssuedAt = DateTime.UtcNow
            };
            _store.Add(w);

            // Rebuilding history here makes the new warning appear in the prior history counts on
            // the next frame. With no record loaded, the history is left unchanged.
            if (_detailRecord != null)
                _detailHistory = BuildHistory(_detailRecord);

            Rage.Game.DisplayNotification("~b~pdComp:~s~ warning added for " + subjectName + ".");
            SoundService.Play(PdSound.Notification);
        }

        /// <summary>
        /// Plays one sound in priority order. No record plays Denied, a wanted subject plays
        /// WarrantHit, any of parole, probation, a suspended, revoked or expired license, or
        /// advisory text plays Alert, and anything else plays LookupHit. For example, a wanted
        /// subject on parole hears only WarrantHit.
        /// </summary>
        private static void PlayLookupOutcomeSound(PedRecord r)
        {
            if (r == null) { SoundService.Play(PdSound.Denied); return; }
            if (r.IsWanted)
            {
                SoundService.Play(PdSound.WarrantHit);
                return;
            }
            bool needsAttention = r.IsOnParole || r.IsOnProbation
                || r.LicenseStatus == DocumentStatus.Suspended || r.LicenseStatus == DocumentStatus.Revoked
                || r.LicenseStatus == DocumentStatus.Expired
                || !string.IsNullOrWhiteSpace(r.AdvisoryText);
            SoundService.Play(needsAttention ? PdSound.Alert : PdSound.LookupHit);
        }

        /// <summary>
        /// Maps the Persona onto a PedRecord for use when no provider record is available. Fields
        /// not assigned here, such as Address, parole or the permit statuses, keep whatever
        /// PedRecord initializes them to. A null persona yields null.
        /// </summary>
        private static PedRecord BuildRecord(Persona p)
        {
            if (p == null) return null;
            return new PedRecord
            {
                FirstName = p.Forename,
                LastName = p.Surname,
                DateOfBirth = p.Birthday,
                Gender = p.Gender.ToString(),
                LicenseStatus = VanillaRecordProvider.MapLicense(p.ELicenseState),
                IsWanted = p.Wanted,
                WarrantReason = WarrantReasonResolver.ForPersona(p),
                TimesStopped = p.TimesStopped,
                CitationCount = p.Citations
            };
        }

        // ----------------------------------------------------------------- Draw

        public void Draw(Rage.Graphics g, RectangleF b, PointF cursor)
        {
            // Stored for OnScroll, which has to know which Win2k pane the pointer is over.
            _lastCursor = cursor;
            if (OverlayTheme.IsIos)
            {
                if (_mode == Mode.Grid) DrawGrid(g, b, cursor);
                else DrawDetail(g, b, cursor);
                return;
            }
            DrawWin2kRecordsBrowser(g, b, cursor);
        }

        /// <summary>
        /// Gives the Win2k detail photo slot, keyed by FullName, only when a headshot is ready and
        /// its rect is fully inside the scrolled content. It recomputes the content and photo rects
        /// from bounds with the same arithmetic the drawing code uses, rather than reading rects
        /// saved during Draw. Under IsIos slots are pushed through MugshotSlots instead, so nothing
        /// is returned.
        /// </summary>
        public IEnumerable<KeyValuePair<string, RectangleF>> GetMugshotSlots(RectangleF bounds)
        {
            if (OverlayTheme.IsIos) return System.Linq.Enumerable.Empty<KeyValuePair<string, RectangleF>>();
            if (_detailPersona == null || _mugshots == null || !_mugshots.IsReady(_detailPersona.FullName))
                return System.Linq.Enumerable.Empty<KeyValuePair<string, RectangleF>>();

            RectangleF content = CurrentWin2kDetailContentRect(bounds);
            if (content == RectangleF.Empty) return System.Linq.Enumerable.Empty<KeyValuePair<string, RectangleF>>();

            RectangleF photo = CurrentWin2kMugshotRect(content, _detailScroll.Offset);
            if (photo == RectangleF.Empty || !FullyVisible(photo, content))
                return System.Linq.Enumerable.Empty<KeyValuePair<string, RectangleF>>();

            return new[] { new KeyValuePair<string, RectangleF>(_detailPersona.FullName, photo) };
        }

        /// <summary>Win2000 "Records" browser: menu bar, toolbar, subject list + detail pane,
        /// status bar.</summary>
        private void DrawWin2kRecordsBrowser(Rage.Graphics g, RectangleF b, PointF cursor)
        {
            // The menu (20), toolbar (34) and status bar (22) heights, and the split arguments
            // below, are repeated in CurrentWin2kDetailContentRect. They must be changed in both
            // places or the mugshot slot drifts off the drawn photo.
            float menuH = OverlayTheme.S(20f);
            RectangleF menuRect = new RectangleF(b.X, b.Y, b.Width, menuH);
            Win2kChrome.DrawMenuBar(g, menuRect,
                new[] { "File", "Edit", "View", "Tools", "Help" }, cursor);

            bool hasSelection = _selectedIndex >= 0 && _selectedIndex < _cards.Count;
            float toolH = OverlayTheme.S(34f);
            RectangleF toolRect = new RectangleF(b.X, menuRect.Bottom, b.Width, toolH);
            // Button enabled states follow the loaded record and selection; OnClick reads the
            // returned hits on the next click.
            _toolbarHits = Win2kChrome.DrawToolbar(g, toolRect, new[]
            {
                ToolbarButton.Of("Find",    ToolbarIcon.Find,    true),
                ToolbarButton.Of("Refresh", ToolbarIcon.Refresh, true),
                ToolbarButton.Sep,
                ToolbarButton.Of("Warning", ToolbarIcon.Edit,    _detailRecord != null),
                ToolbarButton.Sep,
                ToolbarButton.Of("Clear",   ToolbarIcon.Cancel,  hasSelection),
                ToolbarButton.Sep,
                ToolbarButton.Of("Print",   ToolbarIcon.Print,   false),
            }, cursor);

            float statusH = OverlayTheme.S(22f);
            RectangleF statusRect = new RectangleF(b.X, b.Bottom - statusH, b.Width, statusH);
            int wantedCount = _cards.Count(p => p.Wanted);
            Win2kChrome.DrawStatusBar(g, statusRect, new[]
            {
                string.Format("{0} record{1}", _cards.Count, _cards.Count == 1 ? "" : "s"),
                wantedCount > 0 ? string.Format("Wanted: {0}", wantedCount) : "Wanted: 0",
                hasSelection ? OverlayUI.Truncate(_cards[_selectedIndex].FullName, 28) : "(none selected)",
            });

            // The status bar's top minus the toolbar's bottom minus 12 leaves a 6 margin above and
            // below the content area.
            RectangleF contentArea = new RectangleF(
                b.X + OverlayTheme.S(6f),
                toolRect.Bottom + OverlayTheme.S(6f),
                b.Width - OverlayTheme.S(12f),
                statusRect.Y - toolRect.Bottom - OverlayTheme.S(12f));
            // The list pane takes roughly a third of the width, and both pane rects are kept for
            // OnScroll and the drawing below.
            OverlayUI.SplitMasterDetail(contentArea, 0.34f,
                OverlayTheme.S(220f),
                OverlayTheme.S(300f),
                OverlayTheme.S(6f),
                out _listPaneRect, out _detailPaneRect);

            DrawWin2kListPane(g, _listPaneRect, cursor);
            DrawWin2kDetailPane(g, _detailPaneRect, cursor);
        }

        private void DrawWin2kListPane(Rage.Graphics g, RectangleF pane, PointF cursor)
        {
            OverlayUI.DrawTextMasked(g, L.Source("Persons"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                new PointF(pane.X + OverlayTheme.S(2f), pane.Y), OverlayTheme.ChromeText);
            // The first 16 of the pane height are reserved for the "Persons" caption.
            RectangleF listArea = new RectangleF(pane.X, pane.Y + OverlayTheme.S(16f), pane.Width, pane.Height - OverlayTheme.S(16f));

            Win2kChrome.ListColumn[] columns =
            {
                new Win2kChrome.ListColumn { Header = "Name",    WidthRatio = 0.62f },
                new Win2kChrome.ListColumn { Header = "License", WidthRatio = 0.20f },
                new Win2kChrome.ListColumn { Header = "Flag",    WidthRatio = 0.18f, Numeric = true },
            };
            // Each row's Tag is its index in _cards. Clicks map back through _listRowIndexes, so
            // the mapping stays correct however the list view scrolls or orders the rows it draws.
            var rows = new List<Win2kChrome.ListRow>(_cards.Count);
            for (int i = 0; i < _cards.Count; i++)
            {
                Persona p = _cards[i];
                rows.Add(new Win2kChrome.ListRow
                {
                    Cells = new[]
                    {
                        p.FullName,
                        p.ELicenseState.ToString(),
                        p.Wanted ? "WANT" : "",
                    },
                    AccentColor = p.Wanted ? (Color?)OverlayTheme.Danger : null,
                    Tag = i,
                });
            }
            // Passing _selectedIndex lets the list view highlight the current subject. The
            // returned row rects and tags cover the rows drawn this frame.
            var r = Win2kChrome.DrawListView(g, listArea, columns, rows, _listScroll, cursor, _selectedIndex);
            _listRowHits = r.RowRects;
            _listRowIndexes = r.RowTags.Select(t => t is int idx ? idx : -1).ToList();
        }

        private void DrawWin2kDetailPane(Rage.Graphics g, RectangleF pane, PointF cursor)
        {
            // The title is drawn here and again after MaskOutsideContent, which paints over the
            // title strip.
            DrawDetailPaneTitle(g, pane);
            float titleH = OverlayTheme.S(16f);
            RectangleF frameRect = new RectangleF(pane.X, pane.Y + titleH, pane.Width, pane.Height - titleH);
            RectangleF inner = SunkenFrameInner(frameRect);
            float scrollW = OverlayTheme.S(16f);
            RectangleF content = new RectangleF(inner.X + OverlayTheme.S(8f), inner.Y + OverlayTheme.S(8f),
                inner.Width - scrollW - OverlayTheme.S(12f), inner.Height - OverlayTheme.S(16f));

            // The photo rect is computed before the frame is drawn so the frame can be painted
            // with a hole where the headshot shows through. The hole is cut only when the headshot
            // is ready and fully visible, the same test GetMugshotSlots applies.
            RectangleF photo = CurrentWin2kMugshotRect(content, _detailScroll.Offset);
            bool headshotReady = _detailPersona != null && _mugshots != null && _mugshots.IsReady(_detailPersona.FullName);
            var earmarkRects = new List<RectangleF>();
            if (headshotReady && photo != RectangleF.Empty && FullyVisible(photo, content))
                earmarkRects.Add(MugshotCutoutRect(photo));

            RectangleF sunken = earmarkRects.Count > 0
                ? Win2kChrome.DrawSunkenFrameWithHoles(g, frameRect, OverlayUI.GetWindowFaceColor(), earmarkRects)
                : Win2kChrome.DrawSunkenFrame(g, frameRect, OverlayUI.GetWindowFaceColor());

            // With neither a record nor a persona loaded, only the frame and a centred message are
            // drawn, and the scroll extents keep their last values.
            if (_detailRecord == null && _detailPersona == null)
            {
                string msg = _detailStatus ?? "Select a person from the list to view their record.";
                var ms = Rage.Graphics.MeasureText(msg, OverlayTheme.FontUI, OverlayTheme.SizeBody);
                OverlayUI.DrawTextMasked(g, msg, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(sunken.X + (sunken.Width - ms.Width) / 2f, sunken.Y + sunken.Height / 2f - ms.Height / 2f),
                    OverlayTheme.TextMuted);
                return;
            }

            // Recomputed from the rect the frame drawing returns, which is the area actually
            // available inside the frame.
            content = new RectangleF(sunken.X + OverlayTheme.S(8f), sunken.Y + OverlayTheme.S(8f),
                sunken.Width - scrollW - OverlayTheme.S(12f), sunken.Height - OverlayTheme.S(16f));

            float contentH;
            // Drawing happens under a clip, and the returned height is the full unscrolled content
            // height even for parts that were not drawn.
            using (OverlayUI.PushClip(content))
                contentH = DrawWin2kDetailContent(g, content, _detailScroll.Offset);

            // The extents are set after drawing, so the clamped offset takes effect from the next
            // frame. A shrinking record pulls the offset back within range.
            _detailScroll.ContentHeight = contentH;
            _detailScroll.ViewHeight = content.Height;
            _detailScroll.Clamp();

            // Painting the window face over everything outside content hides any overflow, then
            // the title and outline are drawn again on top.
            MaskOutsideContent(g, pane, content);
            DrawDetailPaneTitle(g, pane);

            RectangleF scrollRect = new RectangleF(sunken.Right - scrollW - OverlayTheme.S(4f), sunken.Y + OverlayTheme.S(4f),
                scrollW, sunken.Height - OverlayTheme.S(8f));
            Win2kChrome.DrawScrollbar(g, scrollRect, _detailScroll, cursor);
            DrawSunkenFrameOutline(g, frameRect);
        }

        private static void DrawDetailPaneTitle(Rage.Graphics g, RectangleF pane)
        {
            OverlayUI.DrawTextMasked(g, L.Source("Subject Detail"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                new PointF(pane.X + OverlayTheme.S(2f), pane.Y), OverlayTheme.ChromeText);
        }

        private static void DrawSunkenFrameOutline(Rage.Graphics g, RectangleF r)
        {
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Y, r.Width, 1f), OverlayTheme.ButtonShadow);
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Y, 1f, r.Height), OverlayTheme.ButtonShadow);
            OverlayUI.FillMasked(g, new RectangleF(r.X, r.Bottom - 1f, r.Width, 1f), OverlayTheme.ButtonHighlight);
            OverlayUI.FillMasked(g, new RectangleF(r.Right - 1f, r.Y, 1f, r.Height), OverlayTheme.ButtonHighlight);
        }

        /// <summary>
        /// Removes the 2-pixel sunken border on each side.
        /// </summary>
        private static RectangleF SunkenFrameInner(RectangleF r)
        {
            return new RectangleF(r.X + 2f, r.Y + 2f, r.Width - 4f, r.Height - 4f);
        }

        /// <summary>
        /// Repeats DrawWin2kDetailContent's layout down to the Identity group so the photo position
        /// is known without drawing. At a scale where S(x) returns x, a content width of 700 gives
        /// a 48 header, a 345 wide, 170 tall identity box and an inner area starting 24 below its
        /// top, 132 tall. That yields a 108 square photo at content.Y - scrollOff + 80.
        /// </summary>
        private static RectangleF CurrentWin2kMugshotRect(RectangleF content, float scrollOff)
        {
            if (content.Width <= 0f || content.Height <= 0f) return RectangleF.Empty;

            float y = content.Y - scrollOff;
            float headerH = Win2kPedHeaderHeight(content.Width);
            y += headerH + OverlayTheme.S(8f);

            float cellGap = OverlayTheme.S(10f);
            bool compact = UseCompactPedDetail(content.Width);
            float identityW = compact ? content.Width : Math.Max(0f, (content.Width - cellGap) / 2f);
            float identityH = PedIdentityBoxHeight(content.Width);
            RectangleF identityBox = new RectangleF(content.X, y, identityW, identityH);
            return PedMugshotRectForIdentityInner(Win2kGroupBoxInner(identityBox), content.Width);
        }

        private static float Win2kPedHeaderHeight(float width)
        {
            // Below 280 the WANTED/ON FILE stamp moves under the name instead of beside it, so the
            // header needs extra height.
            return width < OverlayTheme.S(280f) ? OverlayTheme.S(68f) : OverlayTheme.S(48f);
        }

        private static bool UseCompactPedDetail(float width)
        {
            // Below 660 the Identity and Status boxes stack vertically instead of sitting side by
            // side.
            return width < OverlayTheme.S(660f);
        }

        private static bool StackPedIdentityFields(float width)
        {
            // Below 360 the identity fields go under the photo instead of to its right.
            return width < OverlayTheme.S(360f);
        }

        private static float PedIdentityBoxHeight(float width)
        {
            if (!StackPedIdentityFields(width))
                return OverlayTheme.S(170f);
            // The stacked height must fit the four DrawWin2kField rows that DrawPedIdentityBox
            // emits beneath the photo. Field height itself grows from 24 to 38 below a width of
            // 170.
            return OverlayTheme.S(132f) + Win2kFieldHeight(width) * 4f;
        }

        private static float PedStatusBoxHeight(float width)
        {
            // Sized for the five fields DrawPedStatusBox draws; adding a field there needs a
            // matching change here.
            return OverlayTheme.S(42f) + Win2kFieldHeight(width) * 5f;
        }

        /// <summary>Photo slot inside the Identity group (stacked field grid targets in narrow panes).</summary>
        private static RectangleF PedMugshotRectForIdentityInner(RectangleF inner, float width)
        {
            bool stack = StackPedIdentityFields(width);
            float target = OverlayTheme.S(108f);
            if (stack) target = OverlayTheme.S(88f);
            float maxSize = stack
                ? Math.Min(target, Math.Min(inner.Height, inner.Width * 0.45f))
                : Math.Min(target, inner.Height);
            return new RectangleF(inner.X, inner.Y, maxSize, maxSize);
        }

        /// <summary>Recomputes the detail content rect from the page bounds.</summary>
        private static RectangleF CurrentWin2kDetailContentRect(RectangleF b)
        {
            // These constants mirror DrawWin2kRecordsBrowser and DrawWin2kDetailPane. A mismatch
            // places the mugshot slot away from the drawn photo.
            float menuH = OverlayTheme.S(20f);
            float toolH = OverlayTheme.S(34f);
            float statusH = OverlayTheme.S(22f);
            var toolRect = new RectangleF(b.X, b.Y + menuH, b.Width, toolH);
            var statusRect = new RectangleF(b.X, b.Bottom - statusH, b.Width, statusH);
            var contentArea = new RectangleF(
                b.X + OverlayTheme.S(6f),
                toolRect.Bottom + OverlayTheme.S(6f),
                b.Width - OverlayTheme.S(12f),
                statusRect.Y - toolRect.Bottom - OverlayTheme.S(12f));
            if (contentArea.Width <= 0f || contentArea.Height <= 0f) return RectangleF.Empty;

            RectangleF listPane, detailPane;
            OverlayUI.SplitMasterDetail(contentArea, 0.34f,
                OverlayTheme.S(220f), OverlayTheme.S(300f), OverlayTheme.S(6f),
                out listPane, out detailPane);
            // A detail pane no taller than its 16 title strip has no content area.
            if (detailPane.Width <= 0f || detailPane.Height <= OverlayTheme.S(16f)) return RectangleF.Empty;

            RectangleF inner = SunkenFrameInner(new RectangleF(
                detailPane.X, detailPane.Y + OverlayTheme.S(16f),
                detailPane.Width, detailPane.Height - OverlayTheme.S(16f)));
            float scrollW = OverlayTheme.S(16f);
            return new RectangleF(
                inner.X + OverlayTheme.S(8f), inner.Y + OverlayTheme.S(8f),
                inner.Width - scrollW - OverlayTheme.S(12f), inner.Height - OverlayTheme.S(16f));
        }

        /// <summary>Mirrors Win2kChrome.DrawGroupBox inner area without drawing chrome.</summary>
        private static RectangleF Win2kGroupBoxInner(RectangleF r)
        {
            // With a 10 caption and 14 inset, a 300×170 box yields an inner rect of 272×132
            // starting 24 below the box top.
            float caption = OverlayTheme.S(10f);
            var box = new RectangleF(r.X, r.Y + caption, r.Width, r.Height - caption);
            float inset = OverlayTheme.S(14f);
            return new RectangleF(box.X + inset, box.Y + inset, box.Width - inset * 2f, box.Height - inset * 2f);
        }

        /// <summary>Paints the part of the bounds outside the content rect with the window face color.</summary>
        private static void MaskOutsideContent(Rage.Graphics g, RectangleF bounds, RectangleF content)
        {
            // The top and bottom strips span the full width, and the side strips cover only the
            // content height, so the corners are painted once.
            Color face = OverlayUI.GetWindowFaceColor();
            float topH = Math.Max(0f, content.Y - bounds.Y);
            float bottomH = Math.Max(0f, bounds.Bottom - content.Bottom);
            float leftW = Math.Max(0f, content.X - bounds.X);
            float rightW = Math.Max(0f, bounds.Right - content.Right);

            if (topH > 0f)
                OverlayUI.FillMasked(g, new RectangleF(bounds.X, bounds.Y, bounds.Width, topH), face);
            if (bottomH > 0f)
                OverlayUI.FillMasked(g, new RectangleF(bounds.X, content.Bottom, bounds.Width, bottomH), face);
            if (leftW > 0f)
                OverlayUI.FillMasked(g, new RectangleF(bounds.X, content.Y, leftW, content.Height), face);
            if (rightW > 0f)
                OverlayUI.FillMasked(g, new RectangleF(content.Right, content.Y, rightW, content.Height), face);
        }

        private static bool FullyVisible(RectangleF rect, RectangleF viewport)
        {
            // Uses VisibilityEpsilon on all four sides. The photo slot, the history group chrome
            // and the iOS rows and tables are drawn only when this holds.
            return rect.Y >= viewport.Y - VisibilityEpsilon && rect.Bottom <= viewport.Bottom + VisibilityEpsilon
                && rect.X >= viewport.X - VisibilityEpsilon && rect.Right <= viewport.Right + VisibilityEpsilon;
        }

        private static bool IntersectsVertically(RectangleF rect, RectangleF viewport)
        {
            // Strict comparisons, so a rect that merely touches the viewport edge counts as
            // outside.
            return rect.Bottom > viewport.Y && rect.Y < viewport.Bottom;
        }

        /// <summary>Draws the selected person's detail into content rect; returns content height.</summary>
        private float DrawWin2kDetailContent(Rage.Graphics g, RectangleF content, float scrollOff)
        {
            // Lays sections out with a running yy that starts scrollOff above content.Y. Each
            // section is drawn only if it intersects the viewport, but yy advances regardless, so
            // positions and the returned height do not depend on what happens to be visible.
            var r = _detailRecord;
            string fullName = _detailPersona?.FullName ?? r?.FullName ?? "Unknown";
            float yy = content.Y - scrollOff;

            // Header: name + WANTED stamp
            float headerH = Win2kPedHeaderHeight(content.Width);
            var headerRect = new RectangleF(content.X, yy, content.Width, headerH);
            if (IntersectsVertically(headerRect, content))
            {
                RectangleF stampRect = RectangleF.Empty;
                if (r != null)
                {
                    string stampText = r.IsWanted ? "WANTED" : "ON FILE";
                    var stampCol = r.IsWanted ? OverlayTheme.Danger : OverlayTheme.Success;
                    var stampMs = Rage.Graphics.MeasureText(stampText, OverlayTheme.FontTitle, OverlayTheme.SizeSmall);
                    float padX = OverlayTheme.S(10f), stampW = stampMs.Width + padX * 2f, stampH = OverlayTheme.S(22f);
                    // At 280 or wider the stamp sits right-aligned on the name row; narrower, it
                    // drops 40 down to the left, which is why Win2kPedHeaderHeight grows there.
                    bool sideStamp = content.Width >= OverlayTheme.S(280f);
                    stampRect = new RectangleF(
                        sideStamp ? content.Right - stampW : headerRect.X,
                        sideStamp ? headerRect.Y + OverlayTheme.S(4f) : headerRect.Y + OverlayTheme.S(40f), stampW, stampH);
                    OverlayUI.FillMasked(g, stampRect, stampCol);
                    OverlayUI.DrawTextMasked(g, stampText, OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                        new PointF(stampRect.X + (stampW - stampMs.Width) / 2f, OverlayUI.CenterTextY(stampRect, stampText, OverlayTheme.FontTitle, OverlayTheme.SizeSmall)),
                        Color.White);
                }
                // The name is narrowed to stop 8 before the stamp only when the stamp shares the
                // name row, meaning its top is within 32 of the header top.
                float titleW = stampRect != RectangleF.Empty && stampRect.Y < headerRect.Y + OverlayTheme.S(32f)
                    ? stampRect.X - OverlayTheme.S(8f) : headerRect.Right;
                string nameDrawn = OverlayUI.TruncateToWidth(fullName, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading,
                    Math.Max(0f, titleW - headerRect.X));
                OverlayUI.DrawTextMasked(g, nameDrawn, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading,
                    new PointF(headerRect.X, headerRect.Y), OverlayTheme.TextPrimary);
                string dobLine = "DOB: " + (r?.DateOfBirth?.ToString("yyyy-MM-dd") ?? "DOB unknown");
                dobLine = OverlayUI.TruncateToWidth(dobLine, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    Math.Max(0f, headerRect.Right - headerRect.X));
                OverlayUI.DrawTextMasked(g, dobLine, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(headerRect.X, headerRect.Y + OverlayTheme.SizeSubheading + OverlayTheme.S(2f)),
                    OverlayTheme.TextSecondary);
            }
            yy += headerH + OverlayTheme.S(8f);

            float gap = OverlayTheme.S(10f);
            bool compact = UseCompactPedDetail(content.Width);
            float identityH = PedIdentityBoxHeight(content.Width);
            float statusH = PedStatusBoxHeight(content.Width);

            // Compact layout stacks Identity above Status at full width. Otherwise both share one
            // row, and the taller box sets the row height.
            if (compact)
            {
                var identityBox = new RectangleF(content.X, yy, content.Width, identityH);
                if (IntersectsVertically(identityBox, content))
                    DrawPedIdentityBox(g, identityBox, content.Width, fullName, r);
                yy += identityH + gap;

                var statusBox = new RectangleF(content.X, yy, content.Width, statusH);
                if (IntersectsVertically(statusBox, content))
                    DrawPedStatusBox(g, statusBox, r);
                yy += statusH + OverlayTheme.S(10f);
            }
            else
            {
                float colW = Math.Max(0f, (content.Width - gap) / 2f);
                var identityBox = new RectangleF(content.X, yy, colW, identityH);
                if (IntersectsVertically(identityBox, content))
                    DrawPedIdentityBox(g, identityBox, content.Width, fullName, r);

                float statusX = identityBox.Right + gap;
                var statusBox = new RectangleF(statusX, yy, Math.Max(0f, content.Right - statusX), statusH);
                // The status box is skipped when nothing is left to the right of the identity
                // column.
                if (statusBox.Width > 0f && IntersectsVertically(statusBox, content))
                    DrawPedStatusBox(g, statusBox, r);
                yy += Math.Max(identityH, statusH) + OverlayTheme.S(10f);
            }

            // The warrant box exists only for wanted subjects, so every later section shifts down
            // by 98 for them.
            if (r != null && r.IsWanted)
            {
                float wh = OverlayTheme.S(88f);
                var warrantBox = new RectangleF(content.X, yy, content.Width, wh);
                if (IntersectsVertically(warrantBox, content))
                {
                    RectangleF warrantInner = OverlayUI.DrawGroupBox(g, warrantBox, "Warrant Details");
                    DrawWin2kWarrantDetails(g, warrantInner, r);
                }
                yy += wh + OverlayTheme.S(10f);
            }

            float licenseH = OverlayTheme.S(168f);
            var licenseBox = new RectangleF(content.X, yy, content.Width, licenseH);
            // The license box needs a record to draw, but its height is added even without one, so
            // later sections keep their positions.
            if (IntersectsVertically(licenseBox, content) && r != null)
            {
                RectangleF groupInner = OverlayUI.DrawGroupBox(g, licenseBox, "License & Permits");
                OverlayUI.DrawTable(g, groupInner, groupInner.Y, null, new[]
                {
                    ("Driver license",   FormatLicense(r),                  (Color?)ColorFor(r.LicenseStatus)),
                    ("Weapon permit",    r.WeaponPermitStatus.ToString(),   (Color?)ColorFor(r.WeaponPermitStatus)),
                    ("Hunting permit",   r.HuntingPermitStatus.ToString(),  (Color?)ColorFor(r.HuntingPermitStatus)),
                    ("Fishing permit",   r.FishingPermitStatus.ToString(),  (Color?)ColorFor(r.FishingPermitStatus)),
                }, 0.38f);
            }
            yy += licenseH + OverlayTheme.S(10f);

            // With no history the box has zero height and nothing is drawn.
            float historyH = _detailHistory == null ? 0f : PriorHistoryBoxHeight(_detailHistory);
            var historyBox = new RectangleF(content.X, yy, content.Width, historyH);
            if (IntersectsVertically(historyBox, content) && _detailHistory != null)
            {
                // The group box frame is drawn only when the whole box is visible. When the box is
                // partly scrolled out, only its inner rect is used and rows are clipped one by one
                // in DrawPriorHistory.
                RectangleF groupInner = FullyVisible(historyBox, content)
                    ? OverlayUI.DrawGroupBox(g, historyBox, "Prior History")
                    : Win2kGroupBoxInner(historyBox);
                DrawPriorHistory(g, groupInner, groupInner.Y, content);
            }
            yy += historyH;

            // Total laid-out height measured from the unscrolled top, so ScrollState sees the same
            // height at any offset.
            return yy - (content.Y - scrollOff);
        }

        private void DrawPedIdentityBox(Rage.Graphics g, RectangleF box, float detailWidth, string fallbackName, PedRecord r)
        {
            RectangleF inner = OverlayUI.DrawGroupBox(g, box, "Identity");
            // A ready headshot leaves the photo area for the mugshot slot. No persona, no
            // registry, or a headshot marked unavailable shows the unavailable state.
            bool headshotReady = _detailPersona != null && _mugshots != null && _mugshots.IsReady(_detailPersona.FullName);
            bool photoUnavailable = _detailPersona == null || _mugshots == null || _mugshots.IsUnavailable(_detailPersona.FullName);
            RectangleF photoRect = PedMugshotRectForIdentityInner(inner, detailWidth);
            OverlayUI.DrawMugshot(g, photoRect, headshotReady, photoUnavailable);

            bool stack = StackPedIdentityFields(detailWidth);
            // Wide layouts put fields right of the photo with a 12 gap; stacked layouts start them
            // 8 below the photo at full inner width.
            float textX = stack ? inner.X : photoRect.Right + OverlayTheme.S(12f);
            float rowY = stack ? photoRect.Bottom + OverlayTheme.S(8f) : inner.Y;
            float labelW = stack ? inner.Width : (inner.Right - textX);

            // Record values take precedence; the fallback name covers a persona without a record,
            // and "-" covers other missing values.
            DrawWin2kField(g, textX, ref rowY, labelW, "Name",        r?.FullName ?? fallbackName, OverlayTheme.TextPrimary);
            DrawWin2kField(g, textX, ref rowY, labelW, "DOB",         r?.DateOfBirth?.ToString("yyyy-MM-dd") ?? "-", OverlayTheme.TextPrimary);
            DrawWin2kField(g, textX, ref rowY, labelW, "Gender",      r?.Gender ?? "-", OverlayTheme.TextPrimary);
            DrawWin2kField(g, textX, ref rowY, labelW, "Address",     r?.Address ?? "-", OverlayTheme.TextPrimary);
        }

        private static void DrawPedStatusBox(Rage.Graphics g, RectangleF box, PedRecord r)
        {
            RectangleF inner = OverlayUI.DrawGroupBox(g, box, "Status");
            float x = inner.X, y = inner.Y, w = inner.Width;
            // Without a record only a single placeholder field is shown.
            if (r == null)
            {
                DrawWin2kField(g, x, ref y, w, "Record", "No record loaded", OverlayTheme.TextMuted);
                return;
            }
            DrawWin2kField(g, x, ref y, w, "Warrants", r.IsWanted ? "Active" : "Clear",
                r.IsWanted ? OverlayTheme.Danger : OverlayTheme.Success);
            DrawWin2kField(g, x, ref y, w, "Parole",      r.IsOnParole ? "Active" : "None",
                r.IsOnParole ? OverlayTheme.Warning : OverlayTheme.TextPrimary);
            DrawWin2kField(g, x, ref y, w, "Probation",   r.IsOnProbation ? "Active" : "None",
                r.IsOnProbation ? OverlayTheme.Warning : OverlayTheme.TextPrimary);
            DrawWin2kField(g, x, ref y, w, "Stops",       r.TimesStopped.ToString(), OverlayTheme.TextPrimary);
            DrawWin2kField(g, x, ref y, w, "Advisory",    string.IsNullOrWhiteSpace(r.AdvisoryText) ? "None" : r.AdvisoryText,
                string.IsNullOrWhiteSpace(r.AdvisoryText) ? OverlayTheme.TextMuted : OverlayTheme.Warning);
        }

        /// <summary>Two-column layout fields on narrow screens stack label over value (Win2000-style).</summary>
        private static void DrawWin2kField(Rage.Graphics g, float x, ref float y, float width, string label, string value, Color valueColor)
        {
            // Both label and value go through L.Source, so record values are passed to the
            // localizer as well.
            label = L.Source(label);
            value = L.Source(value);

            // Below 170 the label sits above a full-width sunken field and the row advances 38.
            // Above that, the label takes a column beside the field and the row advances 24.
            if (width < OverlayTheme.S(170f))
            {
                string labelDrawn = OverlayUI.TruncateToWidth(label, OverlayTheme.FontUI, OverlayTheme.SizeSmall, Math.Max(0f, width));
                OverlayUI.DrawTextMasked(g, labelDrawn, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(x, y), OverlayTheme.TextSecondary);
                RectangleF fieldBox = new RectangleF(x, y + OverlayTheme.S(14f), Math.Max(0f, width), OverlayTheme.S(20f));
                Win2kChrome.DrawSunkenFrame(g, fieldBox, OverlayTheme.FieldBg);
                string drawn = OverlayUI.TruncateToWidth(value ?? "", OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    Math.Max(0f, fieldBox.Width - OverlayTheme.S(12f)));
                OverlayUI.DrawTextMasked(g, drawn, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(fieldBox.X + OverlayTheme.S(6f), OverlayUI.CenterTextY(fieldBox, drawn, OverlayTheme.FontUI, OverlayTheme.SizeSmall)),
                    valueColor);
                y += Win2kFieldHeight(width);
                return;
            }

            // The label column is 36% of the width clamped to 46–72. For example, width 300 gives
            // 108, capped to 72, while width 180 gives 64.8.
            float labelW = Math.Min(OverlayTheme.S(72f), Math.Max(OverlayTheme.S(46f), width * 0.36f));
            string label2 = OverlayUI.TruncateToWidth(label, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                Math.Max(0f, labelW - OverlayTheme.S(4f)));
            OverlayUI.DrawTextMasked(g, label2, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(x, y + OverlayTheme.S(4f)), OverlayTheme.TextSecondary);
            RectangleF sunken = new RectangleF(x + labelW, y, Math.Max(0f, width - labelW), OverlayTheme.S(20f));
            Win2kChrome.DrawSunkenFrame(g, sunken, OverlayTheme.FieldBg);
            string value2 = OverlayUI.TruncateToWidth(value ?? "", OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                Math.Max(0f, sunken.Width - OverlayTheme.S(12f)));
            OverlayUI.DrawTextMasked(g, value2, OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                new PointF(sunken.X + OverlayTheme.S(6f), OverlayUI.CenterTextY(sunken, value2, OverlayTheme.FontUI, OverlayTheme.SizeSmall)), valueColor);
            y += Win2kFieldHeight(width);
        }

        private static float Win2kFieldHeight(float width)
        {
            return width < OverlayTheme.S(170f) ? OverlayTheme.S(38f) : OverlayTheme.S(24f);
        }

        private static void DrawWin2kWarrantDetails(Rage.Graphics g, RectangleF inner, PedRecord r)
        {
            float rowY = inner.Y;
            // The reason comes from WarrantReason, which falls back to "Active warrant" when the
            // resolver returns null.
            DrawWin2kField(g, inner.X, ref rowY, inner.Width, "Status", "Active warrant", OverlayTheme.Danger);
            DrawWin2kField(g, inner.X, ref rowY, inner.Width, "Reason", WarrantReason(r),      OverlayTheme.Danger);
        }

        private void DrawGrid(Rage.Graphics g, RectangleF b, PointF cursor)
        {
            string subtitle = string.Format("{0} ID{1} collected", _cards.Count, _cards.Count == 1 ? "" : "s");
            RectangleF header = OverlayUI.DrawPageHeader(g, b, "People", subtitle);
            float y = header.Y;
            float pad = OverlayTheme.S(16f);

            // -------- Manual search bar -------------------------------------------
            float searchH = OverlayTheme.IsIos ? OverlayTheme.S(60f) : OverlayTheme.S(44f);
            RectangleF searchRect = new RectangleF(header.X + pad, y + pad,
                header.Width - pad * 2f, searchH);
            OverlayUI.DrawSearchBar(g, searchRect, cursor,
                OverlayTheme.IsIos ? "Search by name" : "MANUAL SEARCH", "click to type");
            _searchHit = searchRect;
            float listTop = searchRect.Bottom + pad;

            var earmarks = new List<KeyValuePair<string, RectangleF>>();

            // With no cards, slots are replaced with an empty list so headshots from an earlier
            // frame disappear.
            if (_cards.Count == 0)
            {
                RectangleF emptyRound = new RectangleF(header.X + pad, listTop,
                    header.Width - pad * 2f, header.Bottom - listTop - pad);
                DrawEmptyState(g, emptyRound, "No IDs Collected",
                    "Use search above or have a ped show ID via Policing Redefined.");
                _mugshotSlots?.Replace(earmarks);
                return;
            }

            // Under IsIos: three columns, card width capped at 430, and height 63% of width. For
            // example, a content width of 1000 with pad 16 gives (1000 − 32) / 3 ≈ 322.7 wide and
            // 203.3 tall cards, and 10 cards fill four rows.
            int columns = OverlayTheme.IsIos ? 3 : 2;
            float contentW = header.Width - pad * 2f;
            float cardW = (contentW - (columns - 1) * pad) / columns;
            cardW = Math.Min(cardW, OverlayTheme.S(430f));
            float cardH = cardW * 0.63f;
            int rowCount = (_cards.Count + columns - 1) / columns;
            float totalContentH = rowCount * cardH + (rowCount - 1) * pad;

            RectangleF gridBounds = new RectangleF(header.X + pad, listTop, contentW, Math.Max(0f, header.Bottom - listTop - pad));
            _listScroll.ContentHeight = totalContentH;
            _listScroll.ViewHeight = gridBounds.Height;
            // One wheel line scrolls exactly one card row including the gap.
            _listScroll.LineHeight = cardH + pad;
            _listScroll.Clamp();

            // Resets every hit so cards skipped below stay unclickable.
            for (int i = 0; i < _cardHits.Length; i++) _cardHits[i] = RectangleF.Empty;

            for (int i = 0; i < _cards.Count; i++)
            {
                int row = i / columns;
                int col = i % columns;
                RectangleF cardRect = new RectangleF(
                    header.X + pad + col * (cardW + pad),
                    listTop + row * (cardH + pad) - _listScroll.Offset,
                    cardW, cardH);
                // Only cards wholly inside the grid are drawn; partly scrolled cards are hidden
                // rather than clipped.
                if (cardRect.Y < gridBounds.Y) continue;
                if (cardRect.Bottom > gridBounds.Bottom) continue;
                _cardHits[i] = cardRect;
                RectangleF photoRect = PhotoRectFor(cardRect);
                bool headshotReady = _mugshots != null && _mugshots.IsReady(_cards[i].FullName);
                bool photoUnavailable = _mugshots == null || _mugshots.IsUnavailable(_cards[i].FullName);
                DrawCard(g, cardRect, _cards[i], _licenseTemplate, headshotReady, photoUnavailable, cursor);
                // Slots are listed only for cards with a ready headshot, keyed by FullName, at the
                // same photo rect DrawCard leaves open.
                if (headshotReady) earmarks.Add(new KeyValuePair<string, RectangleF>(_cards[i].FullName, photoRect));
            }
            _mugshotSlots?.Replace(earmarks);

            if (OverlayTheme.IsIos)
                DrawIosScrollbar(g, new RectangleF(header.Right - OverlayTheme.S(6f), gridBounds.Y, OverlayTheme.S(3f), gridBounds.Height), _listScroll);
        }

        private static void DrawEmptyState(Rage.Graphics g, RectangleF r, string title, string subtitle)
        {
            // The title sits 20 above the vertical centre and the subtitle 28 below the title,
            // both centred horizontally.
            float cy = r.Y + r.Height / 2f - OverlayTheme.S(20f);
            var t = Rage.Graphics.MeasureText(title, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading);
            OverlayUI.DrawTextMasked(g, title, OverlayTheme.FontTitle, OverlayTheme.SizeSubheading,
                new PointF(r.X + (r.Width - t.Width) / 2f, cy), OverlayTheme.TextSecondary);
            var s = Rage.Graphics.MeasureText(subtitle, OverlayTheme.FontUI, OverlayTheme.SizeBody);
            OverlayUI.DrawTextMasked(g, subtitle, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                new PointF(r.X + (r.Width - s.Width) / 2f, cy + OverlayTheme.S(28f)), OverlayTheme.TextMuted);
        }

        private static void DrawIosScrollbar(Rage.Graphics g, RectangleF track, ScrollState scroll)
        {
            // Nothing is drawn when the content fits or the track is empty. With view 400, content
            // 1000 and track 400: ratio 0.4 gives a 160 thumb, 240 of travel and a max offset of
            // 600, so an offset of 300 places the thumb 120 down. The thumb is never shorter than
            // 28.
            if (scroll == null || scroll.ContentHeight <= scroll.ViewHeight || track.Height <= 0f) return;
            float ratio = scroll.ViewHeight / Math.Max(scroll.ViewHeight, scroll.ContentHeight);
            float thumbH = Math.Max(OverlayTheme.S(28f), track.Height * ratio);
            float travel = Math.Max(0f, track.Height - thumbH);
            float maxOff = Math.Max(1f, scroll.ContentHeight - scroll.ViewHeight);
            float thumbY = track.Y + travel * (scroll.Offset / maxOff);
            OverlayUI.FillRoundedRect(g, new RectangleF(track.X, thumbY, track.Width, thumbH),
                OverlayTheme.ScrollbarThumb, track.Width / 2f);
        }

        /// <summary>
        /// Fractions of the card rect. DrawCard and the grid's slot list both use this, so the
        /// cutout and the reported slot always coincide.
        /// </summary>
        private static RectangleF PhotoRectFor(RectangleF cardRect)
        {
            // DMV mugshot region from calibrated Driver License.png.
            return new RectangleF(
                cardRect.X + cardRect.Width * 0.039f,
                cardRect.Y + cardRect.Height * 0.196f,
                cardRect.Width * 0.284f,
                cardRect.Height * 0.608f);
        }

        /// <summary>
        /// Picks one of four backgrounds, by whether the template loaded and whether a headshot is
        /// ready. A ready headshot always gets a hole at the cutout rect instead of being painted
        /// over. Then the veil, the hover border, the mugshot state and the text fields are drawn.
        /// </summary>
        private static void DrawCard(Rage.Graphics g, RectangleF r, Persona p, Rage.Texture licenseTemplate, bool headshotReady, bool photoUnavailable, PointF cursor)
        {
            bool hover = r.Contains(cursor);
            RectangleF photoRect = PhotoRectFor(r);
            RectangleF cutoutRect = MugshotCutoutRect(photoRect);

            if (licenseTemplate != null && headshotReady)
                OverlayUI.DrawTextureWithHole(g, licenseTemplate, r, cutoutRect);
            else if (licenseTemplate != null)
                g.DrawTexture(licenseTemplate, r);
            else if (headshotReady)
                OverlayUI.PaintWithHoles(g, r, hover ? OverlayTheme.CardBgHover : OverlayTheme.CardBg, new[] { cutoutRect });
            else
                OverlayUI.FillMasked(g, r, hover ? OverlayTheme.CardBgHover : OverlayTheme.CardBg);

            // A translucent veil behind the text area, with the same hole when a headshot is
            // ready.
            RectangleF textVeil = new RectangleF(
                r.X + r.Width * 0.035f, r.Y + r.Height * 0.19f,
                r.Width * 0.91f, r.Height * 0.67f);
            if (headshotReady)
                OverlayUI.PaintWithHoles(g, textVeil, OverlayTheme.LicenseCardVeil, new[] { cutoutRect });
            else
                OverlayUI.FillMasked(g, textVeil, OverlayTheme.LicenseCardVeil);

            if (hover)
            {
                OverlayUI.FillMasked(g, new RectangleF(r.X, r.Y, r.Width, OverlayTheme.S(3f)), OverlayTheme.AccentLight);
                OverlayUI.FillMasked(g, new RectangleF(r.X, r.Bottom - OverlayTheme.S(3f), r.Width, OverlayTheme.S(3f)), OverlayTheme.AccentLight);
                OverlayUI.FillMasked(g, new RectangleF(r.X, r.Y, OverlayTheme.S(3f), r.Height), OverlayTheme.AccentLight);
                OverlayUI.FillMasked(g, new RectangleF(r.Right - OverlayTheme.S(3f), r.Y, OverlayTheme.S(3f), r.Height), OverlayTheme.AccentLight);
            }

            OverlayUI.DrawMugshot(g, photoRect, headshotReady, photoUnavailable);

            // Text starts 37% across the card, clear of the photo, and rows are placed as
            // fractions of the card height so they scale with the card.
            float textX = r.X + r.Width * 0.37f;
            float textY = r.Y + r.Height * 0.31f;
            float rowHeight = r.Height * 0.19f;
            // Font sizes scale with card height but are floored at 10 for labels and 13 for
            // values.
            float labelSize = Math.Max(OverlayTheme.S(10f), r.Height * 0.045f);
            float valueSize = Math.Max(OverlayTheme.S(13f), r.Height * 0.068f);

            DrawLicenseField(g, "NAME", OverlayUI.Truncate(p.FullName, 26), textX, textY, valueSize, labelSize, OverlayTheme.TextPrimary);
            textY += rowHeight;
            DrawLicenseField(g, "DOB", p.Birthday.ToString("yyyy-MM-dd"), textX, textY, valueSize, labelSize, OverlayTheme.TextPrimary);
            textY += r.Height * 0.18f;
            DrawLicenseField(g, "LICENSE", p.ELicenseState.ToString(), textX, textY, valueSize, labelSize, ColorForLicense(p.ELicenseState));

            if (p.Wanted)
            {
                var ms = Rage.Graphics.MeasureText("WANTED", OverlayTheme.FontUI, OverlayTheme.SizeSmall);
                OverlayUI.DrawTextMasked(g, "WANTED", OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(r.Right - ms.Width - r.Width * 0.07f, r.Bottom - ms.Height - r.Height * 0.06f),
                    OverlayTheme.Danger);
            }
        }

        private static void DrawLicenseField(Rage.Graphics g, string label, string value, float x, float y, float valueSize, float labelSize, Color valueColor)
        {
            label = L.Source(label);
            value = L.Source(value);
            Color valueShadow = Color.FromArgb(190, 255, 255, 255);
            Color valueText = Color.FromArgb(245, 18, 28, 38);
            // Only Danger and Warning survive as value colours. Success and TextMuted from
            // ColorForLicense are replaced with the fixed dark value colour.
            Color statusText = valueColor == OverlayTheme.Danger || valueColor == OverlayTheme.Warning ? valueColor : valueText;
            // Light label shadow + dark figure pass for contrast on cream template.
            OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, labelSize,
                new PointF(x + OverlayTheme.S(1f), y + OverlayTheme.S(1f)), valueShadow);
            OverlayUI.DrawTextMasked(g, label, OverlayTheme.FontUI, labelSize,
                new PointF(x, y), Color.FromArgb(230, 45, 58, 72));
            OverlayUI.DrawTextMasked(g, value ?? string.Empty, OverlayTheme.FontUI, valueSize,
                new PointF(x + OverlayTheme.S(1f), y + labelSize + OverlayTheme.S(2f)), valueShadow);
            OverlayUI.DrawTextMasked(g, value ?? string.Empty, OverlayTheme.FontUI, valueSize,
                new PointF(x, y + labelSize + OverlayTheme.S(1f)), statusText);
        }

        private void DrawDetail(Rage.Graphics g, RectangleF b, PointF cursor)
        {
            DrawDetailIos(g, b, cursor);
        }

        /// <summary>
        /// Scroll view height and clamping use last frame's ContentHeight; the new ContentHeight is
        /// computed at the end, so a change in length settles on the next frame. Each block is
        /// drawn only when fully visible, while offset keeps advancing.
        /// </summary>
        private void DrawDetailIos(Rage.Graphics g, RectangleF b, PointF cursor)
        {
            float pad = OverlayTheme.S(8f);
            float yy = b.Y;
            // Set again only if the header is drawn, so a scrolled-away button cannot be clicked.
            _giveWarningHit = RectangleF.Empty;

            RectangleF backRect = new RectangleF(b.X, yy, OverlayTheme.S(120f), OverlayTheme.S(32f));
            OverlayUI.DrawBackButton(g, backRect, cursor);
            _backHit = backRect;
            yy = backRect.Bottom + OverlayTheme.S(6f);

            string fullName = _detailPersona?.FullName ?? _detailRecord?.FullName ?? "Unknown";
            RectangleF content = new RectangleF(b.X, yy, b.Width - OverlayTheme.S(10f), Math.Max(0f, b.Bottom - yy));
            _detailScroll.ViewHeight = content.Height;
            _detailScroll.LineHeight = OverlayTheme.S(36f);
            _detailScroll.Clamp();
            _priorMoreHit = RectangleF.Empty;

            // Everything is positioned from this scrolled origin.
            float offset = content.Y - _detailScroll.Offset;
            var earmarks = new List<KeyValuePair<string, RectangleF>>();

            // -------- Header card: big photo + name + DOB + status ---------------
            RectangleF head = new RectangleF(content.X, offset, content.Width, OverlayTheme.S(170f));
            if (FullyVisible(head, content))
            {
                bool headshotReady = _detailPersona != null && _mugshots != null && _mugshots.IsReady(_detailPersona.FullName);
                bool photoUnavailable = _detailPersona == null || _mugshots == null || _mugshots.IsUnavailable(_detailPersona.FullName);
                float photoSize = OverlayTheme.S(140f);
                RectangleF photoRect = new RectangleF(head.X + OverlayTheme.S(14f), head.Y + (head.Height - photoSize) / 2f, photoSize, photoSize);
                RectangleF cutoutRect = MugshotCutoutRect(photoRect);
                if (headshotReady)
                    DrawIosCardWithHole(g, head, OverlayTheme.IosCard, OverlayTheme.CornerCard, cutoutRect);
                else
                    OverlayUI.DrawIosCard(g, head, OverlayTheme.IosCard, OverlayTheme.CornerCard);
                OverlayUI.DrawMugshot(g, photoRect, headshotReady, photoUnavailable);
                // The photo slot is reported only for a persona with a ready headshot; record-only
                // results show the placeholder.
                if (_detailPersona != null && headshotReady)
                    earmarks.Add(new KeyValuePair<string, RectangleF>(_detailPersona.FullName, photoRect));

                // Name + DOB to the right of the photo
                float textX = photoRect.Right + OverlayTheme.S(20f);
                float textY = head.Y + OverlayTheme.S(24f);
                string nameDrawn = OverlayUI.TruncateToWidth(fullName, OverlayTheme.FontTitle, OverlayTheme.SizeJumbo,
                    Math.Max(0f, head.Right - textX - OverlayTheme.S(24f)));
                OverlayUI.DrawTextMasked(g, nameDrawn, OverlayTheme.FontTitle, OverlayTheme.SizeJumbo,
                    new PointF(textX, textY), OverlayTheme.TextPrimary);
                string dob = _detailRecord?.DateOfBirth?.ToString("yyyy-MM-dd") ?? "DOB unknown";
                OverlayUI.DrawTextMasked(g, dob, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                    new PointF(textX, textY + OverlayTheme.SizeJumbo + OverlayTheme.S(2f)), OverlayTheme.TextSecondary);

                // Wanted chip in the top-right of the header card
                if (_detailRecord != null)
                {
                    bool wanted = _detailRecord.IsWanted;
                    string statusLabel = wanted ? "WANTED" : "CLEAR";
                    Color statusColor = wanted ? OverlayTheme.IosSystemRed : OverlayTheme.IosSystemGreen;
                    var ms = Rage.Graphics.MeasureText(statusLabel, OverlayTheme.FontTitle, OverlayTheme.SizeBody);
                    float padX = OverlayTheme.S(14f);
                    float chipW = ms.Width + padX * 2f;
                    float chipH = OverlayTheme.S(28f);
                    RectangleF chip = new RectangleF(head.Right - chipW - OverlayTheme.S(18f), head.Y + OverlayTheme.S(18f), chipW, chipH);
                    OverlayUI.FillRoundedRect(g, chip, statusColor, chipH / 2f);
                    OverlayUI.DrawTextMasked(g, statusLabel, OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                        new PointF(chip.X + (chipW - ms.Width) / 2f, OverlayUI.CenterTextY(chip, statusLabel, OverlayTheme.FontTitle, OverlayTheme.SizeBody)),
                        Color.White);
                }

                // The button width is 28% of the header, clamped to 116–150, and it sits 18 from
                // the right edge.
                float detailBtnW = Math.Min(OverlayTheme.S(150f), Math.Max(OverlayTheme.S(116f), head.Width * 0.28f));
                _giveWarningHit = new RectangleF(
                    head.Right - detailBtnW - OverlayTheme.S(18f),
                    head.Bottom - OverlayTheme.S(48f),
                    detailBtnW,
                    OverlayTheme.S(34f));
                OverlayUI.DrawButton(g, _giveWarningHit, "Give Warning", cursor,
                    OverlayTheme.AccentBlue);
            }
            offset = head.Bottom + OverlayTheme.S(14f);
            // Without a record only the status message follows the header, and the scroll height
            // is finalised here before returning early.
            if (_detailRecord == null)
            {
                string message = _detailStatus ?? "No record.";
                RectangleF noRecMsg = new RectangleF(content.X + pad, offset, content.Width - pad * 2f, OverlayTheme.S(24f));
                if (FullyVisible(noRecMsg, content))
                    OverlayUI.DrawTextMasked(g, message, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        new PointF(noRecMsg.X, noRecMsg.Y), OverlayTheme.TextMuted);
                offset = noRecMsg.Bottom;
                // offset − content.Y + Offset converts the scrolled bottom back to an unscrolled
                // height. For example, content.Y 50, Offset 100 and final offset 300 give 350.
                _detailScroll.ContentHeight = Math.Max(0f, offset - content.Y + _detailScroll.Offset);
                _detailScroll.Clamp();
                _mugshotSlots?.Replace(earmarks);
                DrawIosScrollbar(g, new RectangleF(b.Right - OverlayTheme.S(6f), content.Y, OverlayTheme.S(3f), content.Height), _detailScroll);
                return;
            }

            PedRecord r = _detailRecord;

            // Wanted-for banner (only when wanted) — full-width card with red stripe
            if (r.IsWanted)
            {
                RectangleF warn = new RectangleF(content.X, offset, content.Width, OverlayTheme.S(62f));
                if (FullyVisible(warn, content))
                {
                    OverlayUI.DrawIosCard(g, warn, OverlayTheme.IosCard, OverlayTheme.CornerCard);
                    OverlayUI.FillMasked(g, new RectangleF(warn.X + OverlayTheme.S(14f), warn.Y + OverlayTheme.S(12f), OverlayTheme.S(4f), warn.Height - OverlayTheme.S(24f)), OverlayTheme.IosSystemRed);
                    OverlayUI.DrawTextMasked(g, L.Source("WARRANT FOR"), OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                        new PointF(warn.X + OverlayTheme.S(28f), warn.Y + OverlayTheme.S(11f)), OverlayTheme.TextSecondary);
                    string reasonDrawn = OverlayUI.TruncateToWidth(WarrantReason(r), OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                        Math.Max(0f, warn.Width - OverlayTheme.S(56f)));
                    OverlayUI.DrawTextMasked(g, reasonDrawn, OverlayTheme.FontTitle, OverlayTheme.SizeBody,
                        new PointF(warn.X + OverlayTheme.S(28f), warn.Y + OverlayTheme.S(30f)), OverlayTheme.Danger);
                }
                offset = warn.Bottom + OverlayTheme.S(14f);
            }

            // Two-column grid of grouped tables
            float gap = OverlayTheme.S(14f);
            // Two columns need at least 700 of width. Below that both columns share the same x,
            // and the right column continues under the left.
            bool twoCol = content.Width >= OverlayTheme.S(700f);
            float colWidth = twoCol ? (content.Width - gap) / 2f : content.Width;
            RectangleF leftCol = new RectangleF(content.X, offset, colWidth, content.Height);
            RectangleF rightCol = twoCol
                ? new RectangleF(content.X + colWidth + gap, offset, colWidth, content.Height)
                : new RectangleF(content.X, offset, colWidth, content.Height);

            var identityRows = new[]
            {
                ("Name",    r.FullName,                    (Color?)null),
                ("DOB",     r.DateOfBirth?.ToString("yyyy-MM-dd"), (Color?)null),
                ("Gender",  r.Gender,                       (Color?)null),
                ("Address", OverlayUI.Truncate(r.Address ?? "—", 30), (Color?)null),
            };
            var statusRows = new[]
            {
                ("Parole",        r.IsOnParole    ? "Active" : "None", (Color?)(r.IsOnParole    ? OverlayTheme.Warning  : OverlayTheme.TextSecondary)),
                ("Probation",     r.IsOnProbation ? "Active" : "None", (Color?)(r.IsOnProbation ? OverlayTheme.Warning  : OverlayTheme.TextSecondary)),
                ("Warrant for",   r.IsWanted      ? WarrantReason(r) : "None",
                                                                          (Color?)(r.IsWanted      ? OverlayTheme.Danger   : OverlayTheme.TextSecondary)),
                ("Times stopped", r.TimesStopped.ToString(),     (Color?)null),
                ("Prior citations", r.CitationCount.ToString(),  (Color?)null),
                ("Advisory",      OverlayUI.Truncate(r.AdvisoryText ?? "—", 28),
                                                                          (Color?)(string.IsNullOrWhiteSpace(r.AdvisoryText) ? OverlayTheme.TextMuted : OverlayTheme.Warning)),
            };
            var licenseRows = new[]
            {
                ("Driver license",  FormatLicense(r),                       (Color?)ColorFor(r.LicenseStatus)),
                ("Weapon permit",   r.WeaponPermitStatus.ToString(),        (Color?)ColorFor(r.WeaponPermitStatus)),
                ("Hunting permit",  r.HuntingPermitStatus.ToString(),       (Color?)ColorFor(r.HuntingPermitStatus)),
                ("Fishing permit",  r.FishingPermitStatus.ToString(),       (Color?)ColorFor(r.FishingPermitStatus)),
            };

            float leftY = offset;
            float rightY = twoCol ? offset : leftY;
            leftY = DrawIosTableClipped(g, leftCol, leftY, "Identity", identityRows, content, 0.38f);
            leftY = DrawIosTableClipped(g, leftCol, leftY, "Status", statusRows, content, 0.38f);
            // In one-column mode the license table starts where the status table ended.
            rightY = twoCol ? offset : leftY;
            rightY = DrawIosTableClipped(g, rightCol, rightY, "License & Permits", licenseRows, content, 0.38f);
            if (_detailHistory != null)
            {
                var historyRows = BuildPriorRows(_detailHistory, out int toggleRow).ToArray();
                float historyStart = rightY;
                rightY = DrawIosTableClipped(g, rightCol, rightY, "Prior History", historyRows, content, 0.34f);
                // The hit row is located with the same 22 title and 36 row heights IosTableHeight
                // uses. For example, toggleRow 7 puts it 22 + 252 below the history table's start.
                if (toggleRow >= 0)
                {
                    float titleH = OverlayTheme.S(22f);
                    float rowH = OverlayTheme.S(36f);
                    float histY = historyStart + titleH + toggleRow * rowH;
                    RectangleF histHit = new RectangleF(rightCol.X, histY, rightCol.Width, rowH);
                    if (FullyVisible(histHit, content))
                        _priorMoreHit = histHit;
                }
            }
            offset = Math.Max(leftY, rightY);

            _detailScroll.ContentHeight = Math.Max(0f, offset - content.Y + _detailScroll.Offset);
            _detailScroll.Clamp();
            _mugshotSlots?.Replace(earmarks);

            DrawIosScrollbar(g, new RectangleF(b.Right - OverlayTheme.S(6f), content.Y, OverlayTheme.S(3f), content.Height), _detailScroll);
        }

        private static void DrawIosCardWithHole(Rage.Graphics g, RectangleF r, Color fill, float radius, RectangleF hole)
        {
            // Two shadow passes, offset 1 and 2 with alphas 28 and 14, then the fill with the
            // hole, then the border.
            for (int i = 1; i <= 2; i++)
            {
                float off = OverlayTheme.S(i);
                Color shadowCol = Color.FromArgb(i == 1 ? 28 : 14, 0, 0, 0);
                OverlayUI.FillRoundedRect(g, new RectangleF(r.X + off, r.Y + off + OverlayTheme.S(1f), r.Width, r.Height), shadowCol, radius);
            }
            OverlayUI.PaintWithHoles(g, r, fill, new[] { hole });
            OverlayUI.StrokeRoundedRect(g, r, OverlayTheme.IosCardBorder, radius, 1f);
        }

        private static RectangleF MugshotCutoutRect(RectangleF r)
        {
            if (r.Width <= 0f || r.Height <= 0f) return RectangleF.Empty;
            return new RectangleF(r.X, r.Y, r.Width, r.Height * MugshotCutoutHeightRatio);
        }

        /// <summary>
        /// Draws a whole table when it fits the viewport. When the table is wholly outside, nothing
        /// is drawn but its height is still returned so later tables keep their places. When the
        /// table is partly visible, the title and each row are drawn only if individually fully
        /// visible.
        /// </summary>
        private static float DrawIosTableClipped(Rage.Graphics g, RectangleF area, float y, string title,
            (string Label, string Value, Color? ValueColor)[] rows, RectangleF viewport, float labelColRatio = 0.38f)
        {
            title = L.Source(title);
            float h = IosTableHeight(rows?.Length ?? 0, !string.IsNullOrEmpty(title));
            var tableRect = new RectangleF(area.X, y, area.Width, h);
            if (FullyVisible(tableRect, viewport))
            {
                OverlayUI.DrawTable(g, area, y, title, rows ?? new (string, string, Color?)[0], labelColRatio);
                return y + h;
            }

            if (!IntersectsVertically(tableRect, viewport)) return y + h; // honour virtual flow
            float headerH = OverlayTheme.S(22f), rowH = OverlayTheme.S(36f), pad = OverlayTheme.S(16f);

            if (!string.IsNullOrEmpty(title))
            {
                if (FullyVisible(new RectangleF(area.X, y, area.Width, headerH), viewport))
                    OverlayUI.DrawTextMasked(g, title.ToUpperInvariant(), OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                        new PointF(area.X + pad, y + OverlayTheme.S(2f)), OverlayTheme.TextSecondary);
                y += headerH;
            }

            if (rows != null)
            {
                for (int i = 0; i < rows.Length; i++)
                {
                    RectangleF rowRect = new RectangleF(area.X, y + i * rowH, area.Width, rowH);
                    if (!FullyVisible(rowRect, viewport)) continue;
                    OverlayUI.FillMasked(g, rowRect, OverlayTheme.IosCard);
                    if (i < rows.Length - 1)
                        OverlayUI.FillMasked(g, new RectangleF(area.X + pad, rowRect.Bottom - 1f, area.Width - pad * 2f, 1f), OverlayTheme.IosSeparator);

                    var (label, value, color) = rows[i];
                    label = L.Source(label);
                    value = L.Source(value);
                    // The value may take the part of the width right of the label ratio less two
                    // pads. The label then gets what remains after the measured value and three
                    // pads.
                    float valueMaxW = area.Width * (1 - labelColRatio) - pad * 2f;
                    string valueDrawn = string.IsNullOrEmpty(value) ? "—" : value;
                    valueDrawn = OverlayUI.TruncateToWidth(valueDrawn, OverlayTheme.FontUI, OverlayTheme.SizeBody, Math.Max(0f, valueMaxW));
                    var vm = Rage.Graphics.MeasureText(valueDrawn, OverlayTheme.FontUI, OverlayTheme.SizeBody);
                    float labelSlotW = Math.Max(0f, area.Right - pad * 3f - vm.Width - (area.X + pad));
                    string labelDrawn = OverlayUI.TruncateToWidth(label, OverlayTheme.FontUI, OverlayTheme.SizeBody, labelSlotW);
                    float ly = OverlayUI.CenterTextY(rowRect, labelDrawn, OverlayTheme.FontUI, OverlayTheme.SizeBody);
                    OverlayUI.DrawTextMasked(g, labelDrawn, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        new PointF(area.X + pad, ly), OverlayTheme.TextPrimary);
                    OverlayUI.DrawTextMasked(g, valueDrawn, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        new PointF(area.Right - pad - vm.Width, ly), color ?? OverlayTheme.TextSecondary);
                }
            }
            // Equals the starting y plus the full table height whatever was drawn, since y was
            // only advanced past the title on a local copy.
            return tableRect.Bottom;
        }

        private static float IosTableHeight(int rowCount, bool hasTitle)
        {
            // For example, four rows with a title give 22 + 4 × 36 + 14 = 180.
            return (hasTitle ? OverlayTheme.S(22f) : 0f) + OverlayTheme.S(36f) * Math.Max(0, rowCount) + OverlayTheme.S(14f);
        }

        // -------- Prior History ------------------------------------

        private void DrawPriorHistory(Rage.Graphics g, RectangleF area, float y, RectangleF viewport)
        {
            PriorPedHistory history = _detailHistory;
            if (history == null) return;
            // Emptied first so the toggle is clickable only when it is placed again below.
            _priorMoreHit = RectangleF.Empty;

            var rows = BuildPriorRows(history, out int toggleRow);
            // An empty viewport or the IsIos theme draws the full table; the Win2k pane uses the
            // clipped version.
            if (viewport == RectangleF.Empty || OverlayTheme.IsIos)
                OverlayUI.DrawTable(g, area, y, "PRIOR HISTORY", rows.ToArray(), 0.34f);
            else
                DrawPriorHistoryTableClipped(g, area, y, rows, viewport);

            if (toggleRow >= 0)
            {
                float titleH = OverlayTheme.S(22f);
                // Row heights must match the table being drawn: 36 for DrawTable under IsIos, and
                // 24 plus a 22 column header for the Win2k clipped table.
                float rowH = OverlayTheme.IsIos ? OverlayTheme.S(36f) : OverlayTheme.S(24f);
                float columnHeaderH = OverlayTheme.IsIos ? 0f : OverlayTheme.S(22f);
                RectangleF toggleHit = new RectangleF(area.X, y + titleH + columnHeaderH + toggleRow * rowH, area.Width, rowH);
                // Without a viewport the row only has to overlap the area; with one it must be
                // fully visible.
                bool hitInArea = viewport == RectangleF.Empty && toggleHit.Bottom > area.Y && toggleHit.Y < area.Bottom;
                bool hitInViewport = viewport != RectangleF.Empty && FullyVisible(toggleHit, viewport);
                if (hitInArea || hitInViewport)
                    _priorMoreHit = toggleHit;
            }
        }

        private static void DrawPriorHistoryTableClipped(Rage.Graphics g, RectangleF area, float y,
            List<(string Label, string Value, Color? ValueColor)> rows, RectangleF viewport)
        {
            float titleH = OverlayTheme.S(22f);
            float headerH = OverlayTheme.S(22f);
            float rowH = OverlayTheme.S(24f);
            float labelPad = OverlayTheme.S(12f);
            float valuePad = OverlayTheme.S(12f);
            // The field column takes 34% of the width; values start 12 right of the divider.
            float dividerX = area.X + area.Width * 0.34f;

            if (FullyVisible(new RectangleF(area.X, y, area.Width, titleH), viewport))
            {
                string titleDrawn = OverlayUI.TruncateToWidth(L.Source("PRIOR HISTORY"), OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                    Math.Max(0f, area.Width));
                OverlayUI.DrawTextMasked(g, titleDrawn, OverlayTheme.FontTitle, OverlayTheme.SizeSmall,
                    new PointF(area.X, y), OverlayTheme.AccentBlue);
            }
            y += titleH;

            RectangleF headerRect = new RectangleF(area.X, y, area.Width, headerH);
            if (FullyVisible(headerRect, viewport))
            {
                OverlayUI.FillMasked(g, headerRect, OverlayTheme.TableHeaderBg);
                OverlayUI.DrawTextMasked(g, L.Source("FIELD"), OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(area.X + labelPad, OverlayUI.CenterTextY(headerRect, "FIELD", OverlayTheme.FontUI, OverlayTheme.SizeSmall)),
                    OverlayTheme.TextOnAccent);
                OverlayUI.DrawTextMasked(g, L.Source("VALUE"), OverlayTheme.FontUI, OverlayTheme.SizeSmall,
                    new PointF(dividerX + valuePad, OverlayUI.CenterTextY(headerRect, "VALUE", OverlayTheme.FontUI, OverlayTheme.SizeSmall)),
                    OverlayTheme.TextOnAccent);
                OverlayUI.FillMasked(g, new RectangleF(dividerX, y, 1f, headerH), OverlayTheme.HeaderDivider);
            }
            y += headerH;

            // Rows alternate colours by index, and y advances for every row, drawn or not, so rows
            // keep their positions while scrolled.
            for (int i = 0; i < rows.Count; i++)
            {
                RectangleF rowRect = new RectangleF(area.X, y, area.Width, rowH);
                if (FullyVisible(rowRect, viewport))
                {
                    Color rowBg = i % 2 == 0 ? OverlayTheme.RowEven : OverlayTheme.RowOdd;
                    OverlayUI.FillMasked(g, rowRect, rowBg);
                    OverlayUI.FillMasked(g, new RectangleF(dividerX, y, 1f, rowH), OverlayTheme.DividerLine);

                    var (label, value, color) = rows[i];
                    string labelDrawn = OverlayUI.TruncateToWidth(L.Source(label), OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        Math.Max(0f, dividerX - area.X - labelPad * 2f));
                    OverlayUI.DrawTextMasked(g, labelDrawn, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        new PointF(area.X + labelPad, OverlayUI.CenterTextY(rowRect, labelDrawn, OverlayTheme.FontUI, OverlayTheme.SizeBody)),
                        OverlayTheme.TextSecondary);
                    string valueDrawn = string.IsNullOrEmpty(value) ? "—" : L.Source(value);
                    valueDrawn = OverlayUI.TruncateToWidth(valueDrawn, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        Math.Max(0f, area.Right - dividerX - valuePad * 2f));
                    OverlayUI.DrawTextMasked(g, valueDrawn, OverlayTheme.FontUI, OverlayTheme.SizeBody,
                        new PointF(dividerX + valuePad, OverlayUI.CenterTextY(rowRect, valueDrawn, OverlayTheme.FontUI, OverlayTheme.SizeBody)),
                        color ?? OverlayTheme.TextPrimary);
                }
                y += rowH;
            }

            RectangleF bottomLine = new RectangleF(area.X, y, area.Width, 1f);
            if (FullyVisible(bottomLine, viewport))
                OverlayUI.FillMasked(g, bottomLine, OverlayTheme.ButtonShadow);
        }

        private void TogglePriorExpanded()
        {
            _priorExpanded = !_priorExpanded;
            SoundService.Play(PdSound.ButtonClick);
        }

        /// <summary>
        /// Builds four summary rows, then history entries (at most three unless expanded), then an
        /// optional "More" toggle row whose index is returned, or −1 when there is none. For
        /// example, 7 entries collapsed give rows 0–3 as summaries, rows 4–6 as entries and
        /// toggleRow 7 reading "+4 additional entries".
        /// </summary>
        private List<(string Label, string Value, Color? ValueColor)> BuildPriorRows(PriorPedHistory h, out int toggleRow)
        {
            toggleRow = -1;
            var rows = new List<(string Label, string Value, Color? ValueColor)>
            {
                ("Reported stops", h.ReportedStops.ToString(), default(Color?)),
                ("Reported citations", h.ReportedCitations.ToString(), default(Color?)),
                ("pdComp warnings", h.ReportedWarnings.ToString(),
                    (Color?)(h.ReportedWarnings > 0 ? OverlayTheme.AccentLight : OverlayTheme.TextPrimary)),
                ("Indexed arrests", h.GeneratedArrests.ToString(),
                    (Color?)(h.GeneratedArrests > 0 ? OverlayTheme.Warning : OverlayTheme.TextPrimary))
            };

            int visible = _priorExpanded ? h.Entries.Count : Math.Min(h.Entries.Count, 3);
            foreach (PriorHistoryEntry entry in h.Entries.Take(visible))
            {
                rows.Add((
                    entry.OccurredAt.ToString("yyyy-MM-dd"),
                    OverlayUI.Truncate(KindLabel(entry) + ": " + entry.Detail, 42),
                    ColorForHistory(entry)));
            }

            int remaining = h.Entries.Count - visible;
            if (remaining > 0)
            {
                toggleRow = rows.Count;
                rows.Add(("More", string.Format("+{0} additional {1} (click to expand)",
                    remaining, EntryWord(remaining)), OverlayTheme.TextMuted));
            }
            else if (_priorExpanded && h.Entries.Count > 0)
            {
                toggleRow = rows.Count;
                rows.Add(("More", "Showing all entries (click to collapse)", OverlayTheme.TextMuted));
            }

            // With no entries there is no toggle row, just a single "No prior indexed events"
            // line.
            if (h.Entries.Count == 0)
                rows.Add(("History", "No prior indexed events", OverlayTheme.Success));

            return rows;
        }

        /// <summary>
        /// Built from BuildPriorRows so the box grows with expansion. For 8 rows: 22 + 22 + 8 × 24
        /// + 10 = 246, plus 44 makes 290; the result is never below 118.
        /// </summary>
        private float PriorHistoryBoxHeight(PriorPedHistory h)
        {
            if (h == null) return 0f;
            int toggle;
            var rows = BuildPriorRows(h, out toggle);
            float height = OverlayTheme.S(22f) + OverlayTheme.S(22f) + OverlayTheme.S(24f) * rows.Count + OverlayTheme.S(10f);
            return Math.Max(OverlayTheme.S(118f), height + OverlayTheme.S(44f));
        }

        private static string EntryWord(int count) => count == 1 ? "entry" : "entries";

        private static string KindLabel(PriorHistoryEntry entry)
        {
            // Any kind other than arrest, citation or warning is labelled STOP.
            switch (entry.Kind)
            {
                case PriorHistoryKind.Arrest: return "ARR";
                case PriorHistoryKind.Citation: return "CIT";
                case PriorHistoryKind.Warning: return "WRN";
                default: return "STOP";
            }
        }

        private static Color ColorForHistory(PriorHistoryEntry entry)
        {
            // Felony arrests are Danger; other arrest severities are Warning.
            if (entry.Kind == PriorHistoryKind.Arrest)
                return entry.Severity == ChargeSeverity.Felony ? OverlayTheme.Danger : OverlayTheme.Warning;
            if (entry.Kind == PriorHistoryKind.Warning) return OverlayTheme.AccentGold;
            if (entry.Kind == PriorHistoryKind.Citation) return OverlayTheme.AccentLight;
            return OverlayTheme.TextPrimary;
        }

        private static string FormatLicense(PedRecord r)
        {
            // Appends the expiry as yyyy-MM-dd in parentheses only when one is set.
            string s = r.LicenseStatus.ToString();
            if (r.LicenseExpiry.HasValue)
                s += string.Format(" (exp {0:yyyy-MM-dd})", r.LicenseExpiry);
            return s;
        }

        private static string WarrantReason(PedRecord r)
        {
            // The resolver's null result becomes the generic "Active warrant".
            return WarrantReasonResolver.ForPedRecord(r) ?? "Active warrant";
        }

        private static Color ColorFor(DocumentStatus s)
        {
            // Suspended and Revoked share Danger, and any status not listed is muted.
            switch (s)
            {
                case DocumentStatus.Valid:     return OverlayTheme.Success;
                case DocumentStatus.Expired:   return OverlayTheme.Warning;
                case DocumentStatus.Suspended: return OverlayTheme.Danger;
                case DocumentStatus.Revoked:   return OverlayTheme.Danger;
                default:                       return OverlayTheme.TextMuted;
            }
        }

        private static Color ColorForLicense(ELicenseState s)
        {
            // Only Valid, Expired and Suspended get colours here; every other license state is
            // muted.
            switch (s)
            {
                case ELicenseState.Valid:     return OverlayTheme.Success;
                case ELicenseState.Expired:   return OverlayTheme.Warning;
                case ELicenseState.Suspended: return OverlayTheme.Danger;
                default:                      return OverlayTheme.TextMuted;
            }
        }
    }
}
