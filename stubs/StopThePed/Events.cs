// Stands in for Stop The Ped's StopThePed.API.Events: the static events pdComp subscribes to by name
// (StpCompatibilityBridge, StpDiagnosticsLogger), raised here when the host plays the officer's part.
using System.Runtime.CompilerServices;
using Rage;

[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("pdComp.Tests")]

namespace StopThePed.API
{
    /// <summary>Shape of the events about one ped.</summary>
    public delegate void PedEvent(Ped ped);

    /// <summary>Shape of the events about one vehicle.</summary>
    public delegate void VehicleEvent(Vehicle vehicle);

    /// <summary>Shape of the events that carry nothing.</summary>
    public delegate void PlainEvent();

    public static class Events
    {
        public static event PedEvent stopPedEvent;
        public static event PedEvent askIdEvent;
        public static event PedEvent askDriverLicenseEvent;
        public static event PedEvent askRegistrationEvent;
        public static event PedEvent askInsuranceEvent;
        public static event PedEvent patDownPedEvent;
        public static event PedEvent pedArrestedEvent;
        public static event PedEvent breathalyzerTestEvent;
        public static event PedEvent drugSwabTestEvent;
        public static event VehicleEvent askPassengerIdEvent;
        public static event VehicleEvent searchVehicleEvent;
        public static event PlainEvent performWeaponSerialCheckEvent;

        // ---------- host-facing: the officer's actions ----------

        /// <summary>The officer stops the ped; from then on isPedStopped is true for it.</summary>
        internal static void RaiseStopPed(Ped ped)
        {
            Functions.SetPedStopped(ped, true);
            stopPedEvent?.Invoke(ped);
        }

        internal static void RaiseAskId(Ped ped) => askIdEvent?.Invoke(ped);

        internal static void RaiseAskDriverLicense(Ped ped) => askDriverLicenseEvent?.Invoke(ped);

        internal static void RaiseAskRegistration(Ped ped) => askRegistrationEvent?.Invoke(ped);

        internal static void RaiseAskInsurance(Ped ped) => askInsuranceEvent?.Invoke(ped);

        /// <summary>
        /// The officer pats the ped down. Items given here replace the ped's search items; they are
        /// written into the ped's metadata before the event fires, as the add-on does.
        /// </summary>
        internal static void RaisePatDown(Ped ped, params string[] items)
        {
            if (items != null && items.Length > 0) Functions.SetPedSearchItems(ped, items);
            Functions.injectPedSearchItems(ped);
            patDownPedEvent?.Invoke(ped);
        }

        internal static void RaisePedArrested(Ped ped) => pedArrestedEvent?.Invoke(ped);

        internal static void RaiseBreathalyzerTest(Ped ped) => breathalyzerTestEvent?.Invoke(ped);

        internal static void RaiseDrugSwabTest(Ped ped) => drugSwabTestEvent?.Invoke(ped);

        internal static void RaiseAskPassengerId(Vehicle vehicle) => askPassengerIdEvent?.Invoke(vehicle);

        /// <summary>
        /// The officer searches the vehicle. Items given here replace the vehicle's search items and
        /// are written into its metadata before the event fires.
        /// </summary>
        internal static void RaiseSearchVehicle(Vehicle vehicle, params string[] items)
        {
            if (items != null && items.Length > 0) Functions.SetVehicleSearchItems(vehicle, items);
            Functions.injectVehicleSearchItems(vehicle);
            searchVehicleEvent?.Invoke(vehicle);
        }

        internal static void RaisePerformWeaponSerialCheck() => performWeaponSerialCheckEvent?.Invoke();
    }
}
