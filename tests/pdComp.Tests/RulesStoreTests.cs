/*
 * Checks that the record store saves citations, arrest reports, general reports and warnings to
 * JSON files, and that a new store reads them back. Each test works inside a GameFolder scope, and
 * a second RecordStore stands in for a reload. The first test covers which records open court
 * cases, how subject lookups match names, and that clearing cases keeps the records. The second
 * test checks that one corrupt file loads empty, is logged, and is replaced by the next save.
 */
using System.IO;
using System.Linq;
using pdComp.Court;
using pdComp.Data.Models;
using pdComp.Storage;
using Xunit;

namespace pdComp.Tests
{
    /// <summary>The record store's files: what a save writes, what a reload finds, and a corrupt file.</summary>
    public class RulesStoreTests
    {
        /// <summary>
        /// Builds the path of one JSON file in the store directory under the folder's data
        /// directory, so the test can damage or inspect a file directly.
        /// </summary>
        private static string StoreFile(GameFolder folder, string name) => Path.Combine(folder.DataDir, "store", name);

        [Fact]
        public void RecordsAndTheCasesTheyOpenSurviveAReloadAndClearingCasesKeepsTheRecords()
        {
            using (var folder = new GameFolder())
            {
                // Called with null before any store exists, yet the cases checked after the reload
                // still have a judge and a defense counsel.
                CourtPersonnelDatabase.Use(null);
                var store = new RecordStore();
                var citation = new Citation { SubjectFullName = "Ann Lee", Lines = { new CitationLine { ChargeCode = "VC.22350", Fine = 238 } } };
                var arrest = new ArrestReport { SubjectFullName = "ann lee", Charges = { new ArrestCharge { ChargeCode = "PC.459" } } };
                var report = new GeneralReport { SubjectFullName = "Ann Lee", Narrative = "First draft" };
                store.Add(citation);
                store.Add(arrest);
                store.Add(report);
                // These names differ only in case, and the subject lookups below still match them.
                store.Add(new PedWarning { SubjectFullName = "ANN LEE", Reason = "Jaywalking" });
                store.UpdateReport(new GeneralReport { Id = report.Id, SubjectFullName = "Ann Lee", Narrative = "Final" });
                // This report has no existing Id, so the update stores nothing; after the reload
                // only the one report is left.
                store.UpdateReport(new GeneralReport { Narrative = "Not stored" });

                // A fresh store reads what the first one saved, so every assertion below checks
                // persisted data.
                var reloaded = new RecordStore();

                Assert.Equal(citation.Id, reloaded.Citations.Single().Id);
                Assert.Equal(238m, reloaded.Citations[0].Lines[0].Fine);
                // Only the citation and the arrest open cases, in the order they were added: the
                // first case points at the citation and the second at the arrest.
                Assert.Equal(new[] { citation.Id, (System.Guid?)null }, reloaded.Cases.Select(c => c.CitationId));
                Assert.Equal(new[] { (System.Guid?)null, arrest.Id }, reloaded.Cases.Select(c => c.ArrestReportId));
                Assert.All(reloaded.Cases, c => Assert.False(string.IsNullOrEmpty(c.JudgeName) || string.IsNullOrEmpty(c.DefenseCounsel)));
                Assert.Equal("Final", reloaded.Reports.Single().Narrative);
                Assert.Single(reloaded.CitationsForSubject("ANN LEE"));
                Assert.Single(reloaded.WarningsForSubject("ann lee"));

                // Clearing returns the number of cases removed, two here, and a fresh load still
                // finds the citation and the arrest.
                Assert.Equal(2, reloaded.ClearCourtCases());
                var cleared = new RecordStore();
                Assert.Empty(cleared.Cases);
                Assert.Single(cleared.Citations);
                Assert.Single(cleared.Arrests);
            }
        }

        [Fact]
        public void ACorruptFileLoadsEmptyWithoutHarmingTheOthersAndTheNextSaveReplacesIt()
        {
            using (var folder = new GameFolder())
            {
                var store = new RecordStore();
                store.Add(new GeneralReport { Narrative = "Kept" });
                // Truncated JSON overwrites only the citations file, after the report has already
                // been saved.
                File.WriteAllText(StoreFile(folder, "citations.json"), "[ { \"Id\": ");
                // The host is reset so that its log holds only messages from the coming load.
                Rage.Host.Reset();

                var reloaded = new RecordStore();

                Assert.Empty(reloaded.Citations);
                Assert.Equal("Kept", reloaded.Reports.Single().Narrative);
                Assert.Contains(Rage.Host.Log, l => l.Contains("Failed to load") && l.Contains("citations.json"));

                // This save rewrites the corrupt citations file, and the check below finds no
                // temporary file left beside it.
                reloaded.Add(new Citation { SubjectFullName = "Bo Lee" });

                Assert.Equal("Bo Lee", new RecordStore().Citations.Single().SubjectFullName);
                Assert.False(File.Exists(StoreFile(folder, "citations.json.tmp")));
            }
        }
    }
}
