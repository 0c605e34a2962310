// Stands in for Policing Redefined's own game logic, as the host example and the tests drive it:
// identifications, pat-downs (with what the ped carries), seizing what was found, vehicles run
// through dispatch, and the citations handed to a ped.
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
        /// <summary>Replaces what the ped carries, as SearchItemsAPI.GetPedSearchItems returns it.</summary>
        internal static void SetPedSearchItems(Ped ped, params SearchItem[] items)
        {
            var list = PedRuntimeDataController.GetPedRuntimeData(ped).SearchItems;
            list.Clear();
            list.AddRange(items);
        }

        /// <summary>The ped hands its ID to the officer: raises EventsAPI.OnIdentificationGiven.</summary>
        internal static void GiveIdentification(Ped ped, EGivenIdentification id = EGivenIdentification.DriversLicense) =>
            EventsAPI.RaiseIdentificationGiven(ped, id);

        /// <summary>Pats the ped down: items given here replace what it carries, then EventsAPI.OnPedPatDown fires.</summary>
        internal static void PatDown(Ped ped, params SearchItem[] items)
        {
            if (items.Length > 0) SetPedSearchItems(ped, items);
            EventsAPI.RaisePedPatDown(ped);
        }

        /// <summary>
        /// The officer seizes what the ped carries into the evidence inventory (PlayerInventory, one list
        /// a kind of item), where it counts as bagged; the ped carries it no more.
        /// </summary>
        internal static void Seize(Ped ped)
        {
            foreach (SearchItem item in SearchItemsAPI.GetPedSearchItems(ped))
            {
                if (item is DrugItem drug) PlayerInventory.DrugItems.Add(drug);
                else if (item is FirearmItem firearm) PlayerInventory.FirearmItems.Add(firearm);
                else if (item is WeaponItem weapon) PlayerInventory.WeaponItems.Add(weapon);
                else PlayerInventory.MiscItems.Add(item);
            }
            SetPedSearchItems(ped);
        }

        internal static void RunVehicleThroughDispatch(Vehicle vehicle, bool fromVin = false) => EventsAPI.RaiseVehicleRanThroughDispatch(vehicle, fromVin);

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
