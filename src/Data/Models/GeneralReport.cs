/*
 * Models a general report, optionally tied to a callout, with a narrative, disposition and
 * timestamped context lines. It also holds a review workflow: a status, nullable request, due and
 * reviewed times, a score, notes, and a flag recording whether a notification was shown.
 */
using System;
using System.Collections.Generic;

namespace pdComp.Data.Models
{
    public class GeneralReport
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? CreatedAtWall { get; set; }
        public GeneralReportType Type { get; set; }
        public string OfficerName { get; set; }
        public string Location { get; set; }
        public string SubjectFullName { get; set; }
        public string LicensePlate { get; set; }
        /// <summary>
        /// Nullable, so a report need not come from a callout.
        /// </summary>
        public Guid? CalloutId { get; set; }
        public string CalloutTitle { get; set; }
        public string CalloutSource { get; set; }
        public string CallSummary { get; set; }
        public string TypeSpecificSummary { get; set; }
        public string Narrative { get; set; }
        public string Disposition { get; set; }
        public List<ReportContextLine> Context { get; set; } = new List<ReportContextLine>();
        public GeneralReportReviewStatus ReviewStatus { get; set; }
        /// <summary>
        /// The review times are nullable and stay null until the review step that sets them.
        /// </summary>
        public DateTime? ReviewRequestedAtUtc { get; set; }
        public DateTime? ReviewDueAtUtc { get; set; }
        public DateTime? ReviewedAtUtc { get; set; }
        public string ReviewerRole { get; set; }
        public int ReviewScore { get; set; }
        public List<string> ReviewNotes { get; set; } = new List<string>();
        public string ReviewSummary { get; set; }
        public bool ReviewNotificationShown { get; set; }
    }

    public class ReportContextLine
    {
        /// <summary>
        /// Has no initializer, unlike the other timestamps, so it stays DateTime.MinValue until
        /// assigned.
        /// </summary>
        public DateTime AtUtc { get; set; }
        public string Kind { get; set; }
        public string Primary { get; set; }
        public string Detail { get; set; }
        public string Source { get; set; }
        public bool IsFlagged { get; set; }
    }
}
