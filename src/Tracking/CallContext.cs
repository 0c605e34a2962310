using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Data.Models;
using Rage;

namespace pdComp.Tracking
{
    /// <summary>
    /// The record of the call in progress (the ped and plate checks, BOLO hits and Callout
    /// Interface messages gathered on it) and the history of this duty session's callouts, each with
    /// its own captured data. Bridges write here from game events and fibers while pages read from
    /// the render fiber, so every member takes one lock, and readers only ever get copies.
    /// </summary>
    internal class CallContext
    {
        private const string LspdfrSource = "LSPDFR";
        private const string CalloutInterfaceSource = "Callout Interface";
        private const string StatusDisplayed = "Displayed";
        private const string StatusActive = "Active";
        private const string StatusClosed = "Closed";
        private const string StatusNotAccepted = "Not Accepted";

        private readonly object _gate = new object();
        /// <summary>
        /// Newest first, because both pages list the most recent callouts at the top.
        /// </summary>
        private readonly List<CalloutLogEntry> _history = new List<CalloutLogEntry>();
        /// <summary>
        /// The accepted callout the current call belongs to. It stays the current call after it
        /// finishes, so a report can still be written about it, until the next callout or Clear.
        /// </summary>
        private CalloutLogEntry _callout;
        /// <summary>
        /// Holds the data of a call that has no callout (a traffic stop, a patrol check). It is
        /// never listed in the history and is dropped when a callout starts the next call.
        /// </summary>
        private CalloutLogEntry _loose = NewLooseCall();
        private bool _useCalloutInterfaceCallouts;

        /// <summary>
        /// Copies of the session's callouts, newest first; copies so a page can enumerate them
        /// while a bridge adds events.
        /// </summary>
        public IReadOnlyList<CalloutLogEntry> CalloutHistory
        {
            get { lock (_gate) return _history.Select(Copy).ToList(); }
        }

        /// <summary>
        /// The current call as a copy; the callout fields stay null when no callout is attached.
        /// </summary>
        public CallContextSnapshot Snapshot
        {
            get
            {
                lock (_gate)
                {
                    return _callout != null ? ToSnapshot(_callout) : ToSnapshot(_loose, isCallout: false);
                }
            }
        }

        /// <summary>
        /// The data captured while one callout was the current call, so a report can be seeded
        /// from an earlier callout. Null when the id is not in the history (for example after a
        /// Clear).
        /// </summary>
        public CallContextSnapshot SnapshotForCallout(Guid id)
        {
            lock (_gate)
            {
                var entry = _history.FirstOrDefault(e => e.Id == id);
                return entry == null ? null : ToSnapshot(entry);
            }
        }

        /// <summary>
        /// Says whether Callout Interface's callout stream supplies the history. Only one source
        /// may open history entries, otherwise the same callout would be listed twice: with it,
        /// Callout Interface messages and details open entries and police-mod callout events are
        /// ignored; without it, those messages only annotate the current call.
        /// </summary>
        public void UseCalloutInterfaceCallouts(bool use)
        {
            lock (_gate) _useCalloutInterfaceCallouts = use;
        }

        public void RecordCalloutDisplayed(string key, string title, string location)
        {
            lock (_gate)
            {
                if (_useCalloutInterfaceCallouts) return;
                // The same handle offered twice is one callout, so an open entry is reused.
                var entry = FindOpen(key, title) ?? Open(key, title, LspdfrSource);
                Annotate(entry, title, location);
                if (entry.DisplayedAtUtc == null) entry.DisplayedAtUtc = DateTime.UtcNow;
                if (entry.Status == null) entry.Status = StatusDisplayed;
            }
        }

        /// <summary>
        /// Accepting a callout starts the next call: the callout becomes the current call and the
        /// data gathered before it is dropped, while earlier callouts keep theirs in the history.
        /// </summary>
        public void RecordCalloutAccepted(string key, string title, string location)
        {
            lock (_gate)
            {
                if (_useCalloutInterfaceCallouts) return;
                var entry = FindOpen(key, title) ?? Open(key, title, LspdfrSource);
                Annotate(entry, title, location);
                entry.AcceptedAtUtc = DateTime.UtcNow;
                entry.Status = StatusActive;
                StartCall(entry);
            }
            Game.LogTrivial("[pdComp] Callout accepted: " + (title ?? "Callout") + ".");
        }

        public void RecordCalloutNotAccepted(string key, string title, string location)
        {
            lock (_gate)
            {
                if (_useCalloutInterfaceCallouts) return;
                var entry = FindOpen(key, title) ?? Open(key, title, LspdfrSource);
                Annotate(entry, title, location);
                // An accepted callout cannot be declined afterwards; a stray event leaves it as is.
                if (entry.AcceptedAtUtc == null) entry.Status = StatusNotAccepted;
            }
        }

        /// <summary>
        /// Closes the callout but keeps it as the current call, since the report about it is
        /// usually written after it ends. A finish with no earlier record (say, after a Clear)
        /// still lists the callout, as closed.
        /// </summary>
        public void RecordCalloutFinished(string key, string title)
        {
            lock (_gate)
            {
                if (_useCalloutInterfaceCallouts) return;
                var entry = FindOpen(key, title) ?? Open(key, title, LspdfrSource);
                Annotate(entry, title, null);
                entry.FinishedAtUtc = DateTime.UtcNow;
                entry.Status = StatusClosed;
            }
            Game.LogTrivial("[pdComp] Callout finished: " + (title ?? "Callout") + ".");
        }

        /// <summary>
        /// Settles statuses that no event settles. The police mod runs one callout at a time, and
        /// Callout Interface's stream never says when a callout ends, so any callout still shown
        /// as running once a later one is the current call is closed at the later one's start,
        /// and an offer that was followed by a later callout counts as not accepted.
        /// </summary>
        public void UpdateCalloutStatuses()
        {
            lock (_gate) Reconcile();
        }

        public void AddPedCheck(PedRecord record, string source, string detail)
        {
            if (record == null) return;
            var name = record.FullName;
            lock (_gate)
            {
                var call = CurrentCall();
                Append(call, new CallContextEvent
                {
                    AtUtc = DateTime.UtcNow,
                    Kind = "PED",
                    Primary = string.IsNullOrWhiteSpace(name) ? "Unknown" : name,
                    Detail = string.IsNullOrWhiteSpace(detail) ? "Ped check" : detail.Trim(),
                    Source = SourceOrDefault(source),
                    IsFlagged = record.IsWanted
                });
                AddDistinct(call.Subjects, name);
            }
        }

        public void AddPlateCheck(VehicleRecord record, string source)
        {
            if (record == null) return;
            var plate = NormalizePlate(record.LicensePlate);
            lock (_gate)
            {
                var call = CurrentCall();
                Append(call, new CallContextEvent
                {
                    AtUtc = DateTime.UtcNow,
                    Kind = "PLATE",
                    Primary = plate ?? "Unknown",
                    Detail = PlateDetail(record),
                    Source = SourceOrDefault(source),
                    IsFlagged = record.IsStolen || record.HasActiveBolos || record.IsPdCompAlprHit
                });
                AddDistinct(call.Plates, plate);
            }
        }

        /// <summary>
        /// The BOLO scanner reports a sighted BOLO on every scan, so a plate already logged as a
        /// BOLO hit on this call is not logged again.
        /// </summary>
        public void AddBoloHit(VehicleBolo bolo)
        {
            var plate = NormalizePlate(bolo?.Plate);
            if (plate == null) return;
            lock (_gate)
            {
                var call = CurrentCall();
                if (call.Events.Any(e => e.Kind == "BOLO" && string.Equals(e.Primary, plate, StringComparison.OrdinalIgnoreCase)))
                    return;
                var detail = string.IsNullOrWhiteSpace(bolo.Reason) ? "Active BOLO" : "BOLO: " + bolo.Reason.Trim();
                if (!string.IsNullOrWhiteSpace(bolo.ModelName)) detail = bolo.ModelName.Trim() + " | " + detail;
                Append(call, new CallContextEvent
                {
                    AtUtc = DateTime.UtcNow,
                    Kind = "BOLO",
                    Primary = plate,
                    Detail = detail,
                    Source = "pdComp BOLO",
                    IsFlagged = true
                });
                AddDistinct(call.Plates, plate);
            }
        }

        /// <summary>
        /// A message from a Callout Interface callout. When Callout Interface supplies the
        /// history, a title other than the current callout's opens that callout as the next call.
        /// </summary>
        public void AddCalloutInterfaceMessage(string title, string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            lock (_gate)
            {
                var call = _useCalloutInterfaceCallouts ? CalloutInterfaceCall(title) : CurrentCall();
                Append(call, new CallContextEvent
                {
                    AtUtc = DateTime.UtcNow,
                    Kind = "MSG",
                    Primary = string.IsNullOrWhiteSpace(title) ? (call.Title ?? "Callout") : title.Trim(),
                    Detail = message.Trim(),
                    Source = CalloutInterfaceSource
                });
            }
        }

        /// <summary>
        /// Priority and agency from Callout Interface; a blank value keeps what is already known.
        /// Without Callout Interface as the history source they go on the current callout, if any.
        /// </summary>
        public void UpdateCalloutInterfaceDetails(string title, string priority, string agency)
        {
            lock (_gate)
            {
                var entry = _useCalloutInterfaceCallouts ? CalloutInterfaceCall(title) : _callout;
                if (entry == null) return;
                if (!string.IsNullOrWhiteSpace(priority)) entry.Priority = priority.Trim();
                if (!string.IsNullOrWhiteSpace(agency)) entry.Agency = agency.Trim();
            }
        }

        /// <summary>
        /// Clear Call Data: drops the current call and the callout history with the data each
        /// callout captured. Returns the number of events the current call held, the same count
        /// the reset preview shows.
        /// </summary>
        public int Clear()
        {
            lock (_gate)
            {
                int count = CurrentCall().Events.Count;
                _history.Clear();
                _callout = null;
                _loose = NewLooseCall();
                return count;
            }
        }

        // ---------- helpers (all called under _gate) ----------

        private CalloutLogEntry CurrentCall()
        {
            return _callout ?? _loose;
        }

        private void StartCall(CalloutLogEntry entry)
        {
            _callout = entry;
            _loose = NewLooseCall();
            Reconcile();
        }

        private void Reconcile()
        {
            var current = _callout;
            if (current == null) return;
            var startedAt = current.AcceptedAtUtc ?? current.CreatedAtUtc;
            // The history is newest first, so only the entries after the current one are older.
            for (int i = _history.IndexOf(current) + 1; i > 0 && i < _history.Count; i++)
            {
                var entry = _history[i];
                if (entry.Status == StatusActive)
                {
                    entry.Status = StatusClosed;
                    if (entry.FinishedAtUtc == null) entry.FinishedAtUtc = startedAt;
                }
                else if (entry.Status == StatusDisplayed)
                {
                    entry.Status = StatusNotAccepted;
                }
            }
        }

        /// <summary>
        /// The Callout Interface callout a message or detail belongs to: the current one when the
        /// title matches (or none is given), otherwise a new entry that starts the next call.
        /// </summary>
        private CalloutLogEntry CalloutInterfaceCall(string title)
        {
            var current = _callout;
            if (current != null && current.Source == CalloutInterfaceSource && current.Status == StatusActive
                && (string.IsNullOrWhiteSpace(title) || string.Equals(current.Title, title.Trim(), StringComparison.OrdinalIgnoreCase)))
                return current;

            var entry = Open(null, title, CalloutInterfaceSource);
            var now = DateTime.UtcNow;
            entry.DisplayedAtUtc = now;
            entry.AcceptedAtUtc = now;
            entry.Status = StatusActive;
            StartCall(entry);
            Game.LogTrivial("[pdComp] Callout Interface callout logged: " + entry.Title + ".");
            return entry;
        }

        /// <summary>
        /// The newest police-mod entry for this callout that has not ended. The key ties the
        /// events of one callout together; without a key the title has to do.
        /// </summary>
        private CalloutLogEntry FindOpen(string key, string title)
        {
            return _history.FirstOrDefault(e =>
                e.Source == LspdfrSource
                && e.Status != StatusClosed && e.Status != StatusNotAccepted
                && (key != null
                    ? e.Key == key
                    : string.Equals(e.Title, TitleOrDefault(title), StringComparison.OrdinalIgnoreCase)));
        }

        private CalloutLogEntry Open(string key, string title, string source)
        {
            var entry = new CalloutLogEntry
            {
                Id = Guid.NewGuid(),
                Key = key,
                Title = TitleOrDefault(title),
                Source = source,
                CreatedAtUtc = DateTime.UtcNow
            };
            _history.Insert(0, entry);
            return entry;
        }

        /// <summary>
        /// A later event may know a better title or the location; what is blank now never wipes
        /// what was known.
        /// </summary>
        private static void Annotate(CalloutLogEntry entry, string title, string location)
        {
            if (!string.IsNullOrWhiteSpace(title)) entry.Title = title.Trim();
            if (!string.IsNullOrWhiteSpace(location)) entry.Location = location.Trim();
        }

        private static CalloutLogEntry NewLooseCall()
        {
            return new CalloutLogEntry { CreatedAtUtc = DateTime.UtcNow };
        }

        private static void Append(CalloutLogEntry call, CallContextEvent evt)
        {
            call.Events.Add(evt);
            // A call with no callout takes its source from what first put data on it.
            if (call.Source == null) call.Source = evt.Source;
        }

        private static void AddDistinct(List<string> list, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            value = value.Trim();
            if (!list.Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase))) list.Add(value);
        }

        private static CallContextSnapshot ToSnapshot(CalloutLogEntry entry, bool isCallout = true)
        {
            return new CallContextSnapshot
            {
                Subjects = entry.Subjects.ToList(),
                Plates = entry.Plates.ToList(),
                Events = entry.Events.ToList(),
                StartedAtUtc = entry.AcceptedAtUtc ?? entry.DisplayedAtUtc ?? entry.CreatedAtUtc,
                Source = entry.Source,
                // The call without a callout is held in an entry too, but it has no callout to name.
                CalloutId = isCallout ? entry.Id : (Guid?)null,
                CalloutTitle = entry.Title,
                CalloutStatus = entry.Status,
                CalloutLocation = entry.Location,
                CalloutPriority = entry.Priority,
                CalloutAgency = entry.Agency,
                CalloutAcceptedAtUtc = entry.AcceptedAtUtc,
                CalloutFinishedAtUtc = entry.FinishedAtUtc
            };
        }

        private static CalloutLogEntry Copy(CalloutLogEntry e)
        {
            return new CalloutLogEntry
            {
                Id = e.Id,
                Key = e.Key,
                Title = e.Title,
                Source = e.Source,
                Location = e.Location,
                Priority = e.Priority,
                Agency = e.Agency,
                Status = e.Status,
                CreatedAtUtc = e.CreatedAtUtc,
                DisplayedAtUtc = e.DisplayedAtUtc,
                AcceptedAtUtc = e.AcceptedAtUtc,
                FinishedAtUtc = e.FinishedAtUtc,
                Subjects = e.Subjects.ToList(),
                Plates = e.Plates.ToList(),
                Events = e.Events.ToList()
            };
        }

        /// <summary>
        /// What the vehicle is and why it matters, for example "Bravado Buffalo | STOLEN".
        /// </summary>
        private static string PlateDetail(VehicleRecord record)
        {
            var parts = new List<string>();
            var vehicle = string.Join(" ", new[] { record.Make, record.Model }
                .Where(p => !string.IsNullOrWhiteSpace(p) && p != "Unknown")).Trim();
            if (vehicle.Length > 0) parts.Add(vehicle);
            if (record.IsStolen) parts.Add("STOLEN");
            if (record.HasActiveBolos) parts.Add(string.IsNullOrWhiteSpace(record.BoloSummary) ? "BOLO" : "BOLO: " + record.BoloSummary.Trim());
            if (record.IsPdCompAlprHit) parts.Add(record.AlprHitSummary);
            return parts.Count == 0 ? "Plate check" : string.Join(" | ", parts);
        }

        private static string NormalizePlate(string plate)
        {
            return string.IsNullOrWhiteSpace(plate) ? null : plate.Trim().ToUpperInvariant();
        }

        private static string TitleOrDefault(string title)
        {
            return string.IsNullOrWhiteSpace(title) ? "Callout" : title.Trim();
        }

        private static string SourceOrDefault(string source)
        {
            return string.IsNullOrWhiteSpace(source) ? "pdComp" : source.Trim();
        }
    }
}
