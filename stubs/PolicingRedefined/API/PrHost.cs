// Stands in for Policing Redefined's own game logic, as the host example and the tests drive it:
// stopping peds, what peds and vehicles carry, identifications, pat-downs and searches, vehicle
// checks, and seizing items into the officer's or the patrol car's inventory.
using System.Collections.Generic;
using PolicingRedefined.Interaction.Assets;
using PolicingRedefined.Interaction.Assets.PedAttributes;
using PolicingRedefined.Interaction.Assets.VehicleAttributes;
using PolicingRedefined.Interaction.Modules.General;
using Rage;

namespace PolicingRedefined.API
{
    internal static class PrHost
    {
        /// <summary>Marks the ped as stopped (PedAPI.IsPedStopped) or lets it go.</summary>
        internal static void SetPedStopped(Ped ped, bool stopped) => PedRuntimeDataController.GetPedRuntimeData(ped).IsStopped = stopped;

        /// <summary>Replaces what the ped carries, as SearchItemsAPI.GetPedSearchItems returns it.</summary>
        internal static void SetPedSearchItems(Ped ped, params SearchItem[] items)
        {
            var list = PedRuntimeDataController.GetPedRuntimeData(ped).SearchItems;
            list.Clear();
            list.AddRange(items);
        }

        /// <summary>Replaces what is in the vehicle, as SearchItemsAPI.GetVehicleSearchItems returns it.</summary>
        internal static void SetVehicleSearchItems(Vehicle vehicle, params SearchItem[] items)
        {
            var list = VehicleRuntimeDataController.GetVehicleRuntimeData(vehicle).SearchItems;
            list.Clear();
            list.AddRange(items);
        }

        /// <summary>The ped hands its ID to the officer: raises EventsAPI.OnIdentificationGiven.</summary>
        internal static void GiveIdentification(Ped ped, EGivenIdentification id = EGivenIdentification.DriversLicense) =>
            EventsAPI.RaiseIdentificationGiven(ped, id);

        internal static void GiveDriverIdentification(Ped ped, EGivenIdentification id = EGivenIdentification.DriversLicense) =>
            EventsAPI.RaiseDriverIdentificationGiven(ped, id);

        internal static void GiveOccupantIdentification(Ped ped, EGivenIdentification id = EGivenIdentification.DriversLicense) =>
            EventsAPI.RaiseOccupantIdentificationGiven(ped, id);

        /// <summary>Pats the ped down: items given here replace what it carries, then EventsAPI.OnPedPatDown fires.</summary>
        internal static void PatDown(Ped ped, params SearchItem[] items)
        {
            if (items.Length > 0) SetPedSearchItems(ped, items);
            EventsAPI.RaisePedPatDown(ped);
        }

        /// <summary>As PatDown, for a dead ped: raises EventsAPI.OnDeadPedSearched.</summary>
        internal static void SearchDeadPed(Ped ped, params SearchItem[] items)
        {
            if (items.Length > 0) SetPedSearchItems(ped, items);
            EventsAPI.RaiseDeadPedSearched(ped);
        }

        /// <summary>Searches the vehicle: items given here replace its contents, and it counts as searched.</summary>
        internal static void SearchVehicle(Vehicle vehicle, params SearchItem[] items)
        {
            if (items.Length > 0) SetVehicleSearchItems(vehicle, items);
            VehicleRuntimeDataController.GetVehicleRuntimeData(vehicle).HasBeenSearched = true;
        }

        internal static void RequestVehicleCheck(Vehicle vehicle, bool fromVin = false) => EventsAPI.RaiseRequestVehicleCheck(vehicle, fromVin);

        internal static void RunVehicleThroughDispatch(Vehicle vehicle, bool fromVin = false) => EventsAPI.RaiseVehicleRanThroughDispatch(vehicle, fromVin);

        /// <summary>The officer keeps a found item, on their person or in the patrol car's trunk.</summary>
        internal static void Seize(SearchItem item, bool toVehicleTrunk)
        {
            if (toVehicleTrunk) VehicleInventory.Inventory.Add(item);
            else PlayerInventory.Add(item);
        }

        /// <summary>The PR citations handed to the ped so far.</summary>
        internal static IReadOnlyList<Citation> GetCitations(Ped ped) =>
            PedRuntimeDataController.HasPedRuntimeData(ped)
                ? PedRuntimeDataController.GetPedRuntimeData(ped).Citations
                : (IReadOnlyList<Citation>)new Citation[0];

        internal static void Reset()
        {
            PedRuntimeDataController.Reset();
            VehicleRuntimeDataController.Reset();
            PlayerInventory.Clear();
            VehicleInventory.Inventory.Clear();
        }
    }
}
