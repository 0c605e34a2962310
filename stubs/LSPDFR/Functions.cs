// Stands in for the police mod's main API (LSPD_First_Response.Mod.API.Functions): the duty state,
// one persona per ped and an owner per vehicle, the current pull-over and pursuit, callout names and
// map zones (none: there is no map). Duty, personas, owners and pull-overs are changed through LspdfrHost.
using System;
using System.Collections.Generic;
using LSPD_First_Response.Engine.Scripting.Entities;
using Rage;

namespace LSPD_First_Response.Mod.API
{
    public delegate void OnDutyStateChangedEventHandler(bool onDuty);

    public static class Functions
    {
        private static readonly Dictionary<Ped, Persona> _personaByPed = new Dictionary<Ped, Persona>();
        private static readonly Dictionary<Vehicle, Persona> _ownerByVehicle = new Dictionary<Vehicle, Persona>();
        private static readonly Random _random = new Random();

        private static readonly string[] MaleNames = { "James", "Michael", "Robert", "David", "Daniel", "Carlos", "Kevin", "Marcus" };
        private static readonly string[] FemaleNames = { "Mary", "Linda", "Sarah", "Jessica", "Maria", "Ashley", "Nicole", "Tanya" };
        private static readonly string[] Surnames = { "Smith", "Johnson", "Garcia", "Brown", "Miller", "Davis", "Lopez", "Wilson", "Clark", "Young" };

        public static event OnDutyStateChangedEventHandler OnOnDutyStateChanged;

        internal static bool OnDuty { get; private set; }

        internal static LHandle CurrentPullover { get; set; }

        internal static LHandle ActivePursuit { get; set; }

        /// <summary>
        /// Returns the ped's persona. The first ask makes it from the name the host gave the ped (or a
        /// generated one) and the gender its model name says (a_m_..., s_f_...); later asks return
        /// the same object.
        /// </summary>
        public static Persona GetPersonaForPed(Ped ped)
        {
            if (ped == null) return null;
            if (!_personaByPed.TryGetValue(ped, out Persona persona))
            {
                string[] parts = (ped.Model.Name ?? string.Empty).Split('_');
                Gender? gender = parts.Length > 1 && parts[1] == "f" ? Gender.Female
                    : parts.Length > 1 && parts[1] == "m" ? Gender.Male : (Gender?)null;
                persona = GeneratePersona(gender);
                if (!string.IsNullOrWhiteSpace(ped.Forename) || !string.IsNullOrWhiteSpace(ped.Surname))
                {
                    persona.Forename = ped.Forename ?? string.Empty;
                    persona.Surname = ped.Surname ?? string.Empty;
                }
                SetPersona(ped, persona);
            }
            return persona;
        }

        public static LHandle GetCurrentPullover() => CurrentPullover;

        public static LHandle GetActivePursuit() => ActivePursuit;

        public static Ped GetPulloverSuspect(LHandle handle)
        {
            if (handle == null || !handle.IsPullover) throw new ArgumentException("The handle is not a pull-over handle.", nameof(handle));
            return handle.PulloverSuspect;
        }

        public static string GetCalloutName(LHandle handle)
        {
            if (handle == null || handle.IsPullover) throw new ArgumentException("The handle is not a callout handle.", nameof(handle));
            return handle.CalloutName;
        }

        public static string GetCalloutFriendlyName(LHandle handle)
        {
            if (handle == null || handle.IsPullover) throw new ArgumentException("The handle is not a callout handle.", nameof(handle));
            return handle.CalloutFriendlyName;
        }

        public static string GetVehicleOwnerName(Vehicle vehicle) => GetVehicleOwner(vehicle)?.FullName;

        /// <summary>The world here has no map, so no position lies in a named zone.</summary>
        public static WorldZone GetZoneAtPosition(Vector3 position) => null;

        internal static void SetOnDuty(bool onDuty)
        {
            if (OnDuty == onDuty) return;
            OnDuty = onDuty;
            OnOnDutyStateChanged?.Invoke(onDuty);
        }

        internal static void SetPersona(Ped ped, Persona persona)
        {
            if (_personaByPed.TryGetValue(ped, out Persona old))
                PoliceComputer.Instance.personaDB.Remove(old);
            _personaByPed[ped] = persona;
            persona.Ped = ped;
            if (!PoliceComputer.Instance.personaDB.Contains(persona))
                PoliceComputer.Instance.personaDB.Add(persona);
        }

        /// <summary>
        /// The owner is the one the host named, else the driver at the first ask, else a generated
        /// person who is not in the world.
        /// </summary>
        internal static Persona GetVehicleOwner(Vehicle vehicle)
        {
            if (vehicle == null) return null;
            if (!_ownerByVehicle.TryGetValue(vehicle, out Persona owner))
            {
                Ped driver = vehicle.Driver;
                owner = driver != null && driver.Exists() ? GetPersonaForPed(driver) : GeneratePersona();
                if (!PoliceComputer.Instance.personaDB.Contains(owner))
                    PoliceComputer.Instance.personaDB.Add(owner);
                _ownerByVehicle[vehicle] = owner;
            }
            return owner;
        }

        internal static void SetVehicleOwner(Vehicle vehicle, Persona owner)
        {
            _ownerByVehicle[vehicle] = owner;
            if (!PoliceComputer.Instance.personaDB.Contains(owner))
                PoliceComputer.Instance.personaDB.Add(owner);
        }

        internal static Persona GeneratePersona(Gender? knownGender = null)
        {
            var gender = knownGender ?? (_random.Next(2) == 0 ? Gender.Male : Gender.Female);
            string[] names = gender == Gender.Male ? MaleNames : FemaleNames;
            var birthday = DateTime.Today.AddYears(-18 - _random.Next(52)).AddDays(-_random.Next(365));
            return new Persona(names[_random.Next(names.Length)], Surnames[_random.Next(Surnames.Length)], birthday, gender);
        }

        internal static void Reset()
        {
            _personaByPed.Clear();
            _ownerByVehicle.Clear();
            PoliceComputer.Instance.personaDB.Clear();
            CurrentPullover = null;
            ActivePursuit = null;
            OnDuty = false;
        }
    }
}
