/*
 * Writes catalog files into a throwaway GameFolder and checks what CatalogLoader builds from them:
 * citation lines, charges with their modifiers and enhancements, and the court personnel roster.
 * Each test writes its JSON before it loads. Incomplete rows are repaired or dropped. Files that
 * are truncated, hold the wrong list or are missing give empty results. Loading court personnel
 * replaces the static CourtPersonnelDatabase roster instead of returning a list, so that test
 * restores the roster in a finally block for the tests that follow.
 */
using System.Linq;
using pdComp.Court;
using pdComp.Data.Models;
using pdComp.Storage;
using Xunit;

namespace pdComp.Tests
{
    /// <summary>The catalog files as the plug-in reads them: shapes, repairs and broken files.</summary>
    public class RulesCatalogTests
    {
        /// <summary>
        /// Seven raw entries become five lines. The null entry and the row holding only a fine are
        /// dropped, and each row with a code, a statute or a description is kept.
        /// </summary>
        [Fact]
        public void CitationRowsInAWrappedFileAreRepairedAndGetTheirDefaultEnforcement()
        {
            using (var folder = new GameFolder())
            {
                // The list sits under a Citations property inside an object, and the text carries
                // a // comment, so the loader has to accept both a wrapper and comments in JSON.
                folder.WriteData("citations.json", @"{
                    // hand-edited files may carry comments
                    ""Citations"": [
                        { ""Code"": "" VC.22350 "", ""Description"": ""Unsafe speed"", ""Fine"": 238, ""Category"": ""Speeding"", ""Points"": 1 },
                        null,
                        { ""Statute"": ""2024-01-05"", ""Category"": ""Parking"" },
                        { ""Description"": ""Broken taillight"", ""Correctable"": true, ""Category"": ""Public Order"" },
                        { ""Fine"": 50 },
                        { ""Code"": ""PC.640(b)"", ""Description"": ""Fare evasion"" },
                        { ""Code"": ""LMC.1"", ""Description"": ""Loud party"", ""Category"": ""Public Order"", ""AppearanceRequired"": false }
                    ]
                }");

                var lines = CatalogLoader.LoadCitations();

                // Codes are trimmed. A row with only a statute uses it as both code and
                // description. A row with only a description gets CUSTOM.CITE.004, whose number
                // matches its one-based position among the raw entries, counting the null one.
                Assert.Equal(new[] { "VC.22350", "2024-01-05", "CUSTOM.CITE.004", "PC.640(b)", "LMC.1" }, lines.Select(l => l.ChargeCode));
                Assert.Equal(new[] { "Unsafe speed", "2024-01-05", "Broken taillight", "Fare evasion", "Loud party" }, lines.Select(l => l.Description));
                // With no explicit enforcement type, each row gets the default: Speeding and a
                // missing category give Traffic, Parking gives Parking, the correctable row gives
                // Fix-It and Public Order gives Criminal Cite.
                Assert.Equal(new[] { "Traffic", "Parking", "Fix-It", "Traffic", "Criminal Cite" }, lines.Select(l => l.EnforcementType));
                // PC.640(b) needs an appearance because of its PC. prefix. LMC.1 keeps its
                // explicit false, although CitationMetadata would default a Criminal Cite to an
                // appearance.
                Assert.Equal(new[] { false, false, false, true, false }, lines.Select(l => l.AppearanceRequired));
                // A row without a category is filed under Other.
                Assert.Equal(new[] { "Speeding", "Parking", "Public Order", "Other", "Public Order" }, lines.Select(l => l.Category));
                Assert.Equal(238m, lines[0].Fine);
            }
        }

        /// <summary>Each broken form of a catalog file gives an empty list, never null and never an exception.</summary>
        [Theory]
        [InlineData("{ \"Charges\": [ { \"Code\": ")]   // truncated: the parse fails
        [InlineData("{ \"Citations\": [] , \"Other\": 1 }")] // parses, but holds no list of its kind
        [InlineData("null")]                            // a literal null document
        [InlineData(null)]                              // no file at all
        public void ABrokenCatalogFileGivesAnEmptyList(string text)
        {
            using (var folder = new GameFolder())
            {
                // A null InlineData stands for no file at all, so nothing is written.
                if (text != null)
                {
                    folder.WriteData("charges.json", text);
                    // The citation file gets the same text with Citations renamed to Charges. In
                    // the second case each file therefore holds only a list meant for the other
                    // file, and in the truncated case both files are cut off.
                    folder.WriteData("citations.json", text.Replace("Citations", "Charges"));
                }

                // Assert.Empty fails on null as well as on any element, so these lines check both
                // halves of the never-null promise.
                Assert.Empty(CatalogLoader.LoadCharges());
                Assert.Empty(CatalogLoader.LoadCitations());
            }
        }

        /// <summary>A charge's severity, tier and class when the row leaves them out or spells them loosely.</summary>
        [Theory]
        [InlineData(@"""Severity"": ""misd.""", ChargeSeverity.Misdemeanor, 2, "Misdemeanor", false)]
        [InlineData(@"""Severity"": ""FEL"", ""LegalClass"": ""misdemeanor""", ChargeSeverity.Felony, 3, "Misdemeanor", false)]
        [InlineData(@"""LegalClass"": ""a Wobbler offense""", ChargeSeverity.Felony, 3, "Wobbler", true)]
        [InlineData(@"""Tier"": 1", ChargeSeverity.Infraction, 1, "Infraction", false)]
        [InlineData(@"""Notes"": ""Felony when cited twice""", ChargeSeverity.Infraction, 1, "Infraction", false)]
        [InlineData(@"""Notes"": ""Attempted murder""", ChargeSeverity.Felony, 3, "Felony", false)]
        [InlineData(@"""Severity"": ""Felony"", ""Tier"": 9", ChargeSeverity.Felony, 5, "Felony", false)]
        public void AChargeSeverityIsParsedLooselyOrInferred(string fields, ChargeSeverity severity, int tier, string legalClass, bool wobbler)
        {
            using (var folder = new GameFolder())
            {
                // The file here is a bare array rather than a wrapping object, the other shape the
                // loader reads. Each row adds only the fields under test to a fixed code and
                // description.
                folder.WriteData("charges.json", "[ { \"Code\": \"X.1\", \"Description\": \"Row\", " + fields + " } ]");

                var charge = Assert.Single(CatalogLoader.LoadCharges());

                // Severity falls back on the tier and on inferred text. 'misd.' reads as
                // Misdemeanor, a lone tier 1 gives Infraction and a wobbler class gives Felony. A
                // note naming attempted murder gives Felony, while one saying 'Felony when cited
                // twice' leaves Infraction.
                Assert.Equal(severity, charge.Severity);
                // A missing tier follows severity (1, 2 and 3 for infraction, misdemeanor and
                // felony in these rows), and an explicit 9 is held to 5.
                Assert.Equal(tier, charge.Tier);
                // LegalClass is kept apart from severity: FEL with a misdemeanor class stays
                // Felony in severity and Misdemeanor in class. Loose text such as 'a Wobbler
                // offense' is normalised to Wobbler and also sets the flag.
                Assert.Equal(legalClass, charge.LegalClass);
                Assert.Equal(wobbler, charge.Wobbler);
            }
        }

        /// <summary>
        /// Modifier and enhancement rows without an Id get a prefixed, zero-padded number taken
        /// from their one-based position in the raw list. The null enhancement still counts, so the
        /// second one becomes enhancement_002. Empty objects and nulls are dropped.
        /// </summary>
        [Fact]
        public void ModifiersAndEnhancementsGetFallbackIdsAndLabelsAndEmptyRowsAreDropped()
        {
            using (var folder = new GameFolder())
            {
                folder.WriteData("charges.json", @"{ ""Charges"": [ {
                    ""Code"": ""PC.459"", ""Description"": ""Burglary"", ""Severity"": ""Misdemeanor"", ""Notes"": ""Entry with intent"",
                    ""Modifiers"": [
                        { ""Label"": ""With priors"", ""Severity"": ""nonsense"", ""Tier"": 4 },
                        { },
                        { ""Id"": ""m3"", ""Description"": ""Residential"", ""LegalClass"": ""wobbler"" }
                    ],
                    ""Enhancements"": [
                        null,
                        { ""Code"": ""PC.12022"", ""SentenceMonths"": 12 },
                        { ""Id"": ""e3"", ""Label"": ""Gang"", ""TrueEnhancement"": false }
                    ]
                } ] }");

                var charge = Assert.Single(CatalogLoader.LoadCharges());

                // With no category given, the charge is filed under its severity's plural,
                // Misdemeanors, and Notes become CourtNotes.
                Assert.Equal("Misdemeanors", charge.Category);
                Assert.Equal("Entry with intent", charge.CourtNotes);
                Assert.Equal(new[] { "modifier_001", "m3" }, charge.Modifiers.Select(m => m.Id));
                // A missing label falls back to the description for modifiers and to the code for
                // enhancements.
                Assert.Equal(new[] { "With priors", "Residential" }, charge.Modifiers.Select(m => m.Label));
                // An unreadable modifier severity stays null instead of taking a default, while
                // its tier of 4 is kept as given.
                Assert.Null(charge.Modifiers[0].Severity);
                Assert.Equal(4, charge.Modifiers[0].Tier);
                Assert.Equal("Wobbler", charge.Modifiers[1].LegalClass);
                Assert.Equal(new[] { "enhancement_002", "e3" }, charge.Enhancements.Select(e => e.Id));
                Assert.Equal(new[] { "PC.12022", "Gang" }, charge.Enhancements.Select(e => e.Label));
                // TrueEnhancement is true unless the row sets it.
                Assert.Equal(new[] { true, false }, charge.Enhancements.Select(e => e.TrueEnhancement));
                Assert.Equal(12, charge.Enhancements[0].SentenceMonths);
            }
        }

        /// <summary>
        /// Judge rows are trimmed, and blank names are skipped. Of names that match without regard
        /// to case, only the first row is kept. Biases are held within plus or minus 10, and the
        /// sentence multiplier within 0.75 to 1.35, with 0 read as 1.0.
        /// </summary>
        [Fact]
        public void CourtPersonnelRowsAreTrimmedDeduplicatedAndClampedAndABrokenFileRestoresTheDefaults()
        {
            using (var folder = new GameFolder())
            {
                // CourtPersonnelDatabase is static, so the finally block puts the roster back
                // through Use(null) even when an assertion fails.
                try
                {
                    folder.WriteData("court_personnel.json", @"{ ""Judges"": [
                        { ""Name"": ""Judge Smith "", ""ConvictionBias"": -15, ""PleaBias"": 12, ""SentenceMultiplier"": 2 },
                        { ""Name"": ""judge smith"", ""Style"": ""Second"" },
                        { ""Name"": ""  "" },
                        { ""Name"": ""Hon. Low"", ""SentenceMultiplier"": 0.5, ""Style"": "" Strict "" },
                        { ""Name"": ""Hon. Unset"", ""SentenceMultiplier"": 0 }
                    ] }");

                    CatalogLoader.LoadCourtPersonnel();

                    var judges = CourtPersonnelDatabase.Judges;
                    // 'judge smith' matches the first name once it is trimmed and compared without
                    // regard to case, so its Style of Second is never applied.
                    Assert.Equal(new[] { "Judge Smith", "Hon. Low", "Hon. Unset" }, judges.Select(j => j.Name));
                    Assert.Equal(-10, judges[0].ConvictionBias);
                    Assert.Equal(10, judges[0].PleaBias);
                    // 2 clamps down to 1.35, 0.5 is raised to 0.75, and 0 is taken as unset and
                    // becomes 1.0.
                    Assert.Equal(new[] { 1.35, 0.75, 1.0 }, judges.Select(j => j.SentenceMultiplier));
                    // A missing style becomes Balanced, and ' Strict ' is trimmed.
                    Assert.Equal(new[] { "Balanced", "Strict", "Balanced" }, judges.Select(j => j.Style));
                    Assert.Equal("No special tendency.", judges[0].Tendency);

                    // A truncated second file makes the roster fall back to
                    // CourtPersonnelDatabase.Default instead of keeping the judges loaded above.
                    folder.WriteData("court_personnel.json", "{ \"Judges\": [ ");
                    CatalogLoader.LoadCourtPersonnel();

                    Assert.Equal(CourtPersonnelDatabase.Default.Judges.Select(j => j.Name), CourtPersonnelDatabase.Judges.Select(j => j.Name));
                }
                finally
                {
                    CourtPersonnelDatabase.Use(null);
                }
            }
        }
    }
}
