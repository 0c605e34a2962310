/*
 * Mirrors a pdComp vehicle BOLO into CommonDataFramework's per-vehicle data and removes it again.
 * Each record it creates is tagged with the IssuedBy marker, so only its own records are touched.
 * Sync drops expired tagged records, then adds one only when no tagged record remains. Clear
 * removes all tagged records, and both methods log and swallow any exception.
 */
using System;
using System.Linq;
using CDF = CommonDataFramework.Modules.VehicleDatabase;
using pdComp.Tracking;
using Rage;

namespace pdComp.Integration
{
    internal class CdfVehicleBoloSync : IVehicleBoloSync
    {
        private static readonly TimeSpan CdfBoloDuration = TimeSpan.FromDays(30);
        private const string IssuedBy = "pdComp";

        public void Sync(Vehicle vehicle, VehicleBolo bolo)
        {
            if (vehicle == null || !vehicle.Exists() || bolo == null) return;

            try
            {
                var vd = CDF.VehicleDataController.GetVehicleData(vehicle);
                if (vd == null) return;

                // Inactive tagged records are removed first, so the check below sees only live
                // ones; a null list is treated as empty.
                foreach (var old in (vd.GetAllBOLOs() ?? new CDF.VehicleBOLO[0]).Where(b => IsPdCompBolo(b) && !b.IsActive))
                    vd.RemoveBOLO(old);

                if ((vd.GetAllBOLOs() ?? new CDF.VehicleBOLO[0]).Any(IsPdCompBolo))
                    return;

                // The record starts one second before now and runs for 30 days; a null reason
                // falls back to a fixed text.
                var now = DateTime.Now;
                vd.AddBOLO(new CDF.VehicleBOLO(
                    bolo.Reason ?? "Fleeing and Evading",
                    now.AddSeconds(-1),
                    now.Add(CdfBoloDuration),
                    IssuedBy));
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] CDF BOLO sync failed: " + ex.Message);
            }
        }

        public void Clear(Vehicle vehicle, string plate)
        {
            if (vehicle == null || !vehicle.Exists()) return;

            try
            {
                var vd = CDF.VehicleDataController.GetVehicleData(vehicle);
                if (vd == null) return;

                foreach (var bolo in (vd.GetAllBOLOs() ?? new CDF.VehicleBOLO[0]).Where(IsPdCompBolo))
                    vd.RemoveBOLO(bolo);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] CDF BOLO clear failed: " + ex.Message);
            }
        }

        private static bool IsPdCompBolo(CDF.VehicleBOLO bolo)
        {
            return bolo != null && string.Equals(bolo.IssuedBy, IssuedBy, StringComparison.OrdinalIgnoreCase);
        }
    }
}
