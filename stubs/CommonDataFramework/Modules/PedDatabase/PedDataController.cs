// Stands in for the Common Data Framework's person store (CommonDataFramework.Modules.PedDatabase.PedDataController):
// one PedData per persona, built on the first ask.
using System.Collections.Generic;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using Rage;

namespace CommonDataFramework.Modules.PedDatabase
{
    public static class PedDataController
    {
        private static readonly Dictionary<Persona, PedData> _byPersona = new Dictionary<Persona, PedData>();

        public static PedData GetPedData(Ped ped) => ped == null ? null : GetPedData(Functions.GetPersonaForPed(ped));

        internal static PedData GetPedData(Persona persona)
        {
            if (persona == null) return null;
            if (!_byPersona.TryGetValue(persona, out PedData data))
                _byPersona[persona] = data = new PedData(persona);
            return data;
        }

        internal static void Reset() => _byPersona.Clear();
    }
}
