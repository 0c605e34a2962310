/*
 * Keeps ped and vehicle records in memory, loads them from a JSON file under the plugin's data
 * folder at construction, and rewrites that file in full after each stored merge. Each incoming
 * record is folded into any stored record with the same key, field by field. Per-field rules
 * choose the new value, the old value, or a combination, so a sparse lookup does not erase flags
 * already known. The public methods do all their reading, merging and saving under one lock.
 * Records that are stored or returned are fresh clones, so callers never hold the cached
 * instances.
 */
using Newtonsoft.Json;
using pdComp.Data.Models;
using Rage;
using System;
using System.Collections.Generic;
using System.IO;

namespace pdComp.Data
{
    internal class LocalRecordCache
    {
        /// <summary>
        /// A relative path, so it resolves against the process working directory.
        /// </summary>
        static readonly string StoreDir = Path.Combine("Plugins", "LSPDFR", "pdComp", "data", "store");
        static readonly string PathToFile = Path.Combine(StoreDir, "records.json");

        class CacheData
        {
            public Dictionary<string, PedRecord> Peds { get; set; } = new Dictionary<string, PedRecord>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, VehicleRecord> Vehicles { get; set; } = new Dictionary<string, VehicleRecord>(StringComparer.OrdinalIgnoreCase);
        }

        private CacheData _data;
        /// <summary>
        /// Guards _data and the file, so merges, lookups and saves cannot interleave.
        /// </summary>
        private readonly object _gate = new object();

        public LocalRecordCache()
        {
            // A failure here is only logged; Save tries to create the folder again before each
            // write.
            try { Directory.CreateDirectory(StoreDir); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] Could not create local record cache dir: " + ex.Message); }
            // A missing or unreadable file gives an empty cache. The next two lines also replace
            // dictionaries that the JSON set to null.
            _data = Load() ?? new CacheData();
            if (_data.Peds == null) _data.Peds = new Dictionary<string, PedRecord>(StringComparer.OrdinalIgnoreCase);
            if (_data.Vehicles == null) _data.Vehicles = new Dictionary<string, VehicleRecord>(StringComparer.OrdinalIgnoreCase);
            Game.LogTrivial(string.Format("[pdComp] Local record cache loaded: {0} peds, {1} vehicles.", _data.Peds.Count, _data.Vehicles.Count));
        }

        public PedRecord MergePed(PedRecord record)
        {
            // A record without a name is not stored and comes back as the same instance that was
            // passed in.
            if (record == null || string.IsNullOrWhiteSpace(record.FullName)) return record;
            lock (_gate)
            {
                // The key includes the birth date, so the same name with a different or unknown
                // birth date is kept as a separate entry.
                string key = PedKey(record);
                PedRecord existing;
                _data.Peds.TryGetValue(key, out existing);
                var merged = Merge(existing, record);
                // Separate clones are stored and returned, so later edits by the caller do not
                // change the cache.
                _data.Peds[key] = Clone(merged);
                // Saving inside the lock serializes file writes across concurrent merges.
                Save();
                return Clone(merged);
            }
        }

        public PedRecord FindPedByName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName)) return null;
            lock (_gate)
            {
                PedRecord best = null;
                int bestScore = int.MinValue;
                // A linear scan, because one name can sit under several birth-date keys. The
                // richest record by PedRecordScore wins; on a tie the first one found stays,
                // because the test is strict >. Clone(null) yields null when no name matches.
                foreach (var record in _data.Peds.Values)
                {
                    if (!SameName(record?.FullName, fullName)) continue;
                    int score = PedRecordScore(record);
                    if (score > bestScore)
                    {
                        best = record;
                        bestScore = score;
                    }
                }
                return Clone(best);
            }
        }

        public VehicleRecord MergeVehicle(VehicleRecord record)
        {
            // Plate-less records are returned unchanged and not stored; the key is the trimmed,
            // uppercased plate.
            if (record == null || string.IsNullOrWhiteSpace(record.LicensePlate)) return record;
            lock (_gate)
            {
                string key = PlateKey(record.LicensePlate);
                VehicleRecord existing;
                _data.Vehicles.TryGetValue(key, out existing);
                var merged = Merge(existing, record);
                _data.Vehicles[key] = Clone(merged);
                Save();
                return Clone(merged);
            }
        }

        private CacheData Load()
        {
            try
            {
                // A missing file is the normal first-run case, so it returns null without logging.
                if (!File.Exists(PathToFile)) return null;
                return JsonConvert.DeserializeObject<CacheData>(File.ReadAllText(PathToFile));
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] Local record cache load failed: " + ex.Message);
                return null;
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(StoreDir);
                // The full JSON is written to a temp file first, so a failed write leaves the
                // existing file intact. The old file is deleted before the move because File.Move
                // throws when the destination exists.
                var tmp = PathToFile + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(_data, Formatting.Indented));
                if (File.Exists(PathToFile)) File.Delete(PathToFile);
                File.Move(tmp, PathToFile);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] Local record cache save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// With no stored record, a clone of the incoming one is used. Otherwise most text fields
        /// take the incoming value when it is non-blank, and the flag and counter fields follow the
        /// rules below.
        /// </summary>
        private static PedRecord Merge(PedRecord existing, PedRecord incoming)
        {
            if (existing == null) return Clone(incoming);
            // Sparse means the incoming record carries nothing beyond name, address and license
            // fields, as a brief identity check does.
            bool incomingSparse = IsSparsePedRecord(incoming);
            var result = Clone(existing);
            result.FirstName = Prefer(incoming.FirstName, result.FirstName);
            result.LastName = Prefer(incoming.LastName, result.LastName);
            result.DateOfBirth = incoming.DateOfBirth ?? result.DateOfBirth;
            result.Gender = Prefer(incoming.Gender, result.Gender);
            // The arguments are reversed: a stored address is kept, and the incoming one only
            // fills a blank.
            result.Address = Prefer(result.Address, incoming.Address);
            // Sparse traffic-stop identity should not clear a known suspended/warrant status on the same live session.
            if (!incomingSparse || incoming.LicenseStatus != DocumentStatus.None || result.LicenseStatus == DocumentStatus.None)
                result.LicenseStatus = incoming.LicenseStatus;
            result.LicenseExpiry = incoming.LicenseExpiry ?? result.LicenseExpiry;
            // Even for a full record, a None permit status never overwrites a known one.
            if (!incomingSparse)
            {
                result.WeaponPermitStatus = incoming.WeaponPermitStatus != DocumentStatus.None ? incoming.WeaponPermitStatus : result.WeaponPermitStatus;
                result.HuntingPermitStatus = incoming.HuntingPermitStatus != DocumentStatus.None ? incoming.HuntingPermitStatus : result.HuntingPermitStatus;
                result.FishingPermitStatus = incoming.FishingPermitStatus != DocumentStatus.None ? incoming.FishingPermitStatus : result.FishingPermitStatus;
            }
            // A sparse, not-wanted record cannot clear a stored wanted flag; a full record can
            // clear it, and any record can set it.
            if (!incomingSparse || incoming.IsWanted || !result.IsWanted)
                result.IsWanted = incoming.IsWanted;
            result.WarrantReason = Prefer(incoming.WarrantReason, result.WarrantReason);
            // Parole and probation are combined with OR, so a merge can set them but never clear
            // them.
            result.IsOnParole = incoming.IsOnParole || result.IsOnParole;
            result.IsOnProbation = incoming.IsOnProbation || result.IsOnProbation;
            // Counters take the larger value, so they never go down.
            result.TimesStopped = Math.Max(incoming.TimesStopped, result.TimesStopped);
            result.CitationCount = Math.Max(incoming.CitationCount, result.CitationCount);
            result.AdvisoryText = Prefer(incoming.AdvisoryText, result.AdvisoryText);
            return result;
        }

        private static VehicleRecord Merge(VehicleRecord existing, VehicleRecord incoming)
        {
            if (existing == null) return Clone(incoming);
            // Here VIN keeps the stored value. Registration, insurance and stolen status always
            // take the incoming value. BOLO and ALPR flags are combined with OR.
            var result = Clone(existing);
            result.LicensePlate = Prefer(incoming.LicensePlate, result.LicensePlate);
            result.Vin = Prefer(result.Vin, incoming.Vin);
            result.Make = Prefer(incoming.Make, result.Make);
            result.Model = Prefer(incoming.Model, result.Model);
            result.Color = Prefer(incoming.Color, result.Color);
            result.SecondaryColor = Prefer(incoming.SecondaryColor, result.SecondaryColor);
            if (incoming.Owner != null)
            {
                // Owners with the same name are merged using the ped rules. An owner with a
                // different name replaces the stored one, and a null incoming owner keeps it.
                result.Owner = SameName(result.Owner?.FullName, incoming.Owner.FullName) ? Merge(result.Owner, incoming.Owner) : incoming.Owner;
            }
            result.OwnerType = Prefer(incoming.OwnerType, result.OwnerType);
            result.RegistrationStatus = incoming.RegistrationStatus;
            result.RegistrationExpiry = incoming.RegistrationExpiry ?? result.RegistrationExpiry;
            result.InsuranceStatus = incoming.InsuranceStatus;
            result.InsuranceExpiry = incoming.InsuranceExpiry ?? result.InsuranceExpiry;
            result.IsStolen = incoming.IsStolen;
            result.HasActiveBolos = incoming.HasActiveBolos || result.HasActiveBolos;
            result.BoloSummary = Prefer(incoming.BoloSummary, result.BoloSummary);
            result.IsCalloutInterfaceAlpr = incoming.IsCalloutInterfaceAlpr || result.IsCalloutInterfaceAlpr;
            result.IsPdCompAlprHit = incoming.IsPdCompAlprHit || result.IsPdCompAlprHit;
            result.AlprHitLabel = Prefer(incoming.AlprHitLabel, result.AlprHitLabel);
            result.AlprHitDetail = Prefer(incoming.AlprHitDetail, result.AlprHitDetail);
            result.AlprHitAtUtc = incoming.AlprHitAtUtc ?? result.AlprHitAtUtc;
            return result;
        }

        /// <summary>
        /// A field-by-field copy: any field added to PedRecord must also be copied here, or it is
        /// dropped from both stored and returned records.
        /// </summary>
        private static PedRecord Clone(PedRecord record)
        {
            if (record == null) return null;
            return new PedRecord
            {
                FirstName = record.FirstName,
                LastName = record.LastName,
                DateOfBirth = record.DateOfBirth,
                Gender = record.Gender,
                Address = record.Address,
                LicenseStatus = record.LicenseStatus,
                LicenseExpiry = record.LicenseExpiry,
                WeaponPermitStatus = record.WeaponPermitStatus,
                HuntingPermitStatus = record.HuntingPermitStatus,
                FishingPermitStatus = record.FishingPermitStatus,
                IsWanted = record.IsWanted,
                WarrantReason = record.WarrantReason,
                IsOnParole = record.IsOnParole,
                IsOnProbation = record.IsOnProbation,
                TimesStopped = record.TimesStopped,
                CitationCount = record.CitationCount,
                AdvisoryText = record.AdvisoryText
            };
        }

        private static VehicleRecord Clone(VehicleRecord record)
        {
            if (record == null) return null;
            // The owner is cloned too, so a stored vehicle shares no PedRecord with the caller.
            return new VehicleRecord
            {
                LicensePlate = record.LicensePlate,
                Vin = record.Vin,
                Make = record.Make,
                Model = record.Model,
                Color = record.Color,
                SecondaryColor = record.SecondaryColor,
                Owner = Clone(record.Owner),
                OwnerType = record.OwnerType,
                RegistrationStatus = record.RegistrationStatus,
                RegistrationExpiry = record.RegistrationExpiry,
                InsuranceStatus = record.InsuranceStatus,
                InsuranceExpiry = record.InsuranceExpiry,
                IsStolen = record.IsStolen,
                HasActiveBolos = record.HasActiveBolos,
                BoloSummary = record.BoloSummary,
                IsCalloutInterfaceAlpr = record.IsCalloutInterfaceAlpr,
                IsPdCompAlprHit = record.IsPdCompAlprHit,
                AlprHitLabel = record.AlprHitLabel,
                AlprHitDetail = record.AlprHitDetail,
                AlprHitAtUtc = record.AlprHitAtUtc
            };
        }

        private static string Prefer(string incoming, string fallback)
        {
            // Only the incoming value is trimmed; the fallback is returned as stored.
            return string.IsNullOrWhiteSpace(incoming) ? fallback : incoming.Trim();
        }
        private static bool IsSparsePedRecord(PedRecord record)
        {
            // A null record counts as sparse. Address, LicenseStatus and LicenseExpiry are ignored
            // by this test.
            if (record == null) return true;
            return !record.DateOfBirth.HasValue
                && string.IsNullOrWhiteSpace(record.Gender)
                && string.IsNullOrWhiteSpace(record.WarrantReason)
                && string.IsNullOrWhiteSpace(record.AdvisoryText)
                && !record.IsWanted
                && !record.IsOnParole
                && !record.IsOnProbation
                && record.TimesStopped <= 0
                && record.CitationCount <= 0
                && record.WeaponPermitStatus == DocumentStatus.None
                && record.HuntingPermitStatus == DocumentStatus.None
                && record.FishingPermitStatus == DocumentStatus.None;
        }

        private static int PedRecordScore(PedRecord record)
        {
            if (record == null) return 0;
            int score = 0;
            // The weights favour warrant data. A wanted record with a reason and a birth date
            // scores 8+16+8=32; the maximum is 55.
            if (record.DateOfBirth.HasValue) score += 8;
            if (!string.IsNullOrWhiteSpace(record.Gender)) score += 4;
            if (record.IsWanted) score += 16;
            if (!string.IsNullOrWhiteSpace(record.WarrantReason)) score += 8;
            if (record.IsOnParole) score += 4;
            if (record.IsOnProbation) score += 4;
            if (!string.IsNullOrWhiteSpace(record.AdvisoryText)) score += 3;
            score += Math.Min(4, Math.Max(0, record.TimesStopped));
            score += Math.Min(4, Math.Max(0, record.CitationCount));
            return score;
        }

        /// <summary>
        /// A blank name on either side never matches, so two unnamed records are not treated as the
        /// same person.
        /// </summary>
        private static bool SameName(string left, string right)
            => !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
               && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

        private static string PedKey(PedRecord record)
        {
            // A FullName of " x " with no birth date gives the key "X|unknown".
            string dob = record.DateOfBirth.HasValue ? record.DateOfBirth.Value.ToString("yyyy-MM-dd") : "unknown";
            return record.FullName.Trim().ToUpperInvariant() + "|" + dob;
        }

        /// <summary>
        /// Only surrounding whitespace is removed; inner spaces stay part of the key.
        /// </summary>
        private static string PlateKey(string plate) => plate.Trim().ToUpperInvariant();
    }
}
