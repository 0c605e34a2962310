/*
 * Scores how well an evidence item fits an arrest charge on a 0–100 scale. It starts from word
 * overlap between the evidence description and the charge's combined text, then raises the score
 * to fixed floors when the evidence kind or description and the charge text share certain
 * keywords. IsRelevant treats 50 or more as a match. The other methods resolve explicit
 * evidence-to-charge links by charge code through the evidence item's own HasLinkedCharges and
 * IsLinkedTo, and BestLinkedScore scores only those linked charges. Keyword checks are
 * case-insensitive substring searches, so short terms such as "id" also hit inside longer words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Data.Models;

namespace pdComp.Data
{
    internal static class EvidenceRelevance
    {
        public static bool IsRelevant(EvidenceItem evidence, ArrestCharge charge)
        {
            // Overlap alone peaks at 58: one shared word gives 38 and fails, two give 52 and pass.
            // Every keyword floor below (62 to 84) passes on its own.
            return Score(evidence, charge) >= 50;
        }

        public static int Score(EvidenceItem evidence, ArrestCharge charge)
        {
            if (evidence == null || charge == null) return 0;

            // The fields are joined with spaces so the end of one field and the start of the next
            // cannot form a keyword match together; null fields concatenate as empty text.
            string haystack = charge.Category + " " + charge.Description + " " + charge.ChargeCode + " " + ChargeMetadata.DetailSummary(charge) + " " + ChargeMetadata.EnhancementCodes(charge);
            string evidenceText = evidence.Description ?? string.Empty;
            // The overlap result is the baseline; every later step uses Math.Max, so keyword rules
            // can only raise it, never lower it.
            int score = TokenOverlapScore(evidenceText, haystack);

            // Example: Drug evidence "baggie of white powder" against a "Possession of Controlled
            // Substance" charge shares no word, so overlap is 0, but "controlled substance" lifts
            // it to 82. Kinds with no case here keep the overlap score.
            switch (evidence.Kind)
            {
                case EvidenceKind.Drug:
                    if (HasAny(haystack, "health", "safety", "controlled substance", "marijuana", "cocaine", "methamphetamine", "fentanyl", "adderall", "pcp", "morphine", "heroin", "drug", "paraphernalia", "distribution", "intoxication", "under the influence", "open container", "sale"))
                        score = Math.Max(score, 82);
                    break;
                case EvidenceKind.Firearm:
                    if (HasAny(haystack, "weapon", "firearm", "gun", "ammunition", "shooting", "brandishing", "armed", "assault weapon", "stolen firearm", "drive-by", "robbery", "murder", "homicide", "assault", "terrorism"))
                        score = Math.Max(score, 84);
                    break;
                case EvidenceKind.Weapon:
                    if (HasAny(haystack, "weapon", "blade", "knife", "brandishing", "armed", "robbery", "assault", "battery", "murder", "homicide", "terrorism", "explosive", "bomb", "ied", "destructive device"))
                        score = Math.Max(score, 76);
                    break;
                case EvidenceKind.Tool:
                    if (HasAny(haystack, "burglary", "tools", "theft", "stolen", "vehicle", "tampering", "vandalism", "forgery", "fraud", "accessory"))
                        score = Math.Max(score, 68);
                    break;
                case EvidenceKind.Document:
                    if (HasAny(haystack, "identification", "identity", "id", "fraud", "forgery", "false information", "failure to identify", "fake", "paperwork", "license", "registration", "insurance", "citation"))
                        score = Math.Max(score, 68);
                    break;
                case EvidenceKind.Currency:
                    if (HasAny(haystack, "bribery", "sale", "distribution", "prostitution", "pandering", "robbery", "theft", "extortion", "fraud", "drug"))
                        score = Math.Max(score, 66);
                    break;
                case EvidenceKind.Observation:
                    if (HasAny(haystack, "resisting", "obstruction", "disturbing", "riot", "reckless", "failure", "public", "trespassing"))
                        score = Math.Max(score, 62);
                    break;
            }

            // These description-based rules run for every Kind, so a Document described as a
            // threatening note can still reach 78 against an assault charge.
            if (LooksLikeThreatEvidence(evidenceText) && LooksLikeThreatCharge(haystack))
                score = Math.Max(score, 78);
            if (LooksLikeIdentityEvidence(evidenceText) && HasAny(haystack, "identity", "identification", "fraud", "forgery", "fake"))
                score = Math.Max(score, 70);
            if (LooksLikeVehicleEvidence(evidenceText) && HasAny(haystack, "vehicle", "stolen", "theft", "tampering", "burglary"))
                score = Math.Max(score, 66);

            // Caps the result at 100; the values set above peak at 84.
            return Math.Min(100, score);
        }

        public static ArrestCharge FindLinkedCharge(ArrestReport arrest, EvidenceItem evidence)
        {
            // Returns the first linked charge in the arrest's own order, or null when none is
            // linked.
            return FindLinkedCharges(arrest, evidence).FirstOrDefault();
        }

        public static List<ArrestCharge> FindLinkedCharges(ArrestReport arrest, EvidenceItem evidence)
        {
            // Missing input yields an empty list rather than null, so callers can enumerate the
            // result directly.
            if (arrest == null || arrest.Charges == null || evidence == null || !evidence.HasLinkedCharges())
                return new List<ArrestCharge>();
            // Keeps the arrest's order and does not remove charges that repeat the same code.
            return arrest.Charges.Where(c => evidence.IsLinkedTo(c?.ChargeCode)).ToList();
        }

        public static string LinkedChargeDisplay(EvidenceItem evidence)
        {
            if (evidence == null || !evidence.HasLinkedCharges()) return "unlinked";
            // The count of 3 is passed to the evidence item's own formatter.
            return evidence.LinkedChargeDisplay(3);
        }

        /// <summary>Whether the given charge's code is among this evidence's linked charge codes.</summary>
        public static bool IsLinkedTo(EvidenceItem evidence, ArrestCharge charge)
        {
            if (evidence == null || charge == null) return false;
            return evidence.IsLinkedTo(charge.ChargeCode);
        }

        /// <summary>Best confidence score among charges this evidence is explicitly linked to.</summary>
        public static int BestLinkedScore(ArrestReport arrest, EvidenceItem evidence)
        {
            if (arrest == null || arrest.Charges == null || evidence == null) return 0;
            // Only explicitly linked charges are scored. DefaultIfEmpty supplies 0 when none are
            // linked, because Max on an empty sequence throws.
            return FindLinkedCharges(arrest, evidence)
                .Select(charge => Score(evidence, charge))
                .DefaultIfEmpty(0)
                .Max();
        }

        public static bool HasLinkedChargeIn(ArrestReport arrest, EvidenceItem evidence)
        {
            if (arrest == null || arrest.Charges == null || evidence == null || !evidence.HasLinkedCharges())
                return false;
            // Same test as FindLinkedCharges, but Any stops at the first match instead of building
            // a list.
            return arrest.Charges.Any(c => evidence.IsLinkedTo(c?.ChargeCode));
        }

        /// <summary>Unique non-empty charge codes linked on the evidence that appear in the given charge list.</summary>
        public static List<string> LinkedChargeCodesIn(IEnumerable<ArrestCharge> charges, EvidenceItem evidence)
        {
            if (charges == null || evidence == null) return new List<string>();
            // Codes are trimmed and deduplicated case-insensitively, keeping the first spelling:
            // "PC 1" and " pc 1 " yield one entry, "PC 1". Unlike FindLinkedCharges, it has no
            // HasLinkedCharges pre-check.
            return charges
                .Where(c => evidence.IsLinkedTo(c?.ChargeCode))
                .Select(c => c.ChargeCode?.Trim())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static string RelevanceLabel(EvidenceItem evidence)
        {
            // The labels follow the kind groups used in Score's switch.
            if (evidence == null) return "charge";
            switch (evidence.Kind)
            {
                case EvidenceKind.Drug: return "drug or intoxication charge";
                case EvidenceKind.Firearm: return "firearm or weapon-involved charge";
                case EvidenceKind.Weapon: return "weapon or violent charge";
                case EvidenceKind.Tool: return "burglary, theft, or tampering charge";
                case EvidenceKind.Document: return "ID, fraud, or paperwork charge";
                case EvidenceKind.Currency: return "theft, bribery, sale, or fraud charge";
                case EvidenceKind.Observation: return "conduct-related charge";
                default: return "matching charge";
            }
        }

        private static bool HasAny(string text, params string[] terms)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Blank text never matches. Any term found anywhere as a substring, ignoring case,
            // counts.
            return terms.Any(t => text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static int TokenOverlapScore(string evidenceText, string chargeText)
        {
            if (string.IsNullOrWhiteSpace(evidenceText) || string.IsNullOrWhiteSpace(chargeText)) return 0;
            // Filler words that say nothing about a charge are dropped so they cannot count as
            // overlap.
            var ignored = new[] { "the", "and", "for", "with", "from", "that", "this", "have", "been", "item", "evidence", "found", "bagged", "subject", "person", "people" };
            // Splitting on spaces and punctuation gives candidate words. Words under four
            // characters are dropped, and Distinct counts a repeated word only once.
            var words = evidenceText.Split(new[] { ' ', '-', '/', ',', '.', ';', ':', '(', ')', '[', ']', '\'', '"' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => t.Length >= 4 && !ignored.Contains(t, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            int hits = words.Count(t => chargeText.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hits <= 0) return 0;
            // 24 plus 14 per matched word, capped at 58: one hit gives 38, two give 52, and three
            // or more would give 66 but are capped.
            return Math.Min(58, 24 + hits * 14);
        }

        private static bool LooksLikeThreatEvidence(string text)
        {
            // Used with LooksLikeThreatCharge at the 78 floor; both sides must match.
            return HasAny(text, "threat", "threaten", "threatening", "letter", "note", "manifesto", "blackmail", "extortion", "kill", "harm", "stalk", "explosive", "bomb", "ied");
        }

        private static bool LooksLikeThreatCharge(string text)
        {
            return HasAny(text, "threat", "terror", "stalking", "harassment", "harass", "intimidation", "extortion", "blackmail", "assault", "battery", "murder", "homicide", "domestic");
        }

        private static bool LooksLikeIdentityEvidence(string text)
        {
            // Short terms such as "id" and "card" also match inside longer words.
            return HasAny(text, "id", "identity", "identification", "license", "passport", "card", "paperwork", "document");
        }

        private static bool LooksLikeVehicleEvidence(string text)
        {
            // "car" also matches inside longer words such as "card", and "vin" inside words that
            // contain it.
            return HasAny(text, "vehicle", "car", "plate", "vin", "keys", "lockpick", "slim jim", "tool", "cutter");
        }
    }
}
