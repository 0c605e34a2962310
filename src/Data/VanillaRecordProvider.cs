/*
 * Builds ped and vehicle records directly from LSPDFR persona data and the game's vehicle state,
 * leaving address, registration and insurance unset. It writes back the only two values it can
 * reach: the vehicle's stolen flag, and the wanted flag on the persona of the vehicle's current
 * driver. Registration writes always return false.
 */
using System;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;
using pdComp.Data.Models;

namespace pdComp.Data
{
    /// <summary>Record provider backed by LSPDFR persona and vehicle data.</summary>
    internal class VanillaRecordProvider : IRecordProvider
    {
        public PedRecord GetPedRecord(Ped ped)
        {
            // Returns null when the ped no longer exists or LSPDFR has no persona for it.
            if (!ped.Exists()) return null;
            var persona = Functions.GetPersonaForPed(ped);
            if (persona == null) return null;

            return new PedRecord
            {
                FirstName    = persona.Forename,
                LastName     = persona.Surname,
                DateOfBirth  = persona.Birthday,
                Gender       = persona.Gender.ToString(),
                LicenseStatus = MapLicense(persona.ELicenseState),
                IsWanted     = persona.Wanted,
                WarrantReason = WarrantReasonResolver.ForPersona(persona),
                TimesStopped = persona.TimesStopped,
                CitationCount = persona.Citations,
                // No address or flags in vanilla LSPDFR.
            };
        }

        public VehicleRecord GetVehicleRecord(Vehicle vehicle)
        {
            // Returns null for a vehicle that no longer exists; registration, insurance, VIN and
            // owner stay unset here.
            if (!vehicle.Exists()) return null;

            return new VehicleRecord
            {
                LicensePlate = vehicle.LicensePlate,
                Make         = MakeName(vehicle),
                Model        = vehicle.Model.Name,
                Color        = ColorNamer.Name(vehicle.PrimaryColor),
                IsStolen     = vehicle.IsStolen,
                // Vanilla LSPDFR doesn't expose registration or insurance status.
            };
        }

        public bool TrySetVehicleRegistrationStatus(Vehicle vehicle, DocumentStatus status, DateTime? expirationUtc = null)
        {
            // Vanilla LSPDFR doesn't expose vehicle registration.
            return false;
        }

        public bool TrySetVehicleStolenStatus(Vehicle vehicle, bool stolen)
        {
            // Vanilla vehicles expose IsStolen; write through to it.
            try
            {
                // Returns false when the vehicle is gone or setting the flag throws, so
                // StpRecordProvider updates its cache only after a true result.
                if (vehicle == null || !vehicle.Exists()) return false;
                vehicle.IsStolen = stolen;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool TrySetVehicleOwnerWantedStatus(Vehicle vehicle, bool wanted, string reason = null)
        {
            // Route the write through the driver's persona.
            try
            {
                if (vehicle == null || !vehicle.Exists()) return false;
                // Uses the current driver's persona; with no driver, or a driver that no longer
                // exists, the write returns false.
                Ped driver = vehicle.Driver;
                if (driver == null || !driver.Exists()) return false;

                var persona = Functions.GetPersonaForPed(driver);
                if (persona == null) return false;

                persona.Wanted = wanted;
                // The reason goes into the persona's advisory text, and only when marking wanted.
                if (wanted && !string.IsNullOrWhiteSpace(reason)) persona.AdvisoryText = reason;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The manufacturer named in the game's model data (for example "Bravado"), so that Make is
        /// not a copy of the model; null when the model names none.
        /// </summary>
        internal static string MakeName(Vehicle vehicle)
        {
            // The native returns a text label rather than display text, and
            // Game.GetLocalizedString turns that label into the displayed name.
            string label = NativeFunction.Natives.GET_MAKE_NAME_FROM_VEHICLE_MODEL<string>(vehicle.Model.Hash);
            return string.IsNullOrWhiteSpace(label) ? null : Game.GetLocalizedString(label);
        }

        internal static DocumentStatus MapLicense(LSPD_First_Response.Engine.Scripting.Entities.ELicenseState s)
        {
            switch (s)
            {
                case LSPD_First_Response.Engine.Scripting.Entities.ELicenseState.Valid:     return DocumentStatus.Valid;
                case LSPD_First_Response.Engine.Scripting.Entities.ELicenseState.Expired:   return DocumentStatus.Expired;
                case LSPD_First_Response.Engine.Scripting.Entities.ELicenseState.Suspended: return DocumentStatus.Suspended;
                case LSPD_First_Response.Engine.Scripting.Entities.ELicenseState.None:      return DocumentStatus.None;
                // Any license state not listed here maps to Valid.
                default: return DocumentStatus.Valid;
            }
        }
    }
}
