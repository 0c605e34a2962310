/*
 * Enumerations that classify evidence by kind and by strength.
 */
namespace pdComp.Data.Models
{
    public enum EvidenceKind
    {
        General,
        Drug,
        Weapon,
        Firearm,
        Document,
        Currency,
        Tool,
        Observation,
    }

    /// <summary>
    /// Underlying values rise 0 to 3 in declared order.
    /// </summary>
    public enum EvidenceStrength
    {
        Weak,
        Moderate,
        Strong,
        Verified,
    }
}
