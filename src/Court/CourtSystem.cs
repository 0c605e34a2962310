/*
 * Runs a background court calendar over the shared record store. Once Start is called, a game
 * fiber wakes every five seconds and walks a snapshot of all cases. Each case first gets its
 * lists, personnel, prior-record summary and filing entry filled in. An unscheduled case is then
 * given a hearing time, and a case whose hearing time has passed is resolved: each charge's
 * outcome is rolled by weight, then the overall outcome, plea, sentence, note, timeline and
 * follow-up events are derived from those rolls, saved and announced. Closed cases are only
 * repaired and reconciled. One Random instance drives every roll and amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Config;
using pdComp.Storage;
using Rage;

namespace pdComp.Court {
    /// <summary>
    /// Moves filed paperwork through a lightweight court calendar: a configured hearing delay,
    /// then a disposition (conviction, plea, dismissal or acquittal) when the hearing date passes.
    /// </summary>
    internal class CourtSystem {
        /// <summary>
        /// Read on every tick, so a changed HearingDelayMinutes applies to cases scheduled after
        /// the change.
        /// </summary>
        private readonly PluginConfig _config;
        private readonly RecordStore _store;
        /// <summary>
        /// Loop condition flag. Start sets it and Stop clears it; the fiber exits the next time the
        /// while condition is checked.
        /// </summary>
        private bool _running;
        /// <summary>
        /// One generator shared by outcome rolls, sentence amounts, personnel assignment and the
        /// appeal, warrant and probation rolls.
        /// </summary>
        private readonly Random _rng = new Random();

        public CourtSystem(PluginConfig config, RecordStore store) {
            _config = config;
            _store = store;
        }

        /// <summary>
        /// The guard keeps repeated Start calls from launching a second polling fiber while one is
        /// running.
        /// </summary>
        public void Start() {
            if (_running) return;
            _running = true;
            GameFiber.StartNew(Loop);
        }

        /// <summary>
        /// Only clears the flag. A fiber already inside its five-second wait still runs one more
        /// Tick before the loop ends.
        /// </summary>
        public void Stop() => _running = false;

        private void Loop() {
            while (_running) {
                // Waiting before the first Tick means nothing is processed until five seconds
                // after Start.
                GameFiber.Wait(5000);
                // An exception is logged by message only and the loop keeps going. Cases after the
                // failing one in that pass are skipped until the next tick.
                try { Tick(); }
                catch (Exception ex) { Game.LogTrivial("[pdComp] CourtSystem tick failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Acts as a per-case state machine. No hearing time means the case gets scheduled; a
        /// hearing time that is due means the case gets resolved; Closed means repair only. Each
        /// branch saves through UpdateCase only when it changed something, apart from scheduling
        /// and resolving, which always save.
        /// </summary>
        private void Tick() {
            // The delay is floored at 0.1 minutes, so a configured 0 or a negative value still
            // gives a 6-second gap between filing and hearing.
            var delay = TimeSpan.FromMinutes(Math.Max(0.1, _config.HearingDelayMinutes));
            var now = DateTime.UtcNow;
            // Iterating a copied list lets UpdateCase change the store while the loop is still
            // running.
            var cases = _store.Cases.ToList();
            foreach (var c in cases) {
                // Runs for every case, closed ones included. That guarantees Timeline and
                // ChargeDispositions are non-null for all later steps in this pass.
                var scaffoldDirty = EnsureCaseScaffold(c);
                if (c.Status == CaseStatus.Closed) {
                    if (EnsureClosedCaseDetails(c)) scaffoldDirty = true;
                    // Runs again after EnsureClosedCaseDetails, so an outcome rolled moments
                    // earlier is still checked against its counts. It returns false when nothing
                    // differs.
                    if (NormalizeCaseOutcomeFromDispositions(c, LinkedCitation(c), LinkedArrest(c))) scaffoldDirty = true;
                    if (scaffoldDirty) _store.UpdateCase(c);
                    continue;
                }

                // Scheduling ends this case's turn, so even an overdue hearing is resolved no
                // earlier than the next tick.
                if (!c.HearingAt.HasValue) {
                    c.HearingAt = c.FiledAt + delay;
                    c.Status = CaseStatus.Scheduled;
                    AddTimeline(c, c.HearingAt.Value, "Hearing scheduled", (c.Courtroom ?? "Court") + " assigned before " + (c.JudgeName ?? "the court") + ".");
                    _store.UpdateCase(c);
                    continue;
                }

                // Resolution happens once. ResolveCase sets Closed, so later ticks take the repair
                // branch above.
                if (now >= c.HearingAt.Value) {
                    ResolveCase(c);
                    _store.UpdateCase(c);
                    Notify(c);
                    continue;
                }

                // Reached only by cases still waiting for their hearing.
                if (scaffoldDirty) _store.UpdateCase(c);
            }
        }

        /// <summary>
        /// Returns true when anything on the case was created or rewritten. A second call on an
        /// unchanged case returns false unless the prior-record score moved or a personnel
        /// assignment changed something.
        /// </summary>
        private bool EnsureCaseScaffold(CourtCase c) {
            var changed = false;
            if (c.ChargeDispositions == null) {
                c.ChargeDispositions = new List<CourtChargeDisposition>();
                changed = true;
            }
            if (c.Timeline == null) {
                c.Timeline = new List<CourtTimelineEntry>();
                changed = true;
            }
            if (EnsureCourtPersonnel(c)) changed = true;
            // The prior-record count is recomputed on every pass and written back whenever its
            // score differs from the stored one.
            var repeatSummary = BuildRepeatOffenderSummary(c, out var repeatScore);
            if (string.IsNullOrWhiteSpace(c.RepeatOffenderSummary) || c.RepeatOffenderScore != repeatScore) {
                c.RepeatOffenderSummary = repeatSummary;
                c.RepeatOffenderScore = repeatScore;
                changed = true;
            }
            // The "Case filed" entry is added only once. Caption normalization runs only on later
            // passes, after that entry exists.
            if (!c.Timeline.Any(t => t.Title == "Case filed")) {
                AddTimeline(c, c.FiledAt, "Case filed", $"{CaseCaption(c)} case file opened.");
                changed = true;
            } else if (NormalizeCaseCaption(c)) {
                changed = true;
            }
            if (NormalizeTimelineLanguage(c)) changed = true;
            return changed;
        }

        private bool EnsureCourtPersonnel(CourtCase c) {
            // Any true result from the assigner is treated as a change that needs saving.
            return CourtPersonnelAssigner.EnsureAssigned(c, _rng);
        }

        /// <summary>
        /// Backfills a closed case. If it has no per-count dispositions, fresh ones are rolled now,
        /// along with outcome, plea and sentence. It then fills an empty plea, refreshes notes and
        /// adds the hearing and disposition entries if they are missing.
        /// </summary>
        private bool EnsureClosedCaseDetails(CourtCase c) {
            var changed = false;
            var citation = LinkedCitation(c);
            var arrest = LinkedArrest(c);
            // New dispositions here are random, so a closed case that lost its counts gets new
            // outcomes rather than its earlier ones.
            if (c.ChargeDispositions == null || c.ChargeDispositions.Count == 0) {
                c.ChargeDispositions = BuildChargeDispositions(c, citation, arrest);
                c.Outcome = DeriveCaseOutcome(c, citation != null);
                c.Plea = BuildPlea(c);
                c.Sentence = BuildSentence(c);
                changed = true;
            } else if (NormalizeCaseOutcomeFromDispositions(c, citation, arrest)) {
                changed = true;
            }
            if (string.IsNullOrWhiteSpace(c.Plea)) {
                c.Plea = BuildPlea(c);
                changed = true;
            }
            if (RefreshClosedCaseNotes(c, citation, arrest)) changed = true;
            // Timeline is non-null because Tick always runs EnsureCaseScaffold first. The
            // disposition entry is stamped 18 minutes after the hearing, the same offset
            // ResolveCase uses.
            if (!c.Timeline.Any(t => t.Title == "Disposition entered")) {
                var at = c.HearingAt ?? c.FiledAt;
                AddTimeline(c, at, "Hearing held", c.JudgeName + " heard the matter in " + c.Courtroom + ".");
                AddTimeline(c, at.AddMinutes(18), "Disposition entered", $"{c.Outcome}: {c.Sentence ?? "No sentence entered"}");
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Rewrites only the notes CourtLanguage flags for refresh. Dispositions are paired with
        /// citation lines or arrest charges by index, up to the shorter list, so any extra entries
        /// on either side are left alone.
        /// </summary>
        private bool RefreshClosedCaseNotes(CourtCase c, Citation citation, ArrestReport arrest) {
            if (c?.Status != CaseStatus.Closed) return false;
            var changed = false;
            if (CourtLanguage.NeedsFriendlyRefresh(c.Notes)) {
                c.Notes = BuildCaseNote(c, citation, arrest);
                changed = true;
            }
            if (c.ChargeDispositions == null || c.ChargeDispositions.Count == 0) return changed;
            // A citation with lines takes precedence and returns here, so arrest evidence is never
            // refreshed on a citation case.
            if (citation != null && citation.Lines != null) {
                var limit = Math.Min(citation.Lines.Count, c.ChargeDispositions.Count);
                for (var i = 0; i < limit; i++) {
                    var d = c.ChargeDispositions[i];
                    if (d == null) continue;
                    if (!CourtLanguage.NeedsFriendlyRefresh(d.CourtNote)) continue;
                    d.CourtNote = CitationChargeNote(citation.Lines[i], d.Outcome);
                    changed = true;
                }
                return changed;
            }
            if (arrest != null && arrest.Charges != null) {
                var limit = Math.Min(arrest.Charges.Count, c.ChargeDispositions.Count);
                for (var i = 0; i < limit; i++) {
                    var d = c.ChargeDispositions[i];
                    var ch = arrest.Charges[i];
                    if (d == null) continue;
                    // A stored positive evidence score is kept. A zero is recomputed from the
                    // current bagged evidence, so items bagged after closing can raise a
                    // zero-score count.
                    var evidenceScore = d.EvidenceScore > 0 ? d.EvidenceScore : EvidenceScoreForCharge(arrest, ch);
                    if (d.EvidenceScore != evidenceScore || d.EvidenceSupported != evidenceScore > 0) {
                        d.EvidenceScore = evidenceScore;
                        d.EvidenceSupported = evidenceScore > 0;
                        changed = true;
                    }
                    // The evidence summary is recomputed and compared on every pass, so any change
                    // in linked evidence shows up in the stored text.
                    var summary = EvidenceSummaryForCharge(arrest, ch);
                    if (!string.Equals(d.EvidenceSummary, summary, StringComparison.Ordinal)) {
                        d.EvidenceSummary = summary;
                        changed = true;
                    }
                    if (!CourtLanguage.NeedsFriendlyRefresh(d.CourtNote)) continue;
                    d.CourtNote = ArrestChargeNote(ch, d.Outcome, evidenceScore, d.FactorSummary);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// The order matters. Dispositions are built first because the outcome is derived from
        /// them. Plea and sentence read the outcome. Status must already be Closed before
        /// BuildCaseNote, which returns "awaiting hearing" text for any other status. Appeals,
        /// warrants and probation read the final outcome last.
        /// </summary>
        private void ResolveCase(CourtCase c) {
            var citation = LinkedCitation(c);
            var arrest = LinkedArrest(c);
            // A case with no hearing time is treated as heard now. Timeline stamps are offset from
            // this value: plea at +8 minutes and disposition at +18 minutes.
            var heldAt = c.HearingAt ?? DateTime.UtcNow;
            c.Status = CaseStatus.InProgress;
            c.ChargeDispositions = BuildChargeDispositions(c, citation, arrest);
            c.Outcome = DeriveCaseOutcome(c, citation != null);
            c.Plea = BuildPlea(c);
            c.Sentence = BuildSentence(c);
            c.Status = CaseStatus.Closed;
            c.Notes = BuildCaseNote(c, citation, arrest);
            AddTimeline(c, heldAt, "Hearing held", c.JudgeName + " heard the matter in " + c.Courtroom + ".");
            AddTimeline(c, heldAt.AddMinutes(8), "Plea entered", c.Plea);
            AddTimeline(c, heldAt.AddMinutes(18), "Disposition entered", $"{c.Outcome}: {c.Sentence}");
            ApplyAppealWarrantProbation(c, citation, arrest);
        }

        /// <summary>
        /// Builds one disposition per citation line or per arrest charge, in the same order, which
        /// the index pairing in RefreshClosedCaseNotes and BuildSentence relies on. A citation with
        /// lines wins and the arrest report is ignored. With neither, the list is empty and the
        /// derived outcome is Unknown.
        /// </summary>
        private List<CourtChargeDisposition> BuildChargeDispositions(CourtCase c, Citation citation, ArrestReport arrest) {
            var result = new List<CourtChargeDisposition>();
            if (citation != null && citation.Lines != null) {
                foreach (var ln in citation.Lines) {
                    var factors = CourtFactorEngine.ForCitationLine(c, citation, ln, _store.Citations, _store.Arrests);
                    var outcome = RollCitationLineOutcome(ln, factors);
                    // Court costs are 15% of the line fine, rounded with decimal Math.Round's
                    // default to-even rule. A $200 fine gives $30, a $10 fine gives 1.5 rounded to
                    // $2, and a $30 fine gives 4.5 rounded to $4.
                    var costs = Math.Round(ln.Fine * 0.15m);
                    var factorSummary = CourtFactorEngine.Summary(factors);
                    result.Add(new CourtChargeDisposition {
                        ChargeCode = ln.ChargeCode,
                        Description = ln.Description,
                        Category = ln.Category,
                        Severity = CitationMetadata.SeverityLabel(ln),
                        Tier = CitationMetadata.Tier(ln),
                        LegalClass = CitationMetadata.LegalClassLabel(ln),
                        CourtWeight = CitationMetadata.CourtWeight(ln),
                        FactorSummary = factorSummary,
                        SentenceMultiplier = CourtFactorEngine.SentenceMultiplier(factors),
                        Outcome = outcome,
                        Sentence = BuildCitationSentence(ln, outcome, costs),
                        EvidenceSummary = CitationEvidenceSummary(ln),
                        CourtNote = CitationChargeNote(ln, outcome)
                    });
                }
                return result;
            }
            if (arrest != null && arrest.Charges != null) {
                foreach (var ch in arrest.Charges) {
                    // The evidence score is computed once and reused for the factors, the
                    // supported flag and the count's note, so all three agree.
                    var evidenceScore = EvidenceScoreForCharge(arrest, ch);
                    var factors = CourtFactorEngine.ForArrestCharge(c, arrest, ch, evidenceScore, _store.Citations, _store.Arrests);
                    var outcome = RollArrestChargeOutcome(ch, factors);
                    var evidenceSummary = EvidenceSummaryForCharge(arrest, ch);
                    var effectiveTier = ChargeMetadata.EffectiveTier(ch);
                    var factorSummary = CourtFactorEngine.Summary(factors);
                    result.Add(new CourtChargeDisposition {
                        ChargeCode = ch.ChargeCode,
                        Description = ch.Description,
                        Category = ch.Category,
                        Severity = ChargeMetadata.SeverityFromTier(effectiveTier, ch.Severity).ToString(),
                        Tier = effectiveTier,
                        LegalClass = ChargeMetadata.LegalClassLabel(ch),
                        EnhancementSummary = ChargeMetadata.DetailSummary(ch),
                        CourtWeight = ChargeMetadata.CourtWeight(ch),
                        FactorSummary = factorSummary,
                        SentenceMultiplier = CourtFactorEngine.SentenceMultiplier(factors),
                        Outcome = outcome,
                        Sentence = BuildChargeSentence(ch, outcome, outcome == CaseOutcome.GuiltyPlea, factors),
                        EvidenceSupported = evidenceScore > 0,
                        EvidenceScore = evidenceScore,
                        EvidenceSummary = evidenceSummary,
                        CourtNote = ArrestChargeNote(ch, outcome, evidenceScore, factorSummary)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Starts from weights of 70 conviction, 20 dismissal and 10 not responsible, lets the
        /// factors shift them, then floors each at 1 so every outcome can still be drawn.
        /// </summary>
        private CaseOutcome RollCitationLineOutcome(CitationLine line, IReadOnlyList<CourtFactor> factors) {
            var conviction = 70; var dismissal = 20; var notGuilty = 10; var pleaShift = 0;
            CourtFactorEngine.Apply(factors, ref conviction, ref pleaShift, ref dismissal, ref notGuilty);
            return WeightedPick(
                (CaseOutcome.Convicted, Math.Max(1, conviction)),
                (CaseOutcome.Dismissed, Math.Max(1, dismissal)),
                (CaseOutcome.NotGuilty, Math.Max(1, notGuilty)));
        }

        /// <summary>
        /// Base weights scale with the charge tier. For tier 3 with court weight 8: conviction is
        /// 34+12+4=50, plea is 34+6=40, dismissal is 24-6=18, acquittal is 10, total 118. The
        /// weight bonus is capped at 10. Dismissal shrinks as the tier rises, and the floor of 1
        /// keeps it from disappearing.
        /// </summary>
        private CaseOutcome RollArrestChargeOutcome(ArrestCharge charge, IReadOnlyList<CourtFactor> factors) {
            var effectiveTier = ChargeMetadata.EffectiveTier(charge);
            var weight = ChargeMetadata.CourtWeight(charge);
            var conviction = 34 + effectiveTier * 4 + Math.Min(10, weight / 2);
            var plea = 34 + effectiveTier * 2;
            var dismiss = 24 - effectiveTier * 2;
            var acquit = 10;
            if (charge?.SelectedEnhancements != null && charge.SelectedEnhancements.Count > 0) { plea += 4; dismiss -= 3; }
            // A wobbler at tier 3 shifts odds toward a plea: plea +6, dismissal +2, conviction -2.
            if (charge?.Wobbler == true && effectiveTier == 3) { plea += 6; dismiss += 2; conviction -= 2; }
            CourtFactorEngine.Apply(factors, ref conviction, ref plea, ref dismiss, ref acquit);
            return WeightedPick(
                (CaseOutcome.Convicted, Math.Max(1, conviction)),
                (CaseOutcome.GuiltyPlea, Math.Max(1, plea)),
                (CaseOutcome.Dismissed, Math.Max(1, dismiss)),
                (CaseOutcome.Acquitted, Math.Max(1, acquit)));
        }

        /// <summary>
        /// Applies a precedence. Any convicted count makes the case Convicted. For arrest cases,
        /// any plea makes it GuiltyPlea. All counts not guilty or acquitted gives that finding.
        /// Otherwise any dismissal makes the case Dismissed. For example, arrest counts [Dismissed,
        /// Acquitted] yield Dismissed, and [GuiltyPlea, Acquitted] yield GuiltyPlea.
        /// </summary>
        private static CaseOutcome DeriveCaseOutcome(CourtCase c, bool citationCase) {
            var disps = c?.ChargeDispositions;
            if (disps == null || disps.Count == 0) return CaseOutcome.Unknown;

            var convicted = disps.Count(r => r.Outcome == CaseOutcome.Convicted);
            var plead = disps.Count(r => r.Outcome == CaseOutcome.GuiltyPlea);
            var dismissed = disps.Count(r => r.Outcome == CaseOutcome.Dismissed);
            var notGuilty = disps.Count(r => r.Outcome == CaseOutcome.Acquitted || r.Outcome == CaseOutcome.NotGuilty);

            if (convicted > 0) return CaseOutcome.Convicted;
            if (!citationCase && plead > 0) return CaseOutcome.GuiltyPlea;
            if (citationCase && disps.All(r => r.Outcome == CaseOutcome.NotGuilty)) return CaseOutcome.NotGuilty;
            if (!citationCase && disps.All(r => r.Outcome == CaseOutcome.Acquitted)) return CaseOutcome.Acquitted;
            if (dismissed > 0) return CaseOutcome.Dismissed;
            // Reached when counts mix not-guilty findings with outcomes the earlier checks did not
            // catch. The label follows the case type.
            if (notGuilty > 0) return citationCase ? CaseOutcome.NotGuilty : CaseOutcome.Acquitted;
            return CaseOutcome.Unknown;
        }

        /// <summary>
        /// Re-derives the case outcome from stored counts. When it differs, plea and sentence are
        /// rebuilt. The sentence's random amounts are rolled again, and an entry stamped with the
        /// current time is added. An Unknown result never overwrites the stored outcome.
        /// </summary>
        private bool NormalizeCaseOutcomeFromDispositions(CourtCase c, Citation citation, ArrestReport arrest) {
            if (c?.ChargeDispositions == null || c.ChargeDispositions.Count == 0) return false;
            var derived = DeriveCaseOutcome(c, citation != null);
            if (derived == CaseOutcome.Unknown || derived == c.Outcome) return false;
            c.Outcome = derived;
            c.Plea = BuildPlea(c);
            c.Sentence = BuildSentence(c);
            AddTimeline(c, DateTime.UtcNow, "Case outcome reconciled", "Overall disposition updated from the filed count outcomes.");
            return true;
        }

        /// <summary>
        /// Picks wording for the case-level note. The seed joins the case id, in dashless "N"
        /// format, with the outcome, so the variant choice is keyed to those two values.
        /// </summary>
        private static string BuildCaseNote(CourtCase c, Citation citation, ArrestReport arrest) {
            if (c == null || c.Status != CaseStatus.Closed) return "The case is awaiting hearing. Final disposition and sentencing have not been entered.";

            var seed = c.Id.ToString("N") + ":" + c.Outcome;
            if (citation != null) {
                if (c.Outcome == CaseOutcome.Convicted)
                    return CourtLanguage.PickVariant(seed, "The court sustained the citation and entered the listed fines.", "The citation was upheld at hearing and costs were assessed.", "Responsibility was found on the filed citation; the fine order is now active.");
                if (c.Outcome == CaseOutcome.Dismissed)
                    return CourtLanguage.PickVariant(seed, "The citation was dismissed before judgment and no fine was assessed.", "The court closed the citation without entering a fine.", "The filed citation did not proceed to a sustained finding.");
                // Any citation outcome other than Convicted or Dismissed gets not-responsible
                // wording.
                return CourtLanguage.PickVariant(seed, "The defendant was found not responsible on the citation.", "The court entered a not-responsible finding after hearing.", "The citation was heard and resolved in favor of the defendant.");
            }

            // Counts with EvidenceSupported add the supporting-evidence sentence. Only plea and
            // conviction notes append either support line.
            var support = c.ChargeDispositions?.Count(d => d != null && d.EvidenceSupported) ?? 0;
            var supportLine = support > 0 ? " Supporting evidence was available for part of the filing." : " The record was reviewed on the report, testimony, and filed charge details.";
            if (c.Outcome == CaseOutcome.GuiltyPlea)
                return CourtLanguage.PickVariant(seed, "The defendant resolved the matter by plea and received the listed sentence.", "A negotiated plea resolved the case before a full trial finding.", "The case closed by plea agreement with sentencing entered.") + supportLine;
            if (c.Outcome == CaseOutcome.Convicted)
                return CourtLanguage.PickVariant(seed, "The court sustained the filed charge set and entered sentence.", "A guilty finding was entered on the controlling count or counts.", "The prosecution obtained a conviction after hearing.") + supportLine;
            if (c.Outcome == CaseOutcome.Dismissed)
                return CourtLanguage.PickVariant(seed, "The case was dismissed after review of the filed charges and record.", "The court closed the filing without a conviction.", "The matter was dismissed before sentence was imposed.");
            if (c.Outcome == CaseOutcome.Acquitted)
                return CourtLanguage.PickVariant(seed, "The court found the defendant not guilty after hearing.", "The trial result was an acquittal on the filed matter.", "The defendant prevailed at hearing and no sentence was imposed.");
            return "Disposition entered.";
        }

        /// <summary>
        /// Builds the overall sentence from the counts that ended in conviction or plea. Citation
        /// cases get fines plus 15% costs. Arrest cases are sentenced by their highest convicted
        /// tier, with amounts scaled by a plea discount and the averaged factor multiplier.
        /// </summary>
        private string BuildSentence(CourtCase c) {
            if (c.Outcome == CaseOutcome.Dismissed || c.Outcome == CaseOutcome.Acquitted || c.Outcome == CaseOutcome.NotGuilty)
                return "No sentence (case " + c.Outcome.ToString().ToLower() + ")";

            if (c.CitationId.HasValue) {
                var cit = LinkedCitation(c);
                if (cit == null) return "Fine $0";
                decimal sub = 0;
                // A line with no matching disposition, because the list is missing or too short,
                // is charged as if convicted. For lines of $100 and $250 with the second
                // dismissed: sub is $100, costs $15, result "Fine $115 (incl. $15 court costs)".
                for (var i = 0; i < cit.Lines.Count; i++) {
                    var disp = c.ChargeDispositions != null && i < c.ChargeDispositions.Count ? c.ChargeDispositions[i] : null;
                    if (disp != null && disp.Outcome != CaseOutcome.Convicted) continue;
                    sub += cit.Lines[i].Fine;
                }
                var costs = Math.Round(sub * 0.15m);
                var fineTotal = sub + costs;
                return string.Format("Fine ${0:0} (incl. ${1:0} court costs)", fineTotal, costs);
            }

            if (c.ArrestReportId.HasValue) {
                var ar = LinkedArrest(c);
                if (ar == null) return "Sentence pending";
                int maxTier = 0, convictedCount = 0, weightSum = 0, enhancementSum = 0; double multiplierSum = 0;
                for (var i = 0; i < ar.Charges.Count; i++) {
                    var ch = ar.Charges[i];
                    var disp = c.ChargeDispositions != null && i < c.ChargeDispositions.Count ? c.ChargeDispositions[i] : null;
                    // Convicted and pleaded counts contribute, and so does any charge without a
                    // paired disposition.
                    if (disp != null && disp.Outcome != CaseOutcome.Convicted && disp.Outcome != CaseOutcome.GuiltyPlea) continue;
                    convictedCount++;
                    maxTier = Math.Max(maxTier, ChargeMetadata.EffectiveTier(ch));
                    weightSum += ChargeMetadata.CourtWeight(ch);
                    // A disposition with no positive multiplier counts as 1.0 in the average.
                    multiplierSum += disp != null && disp.SentenceMultiplier > 0 ? disp.SentenceMultiplier : 1;
                    if (ch.SelectedEnhancements != null) enhancementSum += ch.SelectedEnhancements.Sum(e => Math.Max(0, e?.SentenceMonths ?? 0));
                }

                var plea = c.Outcome == CaseOutcome.GuiltyPlea;
                var avgMultiplier = convictedCount > 0 ? multiplierSum / convictedCount : 1;
                // The average is clamped to 0.75–1.35. With a plea the final scale is 0.6 times
                // that, so it ranges from 0.45 to 0.81.
                if (avgMultiplier < 0.75) avgMultiplier = 0.75;
                if (avgMultiplier > 1.35) avgMultiplier = 1.35;
                var reduce = (plea ? 0.6 : 1.0) * avgMultiplier;
                // No contributing counts gives a probation-and-fine result. Random.Next's upper
                // bound is exclusive, so the base fine is 100–499.
                if (convictedCount == 0) {
                    var dismissedFine = Math.Round((decimal)_rng.Next(100, 500) * (decimal)reduce);
                    return "Probation, no jail" + $" + ${dismissedFine:0} fine";
                }

                string sentence;
                if (maxTier <= 1) {
                    sentence = "Citation sustained, no jail";
                    var fine = Math.Round((decimal)_rng.Next(100, 700) * (decimal)reduce);
                    return sentence + $" + ${fine:0} fine";
                }

                if (maxTier == 2) {
                    var days = Math.Max(1, (int)Math.Round(_rng.Next(10, 180 + convictedCount * 30) * reduce));
                    var fine = Math.Round((decimal)_rng.Next(250, 1500) * (decimal)reduce);
                    return $"{days} days county jail + ${fine:0} fine";
                }

                if (maxTier == 3) {
                    // Example: a roll of 20, weightSum 8 adding 2, no enhancements, scale 1.0
                    // gives 22 months. Since 22 ≥ 12, integer division prints "1 year county jail
                    // / felony probation".
                    var months = Math.Max(2, (int)Math.Round((_rng.Next(8, 28) + weightSum / 4.0 + enhancementSum) * reduce));
                    var fine = Math.Round((decimal)_rng.Next(750, 3500) * (decimal)reduce);
                    sentence = months >= 12
                        ? $"{Math.Max(1, months / 12)} year" + (months / 12 == 1 ? "" : "s") + " county jail / felony probation"
                        : $"{months} months county jail / felony probation";
                    return sentence + $" + ${fine:0} fine";
                }

                if (maxTier == 4) {
                    var years = Math.Max(1, (int)Math.Round((_rng.Next(2, 7) + weightSum / 8.0 + enhancementSum / 24.0) * reduce));
                    var fine = Math.Round((decimal)_rng.Next(1500, 7500) * (decimal)reduce);
                    return $"{years} year" + (years == 1 ? "" : "s") + " state prison" + $" + ${fine:0} fine";
                }

                // Any tier above 4 lands here, with a 3-year minimum.
                var life = Math.Max(3, (int)Math.Round((_rng.Next(5, 15) + weightSum / 6.0 + enhancementSum / 18.0) * reduce));
                var fineLife = Math.Round((decimal)_rng.Next(2500, 12000) * (decimal)reduce);
                return $"{life} years state prison" + $" + ${fineLife:0} fine";
            }

            return "Sentence pending";
        }

        /// <summary>
        /// Sentences a single count. Unlike the case-level sentence, the factor multiplier is not
        /// clamped here, and the plea discount applies if either the flag or the outcome says plea.
        /// </summary>
        private string BuildChargeSentence(ArrestCharge ch, CaseOutcome outcome, bool plea, IReadOnlyList<CourtFactor> factors) {
            if (outcome == CaseOutcome.Dismissed || outcome == CaseOutcome.Acquitted || outcome == CaseOutcome.NotGuilty)
                return "No sentence";
            var reduce = (plea || outcome == CaseOutcome.GuiltyPlea ? 0.6 : 1.0) * CourtFactorEngine.SentenceMultiplier(factors);
            var effectiveTier = ChargeMetadata.EffectiveTier(ch);
            var enhancementMonths = ch?.SelectedEnhancements?.Sum(e => Math.Max(0, e?.SentenceMonths ?? 0)) ?? 0;
            if (effectiveTier <= 1) {
                var fine = Math.Max(25, (int)Math.Round(_rng.Next(75, 500) * reduce));
                return $"Fine ${fine}";
            }
            if (effectiveTier == 2) {
                var days = Math.Max(1, (int)Math.Round(_rng.Next(5, 120) * reduce));
                return $"{days} days jail";
            }
            if (effectiveTier == 3) {
                // Enhancement months are added before scaling. At 12 months or more only whole
                // years are shown, so 18 months prints "1 year felony probation / jail".
                var months = Math.Max(2, (int)Math.Round((_rng.Next(6, 24) + enhancementMonths) * reduce));
                if (months < 12) return $"{months} months jail / felony probation";
                return $"{months / 12} year felony probation / jail";
            }
            if (effectiveTier == 4) {
                var years = Math.Max(1, (int)Math.Round((_rng.Next(2, 6) + enhancementMonths / 24.0) * reduce));
                return $"{years} year" + (years == 1 ? "" : "s") + " prison";
            }
            var life = Math.Max(3, (int)Math.Round((_rng.Next(5, 12) + enhancementMonths / 18.0) * reduce));
            return $"{life} years prison";
        }

        /// <summary>
        /// Makes three independent rolls after resolution: a bench warrant for unpaid citation
        /// fines, an appeal on any conviction or plea, and probation with a possible violation on
        /// arrest cases. Dates are offsets from the hearing. None of these changes the case
        /// outcome.
        /// </summary>
        private void ApplyAppealWarrantProbation(CourtCase c, Citation citation, ArrestReport arrest) {
            var at = c.HearingAt ?? DateTime.UtcNow;
            if (citation != null && c.Outcome == CaseOutcome.Convicted) {
                var fineTotal = citation.Lines.Sum(l => l.Fine);
                // The chance uses the total of all line fines, dismissed lines included. $600
                // gives 10+4=14%, and $3000 gives 30, capped at 28%.
                var chance = Math.Min(28, fineTotal >= 300m ? 10 + (int)(fineTotal / 150m) : 5);
                if (_rng.Next(100) < chance) {
                    c.BenchWarrantIssued = true;
                    c.BenchWarrantIssuedAt = at.AddDays(21);
                    c.BenchWarrantReason = "Failure to pay court-ordered citation fines";
                    AddTimeline(c, c.BenchWarrantIssuedAt.Value, "Bench warrant issued", c.BenchWarrantReason);
                }
            }

            if ((c.Outcome == CaseOutcome.Convicted || c.Outcome == CaseOutcome.GuiltyPlea)) {
                var tier = MaxTier(arrest);
                var serious = tier >= 3;
                // A citation case has tier 0, so its chance is 4%. A tier-4 arrest gets 12+8=20%.
                // A plea cuts the chance to a third with a floor of 2, so 20 becomes 6 and 4
                // becomes 2.
                var chance = serious ? 12 + tier * 2 : (arrest != null ? 10 : 4);
                if (c.Outcome == CaseOutcome.GuiltyPlea) chance = Math.Max(2, chance / 3);
                if (_rng.Next(100) < chance) {
                    c.AppealFiled = true;
                    c.AppealFiledAt = at.AddDays(7);
                    c.AppealGranted = _rng.Next(100) < (serious ? 16 : 10);
                    c.AppealResolvedAt = at.AddDays(28);
                    c.AppealOutcome = c.AppealGranted ? CaseOutcome.Dismissed : c.Outcome;
                    c.AppealSummary = c.AppealGranted ? "Appeal granted in part; sentence reduced after review." : "Appeal denied; original disposition affirmed.";
                    AddTimeline(c, c.AppealFiledAt.Value, "Appeal filed", "Defense filed notice of appeal.");
                    AddTimeline(c, c.AppealResolvedAt.Value, "Appeal resolved", c.AppealSummary);
                }
            }

            if (arrest != null && (c.Outcome == CaseOutcome.Convicted || c.Outcome == CaseOutcome.GuiltyPlea)) {
                var tier = MaxTier(arrest);
                // Lower tiers are more likely to get probation: 52% for tier 2 and below, 34% for
                // tier 3, 18% for tier 4, 8% above that. A plea adds 10 points.
                var probationChance = tier <= 2 ? 52 : tier == 3 ? 34 : tier == 4 ? 18 : 8;
                if (c.Outcome == CaseOutcome.GuiltyPlea) probationChance += 10;
                if (_rng.Next(100) < probationChance) {
                    c.ProbationOrdered = true;
                    AddTimeline(c, at.AddDays(1), "Probation ordered", "Court imposed supervised release conditions.");
                    // The violation chance grows with the prior-record score and is capped. A
                    // score of 5 gives 18%, and a score of 9 or more gives 26%. Next(14, 61)
                    // places the violation 14–60 days after the hearing.
                    var vChance = 8 + Math.Min(18, c.RepeatOffenderScore * 2);
                    if (_rng.Next(100) < vChance) {
                        c.ProbationViolation = true;
                        c.ProbationViolationAt = at.AddDays(_rng.Next(14, 61));
                        c.ProbationViolationNote = "Probation violation reported for failure to comply with release conditions.";
                        AddTimeline(c, c.ProbationViolationAt.Value, "Probation violation", c.ProbationViolationNote);
                    }
                }
            }
        }

        /// <summary>
        /// Sums the scores of bagged evidence items linked to the charge. The total is capped at
        /// 12, and a null report, null evidence list or null charge scores 0.
        /// </summary>
        private static int EvidenceScoreForCharge(ArrestReport arrest, ArrestCharge charge) {
            if (arrest?.Evidence == null || charge == null) return 0;
            var score = 0;
            foreach (var e in arrest.Evidence) {
                if (e == null || !e.IsBagged) continue;
                if (!EvidenceRelevance.IsLinkedTo(e, charge)) continue;
                score += EvidenceItemScore(e, charge);
            }
            return Math.Min(score, 12);
        }

        /// <summary>
        /// Scores one item. A relevance match below 25 scores nothing. The base comes from
        /// strength: Verified 4, Strong 3, Moderate 2, otherwise 1. A match of 25–49 forces 1, and
        /// 50–69 subtracts 1. Pending analysis subtracts 1, with a floor of 1, and completed
        /// analysis adds 1. Example: Strong, match 60, analyzed gives 3, then 2, then 3.
        /// </summary>
        private static int EvidenceItemScore(EvidenceItem e, ArrestCharge charge) {
            if (e == null || charge == null || !e.IsBagged) return 0;
            var match = EvidenceRelevance.Score(e, charge);
            if (match < 25) return 0;
            var baseScore = e.Strength switch {
                EvidenceStrength.Verified => 4,
                EvidenceStrength.Strong => 3,
                EvidenceStrength.Moderate => 2,
                _ => 1
            };
            if (match < 50) baseScore = 1;
            else if (match < 70) baseScore = Math.Max(1, baseScore - 1);
            if (e.RequiresAnalysis && !e.HasBeenAnalyzed) baseScore = Math.Max(1, baseScore - 1);
            if (e.HasBeenAnalyzed) baseScore += 1;
            return baseScore;
        }

        /// <summary>
        /// Describes evidence for one count in priority order. With no linked items, it picks
        /// report, narrative or missing-evidence text based on the charge and report. Otherwise it
        /// reports unsecured evidence, weak support, or the supporting-item count plus any items
        /// awaiting analysis.
        /// </summary>
        private static string EvidenceSummaryForCharge(ArrestReport arrest, ArrestCharge charge) {
            if (arrest?.Evidence == null || charge == null) return "Report / testimony review";
            // Linked items are gathered whether or not they are bagged, so "not secured" can be
            // reported for evidence that exists but was never bagged.
            var linked = arrest.Evidence
                .Where(e => EvidenceRelevance.IsLinkedTo(e, charge))
                .ToList();
            if (linked.Count == 0) {
                if (!CourtLanguage.EvidenceLikelyExpected(charge)) return "Report / officer observation";
                if (CourtLanguage.HasUsefulNarrative(arrest)) return "Report narrative supports review";
                return "No linked evidence submitted";
            }
            var bagged = linked.Count(e => e.IsBagged);
            var scored = linked.Count(e => EvidenceItemScore(e, charge) > 0);
            var pending = linked.Count(e => e.IsBagged && e.RequiresAnalysis && !e.HasBeenAnalyzed);
            if (bagged == 0) return "Linked evidence not secured";
            if (scored == 0) return "Linked evidence offered limited support";
            var summary = (scored == 1 ? "1 supporting item reviewed" : scored + " supporting items reviewed");
            if (pending > 0) summary += pending == 1 ? "; 1 item pending analysis" : "; " + pending + " items pending analysis";
            return summary;
        }

        /// <summary>
        /// Counts prior citations and arrests whose subject name matches case-insensitively and
        /// that are dated before the filing. The records this case came from are excluded. Arrests
        /// weigh three times as much as citations: 2 citations and 1 arrest score 5.
        /// </summary>
        private string BuildRepeatOffenderSummary(CourtCase c, out int score) {
            score = 0;
            var subject = c.SubjectFullName;
            if (string.IsNullOrWhiteSpace(subject)) return "Prior record unavailable";
            var citations = _store.Citations.Where(x => !IdsMatch(x.Id, c.CitationId) && x.IssuedAt < c.FiledAt && string.Equals(x.SubjectFullName, subject, StringComparison.OrdinalIgnoreCase)).Count();
            var arrests = _store.Arrests.Where(x => !IdsMatch(x.Id, c.ArrestReportId) && x.ArrestedAt < c.FiledAt && string.Equals(x.SubjectFullName, subject, StringComparison.OrdinalIgnoreCase)).Count();
            score = citations + arrests * 3;
            if (score == 0) return "No prior local records found";
            return $"Prior local record: {arrests} arrest(s), {citations} citation(s)";
        }

        /// <summary>
        /// A null id matches nothing, so no record is excluded when the case lacks that link.
        /// </summary>
        private static bool IdsMatch(Guid id, Guid? maybe) => maybe.HasValue && id == maybe.Value;

        /// <summary>
        /// Returns null when the case has no linked id or the store holds no record with that id.
        /// </summary>
        private Citation LinkedCitation(CourtCase c) => c?.CitationId == null ? null : _store.Citations.FirstOrDefault(x => x.Id == c.CitationId.Value);
        private ArrestReport LinkedArrest(CourtCase c) => c?.ArrestReportId == null ? null : _store.Arrests.FirstOrDefault(x => x.Id == c.ArrestReportId.Value);

        /// <summary>
        /// Returns 0 for a null report or no charges, which puts citation-only cases on the lowest
        /// appeal chance.
        /// </summary>
        private static int MaxTier(ArrestReport arrest) {
            if (arrest?.Charges == null || arrest.Charges.Count == 0) return 0;
            return arrest.Charges.Max(ch => ChargeMetadata.EffectiveTier(ch));
        }

        /// <summary>
        /// Picks by cumulative weight, with negative weights counted as zero. For weights 50, 40,
        /// 18, 10 (total 118): rolls 0–49 give the first outcome, 50–89 the second, 90–107 the
        /// third, 108–117 the fourth. A zero total returns Convicted.
        /// </summary>
        private CaseOutcome WeightedPick(params (CaseOutcome Outcome, int Weight)[] table) {
            var total = 0;
            foreach (var item in table) total += Math.Max(0, item.Weight);
            if (total <= 0) return CaseOutcome.Convicted;
            var roll = _rng.Next(total);
            var sum = 0;
            foreach (var item in table) {
                sum += Math.Max(0, item.Weight);
                if (roll < sum) return item.Outcome;
            }
            return table[0].Outcome;
        }

        /// <summary>
        /// Citation cases map Convicted to responsible and NotGuilty to not responsible. Every
        /// other citation outcome gets the combined no-contest/dismissed text. Arrest outcomes not
        /// listed read "Pending".
        /// </summary>
        private static string BuildPlea(CourtCase c) {
            if (c.CitationId.HasValue) {
                if (c.Outcome == CaseOutcome.Convicted) return "Responsible";
                if (c.Outcome == CaseOutcome.NotGuilty) return "Not responsible";
                return "No contest / dismissed";
            }
            if (c.Outcome == CaseOutcome.GuiltyPlea) return "Guilty plea entered";
            if (c.Outcome == CaseOutcome.Convicted) return "Not guilty plea, verdict entered";
            if (c.Outcome == CaseOutcome.Acquitted) return "Not guilty plea sustained";
            if (c.Outcome == CaseOutcome.Dismissed) return "Motion to dismiss granted";
            return "Pending";
        }

        /// <summary>
        /// Costs are passed in already rounded. A $200 line gives "Fine $230 incl. $30 costs", and
        /// the correction and appearance flags are appended.
        /// </summary>
        private static string BuildCitationSentence(CitationLine line, CaseOutcome outcome, decimal costs) {
            if (outcome != CaseOutcome.Convicted) return "No fine assessed";
            var result = string.Format("Fine ${0:0} incl. ${1:0} costs", line.Fine + costs, costs);
            if (line.Correctable) result += "; proof-of-correction eligible";
            if (line.AppearanceRequired) result += "; mandatory appearance tracked";
            return result;
        }

        private static string CitationEvidenceSummary(CitationLine line) {
            var parts = "Officer testimony / citation record";
            if (!string.IsNullOrWhiteSpace(line?.EnforcementType)) parts += " / " + line.EnforcementType;
            if (line?.Correctable == true) parts += " / correction status";
            return parts;
        }

        /// <summary>
        /// The seed joins charge code, outcome and fine, so the variant is keyed to those values.
        /// Outcomes other than Convicted and NotGuilty get dismissal wording.
        /// </summary>
        private static string CitationChargeNote(CitationLine line, CaseOutcome outcome) {
            var tail = line?.Correctable == true ? " Correction eligibility remains noted for fine handling." : string.Empty;
            if (line?.AppearanceRequired == true) tail += " Appearance was required for the hearing.";
            var seed = $"{line?.ChargeCode}:{outcome}:{line?.Fine}";
            if (outcome == CaseOutcome.Convicted) return CourtLanguage.PickVariant(seed, "The citation line was sustained and the listed fine was entered.", "The court accepted this line and assessed the applicable fine.", "Responsibility was found on this citation line.") + tail;
            if (outcome == CaseOutcome.NotGuilty) return CourtLanguage.PickVariant(seed, "The defendant was found not responsible on this line.", "The court entered a not-responsible finding for this line.", "This citation line did not result in a responsible finding.") + tail;
            return CourtLanguage.PickVariant(seed, "This line was dismissed before judgment.", "The court closed this citation line without a fine.", "This citation line was not sustained.") + tail;
        }

        /// <summary>
        /// Acquitted and any unlisted outcome share the not-guilty wording. The evidence sentence
        /// and any filed enhancement details follow the outcome sentence.
        /// </summary>
        private static string ArrestChargeNote(ArrestCharge charge, CaseOutcome outcome, int evidenceScore, string factorSummary) {
            var seed = $"{charge?.ChargeCode}:{outcome}:{evidenceScore}:{ChargeMetadata.DetailSummary(charge)}";
            string result;
            if (outcome == CaseOutcome.Convicted) result = CourtLanguage.PickVariant(seed, "The court entered a guilty finding on this count.", "This count was sustained after hearing.", "The filed count was proven to the court.");
            else if (outcome == CaseOutcome.GuiltyPlea) result = CourtLanguage.PickVariant(seed, "This count resolved by negotiated plea.", "The defendant entered a plea on this count.", "The count closed under the plea agreement.");
            else if (outcome == CaseOutcome.Dismissed) result = CourtLanguage.PickVariant(seed, "This count was dismissed after review of the record.", "The court closed this count without a conviction.", "This filed count did not proceed to sentence.");
            else result = CourtLanguage.PickVariant(seed, "The court entered a not-guilty finding on this count.", "The defendant was acquitted on this count.", "This count was heard and resolved in favor of the defendant.");
            var evidence = EvidenceNote(charge, evidenceScore, factorSummary);
            var detail = ChargeMetadata.DetailSummary(charge);
            if (!string.IsNullOrWhiteSpace(detail)) evidence += " Filed details: " + detail + ".";
            return result + " " + evidence;
        }

        /// <summary>
        /// Checked in order: any positive evidence score; then keywords in the factor summary; then
        /// whether the charge type usually calls for separate evidence.
        /// </summary>
        private static string EvidenceNote(ArrestCharge charge, int evidenceScore, string factorSummary) {
            if (evidenceScore > 0) return CourtLanguage.PickVariant(string.Format("{0}:evidence:{1}", charge?.ChargeCode, evidenceScore), "Supporting evidence was available for this count.", "The record included supporting evidence tied to this count.", "Filed evidence supported this count.");
            if (!string.IsNullOrWhiteSpace(factorSummary)) {
                if (factorSummary.IndexOf("officer-observed", StringComparison.OrdinalIgnoreCase) >= 0) return "Reviewed on the report and officer observation.";
                if (factorSummary.IndexOf("report-supported", StringComparison.OrdinalIgnoreCase) >= 0) return "Reviewed on the filed report narrative.";
                if (factorSummary.IndexOf("lacks support", StringComparison.OrdinalIgnoreCase) >= 0) return "The record showed limited support beyond the filing.";
            }
            if (!CourtLanguage.EvidenceLikelyExpected(charge)) return "Reviewed on the filed report and officer testimony.";
            return "No separate supporting evidence was submitted for this count.";
        }

        /// <summary>
        /// Adds an entry unless one with the same title and detail already exists, so repair passes
        /// can call this again without duplicates. A different detail under the same title adds a
        /// second entry.
        /// </summary>
        private static void AddTimeline(CourtCase c, DateTime at, string title, string detail) {
            if (c.Timeline == null) c.Timeline = new List<CourtTimelineEntry>();
            if (c.Timeline.Any(t => t.Title == title && t.Detail == detail)) return;
            // Game-clock offsets carry over to wall time. An entry 18 minutes after FiledAt is
            // stamped 18 minutes after FiledAtWall. With no wall filing time, AtWall stays null.
            DateTime? wall = c.FiledAtWall == null ? (DateTime?)null : c.FiledAtWall.Value + (at - c.FiledAt);
            c.Timeline.Add(new CourtTimelineEntry { At = at, AtWall = wall, Title = title, Detail = detail });
            // Re-sorts by time after each insert and replaces the list, keeping the timeline in
            // chronological order even when entries are added out of order.
            c.Timeline = c.Timeline.OrderBy(t => t.At).ToList();
        }

        private static string SafeSubject(CourtCase c) =>
            !string.IsNullOrWhiteSpace(c.SubjectFullName) ? c.SubjectFullName : "Unknown";

        private static string CaseCaption(CourtCase c) => "State v. " + SafeSubject(c);

        /// <summary>
        /// Rewrites details that begin with "People v. " to the "State v. " caption and leaves the
        /// rest of the text intact.
        /// </summary>
        private static bool NormalizeCaseCaption(CourtCase c) {
            if (c?.Timeline == null) return false;
            var changed = false;
            foreach (var entry in c.Timeline) {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Detail)) continue;
                if (!entry.Detail.StartsWith("People v. ", StringComparison.Ordinal)) continue;
                entry.Detail = "State v. " + entry.Detail.Substring("People v. ".Length);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Any detail containing "opened in pdComp" is replaced wholesale with the current filing
        /// line for this case.
        /// </summary>
        private static bool NormalizeTimelineLanguage(CourtCase c) {
            if (c?.Timeline == null) return false;
            var changed = false;
            foreach (var entry in c.Timeline) {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Detail)) continue;
                if (entry.Detail.IndexOf("opened in pdComp", StringComparison.OrdinalIgnoreCase) < 0) continue;
                entry.Detail = CaseCaption(c) + " case file opened.";
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Shows the caption, outcome and sentence in a game notification. The ~b~, ~w~ and ~s~
        /// tokens set text colours, and ~n~ starts a new line.
        /// </summary>
        private static void Notify(CourtCase c) {
            string result = string.Format("{0} - {1}", CaseCaption(c), c.Outcome);
            if (!string.IsNullOrEmpty(c.Sentence)) result += "~n~~s~" + c.Sentence;
            Game.DisplayNotification("~b~Court:~w~ " + result);
        }
    }
}
