using Rage; // Ped
using pdComp.Data.Models;

namespace pdComp.Data
{
    /// <summary>
    /// Lookups return record models for a live Ped or Vehicle; updates report success as a bool.
    /// </summary>
    public interface IRecordProvider
    {
        PedRecord GetPedRecord(Rage.Ped ped);

        VehicleRecord GetVehicleRecord(Rage.Vehicle vehicle);

        /// <summary>Updates the plate record's registration status (valid vs expired).</summary>
        bool TrySetVehicleRegistrationStatus(Rage.Vehicle vehicle, DocumentStatus status, System.DateTime? expirationUtc = null);

        /// <summary>Updates the plate's stolen flag. Mirrors TrySetVehicleRegistrationStatus.</summary>
        bool TrySetVehicleStolenStatus(Rage.Vehicle vehicle, bool stolen);

        /// <summary>
        /// Sets the registered owner's wanted status for the vehicle.
        /// </summary>
        bool TrySetVehicleOwnerWantedStatus(Rage.Vehicle vehicle, bool wanted, string reason = null);
    }
}
