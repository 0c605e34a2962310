/*
 * Builds ped and vehicle records by starting from a VanillaRecordProvider record and layering on
 * what StpApi reports: intoxication advisories for peds, and registration and insurance status for
 * vehicles. It attaches the owner from LSPDFR's owner name. Address and VIN are derived from a
 * hash of identity fields, so a given ped or vehicle gets the same values on every lookup. Every
 * read ends in a LocalRecordCache merge, and each successful write re-reads the record, applies
 * the written value and merges it again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rage;
using pdComp.Data.Models;
using pdComp.Integration;

namespace pdComp.Data
{
    /// <summary>
    /// Vanilla record provider enriched with STP display state. STP remains the visual owner;
    /// this layer caches writes and fills fields that STP does not currently expose.
    /// </summary>
    internal class StpRecordProvider : IRecordProvider
    {
        private readonly LocalRecordCache _cache;
        private readonly IRecordProvider _fallback = new VanillaRecordProvider();

        private static readonly string[] StreetNames =
        {
            "Alta St", "Carson Ave", "Clinton Ave", "Dorset Dr", "Elgin Ave",
            "Innocence Blvd", "Las Lagunas Blvd", "Mirror Park Blvd", "Occupation Ave",
            "Palomino Ave", "Power St", "Prosperity St", "Route 68", "San Andreas Ave",
            "Spanish Ave", "Vespucci Blvd", "West Eclipse Blvd"
        };

        private static readonly string[] VinPrefixes =
        {
            "1G1", "1FA", "2G1", "3GN", "5N1", "5YJ", "JTD", "KMH", "SAL", "WBA", "WDB"
        };

        private const string VinChars = "ABCDEFGHJKLMNPRSTUVWXYZ0123456789";

        public StpRecordProvider(LocalRecordCache cache)
        {
            // A null cache is replaced here, so the other methods never null-check _cache.
            _cache = cache ?? new LocalRecordCache();
        }

        public PedRecord GetPedRecord(Ped ped)
        {
            if (ped == null || !ped.Exists()) return null;
            PedRecord baseRec = _fallback.GetPedRecord(ped);
            if (baseRec == null) return null;

            ApplyLocalPedFields(baseRec);

            // Surface STP alcohol/drug influence as a record advisory.
            var extras = new List<string>();
            bool alcohol;
            // An advisory is added only when StpApi both answers and reports true; a failed call
            // leaves the advisory text as it was.
            if (StpApi.TryIsPedAlcoholOverLimit(ped, out alcohol) && alcohol)
                extras.Add("STP: alcohol over configured legal limit");
            bool drugs;
            if (StpApi.TryIsPedUnderDrugsInfluence(ped, out drugs) && drugs)
                extras.Add("STP: drug influence indicated");
            if (extras.Count > 0)
                baseRec.AdvisoryText = Append(baseRec.AdvisoryText, string.Join("; ", extras));

            // Local fields are filled before the merge, and the merged result is what callers get.
            return _cache.MergePed(baseRec);
        }

        public VehicleRecord GetVehicleRecord(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists()) return null;
            VehicleRecord baseRec = _fallback.GetVehicleRecord(vehicle);
            if (baseRec == null) return null;

            DocumentStatus status;
            // Each status is overwritten only when StpApi answers, and its expiry is then derived
            // from the status alone.
            if (StpApi.TryGetVehicleRegistrationStatus(vehicle, out status))
            {
                baseRec.RegistrationStatus = status;
                baseRec.RegistrationExpiry = ApproximateExpiry(status);
            }
            if (StpApi.TryGetVehicleInsuranceStatus(vehicle, out status))
            {
                baseRec.InsuranceStatus = status;
                baseRec.InsuranceExpiry = ApproximateExpiry(status);
            }

            TryAttachOwner(baseRec, vehicle);
            ApplyLocalVehicleFields(baseRec);
            return _cache.MergeVehicle(baseRec);
        }

        public bool TrySetVehicleRegistrationStatus(Vehicle vehicle, DocumentStatus status, DateTime? expirationUtc = null)
        {
            // Registration writes go to StpApi rather than the fallback, because the vanilla
            // provider always returns false for them.
            bool wrote = StpApi.TrySetVehicleRegistrationStatus(vehicle, status);
            if (wrote)
            {
                // After a successful write, the record is re-read, and either the given expiry or
                // one approximated from the status is merged.
                VehicleRecord rec = GetVehicleRecord(vehicle);
                if (rec != null)
                {
                    rec.RegistrationStatus = status;
                    rec.RegistrationExpiry = expirationUtc ?? ApproximateExpiry(status);
                    _cache.MergeVehicle(rec);
                }
            }
            return wrote;
        }

        public bool TrySetVehicleStolenStatus(Vehicle vehicle, bool stolen)
        {
            // Delegates the write to the vanilla provider.
            bool wrote = _fallback.TrySetVehicleStolenStatus(vehicle, stolen);
            if (wrote)
            {
                VehicleRecord rec = GetVehicleRecord(vehicle);
                if (rec != null)
                {
                    rec.IsStolen = stolen;
                    _cache.MergeVehicle(rec);
                }
            }
            return wrote;
        }

        public bool TrySetVehicleOwnerWantedStatus(Vehicle vehicle, bool wanted, string reason = null)
        {
            // Delegates the write to the vanilla provider.
            bool wrote = _fallback.TrySetVehicleOwnerWantedStatus(vehicle, wanted, reason);
            if (wrote && vehicle != null && vehicle.Exists())
            {
                VehicleRecord rec = GetVehicleRecord(vehicle);
                if (rec?.Owner != null)
                {
                    // Only the owner attached by TryAttachOwner is updated. A reason is stored
                    // only when marking wanted, so clearing the flag leaves any earlier reason in
                    // place.
                    rec.Owner.IsWanted = wanted;
                    if (wanted && !string.IsNullOrWhiteSpace(reason)) rec.Owner.WarrantReason = reason;
                    _cache.MergePed(rec.Owner);
                    _cache.MergeVehicle(rec);
                }
            }
            return wrote;
        }

        private void TryAttachOwner(VehicleRecord record, Vehicle vehicle)
        {
            try
            {
                string ownerName = LSPD_First_Response.Mod.API.Functions.GetVehicleOwnerName(vehicle);
                if (string.IsNullOrWhiteSpace(ownerName)) return;
                // Splits at the first space only: "Ana Maria Ruiz" gives first name "Ana" and last
                // name "Maria Ruiz", and a single word gives an empty last name.
                string[] parts = ownerName.Trim().Split(new[] { ' ' }, 2);
                var seed = new PedRecord
                {
                    FirstName = parts.Length > 0 ? parts[0] : ownerName.Trim(),
                    LastName = parts.Length > 1 ? parts[1] : string.Empty
                };
                // A cached ped with the same full name is preferred over the name-only seed.
                PedRecord local = _cache.FindPedByName(seed.FullName);
                record.Owner = local ?? seed;
                ApplyLocalPedFields(record.Owner);
                record.OwnerType = "Registered Owner";
            }
            catch { /* owner lookup is best-effort */ }
        }

        /// <summary>
        /// Fills only blank fields: the address from a hash of name and birth date, and the licence
        /// expiry from the licence status.
        /// </summary>
        private static void ApplyLocalPedFields(PedRecord record)
        {
            if (record == null) return;
            string seed = PedSeed(record);
            if (string.IsNullOrWhiteSpace(record.Address)) record.Address = GenerateAddress(seed);
            if (!record.LicenseExpiry.HasValue) record.LicenseExpiry = ApproximateExpiry(record.LicenseStatus);
        }

        private static void ApplyLocalVehicleFields(VehicleRecord record)
        {
            if (record == null) return;
            string seed = VehicleSeed(record);
            if (string.IsNullOrWhiteSpace(record.Vin)) record.Vin = GenerateVin(seed);
            if (record.Owner != null) ApplyLocalPedFields(record.Owner);
        }

        /// <summary>
        /// Expiry is relative to today's UTC date: Valid gives ten months ahead, Expired one month
        /// ago, and any other status no date. It is recomputed on each read, so it moves with the
        /// clock.
        /// </summary>
        private static DateTime? ApproximateExpiry(DocumentStatus status)
        {
            switch (status)
            {
                case DocumentStatus.Valid: return DateTime.UtcNow.Date.AddMonths(10);
                case DocumentStatus.Expired: return DateTime.UtcNow.Date.AddMonths(-1);
                default: return null;
            }
        }

        /// <summary>
        /// Example: hash 1000 gives house 100 + 1000 % 9800 = 1100 and street index (1000 / 31) %
        /// 17 = 15, which is "Vespucci Blvd". Since 1000 % 5 is 0, it adds apartment (1000 / 97) %
        /// 40 + 1 = 11, giving "1100 Vespucci Blvd, Apt 11". House numbers run from 100 to 9899,
        /// and about one hash in five gets an apartment.
        /// </summary>
        private static string GenerateAddress(string seed)
        {
            uint hash = StableHash(seed);
            int house = 100 + (int)(hash % 9800);
            string street = StreetNames[(int)((hash / 31) % (uint)StreetNames.Length)];
            bool hasAptNumber = hash % 5 == 0;
            return hasAptNumber
                ? $"{house} {street}, Apt {(int)((hash / 97) % 40) + 1}"
                : $"{house} {street}";
        }

        /// <summary>
        /// Starts with a three-character prefix and appends one character per pass until there are
        /// 17. Each pass rehashes the seed with the current length and the previous hash, so
        /// characters vary along the string but repeat for the same seed. The character set leaves
        /// out I, O and Q.
        /// </summary>
        private static string GenerateVin(string seed)
        {
            uint hash = StableHash(seed);
            var vin = new StringBuilder(VinPrefixes[(int)(hash % (uint)VinPrefixes.Length)]);
            while (vin.Length < 17)
            {
                hash = StableHash(seed + "|" + vin.Length + "|" + hash.ToString("X8"));
                vin.Append(VinChars[(int)(hash % (uint)VinChars.Length)]);
            }
            return vin.ToString();
        }

        private static string PedSeed(PedRecord record)
        {
            // A missing birth date becomes "unknown", so peds with the same name and no birth date
            // share one generated address.
            string dob = record.DateOfBirth.HasValue ? record.DateOfBirth.Value.ToString("yyyy-MM-dd") : "unknown";
            return "ped|" + record.FullName + "|" + dob;
        }

        private static string VehicleSeed(VehicleRecord record)
        {
            // Plate, make and model together pick the VIN; a null part concatenates as empty.
            return "vehicle|" + record.LicensePlate + "|" + record.Make + "|" + record.Model;
        }

        /// <summary>
        /// Characters are hashed upper-cased, so seeds that differ only in letter case give the
        /// same address or VIN; a hash of 0 is returned as 1.
        /// </summary>
        private static uint StableHash(string value)
        {
            unchecked
            {
                uint hash = 2166136261;
                string normalized = value ?? string.Empty;
                for (int i = 0; i < normalized.Length; i++)
                {
                    char c = normalized[i];
                    hash ^= char.ToUpperInvariant(c);
                    hash *= 16777619;
                }
                return hash == 0 ? 1u : hash;
            }
        }

        /// <summary>
        /// Joins with "; ", skipping blank values and any value the existing text already contains,
        /// ignoring case.
        /// </summary>
        private static string Append(string existing, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return existing;
            if (string.IsNullOrWhiteSpace(existing)) return value;
            if (existing.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0) return existing;
            return existing.Trim() + "; " + value.Trim();
        }
    }
}
