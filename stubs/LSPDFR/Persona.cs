// Stands in for the police mod's person record (LSPD_First_Response.Engine.Scripting.Entities.Persona,
// ELicenseState): one per ped, kept by Functions, with the fields the plug-in reads and writes.
using System;
using Rage;

namespace LSPD_First_Response
{
    public enum Gender
    {
        Male,
        Female
    }
}

namespace LSPD_First_Response.Engine.Scripting.Entities
{
    public enum ELicenseState
    {
        None,
        Valid,
        Expired,
        Suspended
    }

    public class Persona
    {
        internal Persona(string forename, string surname, DateTime birthday, Gender gender)
        {
            Forename = forename;
            Surname = surname;
            Birthday = birthday;
            Gender = gender;
            ELicenseState = ELicenseState.Valid;
            RuntimeInfo = new PersonaRuntimeInfo();
        }

        public string Forename { get; internal set; }

        public string Surname { get; internal set; }

        public string FullName => Forename + " " + Surname;

        public DateTime Birthday { get; internal set; }

        public Gender Gender { get; internal set; }

        public ELicenseState ELicenseState { get; internal set; }

        public bool Wanted { get; set; }

        public string AdvisoryText { get; set; }

        public int TimesStopped { get; internal set; }

        public int Citations { get; internal set; }

        /// <summary>Holds the live ped the persona belongs to (read by name as "Ped").</summary>
        public object RuntimeInfo { get; }

        internal Ped Ped
        {
            get => ((PersonaRuntimeInfo)RuntimeInfo).Ped;
            set => ((PersonaRuntimeInfo)RuntimeInfo).Ped = value;
        }
    }

    internal class PersonaRuntimeInfo
    {
        public Ped Ped { get; set; }
    }
}
