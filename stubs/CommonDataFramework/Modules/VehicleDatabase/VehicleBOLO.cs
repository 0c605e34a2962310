// Stands in for the Common Data Framework's "be on the lookout" entry on a vehicle
// (CommonDataFramework.Modules.VehicleDatabase.VehicleBOLO): active between its issue and expiry times.
using System;

namespace CommonDataFramework.Modules.VehicleDatabase
{
    public class VehicleBOLO
    {
        public VehicleBOLO(string reason, DateTime issued, DateTime expires, string issuedBy)
        {
            Reason = reason;
            Issued = issued;
            Expires = expires;
            IssuedBy = issuedBy;
        }

        public string Reason { get; }

        public string IssuedBy { get; }

        public bool IsActive => DateTime.Now >= Issued && DateTime.Now < Expires;

        internal DateTime Issued { get; }

        internal DateTime Expires { get; }
    }
}
