/*
 * Models a court case. It links through nullable ids to the citation or arrest report it came
 * from, and records the judge, prosecutor and defense along with the plea, status and outcome.
 * Per-charge dispositions, bench warrant, probation and appeal state, and a timeline of entries
 * are stored as well. Each flag has its own nullable timestamp and text fields, and nothing here
 * keeps them consistent with one another.
 */
using System;
using System.Collections.Generic;

namespace pdComp.Data.Models
{
    public class CourtCase
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Both links are nullable and neither is set by construction, so a case may point to a
        /// citation, an arrest report, both or neither.
        /// </summary>
        public Guid? CitationId { get; set; }
        public Guid? ArrestReportId { get; set; }
        public string SubjectFullName { get; set; }
        public DateTime FiledAt { get; set; } = DateTime.UtcNow;
        public DateTime? FiledAtWall { get; set; }
        public DateTime? HearingAt { get; set; }
        public CaseStatus Status { get; set; }
        public CaseOutcome Outcome { get; set; }
        public string Sentence { get; set; }
        public string Notes { get; set; }
        public string JudgeName { get; set; }
        public string JudgeStyle { get; set; }
        public string JudgeTendency { get; set; }
        public string ProsecutorName { get; set; }
        public string ProsecutorStyle { get; set; }
        public string ProsecutorTendency { get; set; }
        public string DefenseCounsel { get; set; }
        public string DefenseCounselStyle { get; set; }
        public string DefenseCounselTendency { get; set; }
        public string Courtroom { get; set; }
        public string Plea { get; set; }
        public List<CourtChargeDisposition> ChargeDispositions { get; set; } = new List<CourtChargeDisposition>();
        public int RepeatOffenderScore { get; set; }
        public string RepeatOffenderSummary { get; set; }
        /// <summary>
        /// The flag, BenchWarrantIssuedAt and BenchWarrantReason are independent properties;
        /// setting one does not fill the others.
        /// </summary>
        public bool BenchWarrantIssued { get; set; }
        public DateTime? BenchWarrantIssuedAt { get; set; }
        public string BenchWarrantReason { get; set; }
        public bool ProbationOrdered { get; set; }
        public bool ProbationViolation { get; set; }
        public DateTime? ProbationViolationAt { get; set; }
        public string ProbationViolationNote { get; set; }
        public bool AppealFiled { get; set; }
        public DateTime? AppealFiledAt { get; set; }
        public bool AppealGranted { get; set; }
        public DateTime? AppealResolvedAt { get; set; }
        /// <summary>
        /// The appeal result is kept apart from Outcome, so the original outcome stays on record
        /// after an appeal.
        /// </summary>
        public CaseOutcome AppealOutcome { get; set; }
        public string AppealSummary { get; set; }
        public List<CourtTimelineEntry> Timeline { get; set; } = new List<CourtTimelineEntry>();
    }

    public class CourtChargeDisposition
    {
        public string ChargeCode { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Severity is a string here, unlike the ChargeSeverity enum on ArrestCharge.
        /// </summary>
        public string Severity { get; set; }
        public int Tier { get; set; }
        public string LegalClass { get; set; }
        public string EnhancementSummary { get; set; }
        public int CourtWeight { get; set; }
        public string FactorSummary { get; set; }
        public CaseOutcome Outcome { get; set; }
        public string Sentence { get; set; }
        /// <summary>
        /// Defaults to 1.0, the same neutral value as CourtFactor.SentenceMultiplier.
        /// </summary>
        public double SentenceMultiplier { get; set; } = 1.0;
        public bool EvidenceSupported { get; set; }
        public int EvidenceScore { get; set; }
        public string EvidenceSummary { get; set; }
        public string CourtNote { get; set; }
    }

    public class CourtTimelineEntry
    {
        /// <summary>
        /// Stamped with UTC time at construction. AtWall stays null until assigned.
        /// </summary>
        public DateTime At { get; set; } = DateTime.UtcNow;
        public DateTime? AtWall { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
    }
}
