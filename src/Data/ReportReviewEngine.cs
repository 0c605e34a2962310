/*
 * Simulates supervisory review of filed reports. ScheduleNew runs when a report is filed: it rolls
 * whether the report gets feedback at all and, if it does, marks it Pending with a reviewer role
 * and a due time. TryCompleteDueReview later finishes any Pending report whose due time has
 * passed: it scores the report's text and fields, sets the final status and summary, and returns a
 * one-line notification. Every random-looking choice comes from UnitRoll, which hashes the
 * report's Id with a per-decision salt. The same report therefore always gets the same roll, delay
 * and wording, and the different salts keep those decisions independent of one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Config;
using pdComp.Data.Models;

namespace pdComp.Data
{
    internal static class ReportReviewEngine
    {
        /// <summary>
        /// Format strings whose {0} receives the role chosen by ReviewerFor, e.g. "Queued for Watch
        /// Commander review."; one is picked with salt 2.
        /// </summary>
        private static readonly string[] PendingReviewSummaries =
        {
            "Awaiting review by {0}.",
            "{0} review is queued.",
            "Filed and sent to {0} for routine feedback.",
            "Report is pending {0} notes.",
            "Queued for {0} review.",
            "{0} will return notes when review is complete."
        };

        /// <summary>
        /// Used only when a death report scores 45 or more; picked with salt 10.
        /// </summary>
        private static readonly string[] DeathDetectiveSummaries =
        {
            "Detective follow-up opened for the death investigation packet.",
            "Detective Bureau requested follow-up on the death investigation packet.",
            "Death report reviewed; detective follow-up was assigned.",
            "Detective Bureau flagged this death report for case packet review.",
            "Fatality documentation was routed to detectives for follow-up.",
            "Detectives accepted the packet and opened follow-up review.",
            "Death investigation notes were routed for detective case handling.",
            "Detective Bureau is following up on scene, coroner, and evidence documentation."
        };

        /// <summary>
        /// Used for use-of-force reports whose text mentions a shooting or death and that score 45
        /// or more; picked with salt 11.
        /// </summary>
        private static readonly string[] SeriousForceSummaries =
        {
            "Command review routed this force report for detective follow-up.",
            "Watch Commander requested detective follow-up on the force packet.",
            "Use-of-force report reviewed; follow-up was opened due to serious circumstances.",
            "Command staff flagged the force report for additional investigative review.",
            "Force documentation was routed for detective review.",
            "Supervisor review accepted the report and requested investigative follow-up.",
            "Serious force packet moved to detective follow-up."
        };

        /// <summary>
        /// Used for any report scoring below 45, whatever its type; picked with salt 12.
        /// </summary>
        private static readonly string[] FollowUpSuggestedSummaries =
        {
            "Reviewer suggested a supplemental note for clearer case documentation.",
            "Supervisor requested a brief supplement before closing the report.",
            "Review completed with a request for clearer articulation.",
            "Reviewer flagged the report for additional facts or follow-up outcome.",
            "Report could use a short supplement before it is considered complete.",
            "Supervisor noted missing details that should be clarified.",
            "Review returned with a recommendation to expand the narrative.",
            "Reviewer asked for more specific case documentation."
        };

        /// <summary>
        /// Fallback list in ReviewedSummary for every type other than use-of-force and vehicle
        /// damage. Death reports never reach that branch, because they are always detective-worthy
        /// and go either to DetectiveFollowUp or to FollowUpSuggested.
        /// </summary>
        private static readonly string[] IncidentReviewedSummaries =
        {
            "Supervisor accepted the incident report for the record.",
            "Patrol Supervisor marked the incident report complete.",
            "Incident report reviewed and retained with no supplement requested.",
            "Supervisor review closed with no additional action.",
            "Report passed supervisory review for the case record.",
            "Incident documentation was accepted as filed."
        };

        /// <summary>
        /// Picked with salt 20 for use-of-force reports that reach Reviewed without a shooting or
        /// death keyword.
        /// </summary>
        private static readonly string[] ForceReviewedSummaries =
        {
            "Watch Commander accepted the force report for the record.",
            "Use-of-force report reviewed with no supplement requested.",
            "Force documentation passed command review.",
            "Watch Commander marked the force packet complete.",
            "Command review accepted the report as filed."
        };

        /// <summary>
        /// Picked with salt 21 for vehicle damage reports scoring 45 or more.
        /// </summary>
        private static readonly string[] VehicleDamageReviewedSummaries =
        {
            "Fleet Supervisor accepted the vehicle damage report for the record.",
            "Vehicle damage report reviewed with no supplement requested.",
            "Fleet review marked the damage packet complete.",
            "Damage documentation was retained for fleet records.",
            "Fleet Supervisor closed the review with no additional action."
        };

        /// <summary>
        /// The due time counts from CreatedAt, or from the current UTC time when CreatedAt was
        /// never set. Reports that lose the feedback roll, or that arrive with reviews disabled or
        /// with no config, are marked Filed with cleared reviewer data, and TryCompleteDueReview
        /// then ignores them.
        /// </summary>
        public static void ScheduleNew(GeneralReport report, PluginConfig config)
        {
            if (report == null) return;

            DateTime filedAt = report.CreatedAt == default ? DateTime.UtcNow : report.CreatedAt;
            report.ReviewRequestedAtUtc = filedAt;
            report.ReviewNotificationShown = false;

            // PercentRoll gives 0 to 100 from salt 0. With ReportReviewFeedbackChance 30, a report
            // rolling 72.4 is filed without review, while one rolling 12.0 goes on to Pending. A
            // chance of 0 sends every report down this branch, and a chance of 100 lets through
            // all but a roll of exactly 100.
            if (config == null || !config.ReportReviewsEnabled || PercentRoll(report.Id, 0) >= config.ReportReviewFeedbackChance)
            {
                report.ReviewStatus = GeneralReportReviewStatus.Filed;
                report.ReviewerRole = null;
                report.ReviewDueAtUtc = null;
                report.ReviewSummary = null;
                report.ReviewNotes = new List<string>();
                return;
            }

            // The minimum is clamped to 0.1 minutes and the maximum to at least the minimum, so
            // zero or swapped settings still give a positive delay. Example: min 2, max 10 and
            // roll 0.25 give 2 + 8 × 0.25 = 4 minutes after filing.
            double min = Math.Max(0.1d, config.ReportReviewMinDelayMinutes);
            double max = Math.Max(min, config.ReportReviewMaxDelayMinutes);
            double delayMinutes = min + ((max - min) * UnitRoll(report.Id, 1));

            report.ReviewStatus = GeneralReportReviewStatus.Pending;
            // The role is stored now so that the pending summary and the later notification name
            // the same reviewer.
            report.ReviewerRole = ReviewerFor(report.Type);
            report.ReviewDueAtUtc = filedAt.AddMinutes(delayMinutes);
            report.ReviewedAtUtc = null;
            // The score and the reviewed time are reset so that a re-scheduled report does not
            // carry values from an earlier review.
            report.ReviewScore = 0;
            report.ReviewSummary = string.Format(Pick(report.Id, 2, PendingReviewSummaries), report.ReviewerRole);
            report.ReviewNotes = new List<string>();
        }

        /// <summary>
        /// A missing due time counts as already due. For a null report, any status other than
        /// Pending, or a future due time, it returns false with a null notification and leaves the
        /// report unchanged. Completion moves the status away from Pending, so later calls for the
        /// same report return false.
        /// </summary>
        public static bool TryCompleteDueReview(GeneralReport report, DateTime nowUtc, out string notification)
        {
            notification = null;
            if (report == null || report.ReviewStatus != GeneralReportReviewStatus.Pending)
            {
                return false;
            }

            if (report.ReviewDueAtUtc.HasValue && report.ReviewDueAtUtc.Value > nowUtc)
            {
                return false;
            }

            CompleteReview(report, nowUtc);
            notification = NotificationText(report);
            return true;
        }

        /// <summary>
        /// Death reports, and use-of-force reports whose combined text contains a shooting or death
        /// term, go to DetectiveFollowUp at 45 or more. Any report under 45 goes to
        /// FollowUpSuggested, and the rest are Reviewed.
        /// </summary>
        private static void CompleteReview(GeneralReport report, DateTime nowUtc)
        {
            int score;
            List<string> notes = BuildNotes(report, out score);
            bool detectiveWorthy = report.Type == GeneralReportType.DeathReport
                || (report.Type == GeneralReportType.UseOfForce && ContainsAny(AllText(report), "shooting", "ois", "fatal", "death", "deceased", "homicide"));

            report.ReviewScore = score;
            report.ReviewedAtUtc = nowUtc;
            // Keeps the role set at scheduling and fills it in only when it is blank.
            report.ReviewerRole = string.IsNullOrWhiteSpace(report.ReviewerRole) ? ReviewerFor(report.Type) : report.ReviewerRole;
            report.ReviewNotes = notes;

            // Example: a death report scoring 38 gets FollowUpSuggested rather than detective
            // follow-up; at 52 it gets DetectiveFollowUp.
            if (detectiveWorthy && score >= 45)
            {
                report.ReviewStatus = GeneralReportReviewStatus.DetectiveFollowUp;
                report.ReviewSummary = report.Type == GeneralReportType.DeathReport
                    ? Pick(report.Id, 10, DeathDetectiveSummaries)
                    : Pick(report.Id, 11, SeriousForceSummaries);
            }
            else if (score < 45)
            {
                report.ReviewStatus = GeneralReportReviewStatus.FollowUpSuggested;
                report.ReviewSummary = Pick(report.Id, 12, FollowUpSuggestedSummaries);
            }
            else
            {
                report.ReviewStatus = GeneralReportReviewStatus.Reviewed;
                report.ReviewSummary = ReviewedSummary(report);
            }
        }

        /// <summary>
        /// Adds the type-specific points (0 to 20) to up to 85 field points: officer 5, location
        /// 10, subject or plate 10, a summary of 45+ trimmed characters 15, a narrative of 120+
        /// characters 25, a disposition of 20+ characters 10, and attached context 10. The maximum
        /// is 105. Example: officer, location and a 130-character narrative give 40, below the 45
        /// threshold; adding a 25-character disposition makes 50.
        /// </summary>
        private static List<string> BuildNotes(GeneralReport report, out int score)
        {
            score = 0;
            var notes = new List<string>();
            // This combined lowercased text feeds every keyword check in the type-specific
            // reviews.
            string text = AllText(report);

            score += TypeSpecificScore(report, text, notes);
            // The officer name only adds points; it has no note for either outcome, so it never
            // appears in the notes.
            AddScore(ref score, !string.IsNullOrWhiteSpace(report.OfficerName), 5, notes, null, null);
            AddScore(ref score, !string.IsNullOrWhiteSpace(report.Location), 10, notes, null, "Location could be clarified.");
            AddScore(ref score, HasPrimarySubject(report), 10, notes, null, "Primary subject/plate could be added.");
            AddScore(ref score, TextLength(report.TypeSpecificSummary) >= 45, 15, notes, "Report summary gives usable context.", "Summary could use more specific facts.");
            AddScore(ref score, TextLength(report.Narrative) >= 120, 25, notes, "Narrative is detailed enough for supervisory review.", "Narrative could use more articulation.");
            AddScore(ref score, TextLength(report.Disposition) >= 20, 10, notes, "Disposition is documented.", "Disposition/follow-up outcome could be expanded.");
            AddScore(ref score, report.Context != null && report.Context.Count > 0, 10, notes, "Current-call data is attached.", null);

            if (notes.Count == 0)
            {
                notes.Add("Report filed and retained for the record.");
            }

            // Only the first four notes are kept, in the order they were added. The type-specific
            // notes therefore take priority, and later field suggestions, such as one about the
            // disposition, can be dropped.
            return notes.Take(4).ToList();
        }

        private static int TypeSpecificScore(GeneralReport report, string text, List<string> notes)
        {
            switch (report.Type)
            {
                case GeneralReportType.DeathReport:
                    return DeathReview(text, notes);
                case GeneralReportType.UseOfForce:
                    return ForceReview(text, notes);
                case GeneralReportType.VehicleDamage:
                    return DamageReview(report, text, notes);
                default:
                    return IncidentReview(text, notes);
            }
        }

        /// <summary>
        /// Each keyword group adds its points once, however many of its words appear, so the result
        /// is 0, 6, 8, 12, 14 or 20.
        /// </summary>
        private static int DeathReview(string text, List<string> notes)
        {
            int score = 0;
            if (ContainsAny(text, "deceased", "death", "fatal", "homicide", "murder", "pronounced"))
            {
                score += 8;
                notes.Add("Fatality/death circumstances are identified.");
            }
            if (ContainsAny(text, "coroner", "medical examiner", "ems", "medical", "aid"))
            {
                score += 6;
                notes.Add("Medical/coroner handling is documented.");
            }
            if (ContainsAny(text, "scene", "secured", "witness", "evidence", "shell", "weapon"))
            {
                score += 6;
                notes.Add("Scene or evidence handling is mentioned.");
            }
            if (score == 0)
            {
                notes.Add("Death report could mention deceased status, scene security, and coroner/medical handling.");
            }
            return score;
        }

        /// <summary>
        /// Uses the same 8/6/6 group weights as DeathReview, so the result ranges from 0 to 20.
        /// </summary>
        private static int ForceReview(string text, List<string> notes)
        {
            int score = 0;
            if (ContainsAny(text, "force", "taser", "firearm", "strike", "grapple", "restraint", "shooting"))
            {
                score += 8;
                notes.Add("Type of force is documented.");
            }
            if (ContainsAny(text, "resist", "threat", "weapon", "assault", "noncompliant", "flee"))
            {
                score += 6;
                notes.Add("Force justification is articulated.");
            }
            if (ContainsAny(text, "injury", "medical", "ems", "aid", "checked"))
            {
                score += 6;
                notes.Add("Injury/medical follow-up is documented.");
            }
            if (score == 0)
            {
                notes.Add("Use-of-force report could mention force used, threat/resistance, and medical follow-up.");
            }
            return score;
        }

        /// <summary>
        /// A plate is worth 5 points but adds no note. Because the suggestion fires at 5 or less, a
        /// report with a plate and no matching keywords still gets the suggestion. The maximum is 5
        /// + 8 + 7 = 20.
        /// </summary>
        private static int DamageReview(GeneralReport report, string text, List<string> notes)
        {
            int score = string.IsNullOrWhiteSpace(report.LicensePlate) ? 0 : 5;
            if (ContainsAny(text, "damage", "collision", "impact", "pursuit", "crash"))
            {
                score += 8;
                notes.Add("Damage/collision circumstances are documented.");
            }
            if (ContainsAny(text, "tow", "fleet", "insurance", "owner", "repair"))
            {
                score += 7;
                notes.Add("Vehicle handling/follow-up is documented.");
            }
            if (score <= 5)
            {
                notes.Add("Vehicle damage report could include damage area, cause, and tow/fleet handling.");
            }
            return score;
        }

        /// <summary>
        /// Weights of 7/6/7 give 0 to 20, the same range as the other type reviews.
        /// </summary>
        private static int IncidentReview(string text, List<string> notes)
        {
            int score = 0;
            if (ContainsAny(text, "witness", "victim", "suspect", "party", "subject"))
            {
                score += 7;
                notes.Add("Involved parties are described.");
            }
            if (ContainsAny(text, "evidence", "statement", "camera", "photo", "scene"))
            {
                score += 6;
                notes.Add("Scene/evidence context is mentioned.");
            }
            if (ContainsAny(text, "cleared", "arrest", "citation", "warning", "referred", "closed"))
            {
                score += 7;
                notes.Add("Incident disposition is clear.");
            }
            if (score == 0)
            {
                notes.Add("Incident report could include parties, scene facts, and final disposition.");
            }
            return score;
        }

        /// <summary>
        /// Passing null for positive or suggestion makes that outcome add no note while still
        /// applying the score rule.
        /// </summary>
        private static void AddScore(ref int score, bool condition, int value, List<string> notes, string positive, string suggestion)
        {
            if (condition)
            {
                score += value;
                if (!string.IsNullOrWhiteSpace(positive))
                {
                    notes.Add(positive);
                }
            }
            else if (!string.IsNullOrWhiteSpace(suggestion))
            {
                notes.Add(suggestion);
            }
        }

        /// <summary>
        /// Example result: "Fleet Supervisor: Fleet review marked the damage packet complete.";
        /// "Reviewer" is used when no role is set.
        /// </summary>
        private static string NotificationText(GeneralReport report)
        {
            return (string.IsNullOrWhiteSpace(report.ReviewerRole) ? "Reviewer" : report.ReviewerRole)
                + ": " + report.ReviewSummary;
        }

        private static string ReviewedSummary(GeneralReport report)
        {
            switch (report.Type)
            {
                case GeneralReportType.UseOfForce:
                    return Pick(report.Id, 20, ForceReviewedSummaries);
                case GeneralReportType.VehicleDamage:
                    return Pick(report.Id, 21, VehicleDamageReviewedSummaries);
                default:
                    return Pick(report.Id, 22, IncidentReviewedSummaries);
            }
        }

        /// <summary>
        /// Every type not listed here, including all incident types, is reviewed by Patrol
        /// Supervisor.
        /// </summary>
        private static string ReviewerFor(GeneralReportType type)
        {
            switch (type)
            {
                case GeneralReportType.DeathReport:
                    return "Detective Bureau";
                case GeneralReportType.UseOfForce:
                    return "Watch Commander";
                case GeneralReportType.VehicleDamage:
                    return "Fleet Supervisor";
                default:
                    return "Patrol Supervisor";
            }
        }

        private static bool HasPrimarySubject(GeneralReport report)
        {
            // Either a subject name or a plate satisfies the primary-subject check.
            return !string.IsNullOrWhiteSpace(report.SubjectFullName) || !string.IsNullOrWhiteSpace(report.LicensePlate);
        }

        private static int TextLength(string value)
        {
            // Null or whitespace-only text counts as length 0, and surrounding spaces don't count
            // toward the length thresholds.
            return string.IsNullOrWhiteSpace(value) ? 0 : value.Trim().Length;
        }

        private static string AllText(GeneralReport report)
        {
            // Joins the non-blank summary, narrative, disposition and call summary with spaces,
            // then lowercases the result. A null report yields an empty string, which ContainsAny
            // treats as no match.
            return string.Join(" ", new[] { report?.TypeSpecificSummary, report?.Narrative, report?.Disposition, report?.CallSummary }
                .Where(s => !string.IsNullOrWhiteSpace(s)))
                .ToLowerInvariant();
        }

        private static bool ContainsAny(string text, params string[] terms)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Plain substring matching, so a term also matches inside a longer word.
            return terms.Any(t => text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static double PercentRoll(Guid id, int salt)
        {
            return UnitRoll(id, salt) * 100d;
        }

        /// <summary>
        /// Scales the roll to an index: with 6 options and a roll of 0.5 the index is 3. A roll of
        /// exactly 1.0 would give an index equal to the length, so it is clamped to the last
        /// option. A null or empty list yields an empty string.
        /// </summary>
        private static string Pick(Guid id, int salt, string[] options)
        {
            if (options == null || options.Length == 0) return string.Empty;
            int index = (int)Math.Floor(UnitRoll(id, salt) * options.Length);
            if (index >= options.Length) index = options.Length - 1;
            return options[index];
        }

        /// <summary>
        /// Hashes the Guid's 16 bytes with an xor-then-multiply step per byte, starting from a seed
        /// shifted by the salt. It then divides by uint.MaxValue, giving a value from 0 to 1
        /// inclusive. The same Id and salt always give the same value.
        /// </summary>
        private static double UnitRoll(Guid id, int salt)
        {
            byte[] bytes = id.ToByteArray();
            // The multiplications must wrap around on overflow; unchecked keeps them from throwing
            // in a checked build.
            unchecked
            {
                uint hash = 2166136261 + (uint)(salt * 16777619);
                foreach (byte b in bytes)
                {
                    hash ^= b;
                    hash *= 16777619;
                }
                return hash / 4294967295d;
            }
        }
    }
}
