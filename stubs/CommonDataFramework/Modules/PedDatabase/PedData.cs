// Stands in for the Common Data Framework's person record (CommonDataFramework.Modules.PedDatabase.PedData):
// built on top of the police mod's persona (name, birthday, licence, wanted flag and counts are the
// persona's own) plus the fields only the framework keeps (address, permits, parole, probation,
// warrant details, licence expiry), made once per person when the record is made.
using System;
using LSPD_First_Response;
using LSPD_First_Response.Engine.Scripting.Entities;

namespace CommonDataFramework.Modules.PedDatabase
{
    public class PedData
    {
        private static readonly Random _random = new Random();

        /// <summary>Streets a made-up home address is put on.</summary>
        private static readonly string[] Streets =
        {
            "Grove Street", "Forum Drive", "Vespucci Boulevard", "Palomino Avenue", "Mirror Park Boulevard",
            "Alta Street", "Hawick Avenue", "Sandy Shores Road", "Paleto Boulevard", "Elgin Avenue"
        };

        internal PedData(Persona persona)
        {
            Persona = persona;
            if (persona.ELicenseState == ELicenseState.Valid)
                DriversLicenseExpiration = DateTime.Today.AddDays(30 + _random.Next(4 * 365));
            else if (persona.ELicenseState == ELicenseState.Expired)
                DriversLicenseExpiration = DateTime.Today.AddDays(-1 - _random.Next(365));
            if (persona.Wanted && !string.IsNullOrWhiteSpace(persona.AdvisoryText))
                WantedInfo = new WantedInformation(persona.AdvisoryText);
            Address = (100 + _random.Next(9900)) + " " + Streets[_random.Next(Streets.Length)];
            WeaponPermit = MakePermit(4);
            HuntingPermit = MakePermit(4);
            FishingPermit = MakePermit(3);
            IsOnParole = _random.Next(8) == 0;
            IsOnProbation = !IsOnParole && _random.Next(6) == 0;
        }

        /// <summary>One person in oneIn holds the permit, mostly valid; the others hold none (status None).</summary>
        private static Permit MakePermit(int oneIn)
        {
            if (_random.Next(oneIn) != 0) return new Permit(EDocumentStatus.None);
            int roll = _random.Next(10);
            return new Permit(roll < 7 ? EDocumentStatus.Valid : roll < 9 ? EDocumentStatus.Expired : EDocumentStatus.Revoked);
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

    /// <summary>A permit and its status; a person who doesn't hold it has the status None.</summary>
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
