/*
 * Builds the plugin's ped and vehicle records from CommonDataFramework data and writes a few
 * vehicle fields back into it. Each read first checks that the game entity still exists, then asks
 * the CommonDataFramework controller for its data, and hands off to a VanillaRecordProvider when
 * none is returned. Private mappers translate status enums in both directions, and vehicle
 * document statuses are read back through an expiry check, so a write made by
 * TrySetVehicleRegistrationStatus is what GetVehicleRecord later reports. The write methods change
 * the shared data objects in place and catch exceptions, reporting failure as false.
 */
using System;
using System.Linq;
using pdComp.Data.Models;
using CommonDataFramework.Modules.PedDatabase;
using CommonDataFramework.Modules.VehicleDatabase;
using Rage;

namespace pdComp.Data
{
    internal class CdfRecordProvider : IRecordProvider
    {
        /// <summary>
        /// Consulted only when CommonDataFramework returns no data for an entity that still exists;
        /// an entity that no longer exists yields null without reaching it.
        /// </summary>
        private readonly IRecordProvider _fallback = new VanillaRecordProvider();

        public PedRecord GetPedRecord(Ped ped)
        {
            if (!ped.Exists()) return null;

            PedData data = PedDataController.GetPedData(ped);
            if (data == null) return _fallback.GetPedRecord(ped);

            // Permits absent from the data are passed as null to MapDocStatus and read as Valid;
            // WarrantReason is resolved only for wanted peds and stays null otherwise.
            return new PedRecord
            {
                FirstName = data.Firstname,
                LastName = data.Lastname,
                DateOfBirth = data.Birthday,
                Gender = data.Gender.ToString(),
                Address = data.Address?.ToString(),
                LicenseStatus = VanillaRecordProvider.MapLicense(data.DriversLicenseState),
                LicenseExpiry = data.DriversLicenseExpiration,
                WeaponPermitStatus = MapDocStatus(data.WeaponPermit?.Status),
                HuntingPermitStatus = MapDocStatus(data.HuntingPermit?.Status),
                FishingPermitStatus = MapDocStatus(data.FishingPermit?.Status),
                IsWanted = data.Wanted,
                WarrantReason = data.Wanted ? WarrantReasonResolver.FromWantedInfo(data.WantedInfo, data.AdvisoryText, data.FullName, data.Birthday, data.Citations, data.TimesStopped) : null,
                IsOnParole = data.IsOnParole,
                IsOnProbation = data.IsOnProbation,
                TimesStopped = data.TimesStopped,
                CitationCount = data.Citations,
                AdvisoryText = data.AdvisoryText
            };
        }

        /// <summary>
        /// Make falls back to the game's manufacturer and Model to the game model name when CDF
        /// leaves them blank.
        /// </summary>
        public VehicleRecord GetVehicleRecord(Vehicle vehicle)
        {
            if (!vehicle.Exists()) return null;

            VehicleData data = VehicleDataController.GetVehicleData(vehicle);
            if (data == null) return _fallback.GetVehicleRecord(vehicle);

            // The plate comes from the game vehicle, not from the data. Color falls back to a name
            // built from the game's primary color, but SecondaryColor has no fallback and may be
            // null. The owner goes through ToPedRecord, which leaves permits, stop count and
            // citation count unset.
            return new VehicleRecord
            {
                LicensePlate = vehicle.LicensePlate,
                Vin = data.Vin?.Number,
                Make = !string.IsNullOrWhiteSpace(data.Make) ? data.Make : VanillaRecordProvider.MakeName(vehicle),
                Model = !string.IsNullOrWhiteSpace(data.Model) ? data.Model : (vehicle as Entity).Model.Name,
                Color = !string.IsNullOrWhiteSpace(data.PrimaryColor) ? data.PrimaryColor : ColorNamer.Name(vehicle.PrimaryColor),
                SecondaryColor = data.SecondaryColor,
                Owner = data.Owner != null ? ToPedRecord(data.Owner) : null,
                OwnerType = data.OwnerType.ToString(),
                RegistrationStatus = MapVehicleDocStatus(data.Registration?.Status, data.Registration?.ExpirationDate),
                RegistrationExpiry = data.Registration?.ExpirationDate,
                InsuranceStatus = MapVehicleDocStatus(data.Insurance?.Status, data.Insurance?.ExpirationDate),
                InsuranceExpiry = data.Insurance?.ExpirationDate,
                IsStolen = data.IsStolen,
                HasActiveBolos = HasActiveBolos(data),
                BoloSummary = BuildBoloSummary(data)
            };
        }

        public bool TrySetVehicleRegistrationStatus(Vehicle vehicle, DocumentStatus status, DateTime? expirationUtc = null)
        {
            try
            {
                if (vehicle == null || !vehicle.Exists()) return false;
                VehicleData data = VehicleDataController.GetVehicleData(vehicle);
                // Returns false for data without a registration object; no registration is created
                // here.
                if (data?.Registration == null) return false;

                // Revoked and None only change the status; the stored expiry is left untouched for
                // them.
                data.Registration.Status = ToCdfDocumentStatus(status);

                if (status == DocumentStatus.Expired)
                {
                    // Without an explicit date the expiry becomes one month before today's UTC
                    // date, which is past and after 2000, so MapVehicleDocStatus reads it back as
                    // Expired. An explicit future date passed here would instead be read back as
                    // Valid.
                    data.Registration.ExpirationDate = expirationUtc ?? DateTime.UtcNow.Date.AddMonths(-1);
                }
                else if (status == DocumentStatus.Valid)
                {
                    // Without an explicit date the registration runs ten months past today's UTC
                    // date.
                    data.Registration.ExpirationDate = expirationUtc ?? DateTime.UtcNow.Date.AddMonths(10);
                }

                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] CDF registration write failed: " + ex.Message);
                return false;
            }
        }

        public bool TrySetVehicleStolenStatus(Vehicle vehicle, bool stolen)
        {
            try
            {
                if (vehicle == null || !vehicle.Exists()) return false;
                VehicleData data = VehicleDataController.GetVehicleData(vehicle);
                if (data == null) return false;

                // The data flag is written before the game's flag, so the two agree when both
                // succeed; if the game write throws, the data has already changed while the method
                // returns false.
                data.IsStolen = stolen;
                vehicle.IsStolen = stolen;
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] CDF stolen status write failed: " + ex.Message);
                return false;
            }
        }

        public bool TrySetVehicleOwnerWantedStatus(Vehicle vehicle, bool wanted, string reason = null)
        {
            try
            {
                if (vehicle == null || !vehicle.Exists()) return false;
                VehicleData data = VehicleDataController.GetVehicleData(vehicle);
                if (data?.Owner == null) return false;

                data.Owner.Wanted = wanted;
                // The reason becomes the owner's AdvisoryText, which both record builders pass to
                // WarrantReasonResolver; setting wanted to false leaves any earlier text in place.
                if (wanted && !string.IsNullOrWhiteSpace(reason)) data.Owner.AdvisoryText = reason;
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] CDF owner wanted write failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Owner view of a ped: same identity, license and wanted mapping as GetPedRecord, but
        /// without permit statuses, TimesStopped or CitationCount.
        /// </summary>
        private static PedRecord ToPedRecord(PedData data)
        {
            return new PedRecord
            {
                FirstName = data.Firstname,
                LastName = data.Lastname,
                DateOfBirth = data.Birthday,
                Gender = data.Gender.ToString(),
                Address = data.Address?.ToString(),
                LicenseStatus = VanillaRecordProvider.MapLicense(data.DriversLicenseState),
                LicenseExpiry = data.DriversLicenseExpiration,
                IsWanted = data.Wanted,
                WarrantReason = data.Wanted ? WarrantReasonResolver.FromWantedInfo(data.WantedInfo, data.AdvisoryText, data.FullName, data.Birthday, data.Citations, data.TimesStopped) : null,
                IsOnParole = data.IsOnParole,
                IsOnProbation = data.IsOnProbation,
                AdvisoryText = data.AdvisoryText
            };
        }

        /// <summary>
        /// Null BOLO entries are skipped, and any exception while reading the BOLOs counts as no
        /// active BOLO.
        /// </summary>
        private static bool HasActiveBolos(VehicleData data)
        {
            try
            {
                VehicleBOLO[] bolos = data.GetAllBOLOs();
                return bolos != null && bolos.Any(b => b != null && b.IsActive);
            }
            catch
            {
                return false;
            }
        }

        private static string BuildBoloSummary(VehicleData data)
        {
            try
            {
                VehicleBOLO[] bolos = data.GetAllBOLOs();
                var active = bolos?.Where(b => b != null && b.IsActive).ToList();
                if (active == null || active.Count == 0) return null;
                // Reasons of the active BOLOs are joined in array order; for example, one with
                // reason "Armed robbery" and one with a blank reason give "Armed robbery; Active
                // BOLO".
                return string.Join("; ", active.Select(b => string.IsNullOrWhiteSpace(b.Reason) ? "Active BOLO" : b.Reason));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing document (null) reads as Valid; any status other than the three listed maps to
        /// None.
        /// </summary>
        private static DocumentStatus MapDocStatus(CommonDataFramework.Modules.EDocumentStatus? s)
        {
            if (!s.HasValue) return DocumentStatus.Valid;
            switch (s.Value)
            {
                case CommonDataFramework.Modules.EDocumentStatus.Valid:   return DocumentStatus.Valid;
                case CommonDataFramework.Modules.EDocumentStatus.Expired: return DocumentStatus.Expired;
                case CommonDataFramework.Modules.EDocumentStatus.Revoked: return DocumentStatus.Revoked;
                default:                                                   return DocumentStatus.None;
            }
        }

        /// <summary>
        /// Unlike MapDocStatus, unlisted statuses map to Valid here, and Expired is reported only
        /// when IsMeaningfulPastExpiry confirms a real past date.
        /// </summary>
        private static DocumentStatus MapVehicleDocStatus(CommonDataFramework.Modules.EDocumentStatus? s, DateTime? expiration)
        {
            if (!s.HasValue) return DocumentStatus.Valid;
            switch (s.Value)
            {
                case CommonDataFramework.Modules.EDocumentStatus.Valid:
                    return DocumentStatus.Valid;
                case CommonDataFramework.Modules.EDocumentStatus.Expired:
                    return IsMeaningfulPastExpiry(expiration) ? DocumentStatus.Expired : DocumentStatus.Valid;
                case CommonDataFramework.Modules.EDocumentStatus.Revoked:
                    return DocumentStatus.Revoked;
                default:
                    return DocumentStatus.Valid;
            }
        }

        /// <summary>
        /// Dates before the year 2000 count as unset, so the default DateTime (year 1) gives false.
        /// The comparison is by UTC day, so an expiry dated today is not yet past.
        /// </summary>
        private static bool IsMeaningfulPastExpiry(DateTime? expiration)
        {
            if (!expiration.HasValue) return false;
            var date = expiration.Value;
            return date.Year >= 2000 && date.Date < DateTime.UtcNow.Date;
        }

        /// <summary>
        /// Valid and any value not listed map to Valid.
        /// </summary>
        private static CommonDataFramework.Modules.EDocumentStatus ToCdfDocumentStatus(DocumentStatus status)
        {
            switch (status)
            {
                case DocumentStatus.None:    return CommonDataFramework.Modules.EDocumentStatus.None;
                case DocumentStatus.Expired: return CommonDataFramework.Modules.EDocumentStatus.Expired;
                case DocumentStatus.Revoked: return CommonDataFramework.Modules.EDocumentStatus.Revoked;
                default:                     return CommonDataFramework.Modules.EDocumentStatus.Valid;
            }
        }
    }
}
