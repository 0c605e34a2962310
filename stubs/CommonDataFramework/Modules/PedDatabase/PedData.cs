// Stands in for the Common Data Framework's person record (CommonDataFramework.Modules.PedDatabase.PedData):
// built on top of the police mod's persona (name, birthday, licence, wanted flag and counts are the
// persona's own) plus the fields only the framework keeps (address, permits, parole, probation,
// warrant details, licence expiry), which the host sets.
using System;
using LSPD_First_Response;
using LSPD_First_Response.Engine.Scripting.Entities;

namespace CommonDataFramework.Modules.PedDatabase
{
    public class PedData
    {
        private static readonly Random _random = new Random();

        internal PedData(Persona persona)
        {
            Persona = persona;
            if (persona.ELicenseState == ELicenseState.Valid)
                DriversLicenseExpiration = DateTime.Today.AddDays(30 + _random.Next(4 * 365));
            else if (persona.ELicenseState == ELicenseState.Expired)
                DriversLicenseExpiration = DateTime.Today.AddDays(-1 - _random.Next(365));
            if (persona.Wanted && !string.IsNullOrWhiteSpace(persona.AdvisoryText))
                WantedInfo = new WantedInformation(persona.AdvisoryText);
        }

        internal Persona Persona { get; }

        public string Firstname => Persona.Forename;

        public string Lastname => Persona.Surname;

        public string FullName => Persona.FullName;

        public DateTime Birthday => Persona.Birthday;

        public Gender Gender => Persona.Gender;

        public ELicenseState DriversLicenseState => Persona.ELicenseState;

        public bool Wanted
        {
            get => Persona.Wanted;
            set => Persona.Wanted = value;
        }

        public string AdvisoryText
        {
            get => Persona.AdvisoryText;
            set => Persona.AdvisoryText = value;
        }

        public int Citations => Persona.Citations;

        public int TimesStopped => Persona.TimesStopped;

        public string Address { get; internal set; }

        public DateTime? DriversLicenseExpiration { get; internal set; }

        public Permit WeaponPermit { get; internal set; }

        public Permit HuntingPermit { get; internal set; }

        public Permit FishingPermit { get; internal set; }

        public WantedInformation WantedInfo { get; internal set; }

        public bool IsOnParole { get; internal set; }

        public bool IsOnProbation { get; internal set; }
    }

    /// <summary>A permit the person holds; a person without one has none (null).</summary>
    public class Permit
    {
        internal Permit(EDocumentStatus status) { Status = status; }

        public EDocumentStatus Status { get; internal set; }
    }

    /// <summary>The warrant behind a wanted flag.</summary>
    public class WantedInformation
    {
        internal WantedInformation(string reason) { Reason = reason; }

        public string Reason { get; }
    }
}
