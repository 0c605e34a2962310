// Stands in for Policing Redefined's ped API (PolicingRedefined.API.PedAPI): whether PR has a ped
// stopped, and handing a PR citation to a ped.
using PolicingRedefined.Interaction.Assets.PedAttributes;
using Rage;

namespace PolicingRedefined.API
{
    public static class PedAPI
    {
        public static bool IsPedStopped(Ped ped) =>
            PedRuntimeDataController.HasPedRuntimeData(ped) && PedRuntimeDataController.GetPedRuntimeData(ped).IsStopped;

        public static void GiveCitationToPed(Ped ped, Citation citation)
        {
            if (ped == null || citation == null) return;
            PedRuntimeDataController.GetPedRuntimeData(ped).Citations.Add(citation);
        }
    }
}
