// Stands in for Callout Interface's CalloutInterfaceAPI.Functions: SendVehicle and the
// IsCalloutInterfaceAvailable flag that pdComp's CalloutInterfaceBridge reaches by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rage;

namespace CalloutInterfaceAPI
{
    public static class Functions
    {
        /// <summary>True when Callout Interface itself sits beside this API assembly or is already loaded.</summary>
        public static bool IsCalloutInterfaceAvailable = FindCalloutInterface();

        /// <summary>Puts a vehicle on Callout Interface's plate display (printed here).</summary>
        public static void SendVehicle(Vehicle vehicle)
        {
            if (vehicle == null) return;
            Game.LogTrivial("[CalloutInterface] Vehicle received: " + (vehicle.LicensePlate ?? "Unknown") + ".");
        }

        private static bool FindCalloutInterface()
        {
            try
            {
                if (AppDomain.CurrentDomain.GetAssemblies().Any(a => string.Equals(a.GetName().Name, "CalloutInterface", StringComparison.OrdinalIgnoreCase)))
                    return true;
                string folder = Path.GetDirectoryName(typeof(Functions).Assembly.Location);
                return !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, "CalloutInterface.dll"));
            }
            catch
            {
                return false;
            }
        }
    }
}
