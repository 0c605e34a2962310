// Stands in for Policing Redefined's event hub (PolicingRedefined.API.EventsAPI): identifications
// handed to the officer, pat-downs and searches, vehicle checks. PrHost raises those the host plays.
using System;
using PolicingRedefined.Interaction.Assets;
using Rage;

namespace PolicingRedefined.API
{
    public static class EventsAPI
    {
        public static event Action<Ped, EGivenIdentification> OnIdentificationGiven;
        public static event Action<Ped, EGivenIdentification> OnDriverIdentificationGiven;
        public static event Action<Ped, EGivenIdentification> OnOccupantIdentificationGiven;
        public static event Action<Ped> OnPedPatDown;
        public static event Action<Ped> OnDeadPedSearched;
        public static event Action<Vehicle, bool> OnRequestVehicleCheck;
        public static event Action<Vehicle, bool> OnVehicleRanThroughDispatch;

        internal static void RaiseIdentificationGiven(Ped ped, EGivenIdentification id) => OnIdentificationGiven?.Invoke(ped, id);
        internal static void RaisePedPatDown(Ped ped) => OnPedPatDown?.Invoke(ped);
        internal static void RaiseVehicleRanThroughDispatch(Vehicle vehicle, bool fromVin) => OnVehicleRanThroughDispatch?.Invoke(vehicle, fromVin);
    }
}
