/*
 * Enumerations for prior history entries, charge severity and document status.
 */
namespace pdComp.Data.Models
{
    public enum PriorHistoryKind
    {
        Stop,
        Warning,
        Citation,
        Arrest,
    }

    public enum ChargeSeverity
    {
        Infraction,
        Misdemeanor,
        Felony,
    }

    public enum DocumentStatus
    {
        Valid,
        Expired,
        Suspended,
        Revoked,
        /// <summary>
        /// None is 4, not 0, so an unset DocumentStatus defaults to Valid.
        /// </summary>
        None,
    }
}
