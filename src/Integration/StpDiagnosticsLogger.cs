/*
 * Records STP event payloads, ped and vehicle snapshots and nearby-entity probes to one
 * append-only text file, but only when constructed with enabled set to true; every logging method
 * returns early otherwise. Each public entry point formats text and funnels it through Line, which
 * creates the log folder on demand, appends under a lock, and stops writing for good after the
 * first I/O failure. Event snapshots each ped or vehicle argument. WorldMetadataProbe snapshots
 * the player and focus entities, then scans the world around an origin, using handle-keyed sets so
 * no entity is snapshotted twice in one probe. Start and Stop bracket a session with timestamped
 * headers.
 */
using System;
using System.Linq;
using System.IO;
using Rage;
using LSPD_First_Response.Mod.API;
using pdComp.Data.Models;

namespace pdComp.Integration
{
    /// <summary>
    /// Append-only STP diagnostics for catching real integration payloads.
    /// This intentionally logs public STP event arguments and RPH/API metadata only.
    /// </summary>
    internal sealed class StpDiagnosticsLogger
    {
        /// <summary>
        /// Fixed at construction; checked by every logging method and again inside Line, so a
        /// disabled logger never touches the file system.
        /// </summary>
        private readonly bool _enabled;
        private readonly string _filePath;
        /// <summary>
        /// Serialises folder creation and the append so concurrent Line calls cannot interleave
        /// partial writes.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Set by the first exception in Line; after that Line returns immediately, so the failure
        /// reaches the RPH log once rather than on every line.
        /// </summary>
        private bool _writeFailed;

        public StpDiagnosticsLogger(bool enabled)
        {
            _enabled = enabled;
            // Relative path, so it resolves against the process's current working directory.
            _filePath = Path.Combine("Plugins", "LSPDFR", "pdComp", "logs", "stp-diagnostics.log");
        }

        public bool Enabled
        {
            get { return _enabled; }
        }

        public string FilePath
        {
            get { return _filePath; }
        }

        public void Start()
        {
            if (!_enabled) return;

            Header("STP DIAGNOSTIC SESSION START");
            Line("This log records STP public events, public API probes, and RPH metadata visible to pdComp.");
            Line("Use it to decide what can be integrated reliably and what is only visible as a UI action.");

            // Each line from StpApi.DescribePublicApi is prefixed with "API" so probe results can
            // be told apart from event lines.
            foreach (var line in StpApi.DescribePublicApi())
                Line("API " + line);

            Game.LogTrivial("[pdComp] STP diagnostics enabled: " + _filePath);
        }

        public void Stop()
        {
            if (!_enabled) return;
            Header("STP DIAGNOSTIC SESSION END");
        }

        public void Subscription(string eventName, bool success, string mode)
        {
            if (!_enabled) return;
            Line("Subscribe " + mode + ": " + eventName + " => " + (success ? "OK" : "unavailable"));
        }

        public void Note(string message)
        {
            if (!_enabled || String.IsNullOrWhiteSpace(message)) return;
            Line(message);
        }

        public void Event(string eventName, object[] args)
        {
            if (!_enabled) return;
            // A null argument array is treated as an empty payload, so the count logs 0 and both
            // loops are skipped.
            args = args ?? new object[0];

            Header("EVENT " + eventName);
            Line("Payload count: " + args.Length);

            // The explanatory note is written only for empty payloads whose event name contains
            // FieldDrugTest or WeaponSerialCheck, ignoring case.
            if (args.Length == 0 && LooksLikeEvidenceTestingEvent(eventName))
                Line("No payload was exposed for this evidence-testing event; selected item/result cannot be read from the public event alone.");

            for (int i = 0; i < args.Length; i++)
                Line(String.Format("arg[{0}] = {1}", i, DescribeArg(args[i])));

            // Second pass after all one-line argument summaries, so the compact list stays
            // together before the longer multi-line snapshots.
            for (int i = 0; i < args.Length; i++)
            {
                var ped = args[i] as Ped;
                if (ped != null)
                {
                    PedSnapshot("arg[" + i + "] ped snapshot", ped);
                    continue;
                }

                var vehicle = args[i] as Vehicle;
                if (vehicle != null)
                    VehicleSnapshot("arg[" + i + "] vehicle snapshot", vehicle);
            }
        }

        public void PedSnapshot(string label, Ped ped)
        {
            if (!_enabled) return;
            Line("-- " + label);

            if (ped == null)
            {
                Line("Ped: null");
                return;
            }

            bool exists = Exists(ped);
            Line(String.Format("Ped: exists={0}, handle={1}, model={2}", exists, HandleOf(ped), ModelOf(ped)));
            // A ped that no longer exists gets only the header line; persona, vehicle state and
            // STP reads are skipped.
            if (!exists) return;

            // Each section has its own try, so a failed persona read still lets the vehicle state
            // and STP values be logged.
            try
            {
                var persona = Functions.GetPersonaForPed(ped);
                if (persona != null)
                {
                    Line("Persona: " +
                        String.Format("{0} {1}, DOB={2:yyyy-MM-dd}, ",
                            persona.Forename, persona.Surname, persona.Birthday) +
                        String.Format("License={0}, Wanted={1}", persona.ELicenseState, persona.Wanted));
                }
                else
                {
                    Line("Persona: null");
                }
            }
            catch (Exception ex)
            {
                Line("Persona read failed: " + ex.Message);
            }

            try
            {
                bool inVehicle = ped.IsInAnyVehicle(false);
                Line("Ped vehicle state: inVehicle=" + inVehicle + (inVehicle ? ", currentVehicle=" + VehicleSummary(ped.CurrentVehicle) : String.Empty));
            }
            catch (Exception ex)
            {
                Line("Ped vehicle state failed: " + ex.Message);
            }

            // PedBool passes the method name as a string to StpApi.TryGetPedBoolean and logs
            // "unavailable" whenever that returns false.
            PedBool("isPedStopped", ped);
            PedBool("isPedGrabbed", ped);
            PedBool("isPedAlcoholOverLimit", ped);
            PedBool("isPedUnderDrugsInfluence", ped);

            var pedItems = StpSearchResultReader.ReadPedItems(ped);
            LogItems("Ped search reader", pedItems);

            // Vehicle-context items are read from the ped itself, not from any vehicle it
            // occupies.
            var vehicleItems = StpSearchResultReader.ReadVehicleContextItems(ped);
            LogItems("Vehicle search reader on ped metadata", vehicleItems);

            var metadata = StpSearchResultReader.ReadPedMetadata(ped);
            LogMetadata(metadata);
        }

        public void VehicleSnapshot(string label, Vehicle vehicle)
        {
            if (!_enabled) return;
            Line("-- " + label);

            if (vehicle == null)
            {
                Line("Vehicle: null");
                return;
            }

            bool exists = Exists(vehicle);
            Line("Vehicle: " + VehicleSummary(vehicle) + ", exists=" + exists);
            if (!exists) return;

            // One status variable serves both queries; each Try call overwrites it before it is
            // logged.
            DocumentStatus status;
            if (StpApi.TryGetVehicleRegistrationStatus(vehicle, out status))
                Line("STP getVehicleRegistrationStatus=" + status);
            else
                Line("STP getVehicleRegistrationStatus unavailable");

            if (StpApi.TryGetVehicleInsuranceStatus(vehicle, out status))
                Line("STP getVehicleInsuranceStatus=" + status);
            else
                Line("STP getVehicleInsuranceStatus unavailable");

            var items = StpSearchResultReader.ReadVehicleItems(vehicle);
            LogItems("Vehicle search reader", items);

            var metadata = StpSearchResultReader.ReadVehicleMetadata(vehicle);
            LogMetadata(metadata);
        }

        public void WorldMetadataProbe(string label, Ped focusPed, Vehicle focusVehicle)
        {
            if (!_enabled) return;

            Header("WORLD METADATA PROBE " + (label ?? String.Empty));
            Line("Scanning player, event entity, and nearby metadata-bearing entities for STP search/evidence state.");

            // Keyed by HandleOf strings; AddSeen fills them here so the world scans below skip the
            // player and focus entities.
            var seenPeds = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenVehicles = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var player = PlayerPed();
            // AddSeen returns false for a null, non-existent or already-seen entity, so if
            // focusPed is the player it is snapshotted only once.
            if (AddSeen(seenPeds, player))
                PedSnapshot("player ped probe", player);
            if (AddSeen(seenPeds, focusPed))
                PedSnapshot("focus ped probe", focusPed);
            if (AddSeen(seenVehicles, focusVehicle))
                VehicleSnapshot("focus vehicle probe", focusVehicle);

            Vector3 origin;
            // Origin priority is focus vehicle, then focus ped, then player; if none has a
            // readable position, hasOrigin is false and the scans apply no radius filter.
            bool hasOrigin = TryGetProbeOrigin(focusVehicle, focusPed, player, out origin);
            ScanPeds(hasOrigin, origin, seenPeds);
            ScanVehicles(hasOrigin, origin, seenVehicles);
        }

        public void LogItems(string label, System.Collections.Generic.IEnumerable<string> items)
        {
            if (!_enabled) return;
            // Null becomes empty and blank strings are dropped before counting; with 42 items the
            // count says 42, 30 item lines follow, then "... 12 more".
            var list = (items ?? Enumerable.Empty<string>()).Where(i => !String.IsNullOrWhiteSpace(i)).ToList();
            Line(String.Format("{0}: {1} item(s)", label, list.Count));
            foreach (var item in list.Take(30))
                Line("  item=" + item);
            if (list.Count > 30)
                Line("  ... " + (list.Count - 30) + " more");
        }

        /// <summary>
        /// StpApi.TryGetPedBoolean receives the method name as a string and logs "unavailable"
        /// whenever it returns false.
        /// </summary>
        private void PedBool(string methodName, Ped ped)
        {
            bool value;
            if (StpApi.TryGetPedBoolean(methodName, ped, out value))
                Line("STP " + methodName + "=" + value);
            else
                Line("STP " + methodName + " unavailable");
        }

        private void ScanPeds(bool hasOrigin, Vector3 origin, System.Collections.Generic.HashSet<string> seen)
        {
            // scanned counts every existing ped visited, including seen or distant ones, up to any
            // early break.
            int scanned = 0;
            int logged = 0;

            try
            {
                foreach (var p in Rage.World.GetAllPeds())
                {
                    if (!Exists(p)) continue;
                    scanned++;
                    if (HasSeen(seen, p)) continue;

                    // Distance is checked as squared distance against 45 squared (2025); without
                    // an origin every ped counts as near.
                    bool near = !hasOrigin || WithinRadius(p, origin, 45f);
                    if (!near) continue;

                    var pedItems = StpSearchResultReader.ReadPedItems(p);
                    var vehicleItems = StpSearchResultReader.ReadVehicleContextItems(p);
                    var metadata = StpSearchResultReader.ReadPedMetadata(p);
                    // Only peds with at least one item or metadata entry are snapshotted;
                    // PedSnapshot then reads these same values again for logging.
                    if (pedItems.Count == 0 && vehicleItems.Count == 0 && metadata.Count == 0) continue;

                    AddSeen(seen, p);
                    PedSnapshot(String.Format("nearby ped metadata candidate {0}", logged + 1), p);
                    logged++;
                    // At most 12 snapshots per scan; the break also stops counting, so scanned
                    // then covers only the peds visited so far.
                    if (logged >= 12) break;
                }
            }
            catch (Exception ex)
            {
                // An exception from enumeration or a snapshot ends the scan, but the summary below
                // is still written with the partial counts.
                Line("Nearby ped scan failed: " + ex.Message);
            }

            // Radius prints as "45" when an origin exists, otherwise "all".
            Line(String.Format("Nearby ped scan: scanned={0}, logged={1}, radius={2}",
                scanned, logged, hasOrigin ? (45f).ToString("0") : "all"));
        }

        /// <summary>
        /// Same flow as ScanPeds: skips gone or seen vehicles, applies the 45 m filter, and
        /// snapshots up to 12 vehicles that have items or metadata.
        /// </summary>
        private void ScanVehicles(bool hasOrigin, Vector3 origin, System.Collections.Generic.HashSet<string> seen)
        {
            int scanned = 0;
            int logged = 0;

            try
            {
                foreach (var v in Rage.World.GetAllVehicles())
                {
                    if (!Exists(v)) continue;
                    scanned++;
                    if (HasSeen(seen, v)) continue;

                    bool near = !hasOrigin || WithinRadius(v, origin, 45f);
                    if (!near) continue;

                    var items = StpSearchResultReader.ReadVehicleItems(v);
                    var metadata = StpSearchResultReader.ReadVehicleMetadata(v);
                    if (items.Count == 0 && metadata.Count == 0) continue;

                    AddSeen(seen, v);
                    VehicleSnapshot(String.Format("nearby vehicle metadata candidate {0}", logged + 1), v);
                    logged++;
                    if (logged >= 12) break;
                }
            }
            catch (Exception ex)
            {
                Line("Nearby vehicle scan failed: " + ex.Message);
            }

            Line(String.Format("Nearby vehicle scan: scanned={0}, logged={1}, radius={2}",
                scanned, logged, hasOrigin ? (45f).ToString("0") : "all"));
        }

        private void LogMetadata(System.Collections.Generic.List<StpMetadataEntry> entries)
        {
            // Null becomes an empty list; only the first 80 entries are printed, each type name
            // shortened by ShortType.
            entries = entries ?? new System.Collections.Generic.List<StpMetadataEntry>();
            Line("Metadata readable entries: " + entries.Count);
            foreach (var entry in entries.Take(80))
                Line("  " + entry.Key + " (" + ShortType(entry.TypeName) + ") = " + entry.Value);
            if (entries.Count > 80)
                Line("  ... " + (entries.Count - 80) + " more");
        }

        private void Header(string message)
        {
            // A blank line first separates blocks; the timestamp uses the round-trip "O" format in
            // local time.
            Line(String.Empty);
            Line("[" + DateTime.Now.ToString("O") + "] " + message);
        }

        private void Line(string message)
        {
            if (!_enabled || _writeFailed) return;

            try
            {
                lock (_sync)
                {
                    // The folder is checked on every call, and AppendAllText opens and closes the
                    // file each time, so each line is flushed as soon as it is written.
                    var dir = Path.GetDirectoryName(_filePath);
                    if (!String.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    File.AppendAllText(_filePath, (message ?? String.Empty) + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                // Latching here means one failure disables all further writes for this instance.
                _writeFailed = true;
                Game.LogTrivial("[pdComp] STP diagnostics write failed: " + ex.Message);
            }
        }

        private static bool LooksLikeEvidenceTestingEvent(string eventName)
        {
            string e = eventName ?? String.Empty;
            return e.IndexOf("FieldDrugTest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   e.IndexOf("WeaponSerialCheck", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string DescribeArg(object arg)
        {
            // Peds and vehicles get short identity strings; any other value shows its full type
            // name and ToString, cut to 300 characters.
            if (arg == null) return "null";

            var ped = arg as Ped;
            if (ped != null) return "Ped " + HandleOf(ped);

            var vehicle = arg as Vehicle;
            if (vehicle != null) return "Vehicle " + VehicleSummary(vehicle);

            return arg.GetType().FullName + " = " + Limit(arg.ToString(), 300);
        }

        private static bool Exists(Ped ped)
        {
            // An exception from Exists counts as not existing, so callers never see it.
            try { return ped != null && ped.Exists(); }
            catch { return false; }
        }

        private static bool Exists(Vehicle vehicle)
        {
            try { return vehicle != null && vehicle.Exists(); }
            catch { return false; }
        }

        private static Ped PlayerPed()
        {
            try
            {
                // Returns null when the local character is missing or cannot be read.
                var p = Game.LocalPlayer.Character;
                return Exists(p) ? p : null;
            }
            catch { return null; }
        }

        private static bool TryGetProbeOrigin(Vehicle vehicle, Ped focusPed, Ped player, out Vector3 origin)
        {
            // Each failed TryGetPosition leaves origin at default, so the final reset only
            // restates that.
            if (TryGetPosition(vehicle, out origin)) return true;
            if (TryGetPosition(focusPed, out origin)) return true;
            if (TryGetPosition(player, out origin)) return true;
            origin = default(Vector3);
            return false;
        }

        private static bool TryGetPosition(Entity entity, out Vector3 position)
        {
            position = default(Vector3);
            try
            {
                // Null, missing or throwing entities all return false, with position left at
                // default.
                if (entity == null || !entity.Exists()) return false;
                position = entity.Position;
                return true;
            }
            catch { return false; }
        }

        private static bool WithinRadius(Entity entity, Vector3 origin, float radius)
        {
            // A position read that throws counts as out of range.
            try { return Vector3.DistanceSquared(origin, entity.Position) <= radius * radius; }
            catch { return false; }
        }

        private static bool AddSeen(System.Collections.Generic.HashSet<string> seen, Entity entity)
        {
            if (seen == null || entity == null) return false;
            try
            {
                if (!entity.Exists()) return false;
                // HashSet.Add returns false when the handle is already present, which callers use
                // to skip repeat snapshots.
                return seen.Add(HandleOf(entity));
            }
            catch { return false; }
        }

        private static bool HasSeen(System.Collections.Generic.HashSet<string> seen, Entity entity)
        {
            if (seen == null || entity == null) return false;
            try { return seen.Contains(HandleOf(entity)); }
            catch { return false; }
        }

        private static string HandleOf(Entity entity)
        {
            // Returns "null" for a missing entity and "unreadable" when the handle read throws.
            try { return entity == null ? "null" : entity.Handle.ToString(); }
            catch { return "unreadable"; }
        }

        private static string ModelOf(Entity entity)
        {
            // Falls back to the model hash as eight hex digits when the model has no name.
            try { return entity == null ? "Unknown" : entity.Model.Name ?? entity.Model.Hash.ToString("X8"); }
            catch { return "Unknown"; }
        }

        private static string VehicleSummary(Vehicle vehicle)
        {
            if (vehicle == null) return "null";
            string plate;
            // The plate is trimmed and upper-cased; a blank plate or a throwing read gives
            // "Unknown".
            try { plate = String.IsNullOrWhiteSpace(vehicle.LicensePlate) ? "Unknown" : vehicle.LicensePlate.Trim().ToUpperInvariant(); }
            catch { plate = "Unknown"; }
            return "handle=" + HandleOf(vehicle) + ", plate=" + plate + ", model=" + ModelOf(vehicle);
        }

        private static string ShortType(string typeName)
        {
            if (String.IsNullOrWhiteSpace(typeName)) return "unknown";
            int index = typeName.LastIndexOf('.');
            // Keeps the text after the last dot, so "System.Int32" becomes "Int32"; a name with no
            // dot or ending in a dot is returned whole.
            return index >= 0 && index + 1 < typeName.Length ? typeName.Substring(index + 1) : typeName;
        }

        private static string Limit(string value, int max)
        {
            // Null returns an empty string; longer text is cut to max characters plus "...".
            if (String.IsNullOrEmpty(value) || value.Length <= max) return value ?? String.Empty;
            return value.Substring(0, max) + "...";
        }
    }
}
