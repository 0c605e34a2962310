/*
 * Translates factor labels and case details into player-facing court prose without exposing the
 * numeric scoring. FactorTopics groups the comma-separated label summary into plain topics,
 * ConsiderationSentence wraps them with JoinNatural, and PickVariant chooses wording from a seed
 * without randomness. EvidenceLikelyExpected and HasUsefulNarrative are the tests
 * CourtFactorEngine uses to pick its no-linked-evidence factors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Data;
using pdComp.Data.Models;

namespace pdComp.Court
{
    /// <summary>
    /// Converts internal simulation reasoning into ordinary-speaking officer courtroom language.
    /// Numeric modifiers continue to drive outcomes; this class prevents score mechanics from
    /// leaking into player-facing case updates and generated court summaries.
    /// </summary>
    internal static class CourtLanguage
    {
        /// <summary>
        /// Returns true for blank text, or for text containing any listed phrase ignoring case,
        /// marking stored wording that should be regenerated.
        /// </summary>
        public static bool NeedsFriendlyRefresh(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }
            return ContainsAny(
                text,
                "Factors:",
                "Factors considered",
                "evidence score",
                "pdComp history",
                "pdComp records",
                "Court considered:",
                "No linked court-ready evidence",
                "Citation sustained by the court",
                "Defendant found not responsible on this line",
                "Citation line dismissed",
                "Relevant evidence supported the filing",
                "Resolved by plea",
                "Charge sustained",
                "Charge dismissed",
                "Defendant acquitted on this count");
        }

        public static string ConsiderationSentence(string factorSummary)
        {
            var topics = FactorTopics(factorSummary);
            if (topics.Count == 0)
            {
                return "The court reviewed the filed record before entering the disposition.";
            }
            return "The review took into account " + JoinNatural(topics) + " before disposition.";
        }

        /// <summary>
        /// Each label maps to the first topic whose keywords it contains, so branch order settles
        /// overlaps. For example, "evidence-dependent count lacks support" becomes proof rather
        /// than counts. Labels matching nothing are dropped. For example, "prior arrest history,
        /// verified evidence, multi-count filing" yields prior record, proof and counts, in that
        /// order.
        /// </summary>
        public static List<string> FactorTopics(string factorSummary)
        {
            var values = new List<string>();
            if (string.IsNullOrWhiteSpace(factorSummary))
            {
                return values;
            }
            foreach (var raw in factorSummary.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var value = raw.Trim().ToLowerInvariant();
                if (value.Length == 0)
                {
                    continue;
                }
                if (ContainsAny(value, "judge", "prosecutor", "defense", "counsel", "represented", "public defender", "appointed"))
                {
                    AddUnique(values, "courtroom assignment and counsel posture");
                }
                else if (ContainsAny(value, "repeat", "prior", "history"))
                {
                    AddUnique(values, "prior record history");
                }
                else if (ContainsAny(value, "evidence", "lab", "report-supported", "officer-observed"))
                {
                    AddUnique(values, "available proof in the record");
                }
                else if (ContainsAny(value, "multi", "count", "filing", "serious"))
                {
                    AddUnique(values, "the number and seriousness of filed counts");
                }
                else if (ContainsAny(value, "correction", "correctable", "proof-of-correction"))
                {
                    AddUnique(values, "correction eligibility");
                }
                else if (ContainsAny(value, "appearance"))
                {
                    AddUnique(values, "appearance requirements");
                }
            }
            return values;
        }

        /// <summary>Deterministic variant selector so generated prose can differ between cases without Random during logging.</summary>
        public static string PickVariant(string seed, params string[] variants)
        {
            if (variants == null || variants.Length == 0)
            {
                return string.Empty;
            }
            // Starts at 17, multiplies by 31 and adds each character, letting overflow wrap. It
            // then masks the sign bit and takes the remainder by the variant count. For seed "ab":
            // 17×31+97=624, then 624×31+98=19442, and 19442 % 3 = 2 picks the third of three
            // variants. A null seed hashes like an empty one, giving 17 % count.
            unchecked
            {
                var hash = 17;
                var text = seed ?? string.Empty;
                for (var i = 0; i < text.Length; i++)
                {
                    hash = (hash * 31) + text[i];
                }
                var index = (hash & int.MaxValue) % variants.Length;
                return variants[index];
            }
        }

        /// <summary>
        /// One item is returned as is, two are joined with " and ", and three or more get commas
        /// with ", and " before the last.
        /// </summary>
        public static string JoinNatural(IReadOnlyList<string> items)
        {
            if (items == null || items.Count == 0)
            {
                return string.Empty;
            }
            if (items.Count == 1)
            {
                return items[0];
            }
            if (items.Count == 2)
            {
                return items[0] + " and " + items[1];
            }
            return string.Join(", ", items.Take(items.Count - 1)) + ", and " + items[items.Count - 1];
        }

        /// <summary>
        /// Identifies count types where physical, chemical, digital, or trace evidence normally
        /// belongs in the court record.
        /// </summary>
        public static bool EvidenceLikelyExpected(ArrestCharge charge)
        {
            if (charge == null)
            {
                return false;
            }

            // Null fields concatenate as empty text. The keyword test runs over all fields at once
            // as case-insensitive substrings, so a term can match inside a longer word.
            var value = charge.Category + " " + charge.Description + " " + charge.ChargeCode + " "
                + charge.Statute + " " + ChargeMetadata.DetailSummary(charge) + " "
                + ChargeMetadata.EnhancementCodes(charge);

            // Tier 4 or higher counts as evidence-expected whatever the wording.
            if (ChargeMetadata.EffectiveTier(charge) >= 4)
            {
                return true;
            }

            return ContainsAny(
                value,
                "controlled substance", "drug", "narcotic", "meth", "cocaine", "fentanyl", "heroin",
                "weapon", "firearm", "gun", "knife", "ammunition", "explosive", "stolen", "theft", "burglary",
                "robbery", "fraud", "forgery", "identity", "embezzlement", "arson", "vandalism", "property damage",
                "computer", "access card", "check", "domestic", "corporal injury", "strangulation", "sexual", "lewd",
                "child abuse", "homicide", "murder", "manslaughter", "great bodily injury");
        }

        /// <summary>A narrative is useful when it states the offense facts beyond a bare title.</summary>
        public static bool HasUsefulNarrative(ArrestReport arrest)
        {
            // The trimmed narrative must be at least 40 characters long; null or whitespace fails.
            return !string.IsNullOrWhiteSpace(arrest?.Narrative) && arrest.Narrative.Trim().Length >= 40;
        }

        private static void AddUnique(List<string> values, string value)
        {
            if (!values.Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase)))
            {
                values.Add(value);
            }
        }

        /// <summary>
        /// Blank text never matches, and terms match as case-insensitive substrings.
        /// </summary>
        private static bool ContainsAny(string text, params string[] terms)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            return terms.Any(t => text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
