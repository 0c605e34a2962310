// Stands in for the Common Data Framework's vehicle store (CommonDataFramework.Modules.VehicleDatabase.VehicleDataController):
// one VehicleData per vehicle, built on the first ask from the vehicle and the police mod's owner.
using System;
using System.Collections.Generic;
using System.Text;
using CommonDataFramework.Modules.PedDatabase;
using LSPD_First_Response.Mod.API;
using Rage;

namespace CommonDataFramework.Modules.VehicleDatabase
{
    public static class VehicleDataController
    {
        private const string VinChars = "ABCDEFGHJKLMNPRSTUVWXYZ0123456789";
        private static readonly Dictionary<Vehicle, VehicleData> _byVehicle = new Dictionary<Vehicle, VehicleData>();
        private static readonly Random _random = new Random();

        public static VehicleData GetVehicleData(Vehicle vehicle)
        {
            if (vehicle == null) return null;
            if (!_byVehicle.TryGetValue(vehicle, out VehicleData data))
            {
                PedData owner = PedDataController.GetPedData(LspdfrHost.GetVehicleOwner(vehicle));
                _byVehicle[vehicle] = data = new VehicleData(vehicle.Model.Name, vehicle.IsStolen, owner, NewVin());
            }
            return data;
        }

        private static string NewVin()
        {
            var vin = new StringBuilder(17);
            for (int i = 0; i < 17; i++) vin.Append(VinChars[_random.Next(VinChars.Length)]);
            return vin.ToString();
        }

        internal static void Reset() => _byVehicle.Clear();
    }
}
