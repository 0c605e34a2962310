/*
 * Models a citation: the subject, officer, plate and location, plus one line per infraction. Each
 * line carries its fine, points and enforcement flags.
 */
using System;
using System.Collections.Generic;

namespace pdComp.Data.Models
{
    /// <summary>
    /// A single infraction issued during a traffic stop or street encounter.
    /// </summary>
    public class Citation
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// IssuedAt is stamped with UTC time at construction, while IssuedAtWall stays null until
        /// assigned.
        /// </summary>
        public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
        public DateTime? IssuedAtWall { get; set; }
        public string OfficerName { get; set; }
        public string SubjectFullName { get; set; }
        public string SubjectDob { get; set; }

        public string LicensePlate { get; set; }
        public string Location { get; set; }
        public List<CitationLine> Lines { get; set; } = new List<CitationLine>();
        public string Notes { get; set; }
    }

    public class CitationLine
    {
        public string ChargeCode { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The fine is held as a decimal, so totals over several lines add up exactly without
        /// binary rounding.
        /// </summary>
        public decimal Fine { get; set; }
        public string Category { get; set; }
        public string Statute { get; set; }
        public int Points { get; set; }
        public bool Correctable { get; set; }
        public string EnforcementType { get; set; }
        public bool AppearanceRequired { get; set; }
        public string Notes { get; set; }
    }
}
