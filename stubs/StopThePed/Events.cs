// Stands in for Stop The Ped's StopThePed.API.Events: the static events pdComp subscribes to by name
// (StpCompatibilityBridge, StpDiagnosticsLogger); those the host plays the officer's part in (a stop,
// an ID check, a pat-down) are raised here.
using System.Runtime.CompilerServices;
using Rage;

[assembly: InternalsVisibleTo("Host")]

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
    }
}
