using Rage;

namespace pdComp.Tracking
{
    /// <summary>
    /// Keeps a vehicle's BOLO state in sync with the plate display.
    /// </summary>
    internal interface IVehicleBoloSync
    {
        /// <summary>
        /// Push the vehicle's current BOLO state to the display.
        /// </summary>
        void Sync(Vehicle vehicle, VehicleBolo bolo);
        /// <summary>
        /// Takes the plate separately so it can be cleared by plate text.
        /// </summary>
        void Clear(Vehicle vehicle, string plate);
    }
}
