// Stands in for the Common Data Framework's own start-up and shutdown, as the tests drive it:
// dropping every ped and vehicle record it has built.
using CommonDataFramework.Modules.PedDatabase;
using CommonDataFramework.Modules.VehicleDatabase;

namespace CommonDataFramework.API
{
    internal static class CdfHost
    {
        internal static void Reset()
        {
            PedDataController.Reset();
            VehicleDataController.Reset();
        }
    }
}
