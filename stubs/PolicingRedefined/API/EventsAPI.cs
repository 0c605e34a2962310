// Stands in for Policing Redefined's event hub (PolicingRedefined.API.EventsAPI): identifications
// handed to the officer, pat-downs and searches, vehicle checks. They are raised by PrHost.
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
        internal static void RaiseDriverIdentificationGiven(Ped ped, EGivenIdentification id) => OnDriverIdentificationGiven?.Invoke(ped, id);
        internal static void RaiseOccupantIdentificationGiven(Ped ped, EGivenIdentification id) => OnOccupantIdentificationGiven?.Invoke(ped, id);
        internal static void RaisePedPatDown(Ped ped) => OnPedPatDown?.Invoke(ped);
        internal static void RaiseDeadPedSearched(Ped ped) => OnDeadPedSearched?.Invoke(ped);
        internal static void RaiseRequestVehicleCheck(Vehicle vehicle, bool fromVin) => OnRequestVehicleCheck?.Invoke(vehicle, fromVin);
        internal static void RaiseVehicleRanThroughDispatch(Vehicle vehicle, bool fromVin) => OnVehicleRanThroughDispatch?.Invoke(vehicle, fromVin);
    }
}
