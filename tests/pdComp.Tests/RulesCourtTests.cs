/*
 * Covers the court rules at two levels. CourtFactorEngine is called directly to turn a case, its
 * source record and the subject's other citations and arrests into labelled factors with
 * conviction biases and sentence multipliers. It then combines those factors into a clamped
 * multiplier and a short summary. CourtSystem is run against a RecordStore in a temporary
 * GameFolder. Each such test stores a citation or an arrest, which opens a case, adjusts that case
 * where needed and runs one polling tick on the simulated Rage host. It then reloads a fresh
 * RecordStore to check what was written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Config;
using pdComp.Court;
using pdComp.Data.Models;
using pdComp.Storage;
using Xunit;

namespace pdComp.Tests
{
    /// <summary>What weighs on a court case, and how the court system schedules and decides it.</summary>
    public class RulesCourtTests
    {
        /// <summary>
        /// Projects factors to their labels in order, so assertions can compare joined strings.
        /// </summary>
        private static List<string> Labels(IEnumerable<CourtFactor> factors) => factors.Select(f => f.Label).ToList();

        /// <summary>
        /// When counsel matches no roster name, the wording decides. In the first row private
        /// counsel is chosen over self although both words appear. A name matching the default
        /// roster gives only its profile factor, and a stored style puts its own factor ahead of
        /// the wording one.
        /// </summary>
        [Theory]
        [InlineData("Private and Self Counsel LLC", null, "private counsel")]
        [InlineData("self", null, "self-represented")]
        [InlineData("County Public Defender Office", null, "public defender")]
        [InlineData("Alternate Conflict Panel", null, "appointed counsel")]
        [InlineData("Jane Roe, Esq.", null, "")]
        [InlineData("private counsel", null, "motion practice defense")]            // a roster name: its profile, no fallback
        [InlineData("Private Firm", "Bulldog", "bulldog defense|private counsel")] // a stored style only: both
        public void DefenseCounselIsWeighedByRosterProfileOrElseByItsWording(string counsel, string storedStyle, string expected)
        {
            // Clears any roster loaded by another test, so the default roster decides the roster
            // rows.
            CourtPersonnelDatabase.Use(null);
            var courtCase = new CourtCase { DefenseCounsel = counsel, DefenseCounselStyle = storedStyle };

            // The citation, the line and both histories are null, so only counsel factors appear
            // and the whole list can be compared.
            var factors = CourtFactorEngine.ForCitationLine(courtCase, null, null, null, null);

            Assert.Equal(expected, string.Join("|", Labels(factors)));
        }

        /// <summary>Prior records of the subject, plus records that must not count: later, another person's, the case's own.</summary>
        [Theory]
        [InlineData(2, 0, true, "", 0)]
        [InlineData(3, 0, true, "repeat citation history", 2)]
        [InlineData(3, 0, false, "repeat citation history", 1)]
        [InlineData(0, 2, false, "prior arrest history|prior same-category arrest", 5)]
        [InlineData(0, 3, true, "substantial arrest history", 4)]
        public void PriorHistoryCountsOnlyEarlierRecordsOfTheSubject(int priorCitations, int priorArrests, bool citationCase, string expected, int conviction)
        {
            // All dates are set relative to the filing time, so only the day offsets matter.
            var filed = DateTime.UtcNow;
            // The case's own citation and arrest are dated before filing. They are linked by Id on
            // the case, so they must still be left out.
            var ownCitation = new Citation { SubjectFullName = "Ann Lee", IssuedAt = filed.AddDays(-1), Lines = { new CitationLine { Category = "Speeding" } } };
            var ownArrest = new ArrestReport { SubjectFullName = "Ann Lee", ArrestedAt = filed.AddDays(-1), Charges = { new ArrestCharge { ChargeCode = "PC.484", Category = "Theft", Tier = 2 } } };
            // A later citation for the same subject and an earlier one for another person must not
            // count.
            var citations = new List<Citation> { ownCitation, new Citation { SubjectFullName = "Ann Lee", IssuedAt = filed.AddDays(1) }, new Citation { SubjectFullName = "Bo Lee", IssuedAt = filed.AddDays(-9) } };
            // The later arrest carries a Theft charge. If later records were counted, rows with no
            // prior arrests would show a same-category factor.
            var arrests = new List<ArrestReport> { ownArrest, new ArrestReport { SubjectFullName = "Ann Lee", ArrestedAt = filed.AddDays(1), Charges = { new ArrestCharge { Category = "Theft" } } } };
            // Prior records start ten days back and spell the name in different letter case, so
            // subjects match without regard to case.
            for (int i = 0; i < priorCitations; i++)
                citations.Add(new Citation { SubjectFullName = "ANN LEE", IssuedAt = filed.AddDays(-10 - i) });
            // Each prior arrest has a THEFT charge, and the first also has one spelled theft. Both
            // match the own charge's Theft without regard to case.
            for (int i = 0; i < priorArrests; i++)
                arrests.Add(new ArrestReport { SubjectFullName = "ann lee", ArrestedAt = filed.AddDays(-10 - i), Charges = { new ArrestCharge { Category = i == 0 ? "theft" : "Traffic" }, new ArrestCharge { Category = "THEFT" } } });
            var courtCase = new CourtCase { SubjectFullName = "Ann Lee", FiledAt = filed, CitationId = ownCitation.Id, ArrestReportId = ownArrest.Id };

            // A citation case is judged on its first line. An arrest case is judged on its first
            // charge, with an evidence score of 0.
            var factors = citationCase
                ? CourtFactorEngine.ForCitationLine(courtCase, ownCitation, ownCitation.Lines[0], citations, arrests)
                : CourtFactorEngine.ForArrestCharge(courtCase, ownArrest, ownArrest.Charges[0], 0, citations, arrests);
            // Only history labels are kept, which leaves out counsel, evidence and count factors.
            var history = factors.Where(f => f.Label.Contains("history") || f.Label.Contains("prior")).ToList();

            Assert.Equal(expected, string.Join("|", Labels(history)));
            // Three prior citations weigh 2 in a citation case but 1 in an arrest case. Two prior
            // arrests with same-category charges weigh 5, and three prior arrests weigh 4. Two
            // prior citations fall below the threshold and add nothing.
            Assert.Equal(conviction, history.Sum(f => f.ConvictionBias));
        }

        /// <summary>
        /// Four tier-3 counts give the large filing label instead of the plain multi-count one, and
        /// they also give the serious-counts label. Two tier-2 counts give only multi-count. A
        /// single tier-5 count gives no count factor at all, so serious counts need more than one
        /// count.
        /// </summary>
        [Theory]
        [InlineData(4, 3, "large multi-count filing|multiple serious counts")]
        [InlineData(2, 2, "multi-count filing")]
        [InlineData(1, 5, "")]
        public void ChargeCountTiersAreExclusiveAndSeriousCountsStack(int count, int tier, string expected)
        {
            var arrest = new ArrestReport { Narrative = new string('x', 60) };
            for (int i = 0; i < count; i++)
                arrest.Charges.Add(new ArrestCharge { ChargeCode = "C" + i, Description = "Disturbing the peace", Tier = tier, Severity = ChargeSeverity.Misdemeanor });

            // The first charge is judged against every charge on the report, with an empty case
            // and no histories.
            var factors = CourtFactorEngine.ForArrestCharge(new CourtCase(), arrest, arrest.Charges[0], 0, null, null);
            var countLabels = new[] { "large multi-count filing", "multi-count filing", "multiple serious counts" };
            var counts = factors.Where(f => countLabels.Contains(f.Label)).ToList();

            Assert.Equal(expected, string.Join("|", Labels(counts)));
        }

        /// <summary>
        /// Words in the scenario choose the setup. 'unbagged' adds a linked item with no bag time,
        /// 'narrative' lengthens the narrative and 'observed' switches to a disturbing-the-peace
        /// charge. Each row expects exactly one factor: a score of 6 replaces the unbagged label.
        /// With no evidence, a short narrative gives the lacks-support factor, while a detailed
        /// narrative or an observed offense gives its own label.
        /// </summary>
        [Theory]
        [InlineData("strong, unbagged", 6, "strong linked evidence")]
        [InlineData("verified", 0, "verified evidence")]
        [InlineData("unbagged", 0, "unbagged linked evidence")]
        [InlineData("untested", 0, "untested lab evidence")]
        [InlineData("none, thin", 0, "evidence-dependent count lacks support")]
        [InlineData("none, narrative", 0, "report-supported count")]
        [InlineData("none, observed", 0, "officer-observed count")]
        public void EvidenceFactorsFollowTheScoreTheLinkedItemsAndTheNarrative(string scenario, int evidenceScore, string expected)
        {
            var charge = scenario.EndsWith("observed")
                ? new ArrestCharge { ChargeCode = "PC.415", Description = "Disturbing the peace", Tier = 2 }
                : new ArrestCharge { ChargeCode = "PC.484", Description = "Petty theft", Tier = 2 };
            var arrest = new ArrestReport { Charges = { charge }, Narrative = scenario.EndsWith("narrative") ? "Subject took two bottles from the shelf and left without paying." : "Theft." };
            var bagged = DateTime.UtcNow;
            // The item links to the charge by its code and has no BaggedAt.
            if (scenario.Contains("unbagged"))
                arrest.Evidence.Add(new EvidenceItem { Description = "Receipt", LinkedChargeCode = "PC.484" });
            if (scenario == "verified")
                arrest.Evidence.Add(new EvidenceItem { Description = "Receipt", LinkedChargeCode = "PC.484", BaggedAt = bagged, Strength = EvidenceStrength.Verified });
            // RequiresAnalysis without HasBeenAnalyzed marks the item as untested.
            if (scenario == "untested")
                arrest.Evidence.Add(new EvidenceItem { Description = "Fingerprint lift", LinkedChargeCode = "PC.484", BaggedAt = bagged, RequiresAnalysis = true });

            // The evidence score is passed in, not computed from the items, which is how the
            // strong row reaches 6.
            var factors = CourtFactorEngine.ForArrestCharge(new CourtCase(), arrest, charge, evidenceScore, null, null);

            Assert.Equal(expected, string.Join("|", Labels(factors)));
        }

        /// <summary>
        /// Worked rows: 1.08 × 1.07 × 1.10 = 1.27116, read as 1.271. 0.95³ × 0.98 = 0.84023. 0.5 ×
        /// 0.9 = 0.45 rises to the floor of 0.75. 1.2 × 1.2 = 1.44 falls to the ceiling of 1.35. 0
        /// and -1 are skipped, which leaves 1.05, and no factors give 1.0.
        /// </summary>
        [Theory]
        [InlineData("1.08 1.07 1.10", 1.271)]
        [InlineData("0.95 0.95 0.95 0.98", 0.840)]
        [InlineData("0.5 0.9", 0.75)]
        [InlineData("1.2 1.2", 1.35)]
        [InlineData("0 -1 1.05", 1.05)]
        [InlineData("", 1.0)]
        public void TheSentenceMultiplierIsTheProductOfPositiveFactorsClamped(string multipliers, double expected)
        {
            // Parsing with the invariant culture keeps the dot as the decimal separator whatever
            // the machine's locale.
            var factors = multipliers.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(m => new CourtFactor { SentenceMultiplier = double.Parse(m, System.Globalization.CultureInfo.InvariantCulture) })
                .ToList();

            // The precision of 3 rounds both values to three decimals before comparing.
            Assert.Equal(expected, CourtFactorEngine.SentenceMultiplier(factors), 3);
        }

        [Fact]
        public void TheFactorSummaryHoldsUpToFiveDistinctLabels()
        {
            // Null entries and blank labels are skipped, and A repeats a without regard to case.
            // The list stops after five distinct labels, so f never appears.
            var factors = new[] { "a", null, "A", " ", "b", "c", "d", "e", "f" }.Select(l => l == null ? null : new CourtFactor { Label = l }).ToList();

            Assert.Equal("a, b, c, d, e", CourtFactorEngine.Summary(factors));
            // With no usable label the summary is null, not an empty string.
            Assert.Null(CourtFactorEngine.Summary(new List<CourtFactor> { new CourtFactor { Label = "" } }));
        }

        /// <summary>
        /// Calls Rage.Host.Reset and CourtPersonnelDatabase.Use(null) before opening a new
        /// RecordStore in the current GameFolder, so state from an earlier test does not carry into
        /// the court tests.
        /// </summary>
        private static RecordStore NewStore()
        {
            Rage.Host.Reset();
            CourtPersonnelDatabase.Use(null);
            return new RecordStore();
        }

        /// <summary>Runs the court system's polling fiber for one tick.</summary>
        private static void OneCourtTick(PluginConfig config, RecordStore store)
        {
            // A CourtSystem is built for each call with the config passed in. It is started, run
            // for a stretch of simulated time and then stopped, so it runs only within this call.
            var court = new CourtSystem(config, store);
            court.Start();
            Rage.Host.RunFor(5100);
            court.Stop();
            Rage.Host.Reset();
        }

        /// <summary>
        /// With a hearing delay of 0, the hearing still lands six seconds after filing, so the
        /// delay has a floor. Three earlier records of the subject, one with the name in lower
        /// case, give a repeat-offender score of 7 and a summary counting 2 arrests and 1 citation.
        /// The citation under test is not among them.
        /// </summary>
        [Fact]
        public void ANewCaseIsScheduledAfterTheFlooredDelayWithTheSubjectsPriorRecordAndSaved()
        {
            using (new GameFolder())
            {
                var store = NewStore();
                store.Add(new Citation { SubjectFullName = "Ann Lee", IssuedAt = DateTime.UtcNow.AddDays(-30) });
                store.Add(new ArrestReport { SubjectFullName = "ann lee", ArrestedAt = DateTime.UtcNow.AddDays(-20) });
                store.Add(new ArrestReport { SubjectFullName = "Ann Lee", ArrestedAt = DateTime.UtcNow.AddDays(-10) });
                var citation = new Citation { SubjectFullName = "Ann Lee", Lines = { new CitationLine { ChargeCode = "VC.1", Fine = 100 } } };
                // Adding the citation opens its case, which the tick then schedules.
                store.Add(citation);

                OneCourtTick(new PluginConfig { HearingDelayMinutes = 0 }, store);

                // A fresh RecordStore reads what was saved, so these checks cover what was
                // persisted, not only the in-memory case.
                var saved = new RecordStore().Cases.Single(c => c.CitationId == citation.Id);
                Assert.Equal(CaseStatus.Scheduled, saved.Status);
                Assert.Equal(TimeSpan.FromSeconds(6), saved.HearingAt - saved.FiledAt);
                Assert.Equal(7, saved.RepeatOffenderScore);
                Assert.Equal("Prior local record: 2 arrest(s), 1 citation(s)", saved.RepeatOffenderSummary);
                Assert.Equal(new[] { "Case filed", "Hearing scheduled" }, saved.Timeline.Select(t => t.Title));
                Assert.Equal("State v. Ann Lee case file opened.", saved.Timeline[0].Detail);
            }
        }

        /// <summary>
        /// The drug charge scores 7 from the two bagged drug items. The moderate general item
        /// scores 0 and the unbagged one is skipped, which leaves 2 supporting items, 1 of them
        /// still pending analysis. The peace charge has no linked items, so it is described as
        /// report or officer observation. The outcome is not pinned: the test checks only that one
        /// was reached, that each timeline title is one of the four listed and that a sentence was
        /// written.
        /// </summary>
        [Fact]
        public void ACaseAtItsHearingIsDecidedCountByCountWithItsLinkedEvidenceScored()
        {
            using (new GameFolder())
            {
                var store = NewStore();
                var drugs = new ArrestCharge { ChargeCode = "HS.11350", Description = "Possession of a controlled substance", Category = "Health and Safety", Severity = ChargeSeverity.Misdemeanor, Tier = 2 };
                var peace = new ArrestCharge { ChargeCode = "PC.415", Description = "Disturbing the peace", Category = "Public Peace", Severity = ChargeSeverity.Misdemeanor, Tier = 2 };
                // Every item links to the drug charge's code, and the kind decides the
                // description.
                EvidenceItem Item(EvidenceKind kind, bool bagged, EvidenceStrength strength, bool analysis = false, bool analyzed = false) => new EvidenceItem
                {
                    Kind = kind, Description = kind == EvidenceKind.Drug ? "Baggie" : "Receipt", LinkedChargeCode = "HS.11350",
                    BaggedAt = bagged ? DateTime.UtcNow : (DateTime?)null, Strength = strength, RequiresAnalysis = analysis, HasBeenAnalyzed = analyzed,
                };
                // Verified and analyzed: 4 + 1; strong awaiting analysis: 3 - 1; irrelevant: 0; unbagged: not counted.
                var arrest = new ArrestReport
                {
                    SubjectFullName = "Ann Lee",
                    Charges = { drugs, peace },
                    Evidence =
                    {
                        Item(EvidenceKind.Drug, true, EvidenceStrength.Verified, true, true), Item(EvidenceKind.Drug, true, EvidenceStrength.Strong, true),
                        Item(EvidenceKind.General, true, EvidenceStrength.Moderate), Item(EvidenceKind.Drug, false, EvidenceStrength.Verified),
                    },
                };
                store.Add(arrest);
                // Storing the arrest opened exactly one case. Its filing and hearing times are
                // moved into the past so the next tick finds the hearing due.
                var courtCase = store.Cases.Single();
                courtCase.FiledAt = DateTime.UtcNow.AddMinutes(-10);
                courtCase.HearingAt = DateTime.UtcNow.AddMinutes(-1);
                store.UpdateCase(courtCase);

                OneCourtTick(new PluginConfig(), store);

                var decided = new RecordStore().Cases.Single();
                Assert.Equal(CaseStatus.Closed, decided.Status);
                // Dispositions follow the report's charge order, one per count.
                Assert.Equal(new[] { "HS.11350", "PC.415" }, decided.ChargeDispositions.Select(d => d.ChargeCode));
                Assert.Equal(new[] { 7, 0 }, decided.ChargeDispositions.Select(d => d.EvidenceScore));
                Assert.Equal("2 supporting items reviewed; 1 item pending analysis", decided.ChargeDispositions[0].EvidenceSummary);
                Assert.Equal("Report / officer observation", decided.ChargeDispositions[1].EvidenceSummary);
                Assert.NotEqual(CaseOutcome.Unknown, decided.Outcome);
                Assert.Superset(new HashSet<string> { "Case filed", "Hearing held", "Plea entered", "Disposition entered" }, new HashSet<string>(decided.Timeline.Select(t => t.Title)));
                Assert.False(string.IsNullOrWhiteSpace(decided.Sentence));
            }
        }

        /// <summary>A closed case whose overall outcome disagrees with its counts is reconciled on the next tick.</summary>
        [Theory]
        [InlineData(true, "Convicted NotGuilty Convicted", CaseOutcome.Convicted, "Responsible", "Fine $288 (incl. $38 court costs)")]
        [InlineData(false, "Dismissed Acquitted", CaseOutcome.Dismissed, "Motion to dismiss granted", "No sentence (case dismissed)")]
        [InlineData(false, "Acquitted Acquitted", CaseOutcome.Acquitted, "Not guilty plea sustained", "No sentence (case acquitted)")]
        public void AClosedCasesOutcomeIsReconciledWithItsCounts(bool citationCase, string counts, CaseOutcome outcome, string plea, string sentence)
        {
            using (new GameFolder())
            {
                var store = NewStore();
                // In the citation row the fines are 150, 75 and 100. With the first and third
                // counts convicted, the fine is 150 + 100 = 250, and adding 38 in court costs
                // gives the $288 expected.
                var fines = new[] { 150m, 75m, 100m };
                // Either a citation with three lines or an arrest with two charges, each of which
                // opens one case.
                if (citationCase)
                    store.Add(new Citation { SubjectFullName = "Ann Lee", Lines = fines.Select(f => new CitationLine { ChargeCode = "VC." + f, Fine = f }).ToList() });
                else
                    store.Add(new ArrestReport { SubjectFullName = "Ann Lee", Charges = { new ArrestCharge { ChargeCode = "PC.1", Tier = 2 }, new ArrestCharge { ChargeCode = "PC.2", Tier = 2 } } });
                var closed = store.Cases.Single();
                closed.Status = CaseStatus.Closed;
                // The stored outcome is set to disagree with the counts: Unknown for a citation
                // case with two convictions, Convicted for an arrest whose counts are dismissed or
                // acquitted.
                closed.Outcome = citationCase ? CaseOutcome.Unknown : CaseOutcome.Convicted;
                closed.HearingAt = closed.FiledAt;
                // Each disposition carries only an outcome, listed in count order to match the
                // lines or charges.
                closed.ChargeDispositions = counts.Split(' ').Select(o => new CourtChargeDisposition { Outcome = (CaseOutcome)Enum.Parse(typeof(CaseOutcome), o) }).ToList();
                store.UpdateCase(closed);

                OneCourtTick(new PluginConfig(), store);

                var reconciled = new RecordStore().Cases.Single();
                // In the second row a mix of dismissed and acquitted counts resolves to Dismissed.
                // The plea and sentence text then follow the reconciled outcome.
                Assert.Equal(outcome, reconciled.Outcome);
                Assert.Equal(plea, reconciled.Plea);
                Assert.Equal(sentence, reconciled.Sentence);
                // The reconciliation is also logged on the case timeline.
                Assert.Contains(reconciled.Timeline, t => t.Title == "Case outcome reconciled");
            }
        }
    }
}
