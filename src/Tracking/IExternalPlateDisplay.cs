using Rage;

namespace pdComp.Tracking
{
    /// <summary>
    /// External display that shows plate numbers on vehicles.
    /// </summary>
    internal interface IExternalPlateDisplay
    {
        /// <summary>Send (or refresh) the plate/BOLO data for a vehicle.</summary>
        void SendVehicle(Vehicle vehicle);
    }
}
