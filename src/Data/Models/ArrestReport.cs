/*
 * Data models for an arrest: a report holds the subject, officer, location, narrative, charges and
 * evidence. Each charge carries its classification and felony flags, plus two pairs of lists: the
 * modifiers and enhancements on offer, and the ones actually selected. A modifier keeps its
 * severity, tier and felony flags nullable, so each can be left unset, while the charge holds
 * plain values. An enhancement carries a tier delta, court weight and sentence months.
 */
using System;
using System.Collections.Generic;

namespace pdComp.Data.Models
{
    public class ArrestReport
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Set to the UTC time when the object is constructed. The nullable ArrestedAtWall below
        /// has no initializer and stays null until assigned.
        /// </summary>
        public DateTime ArrestedAt { get; set; } = DateTime.UtcNow;
        public DateTime? ArrestedAtWall { get; set; }
        public string OfficerName { get; set; }
        public string SubjectFullName { get; set; }
        public string SubjectDob { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so a new report can take charges and evidence
        /// without a null check. Assigning null through the setter is still possible.
        /// </summary>
        public List<ArrestCharge> Charges { get; set; } = new List<ArrestCharge>();
        public List<EvidenceItem> Evidence { get; set; } = new List<EvidenceItem>();
        public string Narrative { get; set; }
    }

    public class ArrestCharge
    {
        public string ChargeCode { get; set; }
        public string Description { get; set; }
        public ChargeSeverity Severity { get; set; }
        public string Category { get; set; }
        public int Tier { get; set; }
        public string LegalClass { get; set; }
        public string Statute { get; set; }
        public string Notes { get; set; }
        public string CourtNotes { get; set; }
        public bool Wobbler { get; set; }
        public bool SeriousFelony { get; set; }
        public bool ViolentFelony { get; set; }
        /// <summary>
        /// Modifiers and Enhancements are kept apart from SelectedModifiers and
        /// SelectedEnhancements. Filling one list leaves the other unchanged.
        /// </summary>
        public List<ChargeModifier> Modifiers { get; set; } = new List<ChargeModifier>();
        public List<ChargeEnhancement> Enhancements { get; set; } = new List<ChargeEnhancement>();
        public List<ChargeModifier> SelectedModifiers { get; set; } = new List<ChargeModifier>();
        public List<ChargeEnhancement> SelectedEnhancements { get; set; } = new List<ChargeEnhancement>();
    }

    public class ChargeModifier
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Group { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Nullable, unlike ArrestCharge.Severity, so a modifier can leave severity, tier and the
        /// flags below unset.
        /// </summary>
        public ChargeSeverity? Severity { get; set; }
        public int? Tier { get; set; }
        public string LegalClass { get; set; }
        public string Statute { get; set; }
        public string Notes { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        public bool? Wobbler { get; set; }
        public bool? SeriousFelony { get; set; }
        public bool? ViolentFelony { get; set; }
        public int CourtWeight { get; set; }
    }

    public class ChargeEnhancement
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public string Statute { get; set; }
        public string Notes { get; set; }
        public int TierDelta { get; set; }
        /// <summary>
        /// Defaults to true, so an enhancement counts as a true enhancement unless this is set to
        /// false.
        /// </summary>
        public bool TrueEnhancement { get; set; } = true;
        public int CourtWeight { get; set; }
        public int SentenceMonths { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
    }
}
