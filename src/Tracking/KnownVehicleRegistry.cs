/*
 * Tracks vehicles and plates the player has dealt with, for ALPR matching and record lookups. Tag
 * records live vehicles by handle and plate, MarkPlate records a bare plate, and MarkRecord stores
 * a record per trimmed plate, matched without regard to case. A new record takes on the ALPR hit
 * and same-owner details of the record stored before it. Plates reported by Callout Interface are
 * kept in their own set and copied onto records as a flag. Lookups return only vehicles that still
 * exist.
 */
using System;
using System.Collections.Generic;
using Rage;
using pdComp.Data.Models;

namespace pdComp.Tracking {
    /// <summary>
    /// Tracks vehicles that Pd-Comp has stopped/interacted with (via LSPDFR callbacks).
    /// ALPR matching is evaluated against this registry.
    /// </summary>
    internal class KnownVehicleRegistry {
        /// <summary>
        /// Handles of tagged vehicles; IsTagged and GetNearestTagged depend on this set.
        /// </summary>
        private readonly HashSet<PoolHandle> _taggedHandles = new HashSet<PoolHandle>();
        private readonly Dictionary<string, PoolHandle> _handleByPlate =
            new Dictionary<string, PoolHandle>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Vehicle> _vehicleByPlate =
            new Dictionary<string, Vehicle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every plate seen through any Mark or Tag call; this set drives Count and
        /// AllTaggedPlates.
        /// </summary>
        private readonly HashSet<string> _knownPlates =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, VehicleRecord> _recordByPlate =
            new Dictionary<string, VehicleRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plates flagged as coming from a Callout Interface plate check. The flag is never removed
        /// except by Clear.
        /// </summary>
        private readonly HashSet<string> _calloutInterfaceAlprPlates =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool IsTagged(Vehicle veh) =>
            veh != null && veh.Exists() && _taggedHandles.Contains(veh.Handle);

        public void Tag(Vehicle veh) => Tag(veh, false);

        /// <summary>
        /// A vehicle with a blank plate is still tagged by handle, but it gets no plate entries and
        /// cannot be found by FindByPlate.
        /// </summary>
        public void Tag(Vehicle veh, bool calloutInterfaceAlpr) {
            if (veh == null || !veh.Exists()) return;
            _taggedHandles.Add(veh.Handle);
            if (!string.IsNullOrWhiteSpace(veh.LicensePlate)) {
                var plate = veh.LicensePlate.Trim();
                _knownPlates.Add(plate);
                _handleByPlate[plate] = veh.Handle;
                _vehicleByPlate[plate] = veh;
                if (calloutInterfaceAlpr) MarkCalloutInterfaceAlpr(plate);
            }
        }

        public void MarkPlate(string plate) => MarkPlate(plate, false);

        /// <summary>
        /// Adds the plate to the known set only. No vehicle or record is stored, so FindByPlate and
        /// FindRecordByPlate still return null.
        /// </summary>
        public void MarkPlate(string plate, bool calloutInterfaceAlpr) {
            if (string.IsNullOrWhiteSpace(plate)) return;
            var normalized = plate.Trim();
            _knownPlates.Add(normalized);
            if (calloutInterfaceAlpr) MarkCalloutInterfaceAlpr(normalized);
        }

        public void MarkRecord(VehicleRecord record) => MarkRecord(record, false);

        /// <summary>
        /// Changes the passed record in place and stores that same instance, replacing any earlier
        /// record for the plate.
        /// </summary>
        public void MarkRecord(VehicleRecord record, bool calloutInterfaceAlpr) {
            if (record == null || string.IsNullOrWhiteSpace(record.LicensePlate)) return;
            var plate = record.LicensePlate.Trim();
            _knownPlates.Add(plate);
            if (calloutInterfaceAlpr || record.IsCalloutInterfaceAlpr)
                MarkCalloutInterfaceAlpr(plate);
            // A record that is not itself a hit inherits the stored hit and the stored owner
            // details. This stops a plain refresh from wiping an earlier ALPR alert. A record that
            // is a hit skips this, so its own alert data wins.
            if (!record.IsPdCompAlprHit) {
                PreserveAlprHit(record, plate);
                PreserveOwnerDetails(record, plate);
            }
            ApplyPlateMetadata(record, plate);
            _recordByPlate[plate] = record;
        }

        /// <summary>Stores a Pd-Comp ALPR alert on the registry record for this plate.</summary>
        public void MarkAlprHit(Vehicle veh, VehicleRecord record, string label, string detail,
                DateTime capturedAtUtc) {
            // The plate comes from the record if it is set, otherwise from the vehicle. If both
            // are blank, nothing is stored.
            if (record == null) return;
            var plate = string.IsNullOrWhiteSpace(record.LicensePlate)
                ? veh?.LicensePlate?.Trim()
                : record.LicensePlate.Trim();
            if (string.IsNullOrWhiteSpace(plate)) return;

            record.LicensePlate = plate;
            record.IsPdCompAlprHit = true;
            record.AlprHitLabel = string.IsNullOrWhiteSpace(label) ? "ALPR HIT" : label.Trim();
            record.AlprHitDetail = string.IsNullOrWhiteSpace(detail) ? "Plate alert" : detail.Trim();
            record.AlprHitAtUtc = capturedAtUtc;

            // Tags the vehicle without the Callout Interface flag, then stores the record. Because
            // IsPdCompAlprHit is already true, MarkRecord keeps this new alert rather than copying
            // an older one over it.
            if (veh != null && veh.Exists()) Tag(veh);
            MarkRecord(record);
        }

        /// <summary>True when Callout Interface reported this plate through its plate check, not our periodic ALPR scan.</summary>
        public bool IsCalloutInterfaceAlpr(string plate) {
            if (string.IsNullOrWhiteSpace(plate)) return false;
            return _calloutInterfaceAlprPlates.Contains(plate.Trim());
        }

        /// <summary>
        /// Returns a copy, so later changes to the registry do not affect the list the caller
        /// holds.
        /// </summary>
        public IEnumerable<string> AllTaggedPlates() =>
            new List<string>(_knownPlates);

        public void Clear() {
            _taggedHandles.Clear();
            _handleByPlate.Clear();
            _vehicleByPlate.Clear();
            _knownPlates.Clear();
            _recordByPlate.Clear();
            _calloutInterfaceAlprPlates.Clear();
        }

        /// <summary>
        /// Includes plates added only by MarkPlate, which have no vehicle or record.
        /// </summary>
        public int Count => _knownPlates.Count;

        public Vehicle FindByPlate(string plate) {
            if (string.IsNullOrWhiteSpace(plate)) return null;
            return _vehicleByPlate.TryGetValue(plate.Trim(), out var veh) && veh != null && veh.Exists()
                ? veh
                : null;
        }

        /// <summary>
        /// Looks up the record by trimmed plate, then runs ApplyKnownMetadata on it before
        /// returning.
        /// </summary>
        public VehicleRecord FindRecordByPlate(string plate) {
            if (string.IsNullOrWhiteSpace(plate)) return null;
            if (!_recordByPlate.TryGetValue(plate.Trim(), out var record)) return null;

            ApplyKnownMetadata(record, plate);
            return record;
        }

        /// <summary>
        /// Also usable on records that did not come from this registry. It adds the Callout
        /// Interface flag, any stored ALPR hit, and same-owner details from the record stored for
        /// the plate.
        /// </summary>
        public void ApplyKnownMetadata(VehicleRecord record, string plate) {
            if (record == null) return;
            var key = !string.IsNullOrWhiteSpace(plate) ? plate.Trim() : record.LicensePlate?.Trim();
            ApplyPlateMetadata(record, key);
            ApplyAlprHitMetadata(record, key);
            ApplyOwnerDetails(record, key);
        }

        private void MarkCalloutInterfaceAlpr(string plate) {
            if (string.IsNullOrWhiteSpace(plate)) return;
            _calloutInterfaceAlprPlates.Add(plate.Trim());
        }

        private void ApplyPlateMetadata(VehicleRecord record, string plate) {
            if (record == null) return;
            // Only ever sets the flag to true. A record already flagged is never cleared.
            var key = !string.IsNullOrWhiteSpace(plate) ? plate : record.LicensePlate;
            if (IsCalloutInterfaceAlpr(key))
                record.IsCalloutInterfaceAlpr = true;
        }

        private void PreserveAlprHit(VehicleRecord target, string plate) {
            if (target == null || string.IsNullOrWhiteSpace(plate)) return;
            if (!_recordByPlate.TryGetValue(plate.Trim(), out var existing)) return;
            CopyAlprHit(existing, target);
        }

        private void ApplyAlprHitMetadata(VehicleRecord target, string plate) {
            if (target == null || string.IsNullOrWhiteSpace(plate)) return;
            if (!_recordByPlate.TryGetValue(plate.Trim(), out var existing)) return;
            CopyAlprHit(existing, target);
        }

        private void PreserveOwnerDetails(VehicleRecord target, string plate) {
            if (target?.Owner == null || string.IsNullOrWhiteSpace(plate)) return;
            if (!_recordByPlate.TryGetValue(plate.Trim(), out var existing)) return;
            MergeSameOwner(existing, target);
        }

        private void ApplyOwnerDetails(VehicleRecord target, string plate) {
            if (target?.Owner == null || string.IsNullOrWhiteSpace(plate)) return;
            if (!_recordByPlate.TryGetValue(plate.Trim(), out var existing)) return;
            MergeSameOwner(existing, target);
        }

        private static void CopyAlprHit(VehicleRecord source, VehicleRecord target) {
            // Copies only when the source is a hit, so a stored non-hit record never clears alert
            // fields on the target.
            if (source == null || target == null || !source.IsPdCompAlprHit) return;
            target.IsPdCompAlprHit = true;
            target.AlprHitLabel = source.AlprHitLabel;
            target.AlprHitDetail = source.AlprHitDetail;
            target.AlprHitAtUtc = source.AlprHitAtUtc;
        }

        /// <summary>
        /// Owner details are merged only when the trimmed full names match without regard to case.
        /// Blank names on either side skip the merge.
        /// </summary>
        private static void MergeSameOwner(VehicleRecord source, VehicleRecord target) {
            if (source?.Owner == null || target?.Owner == null) return;
            if (!SameName(source.Owner.FullName, target.Owner.FullName)) return;
            target.Owner = MergeOwner(source.Owner, target.Owner);
        }

        /// <summary>
        /// Simpler than the ped registry merge: non-None incoming statuses always win, and IsWanted
        /// is combined with OR. Address keeps the existing value when one is set.
        /// </summary>
        private static PedRecord MergeOwner(PedRecord existing, PedRecord incoming) {
            if (existing == null) return incoming;
            if (incoming == null) return existing;

            return new PedRecord {
                FirstName = Prefer(incoming.FirstName, existing.FirstName),
                LastName = Prefer(incoming.LastName, existing.LastName),
                DateOfBirth = incoming.DateOfBirth ?? existing.DateOfBirth,
                Gender = Prefer(incoming.Gender, existing.Gender),
                Address = Prefer(existing.Address, incoming.Address),
                LicenseStatus = incoming.LicenseStatus != DocumentStatus.None
                    ? incoming.LicenseStatus
                    : existing.LicenseStatus,
                LicenseExpiry = incoming.LicenseExpiry ?? existing.LicenseExpiry,
                WeaponPermitStatus = incoming.WeaponPermitStatus != DocumentStatus.None
                    ? incoming.WeaponPermitStatus
                    : existing.WeaponPermitStatus,
                HuntingPermitStatus = incoming.HuntingPermitStatus != DocumentStatus.None
                    ? incoming.HuntingPermitStatus
                    : existing.HuntingPermitStatus,
                FishingPermitStatus = incoming.FishingPermitStatus != DocumentStatus.None
                    ? incoming.FishingPermitStatus
                    : existing.FishingPermitStatus,
                IsWanted = incoming.IsWanted || existing.IsWanted,
                WarrantReason = Prefer(incoming.WarrantReason, existing.WarrantReason),
                IsOnParole = incoming.IsOnParole || existing.IsOnParole,
                IsOnProbation = incoming.IsOnProbation || existing.IsOnProbation,
                TimesStopped = Math.Max(incoming.TimesStopped, existing.TimesStopped),
                CitationCount = Math.Max(incoming.CitationCount, existing.CitationCount),
                AdvisoryText = Prefer(incoming.AdvisoryText, existing.AdvisoryText),
            };
        }

        private static string Prefer(string incoming, string fallback) {
            return string.IsNullOrWhiteSpace(incoming) ? fallback : incoming.Trim();
        }

        private static bool SameName(string left, string right) {
            return !string.IsNullOrWhiteSpace(left)
                && !string.IsNullOrWhiteSpace(right)
                && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares squared distances to avoid square roots. With the default 30, the limit is 900,
        /// so a tagged vehicle 20 units away (400) qualifies. A vehicle exactly at the limit does
        /// not.
        /// </summary>
        public Vehicle GetNearestTagged(Vector3 position, float maxDistance = 30f) {
            float best = maxDistance * maxDistance;
            Vehicle closest = null;

            // Walks every vehicle in the world on each call and keeps only those tagged by handle.
            // Returns null when none is in range.
            foreach (var veh in Rage.World.GetAllVehicles()) {
                if (!veh.Exists() || !IsTagged(veh)) continue;
                float dist = Vector3.DistanceSquared(position, veh.Position);
                if (dist < best) {
                    best = dist;
                    closest = veh;
                }
            }
            return closest;
        }
    }
}
