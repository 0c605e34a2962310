/*
 * Invents a believable prior-history list for a person record and sorts it newest first. Citation,
 * no-citation stop and arrest entries come from a Random seeded by the record's own fields, so the
 * same record and catalogs give the same entries on each call; only the dates move as the current
 * day changes. Supplied warnings are copied in as they are. Build clamps the counts and runs the
 * four Add steps in a fixed order that shares one Random, then tallies arrests and warnings.
 * Wanted, parole, probation and advisory flags raise both how likely an arrest is and how severe
 * it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Data.Models;

namespace pdComp.Data
{
    /// <summary>
    /// Builds believable prior history from integration counts plus flags.
    /// Individual rows are deterministic generation.
    /// </summary>
    internal static class PedHistoryBuilder
    {
        /// <summary>
        /// Caps the stop entries that carry no citation; ReportedStops still holds the full,
        /// uncapped count.
        /// </summary>
        private const int MaxGeneratedStops = 10;
        /// <summary>
        /// Caps the citation entries; ReportedCitations still holds the full count.
        /// </summary>
        private const int MaxDisplayedCitations = 8;

        public static PriorPedHistory Build(PedRecord record, IReadOnlyList<CitationLine> citationCatalog, IReadOnlyList<ArrestCharge> chargeCatalog, IEnumerable<PedWarning> warnings = null)
        {
            var history = new PriorPedHistory();
            // A null record returns a fresh history with none of the counts below set.
            if (record == null) return history;

            int citationCount = Math.Max(0, record.CitationCount);
            // Stops are raised to at least the citation count, since each citation implies a stop.
            // For example, TimesStopped 2 and CitationCount 5 give 5 stops, all shown as
            // citations.
            int stopCount = Math.Max(Math.Max(0, record.TimesStopped), citationCount);
            history.ReportedStops = stopCount;
            history.ReportedCitations = citationCount;

            // Every Add step draws from this one Random, so reordering the calls or adding a draw
            // changes every later generated entry for the same record.
            var rng = new Random(SeedFor(record));
            var entries = new List<PriorHistoryEntry>();

            AddCitationEntries(entries, rng, citationCount, citationCatalog);
            AddStopEntries(entries, rng, stopCount, citationCount);
            AddArrestEntries(entries, rng, record, chargeCatalog);
            AddWarningEntries(entries, warnings);

            // Counted from the entries, not from ArrestTarget, because PickCharge can return null
            // and skip a planned arrest.
            history.GeneratedArrests = entries.Count(e => e.Kind == PriorHistoryKind.Arrest);
            history.ReportedWarnings = entries.Count(e => e.Kind == PriorHistoryKind.Warning);
            // The generators add entries in groups, so this sort is what interleaves them by date.
            history.Entries = entries.OrderByDescending(e => e.OccurredAt).ToList();
            return history;
        }

        /// <summary>
        /// Uses no Random draws, so warnings never disturb the generated entries. A null sequence
        /// adds nothing, null items are skipped, and a blank reason becomes "Warning issued".
        /// </summary>
        private static void AddWarningEntries(List<PriorHistoryEntry> entries, IEnumerable<PedWarning> warnings)
        {
            if (warnings == null) return;
            foreach (PedWarning w in warnings.Where(w => w != null))
            {
                entries.Add(new PriorHistoryEntry
                {
                    Kind = PriorHistoryKind.Warning,
                    OccurredAt = w.IssuedAt,
                    Title = "Warning",
                    Detail = string.IsNullOrWhiteSpace(w.Reason) ? "Warning issued" : w.Reason.Trim(),
                    IsGenerated = false
                });
            }
        }

        private static void AddCitationEntries(List<PriorHistoryEntry> entries, Random rng, int citationCount, IReadOnlyList<CitationLine> catalog)
        {
            // For example, 12 citations produce 8 entries.
            int displayCount = Math.Min(citationCount, MaxDisplayedCitations);
            for (int i = 0; i < displayCount; i++)
            {
                // Returns null for an empty or null catalog, which falls back to the generic
                // "Traffic citation" detail.
                CitationLine line = PickCitation(rng, catalog);
                entries.Add(new PriorHistoryEntry
                {
                    Kind = PriorHistoryKind.Citation,
                    OccurredAt = PriorDate(rng, i),
                    Title = "Citation",
                    Detail = line != null ? line.Description + " (" + line.ChargeCode + ")" : "Traffic citation",
                    Severity = ChargeSeverity.Infraction
                });
            }
        }

        private static void AddStopEntries(List<PriorHistoryEntry> entries, Random rng, int stopCount, int citationCount)
        {
            // Only stops beyond the citations get entries. For example, 7 stops and 3 citations
            // give 4 entries, at most 10.
            int noCitationStops = Math.Max(0, stopCount - citationCount);
            int displayStops = Math.Min(noCitationStops, MaxGeneratedStops);
            for (int i = 0; i < displayStops; i++)
            {
                entries.Add(new PriorHistoryEntry
                {
                    Kind = PriorHistoryKind.Stop,
                    OccurredAt = PriorDate(rng, i + citationCount),
                    Title = rng.NextDouble() < 0.72 ? "Traffic stop" : "Field interview",
                    Detail = rng.NextDouble() < 0.68 ? "Released with warning" : "Documentation checked; no citation issued"
                });
            }
        }

        private static void AddArrestEntries(List<PriorHistoryEntry> entries, Random rng, PedRecord record, IReadOnlyList<ArrestCharge> catalog)
        {
            int arrestCount = ArrestTarget(rng, record);
            for (int i = 0; i < arrestCount; i++)
            {
                ChargeSeverity severity = PickArrestSeverity(rng, record);
                ArrestCharge charge = PickCharge(rng, catalog, severity);
                // A skipped arrest has still used its Random draws.
                if (charge == null) continue;
                entries.Add(new PriorHistoryEntry
                {
                    Kind = PriorHistoryKind.Arrest,
                    OccurredAt = PriorDate(rng, i + 3),
                    Title = severity == ChargeSeverity.Felony ? "Prior felony arrest" : "Prior misdemeanor arrest",
                    Detail = charge.Description + " (" + charge.ChargeCode + ")",
                    Severity = severity
                });
            }
        }

        private static int ArrestTarget(Random rng, PedRecord record)
        {
            double chance = 0.02;
            if (record.IsWanted) chance += 0.58;
            if (record.IsOnParole) chance += 0.45;
            if (record.IsOnProbation) chance += 0.30;
            if (!string.IsNullOrWhiteSpace(record.AdvisoryText)) chance += 0.18;
            if (record.CitationCount >= 4) chance += 0.08;
            if (record.TimesStopped >= 6) chance += 0.06;

            // The combined chance is capped at 86%. For example, wanted plus parole gives 0.02 +
            // 0.58 + 0.45 = 1.05, which is capped at 0.86. A record with no flags has a 2% chance.
            int count = rng.NextDouble() < Math.Min(chance, 0.86) ? 1 : 0;

            // Repeat-risk records get an occasional second arrest.
            if (count == 1 && (record.IsWanted || record.IsOnParole) && rng.NextDouble() < 0.22) count++;
            return count;
        }

        private static ChargeSeverity PickArrestSeverity(Random rng, PedRecord record)
        {
            double felonyChance = 0.04;
            if (record.IsWanted) felonyChance += 0.24;
            if (record.IsOnParole) felonyChance += 0.22;
            if (record.IsOnProbation) felonyChance += 0.10;
            if (!string.IsNullOrWhiteSpace(record.AdvisoryText)) felonyChance += 0.08;
            // The felony chance is capped at 48%. For example, wanted plus parole gives 0.04 +
            // 0.24 + 0.22 = 0.50, which is capped at 0.48.
            return rng.NextDouble() < Math.Min(felonyChance, 0.48) ? ChargeSeverity.Felony : ChargeSeverity.Misdemeanor;
        }

        private static CitationLine PickCitation(Random rng, IReadOnlyList<CitationLine> catalog)
        {
            if (catalog == null || catalog.Count == 0) return null;
            var common = catalog.Where(c => c != null && IsCommonCitation(c)).ToList();
            // The 0.78 draw happens only when common lines exist, so the number of Random values
            // used here depends on the catalog.
            IReadOnlyList<CitationLine> pool = common.Count > 0 && rng.NextDouble() < 0.78 ? common : catalog;
            return pool[rng.Next(pool.Count)];
        }

        private static bool IsCommonCitation(CitationLine line)
        {
            // A null category counts as empty and matches nothing.
            string cat = line.Category ?? string.Empty;
            return Contains(cat, "Speed") || Contains(cat, "Documentation") || Contains(cat, "Equipment") || Contains(cat, "Parking") || Contains(cat, "Vehicular");
        }

        private static ArrestCharge PickCharge(Random rng, IReadOnlyList<ArrestCharge> catalog, ChargeSeverity severity)
        {
            if (catalog == null || catalog.Count == 0) return null;
            var matching = catalog.Where(c => c != null && c.Severity == severity).ToList();
            // Falls back from the requested severity to misdemeanors, then to any non-null charge.
            // It yields null only when no non-null charge exists.
            if (matching.Count == 0) matching = catalog.Where(c => c != null && c.Severity == ChargeSeverity.Misdemeanor).ToList();
            if (matching.Count == 0) matching = catalog.Where(c => c != null).ToList();
            if (matching.Count == 0) return null;

            var common = matching.Where(c => IsCommonCharge(c, severity)).ToList();
            // Common charges are chosen 72% of the time when any exist.
            IReadOnlyList<ArrestCharge> pool = common.Count > 0 && rng.NextDouble() < 0.72 ? common : matching;
            return pool[rng.Next(pool.Count)];
        }

        private static bool IsCommonCharge(ArrestCharge charge, ChargeSeverity severity)
        {
            string cat = charge.Category ?? string.Empty;
            string desc = charge.Description ?? string.Empty;
            // The felony and misdemeanor lists differ. Both match on the description as well as
            // the category.
            if (severity == ChargeSeverity.Felony)
            {
                return Contains(cat, "Property") || Contains(cat, "Weapons") || Contains(cat, "Health") ||
                       Contains(desc, "Grand Theft") || Contains(desc, "Burglary") || Contains(desc, "Possession");
            }

            return Contains(cat, "Public Peace") || Contains(cat, "Public Justice") || Contains(cat, "Health") || Contains(cat, "Vehicular") ||
                   Contains(desc, "Possession") || Contains(desc, "Resisting") || Contains(desc, "Trespass");
        }

        private static DateTime PriorDate(Random rng, int offset)
        {
            // Next's upper bound is exclusive. Offset 0 gives 21 to 1459 days ago; offset 3 adds 3
            // × (11 to 44), which is another 33 to 132 days.
            int daysAgo = rng.Next(21, 365 * 4) + (offset * rng.Next(11, 45));
            // Dates are anchored to today's UTC date, so the same seed gives different absolute
            // dates on different days.
            return DateTime.UtcNow.Date.AddDays(-daysAgo);
        }

        private static int SeedFor(PedRecord r)
        {
            // unchecked lets the repeated multiply-by-31 wrap on overflow instead of throwing.
            unchecked
            {
                int h = AddHash(17, r.FullName);
                // A missing date of birth hashes the same as an empty string.
                h = AddHash(h, r.DateOfBirth.HasValue ? r.DateOfBirth.Value.ToString("yyyyMMdd") : null);
                h = h * 31 + r.TimesStopped;
                h = h * 31 + r.CitationCount;
                // Each flag contributes 1 when true and 0 when false.
                h = h * 31 + r.IsWanted.GetHashCode();
                h = h * 31 + r.IsOnParole.GetHashCode();
                h = h * 31 + r.IsOnProbation.GetHashCode();
                // WarrantReason affects only the seed, not any of the chances.
                h = AddHash(h, r.WarrantReason);
                h = AddHash(h, r.AdvisoryText);
                return h;
            }
        }

        private static int AddHash(int hash, string value)
        {
            string v = value ?? string.Empty;
            unchecked
            {
                // Characters are upper-cased, so names that differ only in case give the same
                // history.
                for (int i = 0; i < v.Length; i++) hash = hash * 31 + char.ToUpperInvariant(v[i]);
                return hash;
            }
        }

        private static bool Contains(string value, string part)
        {
            // A null or empty value never matches, and matching ignores case using ordinal
            // comparison.
            return !string.IsNullOrEmpty(value) && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
