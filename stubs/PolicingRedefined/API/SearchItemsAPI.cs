// Stands in for Policing Redefined's search API (PolicingRedefined.API.SearchItemsAPI): the items on
// a ped or in a vehicle.
using System.Collections.Generic;
using PolicingRedefined.Interaction.Assets;
using PolicingRedefined.Interaction.Assets.PedAttributes;
using PolicingRedefined.Interaction.Assets.VehicleAttributes;
using Rage;

namespace PolicingRedefined.API
{
    public static class SearchItemsAPI
    {
        public static List<SearchItem> GetPedSearchItems(Ped ped) =>
            PedRuntimeDataController.HasPedRuntimeData(ped)
                ? new List<SearchItem>(PedRuntimeDataController.GetPedRuntimeData(ped).SearchItems)
                : new List<SearchItem>();

        public static List<SearchItem> GetVehicleSearchItems(Vehicle vehicle) =>
            VehicleRuntimeDataController.HasVehicleRuntimeData(vehicle)
                ? new List<SearchItem>(VehicleRuntimeDataController.GetVehicleRuntimeData(vehicle).SearchItems)
                : new List<SearchItem>();
    }
}
