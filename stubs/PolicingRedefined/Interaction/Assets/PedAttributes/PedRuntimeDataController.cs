// Stands in for Policing Redefined's per-ped state (PolicingRedefined.Interaction.Assets.PedAttributes.PedRuntimeDataController),
// which other plug-ins reach by name: whether PR holds data for a ped, and that data (stopped flag,
// the items on the ped, the citations handed to it).
using System.Collections.Generic;
using Rage;

namespace PolicingRedefined.Interaction.Assets.PedAttributes
{
    internal class PedRuntimeData
    {
        internal bool IsStopped;
        internal readonly List<SearchItem> SearchItems = new List<SearchItem>();
        internal readonly List<Citation> Citations = new List<Citation>();
    }

    internal static class PedRuntimeDataController
    {
        private static readonly Dictionary<Ped, PedRuntimeData> _data = new Dictionary<Ped, PedRuntimeData>();

        internal static bool HasPedRuntimeData(Ped ped) => ped != null && _data.ContainsKey(ped);

        /// <summary>Returns the ped's data, creating it on first use.</summary>
        internal static PedRuntimeData GetPedRuntimeData(Ped ped)
        {
            if (ped == null) return null;
            if (!_data.TryGetValue(ped, out PedRuntimeData data))
                _data[ped] = data = new PedRuntimeData();
            return data;
        }

        internal static void Reset() => _data.Clear();
    }
}
