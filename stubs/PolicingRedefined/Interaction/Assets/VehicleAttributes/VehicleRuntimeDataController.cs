// Stands in for Policing Redefined's per-vehicle state (PolicingRedefined.Interaction.Assets.VehicleAttributes.VehicleRuntimeDataController),
// which other plug-ins reach by name: whether the vehicle has been searched and what is in it.
using System.Collections.Generic;
using Rage;

namespace PolicingRedefined.Interaction.Assets.VehicleAttributes
{
    internal class VehicleRuntimeData
    {
        internal bool HasBeenSearched;
        internal readonly List<SearchItem> SearchItems = new List<SearchItem>();
    }

    internal static class VehicleRuntimeDataController
    {
        private static readonly Dictionary<Vehicle, VehicleRuntimeData> _data = new Dictionary<Vehicle, VehicleRuntimeData>();

        internal static bool HasVehicleRuntimeData(Vehicle vehicle) => vehicle != null && _data.ContainsKey(vehicle);

        /// <summary>Returns the vehicle's data, creating it on first use.</summary>
        internal static VehicleRuntimeData GetVehicleRuntimeData(Vehicle vehicle)
        {
            if (vehicle == null) return null;
            if (!_data.TryGetValue(vehicle, out VehicleRuntimeData data))
                _data[vehicle] = data = new VehicleRuntimeData();
            return data;
        }

        internal static void Reset() => _data.Clear();
    }
}
