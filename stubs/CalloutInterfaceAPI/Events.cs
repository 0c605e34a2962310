// Stands in for Callout Interface's CalloutInterfaceAPI.Events: the ped and plate check events pdComp
// subscribes to by name (CalloutInterfaceBridge), raised here when the host runs a check.
using System.Runtime.CompilerServices;
using CalloutInterfaceAPI.Records;
using Rage;

[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("pdComp.Tests")]

namespace CalloutInterfaceAPI
{
    public delegate void PedCheckEventHandler(PedRecord record, string source);

    public delegate void PlateCheckEventHandler(VehicleRecord record, string source);

    public static class Events
    {
        public static event PedCheckEventHandler OnPedCheck;
        public static event PlateCheckEventHandler OnPlateCheck;

        // ---------- host-facing: checks run in Callout Interface ----------

        internal static void RaisePedCheck(PedRecord record, string source) => OnPedCheck?.Invoke(record, source);

        internal static void RaisePlateCheck(VehicleRecord record, string source) => OnPlateCheck?.Invoke(record, source);

        /// <summary>A ped check of a ped in the world, its record taken from the police mod's persona.</summary>
        internal static void RaisePedCheck(Ped ped, string source = "Callout Interface")
            => RaisePedCheck(PedRecord.ForPed(ped), source);

        /// <summary>A plate check of a vehicle in the world.</summary>
        internal static void RaisePlateCheck(Vehicle vehicle, string source = "Callout Interface")
            => RaisePlateCheck(VehicleRecord.ForVehicle(vehicle), source);
    }
}
