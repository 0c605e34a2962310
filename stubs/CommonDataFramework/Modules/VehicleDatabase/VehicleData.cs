// Stands in for the Common Data Framework's vehicle record (CommonDataFramework.Modules.VehicleDatabase.VehicleData):
// built from the vehicle on the first ask (model, stolen flag, the police mod's owner), with its
// registration, insurance, VIN and the BOLOs issued on it.
using System;
using System.Collections.Generic;
using CommonDataFramework.Modules.PedDatabase;

namespace CommonDataFramework.Modules.VehicleDatabase
{
    public enum EVehicleOwnerType
    {
        Individual
    }

    public class VehicleData
    {
        private readonly List<VehicleBOLO> _bolos = new List<VehicleBOLO>();

        internal VehicleData(string model, bool isStolen, PedData owner, string vin)
        {
            Model = model;
            IsStolen = isStolen;
            Owner = owner;
            Vin = new VehicleIdentificationNumber(vin);
            Registration = new VehicleDocument(EDocumentStatus.Valid, DateTime.Today.AddYears(1));
            Insurance = new VehicleDocument(EDocumentStatus.Valid, DateTime.Today.AddYears(1));
        }

        public VehicleIdentificationNumber Vin { get; }

        public string Make { get; internal set; }

        public string Model { get; internal set; }

        public string PrimaryColor { get; internal set; }

        public string SecondaryColor { get; internal set; }

        public PedData Owner { get; internal set; }

        public EVehicleOwnerType OwnerType { get; internal set; }

        public VehicleDocument Registration { get; internal set; }

        public VehicleDocument Insurance { get; internal set; }

        public bool IsStolen { get; set; }

        public VehicleBOLO[] GetAllBOLOs() => _bolos.ToArray();

        public void AddBOLO(VehicleBOLO bolo)
        {
            if (bolo != null && !_bolos.Contains(bolo)) _bolos.Add(bolo);
        }

        public void RemoveBOLO(VehicleBOLO bolo) => _bolos.Remove(bolo);
    }

    /// <summary>A registration or insurance document.</summary>
    public class VehicleDocument
    {
        internal VehicleDocument(EDocumentStatus status, DateTime expirationDate)
        {
            Status = status;
            ExpirationDate = expirationDate;
        }

        public EDocumentStatus Status { get; set; }

        public DateTime ExpirationDate { get; set; }
    }

    public class VehicleIdentificationNumber
    {
        internal VehicleIdentificationNumber(string number) { Number = number; }

        public string Number { get; }
    }
}
