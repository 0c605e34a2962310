// Stands in for Callout Interface's CalloutInterfaceAPI.Events: the ped and plate check events pdComp
// subscribes to by name (CalloutInterfaceBridge).
using CalloutInterfaceAPI.Records;

namespace CalloutInterfaceAPI
{
    public delegate void PedCheckEventHandler(PedRecord record, string source);

    public delegate void PlateCheckEventHandler(VehicleRecord record, string source);

    public static class Events
    {
        public static event PedCheckEventHandler OnPedCheck;
        public static event PlateCheckEventHandler OnPlateCheck;
    }
}
