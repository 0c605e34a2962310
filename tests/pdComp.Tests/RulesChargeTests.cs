/*
 * Exercises the static rules in ChargeMetadata and CitationMetadata on objects built in memory,
 * with no files involved. Arrest charges are cloned with chosen modifiers and enhancements, then
 * graded into an effective tier, a court weight, a severity and display strings. Citation lines
 * get default enforcement types, appearance rules, fine labels, weights, tiers and severity
 * labels. The theories pin each rule row by row, so a changed threshold shows up as a single
 * failing row.
 */
using System.Collections.Generic;
using System.Linq;
using pdComp.Data;
using pdComp.Data.Models;
using Xunit;

namespace pdComp.Tests
{
    /// <summary>How arrest charges and citation lines are graded, weighed and labelled.</summary>
    public class RulesChargeTests
    {
        /// <summary>
        /// Selected ids match without regard to case, and repeats collapse. The ids m1, M2 and m2
        /// therefore select M1 and M2 once each, and M3 is left out.
        /// </summary>
        [Fact]
        public void AChargeClonedForAReportKeepsOnlyTheSelectedDetailsAndAppliesThemByTier()
        {
            var source = new ArrestCharge
            {
                ChargeCode = "PC.488",
                Description = "Petty theft",
                Severity = ChargeSeverity.Infraction,
                Tier = 1,
                Modifiers = new List<ChargeModifier>
                {
                    new ChargeModifier { Id = "M1", Tier = 3, Code = "HIGH", CourtWeight = 2 },
                    new ChargeModifier { Id = "M2", Tier = 2, Code = "LOW", Description = "Low description", CourtWeight = -3 },
                    new ChargeModifier { Id = "M3", Tier = 5, Code = "UNSELECTED" },
                },
                Enhancements = new List<ChargeEnhancement>
                {
                    new ChargeEnhancement { Id = "E1", Code = "PC.12022", TierDelta = 1, CourtWeight = 3 },
                    new ChargeEnhancement { Id = "E2", Code = "pc.12022", TierDelta = -2 },
                },
            };

            var charge = ChargeMetadata.CloneForReport(source, new[] { "m1", "M2", "m2" }, new[] { "e1", "E2" });

            // M2 (tier 2) is applied before M1 (tier 3): M1's code wins, M2's description stays.
            Assert.Equal("HIGH", charge.ChargeCode);
            // M1 has no description, so applying it after M2 leaves M2's text in place.
            Assert.Equal("Low description", charge.Description);
            // Selected modifiers keep their source order even though they are applied by tier.
            Assert.Equal(new[] { "M1", "M2" }, charge.SelectedModifiers.Select(m => m.Id));
            Assert.False(ChargeMetadata.HasSelectableDetails(charge));
            // Tier 3 from M1, +1 from E1 (once), E2's negative delta ignored; severity follows the tier.
            // Weight: 6 for tier 4, M1's 2, M2's negative weight ignored, E1's 3.
            Assert.Equal(4, ChargeMetadata.EffectiveTier(charge));
            Assert.Equal(11, ChargeMetadata.CourtWeight(charge));
            Assert.Equal(ChargeSeverity.Felony, charge.Severity);
            // Enhancement codes are appended after ' + '. E2's pc.12022 matches E1's code without
            // regard to case, so it is not listed twice.
            Assert.Equal("HIGH + PC.12022", ChargeMetadata.DisplayCode(charge));
            // The charge line is the display code, then three spaces, then the description.
            Assert.Equal("HIGH + PC.12022   Low description", ChargeMetadata.DisplayChargeLine(charge));
        }

        /// <summary>
        /// These rows give the base weight for each effective tier: 2 for tier 2, 4 for tier 3, 6
        /// for tier 4 and 8 for tier 5. Flags and enhancement weights add to it. For the serious
        /// row, floor 4 gives 6, plus 3, plus the enhancement's 2, which makes 11.
        /// </summary>
        [Theory]
        [InlineData(2, ChargeSeverity.Misdemeanor, false, false, true, 0, 0, 5, 13)]   // violent: floor 5, +5
        [InlineData(2, ChargeSeverity.Misdemeanor, false, true, false, 0, 2, 4, 11)]   // serious: floor 4, +3, enhancement weight
        [InlineData(0, ChargeSeverity.Misdemeanor, true, false, false, 0, 0, 2, 3)]    // unset tier from severity, wobbler +1
        [InlineData(4, ChargeSeverity.Felony, false, false, false, 3, 0, 5, 8)]        // enhancement deltas clamp at 5
        [InlineData(3, ChargeSeverity.Felony, false, false, false, -2, 0, 3, 4)]       // a negative delta never lowers
        public void EffectiveTierAndCourtWeightFollowFloorsDeltasAndFlags(
            int tier, ChargeSeverity severity, bool wobbler, bool serious, bool violent, int delta, int enhancementWeight,
            int expectedTier, int expectedWeight)
        {
            // SelectedEnhancements is filled directly, so the rules apply without cloning. The
            // single enhancement carries each row's delta and weight.
            var charge = new ArrestCharge
            {
                ChargeCode = "X",
                Tier = tier,
                Severity = severity,
                Wobbler = wobbler,
                SeriousFelony = serious,
                ViolentFelony = violent,
                SelectedEnhancements = new List<ChargeEnhancement> { new ChargeEnhancement { Id = "e", TierDelta = delta, CourtWeight = enhancementWeight } },
            };

            Assert.Equal(expectedTier, ChargeMetadata.EffectiveTier(charge));
            Assert.Equal(expectedWeight, ChargeMetadata.CourtWeight(charge));
        }

        /// <summary>
        /// Every row passes wobbler as false, so the last row shows that wobbler class text alone
        /// yields Wobbler. Class text is matched inside longer strings such as 'Misdemeanor
        /// (county)'.
        /// </summary>
        [Theory]
        [InlineData(2, "Felony", null, false, "Misdemeanor")]             // a positive tier overrides the severity
        [InlineData(0, "Infraction", "Felony", false, "Infraction")]      // no tier: the severity text first
        [InlineData(0, "bogus", "Misdemeanor (county)", false, "Misdemeanor")] // then the class text
        [InlineData(0, null, null, false, "Felony")]                      // then Felony
        [InlineData(5, "Felony", "felony wobbler", false, "Wobbler")]     // a wobbler class wins over all
        public void PublicClassLabelResolvesInItsStatedOrder(int tier, string severity, string legalClass, bool wobbler, string expected)
        {
            Assert.Equal(expected, ChargeMetadata.PublicClassLabel(tier, severity, legalClass, wobbler));
        }

        /// <summary>
        /// Correctability wins over category, so DUI yields Fix-It. Otherwise the category is
        /// matched by the words it contains: Street Parking gives Parking, while null or an
        /// unmatched category such as Speeding gives Traffic.
        /// </summary>
        [Theory]
        [InlineData("DUI", true, "Fix-It")]
        [InlineData(null, false, "Traffic")]
        [InlineData("Street Parking", false, "Parking")]
        [InlineData("Municipal Code", false, "Municipal")]
        [InlineData("Fish and Game", false, "Fish and Game")]
        [InlineData("Public Order", false, "Criminal Cite")]
        [InlineData("Speeding", false, "Traffic")]
        public void ACitationsDefaultEnforcementTypeComesFromCorrectabilityThenCategory(string category, bool correctable, string expected)
        {
            Assert.Equal(expected, CitationMetadata.DefaultEnforcementType(category, correctable));
        }

        /// <summary>
        /// An appearance follows from a Criminal Cite type, from a DUI category whatever the type,
        /// or from a PC. code prefix matched without regard to case. PC415 lacks the dot and does
        /// not match.
        /// </summary>
        [Theory]
        [InlineData("VC.1", null, "Criminal Cite", true)]
        [InlineData("VC.1", "DUI", "Traffic", true)]
        [InlineData("pc.415", "Other", "Traffic", true)]
        [InlineData("PC415", "Other", "Traffic", false)]
        [InlineData("VC.22350", "Speeding", null, false)]
        public void ACourtAppearanceIsRequiredForCriminalTypesCategoriesAndCodePrefixes(string code, string category, string type, bool expected)
        {
            Assert.Equal(expected, CitationMetadata.DefaultAppearanceRequired(code, category, type));
        }

        /// <summary>
        /// The label joins the fine, the points (pt for 1, pts otherwise, left out at 0), fix when
        /// correctable, court when an appearance is required, and a short tag for Criminal Cite or
        /// Parking. Tier is 2 in exactly the rows that require an appearance. Severity follows the
        /// enforcement type instead: only Criminal Cite gives Misdemeanor Cite, so the Traffic row
        /// at tier 2 is still an Infraction.
        /// </summary>
        [Theory]
        [InlineData(238, 1, false, false, "Traffic", "$238 / 1pt", 1, 1, "Infraction")]
        [InlineData(100, 3, false, true, "Criminal Cite", "$100 / 3pts / court / cite", 6, 2, "Misdemeanor Cite")]
        [InlineData(25, 0, true, false, "Fix-It", "$25 / fix", 0, 1, "Infraction")]
        [InlineData(50, 2, true, false, "Parking", "$50 / 2pts / fix / park", 1, 1, "Infraction")]
        [InlineData(80, 0, false, true, "Traffic", "$80 / court", 2, 2, "Infraction")]
        public void ACitationLineIsLabelledWeighedAndTiered(
            int fine, int points, bool correctable, bool appearance, string type,
            string label, int weight, int tier, string severity)
        {
            // Fine is set from an int, which converts implicitly to the model's decimal.
            var line = new CitationLine { Fine = fine, Points = points, Correctable = correctable, AppearanceRequired = appearance, EnforcementType = type };

            Assert.Equal(label, CitationMetadata.FineLabel(line));
            Assert.Equal(weight, CitationMetadata.CourtWeight(line));
            Assert.Equal(tier, CitationMetadata.Tier(line));
            Assert.Equal(severity, CitationMetadata.SeverityLabel(line));
        }
    }
}
