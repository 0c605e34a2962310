// Stands in for Policing Redefined's own in-game citation (PolicingRedefined.Interaction.Assets.PedAttributes.Citation):
// one offence handed to a ped, kept in the ped's runtime data.
using Rage;

namespace PolicingRedefined.Interaction.Assets.PedAttributes
{
    public class Citation
    {
        internal readonly Ped Ped;
        internal readonly string Reason;
        internal readonly int Fine;
        internal readonly bool IsArrestable;

        public Citation(Ped ped, string reason, int fine, bool isArrestable)
        {
            Ped = ped;
            Reason = reason;
            Fine = fine;
            IsArrestable = isArrestable;
        }
    }
}
