/*
 * Derives defaults and display values for citation lines: an enforcement type from category and
 * correctability, whether a court appearance is needed, a compact fine label, and a tier of 1 or 2
 * with a capped court weight. All keyword tests are case-insensitive substring or prefix matches.
 * An enforcement type containing "Criminal" is what marks a line as criminal for SeverityLabel,
 * Tier and CourtWeight.
 */
using System;
using System.Collections.Generic;
using pdComp.Data.Models;

namespace pdComp.Data
{
    internal static class CitationMetadata
    {
        /// <summary>
        /// Correctable lines are always "Fix-It" whatever the category. Otherwise the first keyword
        /// match decides, checked in the order shown, and a blank or unmatched category falls back
        /// to "Traffic".
        /// </summary>
        public static string DefaultEnforcementType(string category, bool correctable)
        {
            if (correctable)
                return "Fix-It";

            if (string.IsNullOrWhiteSpace(category))
                return "Traffic";

            string value = category.Trim();
            if (Contains(value, "Parking")) return "Parking";
            if (Contains(value, "Municipal")) return "Municipal";
            if (Contains(value, "Fish and Game")) return "Fish and Game";
            if (Contains(value, "Public Order") || Contains(value, "Reckless") || Contains(value, "DUI")) return "Criminal Cite";
            return "Traffic";
        }

        /// <summary>
        /// True for a criminal enforcement type, a reckless or DUI category, or a code with one of
        /// the listed prefixes; null inputs are read as empty strings.
        /// </summary>
        public static bool DefaultAppearanceRequired(string code, string category, string enforcementType)
        {
            string type = enforcementType ?? string.Empty;
            string externalCode = code ?? string.Empty;
            string externalCategory = category ?? string.Empty;

            if (Contains(type, "Criminal")) return true;
            if (Contains(externalCategory, "Reckless") || Contains(externalCategory, "DUI")) return true;
            return Starts(externalCode, "PC.") || Starts(externalCode, "BPC.25658") || Starts(externalCode, "VC.20002");
        }

        /// <summary>
        /// Builds a slash-separated summary with the fine shown without decimals. A line with fine
        /// 150, 2 points, appearance required and type "Criminal Cite" gives "$150 / 2pts / court /
        /// cite". A null line gives "$0".
        /// </summary>
        public static string FineLabel(CitationLine line, bool includeType = true)
        {
            if (line == null) return "$0";

            var parts = new List<string> { string.Format("${0:0}", line.Fine) };
            if (line.Points > 0) parts.Add(line.Points == 1 ? "1pt" : string.Format("{0}pts", line.Points));
            if (line.Correctable) parts.Add("fix");
            if (line.AppearanceRequired) parts.Add("court");

            string type = ShortEnforcementType(line.EnforcementType);
            if (includeType && !string.IsNullOrWhiteSpace(type))
            {
                // A correctable line already shows "fix", so a Fix-It type is not added a second
                // time.
                if (!line.Correctable || !string.Equals(type, "fix", StringComparison.OrdinalIgnoreCase))
                    parts.Add(type);
            }

            return string.Join(" / ", parts);
        }

        /// <summary>
        /// Returns the enforcement type trimmed as stored. It falls back to "Fix-It" for
        /// correctable lines and to "Traffic Infraction" otherwise, including for a null line.
        /// </summary>
        public static string LegalClassLabel(CitationLine line)
        {
            if (!string.IsNullOrWhiteSpace(line?.EnforcementType))
                return line.EnforcementType.Trim();
            if (line != null && line.Correctable) return "Fix-It";
            return "Traffic Infraction";
        }

        public static string SeverityLabel(CitationLine line)
        {
            if (!IsCriminalCitation(line))
                return "Infraction";
            return "Misdemeanor Cite";
        }

        /// <summary>
        /// Tier 1 for a null line or a plain infraction; tier 2 when an appearance is required or
        /// the line is criminal.
        /// </summary>
        public static int Tier(CitationLine line)
        {
            if (line == null || (!line.AppearanceRequired && !IsCriminalCitation(line)))
                return 1;
            return 2;
        }

        /// <summary>
        /// Points (negatives as 0), plus 2 each for appearance and criminal, minus 1 if
        /// correctable, capped at 6. Example: 3 points with appearance and criminal gives 7, capped
        /// to 6; 1 point on a correctable line gives 0.
        /// </summary>
        public static int CourtWeight(CitationLine line)
        {
            if (line == null) return 0;

            int weight = Math.Max(0, line.Points);
            if (line.AppearanceRequired) weight += 2;
            if (IsCriminalCitation(line)) weight += 2;
            if (line.Correctable) weight = Math.Max(0, weight - 1);
            return Math.Min(6, weight);
        }

        public static bool IsCriminalCitation(CitationLine line)
        {
            return line != null && Contains(line.EnforcementType ?? string.Empty, "Criminal");
        }

        /// <summary>
        /// Returns null for types with no short form, which FineLabel then leaves out; the first
        /// matching keyword wins.
        /// </summary>
        private static string ShortEnforcementType(string enforcementType)
        {
            if (string.IsNullOrWhiteSpace(enforcementType))
                return null;

            string value = enforcementType.Trim();
            if (Contains(value, "Criminal")) return "cite";
            if (Contains(value, "Municipal")) return "muni";
            if (Contains(value, "Parking")) return "park";
            if (Contains(value, "Fish")) return "f&g";
            if (Contains(value, "Fix")) return "fix";
            return null;
        }

        /// <summary>
        /// With a null value the lifted comparison null &gt;= 0 is false, so null never contains a
        /// token.
        /// </summary>
        private static bool Contains(string value, string token)
        {
            return value?.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool Starts(string value, string token)
        {
            return value?.StartsWith(token, StringComparison.OrdinalIgnoreCase) == true;
        }
    }
}
