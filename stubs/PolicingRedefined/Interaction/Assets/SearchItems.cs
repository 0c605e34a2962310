// Stands in for Policing Redefined's search results (PolicingRedefined.Interaction.Assets): the items
// a pat-down or a vehicle search finds, and the kind of identification a ped hands over.
namespace PolicingRedefined.Interaction.Assets
{
    public enum EGivenIdentification
    {
        DriversLicense
    }

    public enum EFirearmState
    {
        Registered,
        ScratchedSN
    }

    public class SearchItem
    {
        /// <summary>The item's text as shown to the officer; may hold "~x~" colour tags.</summary>
        public string Value;

        /// <summary>Who or where the item was found on, when known (read by name).</summary>
        internal string FoundOnName;

        internal SearchItem(string value, string foundOnName = null)
        {
            Value = value;
            FoundOnName = foundOnName;
        }

        public override string ToString() => Value;
    }

    public class DrugItem : SearchItem
    {
        /// <summary>Set once the lab has tested the item (read by name).</summary>
        internal bool HasBeenAnalyzed;

        internal DrugItem(string value, bool hasBeenAnalyzed = false, string foundOnName = null) : base(value, foundOnName)
        {
            HasBeenAnalyzed = hasBeenAnalyzed;
        }
    }

    public class WeaponItem : SearchItem
    {
        internal WeaponItem(string value, string foundOnName = null) : base(value, foundOnName) { }
    }

    public class FirearmItem : SearchItem
    {
        public bool IsStolen;

        public EFirearmState FirearmState;

        /// <summary>Set once the lab has examined the firearm (read by name).</summary>
        internal bool HasBeenAnalyzed;

        internal FirearmItem(string value, bool isStolen = false, EFirearmState state = EFirearmState.Registered,
            bool hasBeenAnalyzed = false, string foundOnName = null) : base(value, foundOnName)
        {
            IsStolen = isStolen;
            FirearmState = state;
            HasBeenAnalyzed = hasBeenAnalyzed;
        }
    }
}
