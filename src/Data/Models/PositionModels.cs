/*
 * Enumerations for a case's progress and outcome; Pending and Unknown are their defaults.
 */
namespace pdComp.Data.Models
{
    public enum CaseStatus
    {
        Pending,
        Scheduled,
        InProgress,
        Closed
    }

    public enum CaseOutcome
    {
        Unknown,
        GuiltyPlea,
        NotGuilty,
        Convicted,
        Dismissed,
        Acquitted,
    }
}
