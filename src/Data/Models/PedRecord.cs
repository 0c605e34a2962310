/*
 * Holds a person lookup record: identity, license and permit statuses, warrant and supervision
 * flags, and counters of stops and citations.
 */
using System;

namespace pdComp.Data.Models
{
    public class PedRecord
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string Gender { get; set; }
        public string Address { get; set; }

        /// <summary>
        /// Has no initializer, so it takes the enum's default value, while the permits below start
        /// explicitly at DocumentStatus.None.
        /// </summary>
        public DocumentStatus LicenseStatus { get; set; }
        public DateTime? LicenseExpiry { get; set; }
        public DocumentStatus WeaponPermitStatus { get; set; } = DocumentStatus.None;
        public DocumentStatus HuntingPermitStatus { get; set; } = DocumentStatus.None;
        public DocumentStatus FishingPermitStatus { get; set; } = DocumentStatus.None;

        public bool IsWanted { get; set; }
        public string WarrantReason { get; set; }
        public bool IsOnParole { get; set; }
        public bool IsOnProbation { get; set; }
        public int TimesStopped { get; set; }
        public int CitationCount { get; set; }
        public string AdvisoryText { get; set; }

        /// <summary>
        /// Joins with a space and trims, so a missing first name gives just the last name, and two
        /// null names give an empty string.
        /// </summary>
        public string FullName => $"{FirstName} {LastName}".Trim();
    }
}
