/*
 * Enumerations for general report types and review status; some report type names are aliases
 * sharing one value.
 */
namespace pdComp.Data.Models
{
    public enum GeneralReportType
    {
        Incident,
        UseOfForce,
        /// <summary>
        /// Same value (1) as UseOfForce, so the two are indistinguishable once stored.
        /// </summary>
        OfficerInvolvedShooting = UseOfForce,
        VehicleDamage,
        DeathReport,
        /// <summary>
        /// Homicide and Fatality both equal DeathReport (3).
        /// </summary>
        Homicide = DeathReport,
        Fatality = DeathReport
    }

    public enum GeneralReportReviewStatus
    {
        None,
        Filed,
        Pending,
        Reviewed,
        FollowUpSuggested,
        DetectiveFollowUp
    }
}
