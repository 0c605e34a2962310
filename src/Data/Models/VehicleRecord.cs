/*
 * Holds a vehicle lookup record: identifiers and colours, the owner, registration and insurance
 * status, stolen and BOLO flags, and the details of an ALPR hit.
 */
using System;

namespace pdComp.Data.Models
{
    public class VehicleRecord
    {
        public string LicensePlate { get; set; }
        public string Vin { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Color { get; set; }
        public string SecondaryColor { get; set; }

        /// <summary>
        /// The owner is a full PedRecord rather than a name.
        /// </summary>
        public PedRecord Owner { get; set; }
        public string OwnerType { get; set; }

        public DocumentStatus RegistrationStatus { get; set; }
        public DateTime? RegistrationExpiry { get; set; }
        public DocumentStatus InsuranceStatus { get; set; }
        public DateTime? InsuranceExpiry { get; set; }

        public bool IsStolen { get; set; }
        public bool HasActiveBolos { get; set; }
        public string BoloSummary { get; set; }
        public bool IsCalloutInterfaceAlpr { get; set; }
        public bool IsPdCompAlprHit { get; set; }
        public string AlprHitLabel { get; set; }
        public string AlprHitDetail { get; set; }
        public DateTime? AlprHitAtUtc { get; set; }

        /// <summary>
        /// Returns "None" unless IsPdCompAlprHit is set. Otherwise it uses the trimmed label, or
        /// "ALPR HIT" when the label is blank, and appends ": " plus the detail when there is one.
        /// For example, a blank label with detail " stolen " gives "ALPR HIT: stolen".
        /// </summary>
        public string AlprHitSummary
        {
            get
            {
                if (!IsPdCompAlprHit) { return "None"; }
                string label = string.IsNullOrWhiteSpace(AlprHitLabel) ? "ALPR HIT" : AlprHitLabel.Trim();
                return string.IsNullOrWhiteSpace(AlprHitDetail) ? label : label + ": " + AlprHitDetail.Trim();
            }
        }
    }
}
