/*
 * Tracks an evidence item: whether it is bagged and analysed, and which charge codes it is linked
 * to. Links live in two places, the single LinkedChargeCode and the LinkedChargeCodes list. Every
 * read helper merges the two, with the single code first, trimming entries, dropping blanks and
 * removing duplicates without regard to case. The mutators keep the single code filled with the
 * first link.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace pdComp.Data.Models
{
    public class EvidenceItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public DateTime DiscoveredAt { get; set; } = DateTime.UtcNow;
        public DateTime? BaggedAt { get; set; }
        public string SubjectFullName { get; set; }

        public string Description { get; set; }
        public EvidenceKind Kind { get; set; }
        /// <summary>
        /// Starts at Moderate unless set.
        /// </summary>
        public EvidenceStrength Strength { get; set; } = EvidenceStrength.Moderate;

        public bool RequiresAnalysis { get; set; }
        public bool HasBeenAnalyzed { get; set; }

        public string Source { get; set; }
        public string FoundOn { get; set; }
        public string LinkedChargeCode { get; set; }
        public List<string> LinkedChargeCodes { get; set; } = new List<string>();

        public bool IsBagged => BaggedAt.HasValue;
        /// <summary>
        /// True only when bagged and analysis is either not required or already done. For example,
        /// a bagged item with RequiresAnalysis true and HasBeenAnalyzed false is not ready.
        /// </summary>
        public bool IsReadyForCourt => IsBagged && (!RequiresAnalysis || HasBeenAnalyzed);

        /// <summary>
        /// Builds a new list on each call, so changing the result does not change the item. For
        /// example, LinkedChargeCode "PC1" and a list of " pc1 " and "VC2" give ["PC1", "VC2"].
        /// </summary>
        public List<string> GetLinkedChargeCodes()
        {
            var codes = new List<string>();
            AddUnique(codes, LinkedChargeCode);
            if (LinkedChargeCodes != null)
            {
                foreach (var code in LinkedChargeCodes)
                {
                    AddUnique(codes, code);
                }
            }
            return codes;
        }

        public bool HasLinkedCharges()
        {
            return GetLinkedChargeCodes().Count > 0;
        }

        /// <summary>
        /// A null or blank code returns false. Otherwise the trimmed code is compared against both
        /// storage places, ignoring case.
        /// </summary>
        public bool IsLinkedTo(string chargeCode)
        {
            string normalized = Clean(chargeCode);
            if (normalized == null)
            {
                return false;
            }

            return GetLinkedChargeCodes().Any(c => string.Equals(c, normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Appends the trimmed code only if neither field already holds it, and makes it the single
        /// code when that is blank, so the first code added becomes primary. A code already held
        /// only in LinkedChargeCode is not copied into the list.
        /// </summary>
        public void AddLinkedCharge(string chargeCode)
        {
            string normalized = Clean(chargeCode);
            if (normalized == null)
            {
                return;
            }

            if (LinkedChargeCodes == null)
            {
                LinkedChargeCodes = new List<string>();
            }

            if (!IsLinkedTo(normalized))
            {
                LinkedChargeCodes.Add(normalized);
            }

            if (string.IsNullOrWhiteSpace(LinkedChargeCode))
            {
                LinkedChargeCode = normalized;
            }
        }

        /// <summary>
        /// Replaces both fields. The first distinct code becomes LinkedChargeCode, and null or
        /// all-blank input leaves an empty list and a null single code.
        /// </summary>
        public void SetLinkedCharges(IEnumerable<string> chargeCodes)
        {
            var normalized = new List<string>();
            if (chargeCodes != null)
            {
                foreach (var code in chargeCodes)
                {
                    AddUnique(normalized, code);
                }
            }

            LinkedChargeCodes = normalized;
            LinkedChargeCode = normalized.FirstOrDefault();
        }

        public void ClearLinkedCharges()
        {
            LinkedChargeCode = null;
            // Empties the existing list in place instead of replacing it.
            LinkedChargeCodes?.Clear();
        }

        /// <summary>
        /// A maxCodes below 1 is treated as 1, and the count of hidden codes is appended. For
        /// example, five codes with the default of 3 give "A, B, C +2".
        /// </summary>
        public string LinkedChargeDisplay(int maxCodes = 3)
        {
            var codes = GetLinkedChargeCodes();
            if (codes.Count == 0)
            {
                return string.Empty;
            }

            int shown = Math.Max(1, maxCodes);
            string display = string.Join(", ", codes.Take(shown));
            if (codes.Count > shown)
            {
                display += $" +{codes.Count - shown}";
            }
            return display;
        }

        private static void AddUnique(List<string> codes, string chargeCode)
        {
            string normalized = Clean(chargeCode);
            if (normalized == null)
            {
                return;
            }

            if (!codes.Any(c => string.Equals(c, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                codes.Add(normalized);
            }
        }

        /// <summary>
        /// Blank input becomes null, which AddUnique and the other callers treat as "skip".
        /// </summary>
        private static string Clean(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
