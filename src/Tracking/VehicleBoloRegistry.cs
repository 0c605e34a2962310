/*
 * Keeps vehicle BOLOs in a dictionary keyed by normalized plate and mirrors them to a JSON file.
 * The constructor loads that file once. Each change goes through _gate and then rewrites the whole
 * file, but only when something actually changed. Reads take the same lock, and All hands back a
 * copied list sorted newest first. Each BOLO can hold a snapshot of a vehicle's model and colors,
 * which VehicleBoloScanner uses to match look-alike vehicles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Rage;

namespace pdComp.Tracking
{
    /// <summary>Vehicle BOLOs by license plate; JSON in data/store/vehicle_bolos.json.</summary>
    internal class VehicleBoloRegistry
    {
        /// <summary>
        /// This is a relative path, so it resolves against the process's current directory.
        /// </summary>
        private static readonly string StoreDir = Path.Combine("Plugins", "LSPDFR", "pdComp", "data", "store");
        private static readonly string BolosPath = Path.Combine(StoreDir, "vehicle_bolos.json");

        /// <summary>
        /// Guards _byPlate. Save takes this lock only long enough to copy the values, and the file
        /// I/O happens outside it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Keys are already upper-cased by NormalizePlate, so the case-insensitive comparer adds a
        /// second layer of tolerance.
        /// </summary>
        private readonly Dictionary<string, VehicleBolo> _byPlate = new Dictionary<string, VehicleBolo>(StringComparer.OrdinalIgnoreCase);

        public VehicleBoloRegistry()
        {
            // A failure here is only logged. Each later Save will then fail and log on its own.
            try { Directory.CreateDirectory(StoreDir); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] Could not create BOLO store dir: " + ex.Message); }

            // Load returns null when the file is missing or unreadable, so the registry starts
            // empty.
            var saved = Load();
            foreach (var b in saved ?? new List<VehicleBolo>())
            {
                // The null-conditional read skips null array entries as well as blank plates.
                var plate = NormalizePlate(b?.Plate);
                if (string.IsNullOrWhiteSpace(plate)) continue;
                b.Plate = plate;
                // If two saved entries normalize to the same plate (" abc1" and "ABC1"), the later
                // one wins.
                _byPlate[plate] = b;
            }
            Game.LogTrivial($"[pdComp] Vehicle BOLO store loaded: {_byPlate.Count} active BOLO(s).");
        }

        /// <summary>
        /// Replaces any existing BOLO with the same plate, which also resets its snapshot and
        /// materialization count.
        /// </summary>
        public VehicleBolo Create(string plate, string reason = null, Vehicle sourceVehicle = null)
        {
            var normalized = NormalizePlate(plate);
            if (string.IsNullOrWhiteSpace(normalized)) return null;
            VehicleBolo bolo = new VehicleBolo
            {
                Plate = normalized,
                Reason = string.IsNullOrWhiteSpace(reason) ? "Fleeing and Evading" : reason.Trim(),
                CreatedAtUtc = DateTime.UtcNow
            };
            // The new BOLO is not shared yet, so it can be filled in before taking the lock.
            ApplyVehicleSnapshot(bolo, sourceVehicle);
            lock (_gate) { _byPlate[normalized] = bolo; }
            Save();
            return bolo;
        }

        /// <summary>
        /// Returns false for a blank or unknown plate, and rewrites the file only when an entry was
        /// removed.
        /// </summary>
        public bool Clear(string plate)
        {
            var normalized = NormalizePlate(plate);
            if (string.IsNullOrWhiteSpace(normalized)) return false;
            bool removed;
            lock (_gate) { removed = _byPlate.Remove(normalized); }
            if (removed) Save();
            return removed;
        }

        public bool IsActive(string plate) => Get(plate) != null;

        public VehicleBolo Get(string plate)
        {
            var normalized = NormalizePlate(plate);
            if (string.IsNullOrWhiteSpace(normalized)) return null;
            lock (_gate) { return _byPlate.TryGetValue(normalized, out var bolo) ? bolo : null; }
        }

        /// <summary>
        /// The copy lets callers iterate without the lock. The list still holds the same
        /// VehicleBolo instances that the registry mutates.
        /// </summary>
        public IReadOnlyList<VehicleBolo> All
        {
            get { lock (_gate) return _byPlate.Values.OrderByDescending(b => b.CreatedAtUtc).ToList(); }
        }

        public int Count { get { lock (_gate) return _byPlate.Count; } }

        /// <summary>
        /// Only updates a BOLO that already exists. It saves only when a stored field differs, so
        /// repeated sightings of an unchanged car do not rewrite the file.
        /// </summary>
        public bool CaptureVehicleSnapshot(string plate, Vehicle vehicle)
        {
            var normalized = NormalizePlate(plate);
            if (string.IsNullOrWhiteSpace(normalized) || vehicle == null || !vehicle.Exists()) return false;
            bool changed = false;
            lock (_gate)
            {
                if (!_byPlate.TryGetValue(normalized, out var bolo)) return false;
                changed = ApplyVehicleSnapshot(bolo, vehicle);
            }
            if (changed) Save();
            return changed;
        }

        /// <summary>
        /// Stamps the time and bumps the count that the scanner's cooldown reads. Unknown plates
        /// are ignored.
        /// </summary>
        public void MarkMaterialized(string plate)
        {
            var normalized = NormalizePlate(plate);
            if (string.IsNullOrWhiteSpace(normalized)) return;
            bool changed = false;
            lock (_gate)
            {
                if (!_byPlate.TryGetValue(normalized, out var bolo)) return;
                bolo.LastMaterializedAtUtc = DateTime.UtcNow;
                bolo.MaterializedCount++;
                changed = true;
            }
            if (changed) Save();
        }

        /// <summary>
        /// Returns true only if it wrote new values. A null bolo or a missing vehicle returns
        /// false.
        /// </summary>
        private static bool ApplyVehicleSnapshot(VehicleBolo bolo, Vehicle vehicle)
        {
            if (bolo == null || vehicle == null || !vehicle.Exists()) return false;

            uint modelHash = vehicle.Model.Hash;
            string modelName = vehicle.Model.Name;
            int primaryArgb = vehicle.PrimaryColor.ToArgb();
            int secondaryArgb = vehicle.SecondaryColor.ToArgb();
            string primaryName = pdComp.Data.ColorNamer.Name(vehicle.PrimaryColor);
            string secondaryName = pdComp.Data.ColorNamer.Name(vehicle.SecondaryColor);

            // The HasValue checks mean a BOLO created without a vehicle always accepts its first
            // snapshot.
            if (bolo.ModelHash.HasValue && bolo.ModelHash.Value == modelHash
                && string.Equals(bolo.ModelName, modelName, StringComparison.Ordinal)
                && bolo.PrimaryColorArgb.HasValue && bolo.PrimaryColorArgb.Value == primaryArgb
                && bolo.SecondaryColorArgb.HasValue && bolo.SecondaryColorArgb.Value == secondaryArgb
                && string.Equals(bolo.PrimaryColorName, primaryName, StringComparison.Ordinal)
                && string.Equals(bolo.SecondaryColorName, secondaryName, StringComparison.Ordinal))
                return false;

            bolo.ModelHash = modelHash;
            bolo.ModelName = modelName;
            bolo.PrimaryColorArgb = primaryArgb;
            bolo.SecondaryColorArgb = secondaryArgb;
            bolo.PrimaryColorName = primaryName;
            bolo.SecondaryColorName = secondaryName;
            return true;
        }

        /// <summary>
        /// On malformed JSON this logs and returns null. The registry then starts empty, and the
        /// next Save overwrites the file.
        /// </summary>
        private static List<VehicleBolo> Load()
        {
            if (!File.Exists(BolosPath)) return null;
            try { return JsonConvert.DeserializeObject<List<VehicleBolo>>(File.ReadAllText(BolosPath)); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] Failed to load vehicle BOLOs: " + ex.Message); return null; }
        }

        /// <summary>
        /// Writes to a .tmp file first and then swaps it in, so the real file is never left
        /// half-written. A failure is logged, and the in-memory state stays as it is.
        /// </summary>
        private void Save()
        {
            try
            {
                List<VehicleBolo> snapshot;
                lock (_gate) { snapshot = _byPlate.Values.OrderByDescending(b => b.CreatedAtUtc).ToList(); }
                string json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
                string tmp = BolosPath + ".tmp";
                File.WriteAllText(tmp, json);
                // File.Replace needs the destination to exist, so the very first save uses Move
                // instead.
                if (File.Exists(BolosPath)) File.Replace(tmp, BolosPath, null);
                else File.Move(tmp, BolosPath);
            }
            catch (Exception ex) { Game.LogTrivial("[pdComp] Failed to save vehicle BOLOs: " + ex.Message); }
        }

        /// <summary>
        /// For example, " ab12 cd " becomes "AB12 CD". Inner spaces are kept, and a blank plate
        /// gives null.
        /// </summary>
        private static string NormalizePlate(string plate) => string.IsNullOrWhiteSpace(plate) ? null : plate.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Serialized as-is to JSON. The nullable snapshot fields stay null until a vehicle has been
    /// captured.
    /// </summary>
    internal class VehicleBolo
    {
        public string Plate { get; set; }
        public string Reason { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public uint? ModelHash { get; set; }
        public string ModelName { get; set; }
        public int? PrimaryColorArgb { get; set; }
        public int? SecondaryColorArgb { get; set; }
        public string PrimaryColorName { get; set; }
        public string SecondaryColorName { get; set; }
        public DateTime? LastMaterializedAtUtc { get; set; }
        public int MaterializedCount { get; set; }
    }
}
