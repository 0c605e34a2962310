/*
 * Checks ReportReviewEngine in two steps. ScheduleNew decides by chance whether a filed general
 * report enters review and when the review falls due. TryCompleteDueReview, once that time comes,
 * scores the report, picks a reviewer role by report type, and sets the final status, notes and
 * summary. The second test sets Pending directly without scheduling, and completion still
 * succeeds.
 */
using System;
using System.Collections.Generic;
using pdComp.Config;
using pdComp.Data;
using pdComp.Data.Models;
using Xunit;

namespace pdComp.Tests
{
    /// <summary>When a filed general report is reviewed, and what the review makes of it.</summary>
    public class RulesReportTests
    {
        /// <summary>
        /// Appended to each complete row's narrative to give it length.
        /// </summary>
        private const string Filler = "The officer wrote this narrative with ordinary words only, in plain language, to reach the length a reviewer wants to read.";

        [Theory]
        [InlineData(false, 100, 1, 2, GeneralReportReviewStatus.Filed)]   // reviews off
        [InlineData(true, 0, 1, 2, GeneralReportReviewStatus.Filed)]      // a 0 % chance never reviews
        [InlineData(true, 100, 0, -5, GeneralReportReviewStatus.Pending)] // 100 %: the delays floor at 0.1 minute
        public void ANewReportIsQueuedForReviewByChanceAfterAFlooredDelay(bool enabled, double chance, double minDelay, double maxDelay, GeneralReportReviewStatus expected)
        {
            // A minimum of 0 and a maximum of -5 show both delays flooring at 0.1 minute, which is
            // 6 seconds. A review that is certain to happen therefore falls due exactly 6 seconds
            // after filing.
            var config = new PluginConfig { ReportReviewsEnabled = enabled, ReportReviewFeedbackChance = chance, ReportReviewMinDelayMinutes = minDelay, ReportReviewMaxDelayMinutes = maxDelay };
            var filed = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            var report = new GeneralReport { CreatedAt = filed, Type = GeneralReportType.Incident, ReviewNotes = null };

            ReportReviewEngine.ScheduleNew(report, config);

            // Reviewed or not, scheduling stamps the request time as CreatedAt and leaves a
            // non-null notes list.
            Assert.Equal(expected, report.ReviewStatus);
            Assert.Equal(filed, report.ReviewRequestedAtUtc);
            Assert.NotNull(report.ReviewNotes);
            if (expected == GeneralReportReviewStatus.Filed)
            {
                Assert.Null(report.ReviewDueAtUtc);
                // A report that stayed Filed never completes a review, however late the check.
                Assert.False(ReportReviewEngine.TryCompleteDueReview(report, filed.AddDays(1), out _));
                return;
            }

            Assert.Equal("Patrol Supervisor", report.ReviewerRole);
            Assert.Equal(filed.AddSeconds(6), report.ReviewDueAtUtc);
            Assert.Contains("Patrol Supervisor", report.ReviewSummary);
            // A report with the same Id gets the same summary, so the wording choice repeats per
            // report.
            var twin = new GeneralReport { Id = report.Id, CreatedAt = filed };
            ReportReviewEngine.ScheduleNew(twin, config);
            Assert.Equal(report.ReviewSummary, twin.ReviewSummary);

            // Completion is strict about time. One second before due it fails with a null
            // notification, at the due instant it succeeds, and a later call fails because the
            // review is done.
            Assert.False(ReportReviewEngine.TryCompleteDueReview(report, filed.AddSeconds(5), out var early));
            Assert.Null(early);
            Assert.True(ReportReviewEngine.TryCompleteDueReview(report, filed.AddSeconds(6), out var notification));
            Assert.Equal("Patrol Supervisor: " + report.ReviewSummary, notification);
            Assert.False(ReportReviewEngine.TryCompleteDueReview(report, filed.AddSeconds(7), out _));
        }

        [Theory]
        [InlineData(GeneralReportType.Incident, "Witness gave a statement and the suspect was cleared.", true, GeneralReportReviewStatus.Reviewed, 105, "Patrol Supervisor")]
        [InlineData(GeneralReportType.Incident, "", false, GeneralReportReviewStatus.FollowUpSuggested, 5, "Patrol Supervisor")]
        [InlineData(GeneralReportType.DeathReport, "Man was pronounced deceased; coroner notified; area secured.", true, GeneralReportReviewStatus.DetectiveFollowUp, 105, "Detective Bureau")]
        [InlineData(GeneralReportType.UseOfForce, "Officer-involved shooting after an armed threat; EMS treated the man.", true, GeneralReportReviewStatus.DetectiveFollowUp, 105, "Watch Commander")]
        [InlineData(GeneralReportType.UseOfForce, "Taser used on a man who tried to resist; he was medically cleared.", true, GeneralReportReviewStatus.Reviewed, 105, "Watch Commander")]
        [InlineData(GeneralReportType.UseOfForce, "Shooting.", false, GeneralReportReviewStatus.FollowUpSuggested, 13, "Watch Commander")]
        [InlineData(GeneralReportType.VehicleDamage, "Collision damage; the car was towed to the fleet yard for repair.", true, GeneralReportReviewStatus.Reviewed, 105, "Fleet Supervisor")]
        public void ADueReviewScoresTheReportAndRoutesItByTypeAndScore(
            GeneralReportType type, string summary, bool complete, GeneralReportReviewStatus expected, int score, string reviewer)
        {
            // The reviewer follows the type: Incident goes to Patrol Supervisor, DeathReport to
            // Detective Bureau, UseOfForce to Watch Commander and VehicleDamage to Fleet
            // Supervisor. Complete reports score 105 and are Reviewed, except the death report and
            // the shooting summary, which get DetectiveFollowUp. The taser summary does not.
            var report = new GeneralReport
            {
                Type = type,
                OfficerName = "Officer Reyes",
                TypeSpecificSummary = summary,
                ReviewStatus = GeneralReportReviewStatus.Pending,
            };
            // Incomplete rows carry only type, officer and summary. They score 5, or 13 with the
            // one-word summary, and both get FollowUpSuggested.
            if (complete)
            {
                report.Location = "Vinewood Blvd";
                report.SubjectFullName = "Ann Lee";
                report.LicensePlate = "12ABC345";
                report.Narrative = summary + " " + Filler;
                report.Disposition = "Report complete for the record.";
                report.Context = new List<ReportContextLine> { new ReportContextLine { Kind = "Callout", Primary = "Disturbance" } };
            }
            var now = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

            // Every row completes at once. The notification prefixes the reviewer role to the
            // summary, and each review leaves exactly four notes stamped with now.
            Assert.True(ReportReviewEngine.TryCompleteDueReview(report, now, out var notification));

            Assert.Equal(expected, report.ReviewStatus);
            Assert.Equal(score, report.ReviewScore);
            Assert.Equal(reviewer, report.ReviewerRole);
            Assert.Equal(4, report.ReviewNotes.Count);
            Assert.Equal(now, report.ReviewedAtUtc);
            Assert.Equal(reviewer + ": " + report.ReviewSummary, notification);
        }
    }
}
