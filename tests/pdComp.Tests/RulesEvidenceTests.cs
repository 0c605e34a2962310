/*
 * Checks the evidence rules by example: EvidenceRelevance scores an item against one charge and
 * counts it relevant from 50 up, works out which of an arrest's charges an item is linked to by
 * code, and EvidenceRegistry merges repeat finds. Each test builds its own models, so no state
 * passes between tests.
 */
using System.Collections.Generic;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Tracking;
using Xunit;

namespace pdComp.Tests
{
    /// <summary>How strongly seized evidence supports a charge, and which charges it is linked to.</summary>
    public class RulesEvidenceTests
    {
        /// <summary>
        /// Each row pairs one item with one charge and gives the exact score. Relevance is not
        /// listed separately but derived from the score, so the 52 row must be relevant and the 38
        /// row must not.
        /// </summary>
        [Theory]
        [InlineData(EvidenceKind.Drug, "Baggie", "Health and Safety", "Possession of a controlled substance", 82)]    // kind floor
        [InlineData(EvidenceKind.Firearm, "Pistol", "Public Peace", "Disturbing the peace", 0)]                      // kind without a related charge
        [InlineData(EvidenceKind.General, "Broken window glass", "Property", "Vandalism of window glass", 52)]       // two shared words
        [InlineData(EvidenceKind.General, "Window latch", "Property", "Vandalism of window glass", 38)]              // one shared word: below 50
        [InlineData(EvidenceKind.Document, "Threatening letter", "Crimes Against Persons", "Criminal threats", 78)]  // threat note, any kind
        [InlineData(EvidenceKind.General, "Spare keys", "Property", "Grand theft auto", 66)]                       // vehicle item for a theft
        public void EvidenceScoresByKindWordsAndDescription(EvidenceKind kind, string description, string category, string chargeDescription, int expected)
        {
            var evidence = new EvidenceItem { Kind = kind, Description = description };
            // The item carries no linked code, so the score here can only come from kind, category
            // and wording.
            var charge = new ArrestCharge { Category = category, Description = chargeDescription, ChargeCode = "PC.1" };

            Assert.Equal(expected, EvidenceRelevance.Score(evidence, charge));
            // IsRelevant has to agree with the score reaching 50, which ties the two methods
            // together.
            Assert.Equal(expected >= 50, EvidenceRelevance.IsRelevant(evidence, charge));
        }

        [Fact]
        public void OnlyLinkedChargesCountInTheArrestsOrderWithCodesMergedIgnoringCase()
        {
            var burglary = new ArrestCharge { ChargeCode = "PC.459", Description = "Burglary", Category = "Property" };
            var assault = new ArrestCharge { ChargeCode = "PC.245", Description = "Assault with a deadly weapon", Category = "Persons" };
            var robbery = new ArrestCharge { ChargeCode = "PC.211", Description = "Robbery", Category = "Persons" };
            // The null in Charges must be skipped without throwing, and robbery is on the arrest
            // but no code on the knife names it.
            var arrest = new ArrestReport { Charges = new List<ArrestCharge> { burglary, null, assault, robbery } };
            // The single code is padded and lower case and repeats PC.245 from the list, and the
            // blank list entry has to be dropped.
            var knife = new EvidenceItem
            {
                Kind = EvidenceKind.Weapon,
                Description = "Pocket knife",
                LinkedChargeCode = " pc.245 ",
                LinkedChargeCodes = new List<string> { "PC.459", "PC.245", " " },
            };

            // Results follow the arrest's charge order (burglary before assault), not the item's
            // code order, and the repeated PC.245 yields assault once.
            Assert.Equal(new[] { burglary, assault }, EvidenceRelevance.FindLinkedCharges(arrest, knife));
            Assert.Equal(new[] { "PC.459", "PC.245" }, EvidenceRelevance.LinkedChargeCodesIn(arrest.Charges, knife));
            // The display keeps the first spelling of each code: the trimmed single code pc.245
            // leads, then PC.459, and the list's PC.245 is folded into pc.245 ignoring case.
            Assert.Equal("pc.245, PC.459", EvidenceRelevance.LinkedChargeDisplay(knife));
            Assert.True(EvidenceRelevance.HasLinkedChargeIn(arrest, knife));
            // Only the linked burglary and assault are scored, and 76 is the higher of the two.
            Assert.Equal(76, EvidenceRelevance.BestLinkedScore(arrest, knife));

            // With no codes at all nothing is linked, the display falls back to "unlinked" and the
            // best score is 0.
            var loose = new EvidenceItem { Kind = EvidenceKind.Weapon, Description = "Pocket knife" };
            Assert.Empty(EvidenceRelevance.FindLinkedCharges(arrest, loose));
            Assert.Equal("unlinked", EvidenceRelevance.LinkedChargeDisplay(loose));
            Assert.Equal(0, EvidenceRelevance.BestLinkedScore(arrest, loose));
        }

        [Fact]
        public void VehicleEvidenceKeepsItsSuspectWhenTheSameFindComesBackWithoutOne()
        {
            var evidence = new EvidenceRegistry();
            evidence.AddOrUpdate(new EvidenceItem { SubjectFullName = "Max Bolt", Description = "Crowbar", Source = "Stop The Ped search", FoundOn = "Vehicle AB 12" });
            // This find matches the first on description, source and place but names no suspect,
            // so the registry must keep a single item that still carries Max Bolt.
            evidence.AddOrUpdate(new EvidenceItem { Description = "Crowbar", Source = "Stop The Ped search", FoundOn = "Vehicle AB 12" });

            Assert.Equal("Max Bolt", Assert.Single(evidence.ForSubject("Max Bolt")).SubjectFullName);
        }
    }
}
