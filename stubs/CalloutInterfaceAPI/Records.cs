// Stands in for the record types Callout Interface's API hands to its ped and plate check events;
// pdComp's CalloutInterfaceBridge reads their properties by name.
using System;
using LSPD_First_Response.Engine.Scripting.Entities;
using Rage;

namespace CalloutInterfaceAPI.Records
{
    public enum LicenseState
    {
        Valid,
        Expired,
        Suspended,
        Revoked,
        None
    }

    public enum DocumentState
    {
        Valid,
        Expired,
        None
    }

    /// <summary>Why a person is wanted, as the ped check reports it.</summary>
    public sealed class WantedInfo
    {
        public string Reason { get; internal set; }
    }

    /// <summary>The result of a ped check run in Callout Interface.</summary>
    public sealed class PedRecord
    {
        public Ped Entity { get; internal set; }
        public Persona Persona { get; internal set; }
        public string First { get; internal set; }
        public string Last { get; internal set; }
        public DateTime Birthday { get; internal set; }
        public bool IsMale { get; internal set; }
        public LicenseState LicenseState { get; internal set; }
        public bool IsWanted { get; internal set; }
        public WantedInfo WantedInfo { get; internal set; }
        public int Citations { get; internal set; }
        public string Advisory { get; internal set; }
    }

    /// <summary>The result of a plate check run in Callout Interface or by its plate reader.</summary>
    public sealed class VehicleRecord
    {
        public Vehicle Entity { get; internal set; }
        public string LicensePlate { get; internal set; }
        public Persona OwnerPersona { get; internal set; }
        public string OwnerType { get; internal set; }
        public string Vin { get; internal set; }
        public string Make { get; internal set; }
        public string Model { get; internal set; }
        public string Color { get; internal set; }
        public string SecondaryColor { get; internal set; }
        public DocumentState RegistrationStatus { get; internal set; }
        public DocumentState InsuranceStatus { get; internal set; }
        public bool IsStolen { get; internal set; }
        public bool HasActiveBolos { get; internal set; }
        public string BoloSummary { get; internal set; }
    }
}
