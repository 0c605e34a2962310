/*
 * Turns a court case and its surrounding records into lists of CourtFactor modifiers, then folds
 * those lists into disposition scores, a sentence multiplier and a short label summary.
 * ForCitationLine and ForArrestCharge each start an empty list and run the same personnel and
 * prior-history steps, then add factors specific to their case type. Arrest charges also get
 * charge-count and evidence factors. Callers then pass the list to Apply to shift four running
 * scores, to SentenceMultiplier for a clamped product, and to Summary for display text. Nothing in
 * this class holds state or draws random numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Data;
using pdComp.Data.Models;

namespace pdComp.Court
{
    /// <summary>Converts case context into deterministic modifiers used by citation and arrest disposition logic.</summary>
    internal static class CourtFactorEngine
    {
        /// <summary>
        /// Builds the factors for one citation line. Repeat history runs with citationCase true, so
        /// same-category arrests are counted but never become a factor. A null citation or line
        /// makes the null-conditional checks below read as false, leaving only personnel and
        /// history factors.
        /// </summary>
        public static List<CourtFactor> ForCitationLine(
            CourtCase courtCase,
            Citation citation,
            CitationLine line,
            IReadOnlyList<Citation> citations,
            IReadOnlyList<ArrestReport> arrests)
        {
            var factors = new List<CourtFactor>();
            AddPersonnelFactors(factors, courtCase);
            CountPriorHistory(courtCase, line?.Category, citations, arrests,
                out var priorCitations, out var priorArrests, out var priorSameCategoryArrests);
            AddRepeatHistoryFactors(factors, priorCitations, priorArrests, priorSameCategoryArrests, true);
            // The test is on the parent citation, so every line of a citation with three or more
            // lines gets conviction -2 and dismissal +2.
            if (citation?.Lines?.Count >= 3)
            {
                factors.Add(new CourtFactor
                {
                    Label = "multi-line citation",
                    ConvictionBias = -2,
                    DismissalBias = 2,
                    Note = "Several citation lines make partial dismissal or reduction more likely."
                });
            }
            if (line?.Correctable == true)
            {
                factors.Add(new CourtFactor
                {
                    Label = "proof-of-correction eligible",
                    ConvictionBias = -2,
                    DismissalBias = 4,
                    Note = "Fix-it citations can resolve more favorably with correction."
                });
            }
            if (line?.AppearanceRequired == true)
            {
                factors.Add(new CourtFactor
                {
                    Label = "mandatory appearance",
                    ConvictionBias = -1,
                    DismissalBias = 1,
                    AcquittalBias = 1,
                    Note = "The line receives a little more courtroom scrutiny."
                });
            }

            return factors;
        }

        /// <summary>
        /// Builds the factors for one charge of an arrest. evidenceScore comes from the caller and
        /// is only compared against 3 and 6 in AddEvidenceFactors. Apply and SentenceMultiplier
        /// ignore order, but Summary keeps only the first five labels, so the order here
        /// (personnel, history, counts, evidence) decides which labels survive.
        /// </summary>
        public static List<CourtFactor> ForArrestCharge(
            CourtCase courtCase,
            ArrestReport arrest,
            ArrestCharge charge,
            int evidenceScore,
            IReadOnlyList<Citation> citations,
            IReadOnlyList<ArrestReport> arrests)
        {
            var factors = new List<CourtFactor>();
            AddPersonnelFactors(factors, courtCase);
            CountPriorHistory(courtCase, charge?.Category, citations, arrests,
                out var priorCitations, out var priorArrests, out var priorSameCategoryArrests);
            AddRepeatHistoryFactors(factors, priorCitations, priorArrests, priorSameCategoryArrests, false);
            AddChargeCountFactors(factors, arrest);
            AddEvidenceFactors(factors, arrest, charge, evidenceScore);
            return factors;
        }

        /// <summary>
        /// Adds each factor's four biases onto the caller's running scores through ref. It never
        /// resets or clamps them, so applying the same list twice doubles the effect. A null list
        /// leaves the scores untouched, and null entries are skipped.
        /// </summary>
        public static void Apply(
            IReadOnlyList<CourtFactor> factors,
            ref int conviction,
            ref int plea,
            ref int dismissal,
            ref int acquittal)
        {
            if (factors == null)
            {
                return;
            }
            foreach (var factor in factors)
            {
                if (factor == null)
                {
                    continue;
                }
                conviction += factor.ConvictionBias;
                plea += factor.PleaBias;
                dismissal += factor.DismissalBias;
                acquittal += factor.AcquittalBias;
            }
        }

        /// <summary>
        /// Multiplies the positive factor multipliers together, starting from 1.0, and clamps the
        /// product to the range 0.75 to 1.35. For example, 1.08 (substantial arrests) × 1.07 (same
        /// category) × 1.10 (serious counts) × 1.05 (large filing) × 1.05 (verified evidence) ≈
        /// 1.401, which is returned as 1.35. Zero or negative values are skipped so they cannot
        /// zero or flip the product.
        /// </summary>
        public static double SentenceMultiplier(IReadOnlyList<CourtFactor> factors)
        {
            if (factors == null || factors.Count == 0)
            {
                return 1.0;
            }
            var multiplier = 1.0;
            foreach (var factor in factors)
            {
                if (factor != null && factor.SentenceMultiplier > 0)
                {
                    multiplier *= factor.SentenceMultiplier;
                }
            }
            if (multiplier < 0.75)
            {
                return 0.75;
            }
            if (multiplier > 1.35)
            {
                return 1.35;
            }
            return multiplier;
        }

        /// <summary>
        /// Returns up to five labels, de-duplicated ignoring case and kept in first-seen order,
        /// joined with ", ", the separator CourtLanguage.FactorTopics splits on. It returns null
        /// rather than an empty string when no usable label exists.
        /// </summary>
        public static string Summary(IReadOnlyList<CourtFactor> factors)
        {
            if (factors == null || factors.Count == 0)
            {
                return null;
            }
            var values = factors
                .Where(f => f != null && !string.IsNullOrWhiteSpace(f.Label))
                .Select(f => f.Label)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();
            return values.Count == 0 ? null : string.Join(", ", values);
        }

        /// <summary>
        /// Adds at most one factor per role, plus a possible keyword factor for the defense. A
        /// found profile supplies the biases; otherwise the style stored on the case can still give
        /// a label-only factor. Keyword matching on the counsel text runs only for the defense, and
        /// only when no defense profile was found.
        /// </summary>
        private static void AddPersonnelFactors(List<CourtFactor> factors, CourtCase courtCase)
        {
            if (courtCase == null)
            {
                return;
            }

            var judge = CourtPersonnelDatabase.FindJudge(courtCase.JudgeName);
            AddPersonnelProfileFactor(factors, judge, "judge", courtCase.JudgeStyle, courtCase.JudgeTendency);

            var prosecutor = CourtPersonnelDatabase.FindProsecutor(courtCase.ProsecutorName);
            AddPersonnelProfileFactor(factors, prosecutor, "prosecutor", courtCase.ProsecutorStyle, courtCase.ProsecutorTendency);

            var defense = CourtPersonnelDatabase.FindDefense(courtCase.DefenseCounsel);
            if (!AddPersonnelProfileFactor(
                    factors,
                    defense,
                    "defense",
                    courtCase.DefenseCounselStyle,
                    courtCase.DefenseCounselTendency))
            {
                // The stored-style factor may already have been added above, so an unmatched
                // defense with a stored style can get both a neutral style factor and a keyword
                // factor.
                AddDefenseCounselFallback(factors, courtCase.DefenseCounsel);
            }
        }

        /// <summary>
        /// Prefers the profile's style and tendency over the stored ones. Without a profile, the
        /// factor has zero biases and a 1.0 multiplier and only adds a label; for example, stored
        /// style "Lenient" for a judge gives "lenient judge". Returns true only when a profile was
        /// found.
        /// </summary>
        private static bool AddPersonnelProfileFactor(
            List<CourtFactor> factors,
            CourtPersonnelProfile profile,
            string role,
            string storedStyle,
            string storedTendency)
        {
            var style = profile?.Style ?? storedStyle;
            if (string.IsNullOrWhiteSpace(style))
            {
                return false;
            }
            factors.Add(new CourtFactor
            {
                Label = style.ToLowerInvariant() + " " + role,
                ConvictionBias = profile?.ConvictionBias ?? 0,
                PleaBias = profile?.PleaBias ?? 0,
                DismissalBias = profile?.DismissalBias ?? 0,
                AcquittalBias = profile?.AcquittalBias ?? 0,
                SentenceMultiplier = profile?.SentenceMultiplier ?? 1.0,
                Note = profile?.Tendency ?? storedTendency
            });
            return profile != null;
        }

        /// <summary>
        /// Matches case-insensitive substrings in this order, so text containing both "Private" and
        /// "Public Defender" counts as private counsel. Text matching no keyword adds nothing.
        /// </summary>
        private static void AddDefenseCounselFallback(List<CourtFactor> factors, string defenseCounsel)
        {
            if (string.IsNullOrWhiteSpace(defenseCounsel))
            {
                return;
            }
            var text = defenseCounsel.Trim();
            if (Contains(text, "Private"))
            {
                factors.Add(new CourtFactor
                {
                    Label = "private counsel",
                    ConvictionBias = -4,
                    DismissalBias = 3,
                    AcquittalBias = 2,
                    SentenceMultiplier = 0.95,
                    Note = "Private counsel improves defense pressure and sentencing posture."
                });
            }
            else if (Contains(text, "Self"))
            {
                factors.Add(new CourtFactor
                {
                    Label = "self-represented",
                    ConvictionBias = 5,
                    PleaBias = -2,
                    DismissalBias = -3,
                    AcquittalBias = -2,
                    SentenceMultiplier = 1.05,
                    Note = "Self-representation weakens motion practice and trial posture."
                });
            }
            else if (Contains(text, "Public Defender"))
            {
                factors.Add(new CourtFactor
                {
                    Label = "public defender",
                    PleaBias = 2,
                    SentenceMultiplier = 0.98,
                    Note = "Public defender representation slightly increases negotiated resolutions."
                });
            }
            else if (Contains(text, "Court-Appointed") || Contains(text, "Alternate"))
            {
                factors.Add(new CourtFactor
                {
                    Label = "appointed counsel",
                    PleaBias = 1,
                    Note = "Appointed counsel nudges the case toward negotiated handling."
                });
            }
        }

        /// <summary>
        /// citationCase picks the weights for three or more prior citations: conviction +2 and
        /// dismissal -1 for a citation line, or conviction +1 with a 1.02 multiplier for an arrest
        /// charge. Prior arrests use two tiers, 1 to 2 and 3 or more, in both paths.
        /// </summary>
        private static void AddRepeatHistoryFactors(
            List<CourtFactor> factors,
            int priorCitations,
            int priorArrests,
            int priorSameCategoryArrests,
            bool citationCase)
        {
            if (priorCitations >= 3)
            {
                factors.Add(new CourtFactor
                {
                    Label = "repeat citation history",
                    ConvictionBias = citationCase ? 2 : 1,
                    DismissalBias = citationCase ? -1 : 0,
                    SentenceMultiplier = citationCase ? 1.0 : 1.02,
                    Note = "Prior citation volume makes the subject look less like a first-time offender."
                });
            }
            if (priorArrests > 0)
            {
                factors.Add(new CourtFactor
                {
                    Label = priorArrests >= 3 ? "substantial arrest history" : "prior arrest history",
                    ConvictionBias = priorArrests >= 3 ? 4 : 2,
                    PleaBias = priorArrests >= 3 ? 4 : 2,
                    DismissalBias = priorArrests >= 3 ? -3 : -1,
                    SentenceMultiplier = priorArrests >= 3 ? 1.08 : 1.03,
                    Note = "Prior arrests increase prosecution leverage and sentencing exposure."
                });
            }
            if (!citationCase && priorSameCategoryArrests > 0)
            {
                factors.Add(new CourtFactor
                {
                    Label = "prior same-category arrest",
                    ConvictionBias = 3,
                    PleaBias = 3,
                    DismissalBias = -2,
                    SentenceMultiplier = 1.07,
                    Note = "Similar prior conduct strengthens repeat-pattern handling."
                });
            }
        }

        /// <summary>
        /// Uses the whole arrest, so every charge in it gets the same filing-size factor: 0 or 1
        /// charges add nothing, 2 or 3 add "multi-count filing", and 4 or more add "large
        /// multi-count filing".
        /// </summary>
        private static void AddChargeCountFactors(List<CourtFactor> factors, ArrestReport arrest)
        {
            var chargeCount = arrest?.Charges?.Count ?? 0;
            if (chargeCount >= 4)
            {
                factors.Add(new CourtFactor
                {
                    Label = "large multi-count filing",
                    ConvictionBias = -1,
                    PleaBias = 6,
                    DismissalBias = 3,
                    SentenceMultiplier = 1.05,
                    Note = "Large filings often resolve through plea bargaining and partial dismissals."
                });
            }
            else if (chargeCount >= 2)
            {
                factors.Add(new CourtFactor
                {
                    Label = "multi-count filing",
                    ConvictionBias = 1,
                    PleaBias = 3,
                    DismissalBias = 1,
                    SentenceMultiplier = 1.02,
                    Note = "Multiple counts increase leverage for negotiated disposition."
                });
            }
            // Counts every charge of tier 3 or higher, the evaluated one included. This factor can
            // stack with either filing-size tier.
            var serious = arrest?.Charges?.Count(ch => ChargeMetadata.EffectiveTier(ch) >= 3) ?? 0;
            if (serious >= 2)
            {
                factors.Add(new CourtFactor
                {
                    Label = "multiple serious counts",
                    ConvictionBias = 2,
                    PleaBias = 4,
                    DismissalBias = -1,
                    SentenceMultiplier = 1.10,
                    Note = "Multiple felony-level counts increase exposure."
                });
            }
        }

        /// <summary>
        /// The strong branch returns early, so evidenceScore 6 or more, or any verified court-ready
        /// item, suppresses the unbagged, untested and no-evidence factors below. A score of 3 to
        /// 5, or any court-ready item scoring at least 25 for relevance, adds the supporting factor
        /// and still lets those penalties apply.
        /// </summary>
        private static void AddEvidenceFactors(
            List<CourtFactor> factors,
            ArrestReport arrest,
            ArrestCharge charge,
            int evidenceScore)
        {
            var linked = LinkedEvidence(arrest, charge);
            var linkedCount = linked.Count;
            var courtReadyCount = linked.Count(e => e.IsReadyForCourt && EvidenceRelevance.Score(e, charge) >= 25);
            var unbaggedCount = linked.Count(e => !e.IsBagged);
            // Only bagged items count as untested, so an unbagged item is penalised once, by the
            // unbagged factor.
            var untestedCount = linked.Count(e => e.IsBagged && e.RequiresAnalysis && !e.HasBeenAnalyzed);
            var verifiedCount = linked.Count(e => e.IsReadyForCourt && e.Strength == EvidenceStrength.Verified);
            var evidenceExpected = CourtLanguage.EvidenceLikelyExpected(charge);
            var hasUsefulNarrative = CourtLanguage.HasUsefulNarrative(arrest);

            if (evidenceScore >= 6 || verifiedCount > 0)
            {
                factors.Add(new CourtFactor
                {
                    Label = verifiedCount > 0 ? "verified evidence" : "strong linked evidence",
                    ConvictionBias = 10,
                    PleaBias = 3,
                    DismissalBias = -8,
                    AcquittalBias = -4,
                    SentenceMultiplier = 1.05,
                    Note = "Court-ready evidence strongly supports this count."
                });
                return;
            }
            else if (evidenceScore >= 3 || courtReadyCount > 0)
            {
                factors.Add(new CourtFactor
                {
                    Label = "supporting linked evidence",
                    ConvictionBias = 5,
                    PleaBias = 2,
                    DismissalBias = -4,
                    AcquittalBias = -2,
                    Note = "Linked evidence gives the filing meaningful support."
                });
            }
            if (unbaggedCount > 0)
            {
                factors.Add(new CourtFactor
                {
                    Label = "unbagged linked evidence",
                    ConvictionBias = -8,
                    DismissalBias = 8,
                    AcquittalBias = 3,
                    SentenceMultiplier = 0.95,
                    Note = "Evidence was linked but not secured for court."
                });
            }
            if (untestedCount > 0)
            {
                factors.Add(new CourtFactor
                {
                    Label = "untested lab evidence",
                    ConvictionBias = -3,
                    DismissalBias = 3,
                    AcquittalBias = 1,
                    Note = "Analysis-required evidence was not completed before hearing."
                });
            }
            // These branches run only when nothing is linked. An evidence-type charge with a thin
            // narrative is penalised, a charge not expected to need evidence gets a zero-effect
            // label, and an evidence-type charge with a useful narrative gets plea +1. The last
            // test omits evidenceExpected because the middle branch already took every
            // non-expected case.
            if (linkedCount == 0 && evidenceExpected && !hasUsefulNarrative)
            {
                factors.Add(new CourtFactor
                {
                    Label = "evidence-dependent count lacks support",
                    ConvictionBias = -6,
                    PleaBias = -2,
                    DismissalBias = 7,
                    AcquittalBias = 2,
                    SentenceMultiplier = 0.95,
                    Note = "This charge usually benefits from physical/digital evidence, but none was linked and the narrative was thin."
                });
            }
            else if (linkedCount == 0 && !evidenceExpected)
            {
                factors.Add(new CourtFactor
                {
                    Label = "officer-observed count",
                    Note = "No evidence penalty applied; this charge can be proven from officer observation or the filed report."
                });
            }
            else if (linkedCount == 0 && hasUsefulNarrative)
            {
                factors.Add(new CourtFactor
                {
                    Label = "report-supported count",
                    PleaBias = 1,
                    Note = "No evidence penalty applied because the report narrative supports the count."
                });
            }
        }

        /// <summary>
        /// Matches the subject by full name, ignoring case. It counts only records strictly before
        /// FiledAt and leaves out the citation or arrest this case came from (by Id). A blank
        /// subject leaves all counts at zero. Same-category counts reports, not charges: one report
        /// with two matching charges counts once, and a blank category keeps the count at zero.
        /// </summary>
        private static void CountPriorHistory(
            CourtCase courtCase,
            string category,
            IReadOnlyList<Citation> citations,
            IReadOnlyList<ArrestReport> arrests,
            out int priorCitations,
            out int priorArrests,
            out int priorSameCategoryArrests)
        {
            priorCitations = 0;
            priorArrests = 0;
            priorSameCategoryArrests = 0;
            var subject = courtCase?.SubjectFullName;
            if (string.IsNullOrWhiteSpace(subject))
            {
                return;
            }
            var filedAt = courtCase.FiledAt;
            priorCitations = (citations ?? new List<Citation>()).Count(c =>
                c != null &&
                c.Id != courtCase.CitationId &&
                c.IssuedAt < filedAt &&
                string.Equals(c.SubjectFullName, subject, StringComparison.OrdinalIgnoreCase));
            var priorArrestReports = (arrests ?? new List<ArrestReport>()).Where(a =>
                a != null &&
                a.Id != courtCase.ArrestReportId &&
                a.ArrestedAt < filedAt &&
                string.Equals(a.SubjectFullName, subject, StringComparison.OrdinalIgnoreCase)).ToList();
            priorArrests = priorArrestReports.Count;
            if (!string.IsNullOrWhiteSpace(category))
            {
                priorSameCategoryArrests = priorArrestReports.Count(a =>
                    a.Charges != null &&
                    a.Charges.Any(ch => string.Equals(ch?.Category, category, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// Returns an empty list instead of null so callers can count without checks. Whether an
        /// item is linked is decided by EvidenceRelevance.IsLinkedTo.
        /// </summary>
        private static List<EvidenceItem> LinkedEvidence(ArrestReport arrest, ArrestCharge charge)
        {
            if (arrest?.Evidence == null || charge == null)
            {
                return new List<EvidenceItem>();
            }
            return arrest.Evidence.Where(e => e != null && EvidenceRelevance.IsLinkedTo(e, charge)).ToList();
        }

        /// <summary>
        /// A null value gives null &gt;= 0, which is false.
        /// </summary>
        private static bool Contains(string value, string token)
        {
            return value?.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
