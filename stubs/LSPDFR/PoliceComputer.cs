// Stands in for the police mod's own in-game police computer, which plug-ins reach only by the
// shape of its members: a single instance holding the database of every persona the mod knows, a
// lookup by lower-case full name, and the "ped looked up" signal a plug-in may send.
using System;
using System.Collections.Generic;
using LSPD_First_Response.Engine.Scripting.Entities;
using Rage;

namespace LSPD_First_Response.Mod.API
{
    internal class PoliceComputer
    {
        internal static readonly PoliceComputer Instance = new PoliceComputer();

        internal readonly List<Persona> personaDB = new List<Persona>();

        internal Persona TryGetPersona(string lowerCaseFullName)
        {
            foreach (var persona in personaDB)
                if (string.Equals(persona.FullName, lowerCaseFullName, StringComparison.OrdinalIgnoreCase)) return persona;
            return null;
        }
    }

    internal static class PoliceComputerEvents
    {
        /// <summary>The mod's own computer is not shown here: a signalled lookup has nowhere to go.</summary>
        internal static void InvokePedLookedUpEvent(Ped ped, Persona persona, string query, bool fromComputer) { }
    }
}
