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

        private static readonly object Gate = new object();
        private static readonly List<Vehicle> Sent = new List<Vehicle>();

        /// <summary>Puts a vehicle on Callout Interface's plate display.</summary>
        public static void SendVehicle(Vehicle vehicle)
        {
            if (vehicle == null) return;
            lock (Gate) Sent.Add(vehicle);
            Game.LogTrivial("[CalloutInterface] Vehicle received: " + (vehicle.LicensePlate ?? "Unknown") + ".");
        }

        // ---------- host-facing ----------

        /// <summary>Vehicles handed over through SendVehicle, oldest first.</summary>
        internal static IReadOnlyList<Vehicle> SentVehicles
        {
            get { lock (Gate) return Sent.ToList(); }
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
