/*
 * Checks two derived parts of a ped lookup: WarrantReasonResolver, which picks a wanted person's
 * warrant reason from a configured charge catalog, a stored reason or advisory text, and
 * PedHistoryBuilder, which turns record counts, citations and warnings into prior-history rows.
 * Both must give the same result for the same person however the name is cased or padded. The
 * resolver's catalog is static configuration, so the theory restores the default in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Config;
using pdComp.Data;
using pdComp.Data.Models;
using Xunit;

namespace pdComp.Tests
{
    /// <summary>What a ped lookup shows beyond the raw record: the warrant reason and the prior history.</summary>
    public class RulesPedTests
    {
        /// <summary>
        /// The list holds an infraction, a robbery repeated in different case and spacing, and a
        /// blank description. Only burglary and robbery may come out as catalog reasons, so the
        /// others must be filtered out or merged.
        /// </summary>
        private static readonly List<ArrestCharge> Charges = new List<ArrestCharge>
        {
            new ArrestCharge { ChargeCode = "PC.459", Description = "Burglary", Severity = ChargeSeverity.Misdemeanor },
            new ArrestCharge { ChargeCode = "VC.1", Description = "Speeding", Severity = ChargeSeverity.Infraction },
            new ArrestCharge { ChargeCode = "PC.211", Description = "Robbery", Severity = ChargeSeverity.Felony },
            new ArrestCharge { ChargeCode = "pc.211", Description = "robbery ", Severity = ChargeSeverity.Felony },
            new ArrestCharge { ChargeCode = "PC.1", Description = " ", Severity = ChargeSeverity.Felony },
        };

        /// <summary>
        /// Catalog reasons are written as the description followed by the code in parentheses.
        /// </summary>
        private static readonly string[] CatalogReasons = { "Burglary (PC.459)", "Robbery (PC.211)" };

        /// <summary>"catalog": a pick from the charge catalog; "fixed": a pick from the built-in list; else the exact text.</summary>
        [Theory]
        [InlineData(WarrantReasonSource.Catalog, "~r~Armed robbery~s~", null, "catalog")]
        [InlineData(WarrantReasonSource.CatalogFallback, "~r~Armed robbery~s~", null, "Armed robbery")]
        [InlineData(WarrantReasonSource.External, null, " ~y~Known gang member ", "Known gang member")]
        [InlineData(WarrantReasonSource.CatalogFallback, null, null, "catalog")]
        [InlineData(WarrantReasonSource.External, null, null, "fixed")]
        public void AWarrantReasonComesFromTheSourceInItsOrderAndStaysTheSameForAPerson(
            WarrantReasonSource source, string storedReason, string advisory, string expected)
        {
            try
            {
                // The rows show the order for each source. Catalog uses the catalog even over a
                // stored reason. CatalogFallback uses the stored reason and falls back to the
                // catalog. External uses advisory text with color tokens and outer spaces
                // stripped, and falls back to the fixed list.
                WarrantReasonResolver.ConfigureCatalog(Charges, source);
                var record = new PedRecord
                {
                    FirstName = "John", LastName = "Doe", DateOfBirth = new DateTime(1990, 4, 2),
                    IsWanted = true, WarrantReason = storedReason, AdvisoryText = advisory, CitationCount = 2, TimesStopped = 3,
                };

                var reason = WarrantReasonResolver.ForPedRecord(record);

                // A fixed pick may be any non-blank text outside the catalog reasons, so it is
                // checked by exclusion.
                if (expected == "catalog")
                    Assert.Contains(reason, CatalogReasons);
                else if (expected == "fixed")
                    Assert.False(string.IsNullOrWhiteSpace(reason) || CatalogReasons.Contains(reason), reason);
                else
                    Assert.Equal(expected, reason);

                // Recasing and padding the name must not change the pick, so any varying choice
                // has to depend on the person and not on how the name is written.
                record.FirstName = " JOHN";
                record.LastName = "DOE";
                Assert.Equal(reason, WarrantReasonResolver.ForPedRecord(record));
            }
            finally
            {
                // Setting the catalog back to null with the default source keeps this catalog out
                // of later tests.
                WarrantReasonResolver.ConfigureCatalog(null, WarrantReasonSource.CatalogFallback);
            }
        }

        /// <summary>
        /// It has no member the extractor looks for, so only its ToString can supply a reason.
        /// </summary>
        private sealed class Printable
        {
            public override string ToString() => "Wanted for questioning";
        }

        [Fact]
        public void AReasonIsExtractedFromKnownMembersThenRelevantNamesThenTextButNeverATypeName()
        {
            // The blank Reason is passed over for the next member, and a color token is stripped
            // from the member's text.
            Assert.Equal("Grand theft", WarrantReasonResolver.Extract(new { Reason = "  ", CrimeName = "Grand theft" }));
            Assert.Equal("Arson", WarrantReasonResolver.Extract(new { PrimaryOffenseText = "~r~Arson" }));
            Assert.Equal("Wanted for questioning", WarrantReasonResolver.Extract(new Printable()));
            // A plain object's ToString gives only a type name, which must yield null.
            Assert.Null(WarrantReasonResolver.Extract(new object()));
            // A record that is not wanted gets no reason, even though one is stored.
            Assert.Null(WarrantReasonResolver.ForPedRecord(new PedRecord { FirstName = "Ann", WarrantReason = "Theft" }));
        }

        [Theory]
        [InlineData(2, 5, 5, 5, 0)]     // stops are never fewer than citations
        [InlineData(20, 3, 20, 3, 10)]  // stops without a citation: at most 10 rows
        [InlineData(0, 12, 12, 8, 0)]   // at most 8 citation rows
        [InlineData(-4, -1, 0, 0, 0)]   // negative counts read as none
        public void PriorHistoryRowsFollowTheReportedCountsWithinTheirCaps(
            int stopped, int cited, int expectedStops, int citationRows, int stopRows)
        {
            // Stops are raised to at least the citation count, and negative counts become 0. Up to
            // 8 citation rows are made, plus up to 10 rows for stops beyond citations. For
            // example, 20 stops and 3 citations give 3 citation rows and min(17, 10) = 10 stop
            // rows.
            var record = new PedRecord { FirstName = "Ann", LastName = "Lee", TimesStopped = stopped, CitationCount = cited, IsWanted = true };
            var citations = new List<CitationLine> { new CitationLine { ChargeCode = "VC.22350", Description = "Unsafe speed", Category = "Speeding" } };

            // No charge catalog: no arrest row can be made, even for a wanted person.
            var history = PedHistoryBuilder.Build(record, citations, null);

            Assert.Equal(expectedStops, history.ReportedStops);
            // The reported citation count stays whole (12) even when the rows are capped at 8.
            Assert.Equal(Math.Max(0, cited), history.ReportedCitations);
            Assert.Equal(citationRows, history.Entries.Count(e => e.Kind == PriorHistoryKind.Citation));
            Assert.Equal(stopRows, history.Entries.Count(e => e.Kind == PriorHistoryKind.Stop));
            Assert.Equal(0, history.GeneratedArrests);
            // With only one citation line given, every citation row repeats it as description then
            // code.
            Assert.All(history.Entries.Where(e => e.Kind == PriorHistoryKind.Citation), e => Assert.Equal("Unsafe speed (VC.22350)", e.Detail));
        }

        [Fact]
        public void PriorHistoryRepeatsForThePersonWhateverTheCaseAndListsRealWarningsNewestFirst()
        {
            var citations = new List<CitationLine> { new CitationLine { ChargeCode = "VC.5200", Description = "Missing plate", Category = "Equipment" } };
            // The blank reason must show as "Warning issued", the null warning is skipped, and the
            // 5000-day-old warning is still listed, so two are reported.
            var warnings = new List<PedWarning>
            {
                new PedWarning { IssuedAt = DateTime.UtcNow.AddDays(-1), Reason = "  " },
                null,
                new PedWarning { IssuedAt = DateTime.UtcNow.AddDays(-5000), Reason = " Jaywalking " },
            };
            // Only the name casing differs between builds. Birth date, flags and counts stay
            // fixed, so generated rows depend on the person alone.
            Func<string, string, PriorPedHistory> build = (first, last) => PedHistoryBuilder.Build(new PedRecord
            {
                FirstName = first, LastName = last, DateOfBirth = new DateTime(1985, 1, 9), IsWanted = true, IsOnParole = true,
                WarrantReason = "Robbery", TimesStopped = 6, CitationCount = 4,
            }, citations, Charges, warnings);

            var first = build("Ann", "Lee");
            var again = build("ANN", "lee");

            // Rows are compared on kind, title, detail and round-trip timestamp, so even generated
            // dates must repeat exactly.
            Func<PriorHistoryEntry, string> row = e => e.Kind + "|" + e.Title + "|" + e.Detail + "|" + e.OccurredAt.ToString("o");
            Assert.Equal(first.Entries.Select(row), again.Entries.Select(row));
            // Entries come newest first, so the day-old warning leads ahead of every generated
            // row.
            Assert.Equal(first.Entries.OrderByDescending(e => e.OccurredAt).Select(row), first.Entries.Select(row));
            Assert.Equal(2, first.ReportedWarnings);
            Assert.Equal("Warning issued", first.Entries[0].Detail);
            Assert.Equal(new[] { "Warning issued", "Jaywalking" }, first.Entries.Where(e => e.Kind == PriorHistoryKind.Warning).Select(e => e.Detail));
        }
    }
}
