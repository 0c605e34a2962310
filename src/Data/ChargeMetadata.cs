/*
 * Derives tiers, severities, court weights and display labels for arrest charges, and builds
 * report copies of a charge with chosen modifiers and enhancements applied. Several entry points
 * call Normalize first, which changes the charge it is given: it fills a missing tier or legal
 * class and replaces null lists, so later reads need not guard them. CloneForReport copies the
 * base fields, keeps only the picked options, folds the modifiers into the copy and recomputes
 * severity through EffectiveTier. EffectiveTier is the tier rule that CourtWeight and the tier and
 * class labels build on, and its result is always within MinTier..MaxTier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Data.Models;

namespace pdComp.Data
{
    internal static class ChargeMetadata
    {
        /// <summary>
        /// Bounds of the tier scale; ClampTier forces tiers into this range, and DisplayTierLabel
        /// has one label for each value in it.
        /// </summary>
        public const int MinTier = 1;
        public const int MaxTier = 5;

        /// <summary>
        /// Fills in defaults in place and ignores a null charge. A second call changes nothing
        /// more, so callers can invoke it freely before reading a charge.
        /// </summary>
        public static void Normalize(ArrestCharge charge)
        {
            if (charge == null) return;

            // A tier of zero or below means unset and is derived from severity (Misdemeanor gives
            // 2). The clamp that follows pulls an out-of-range stored value such as 9 down to 5.
            if (charge.Tier <= 0)
            {
                charge.Tier = TierFromSeverity(charge.Severity);
            }

            charge.Tier = ClampTier(charge.Tier);

            // A blank legal class is derived from severity, with the wobbler flag taking
            // precedence, so a wobbler Misdemeanor becomes "Wobbler".
            if (string.IsNullOrWhiteSpace(charge.LegalClass))
            {
                charge.LegalClass = LegalClassFromSeverity(charge.Severity, charge.Wobbler);
            }

            // Empty lists replace nulls so later enumeration of the option lists cannot fail on a
            // null.
            if (charge.Modifiers == null) charge.Modifiers = new List<ChargeModifier>();
            if (charge.Enhancements == null) charge.Enhancements = new List<ChargeEnhancement>();
            if (charge.SelectedModifiers == null) charge.SelectedModifiers = new List<ChargeModifier>();
            if (charge.SelectedEnhancements == null) charge.SelectedEnhancements = new List<ChargeEnhancement>();
        }

        /// <summary>
        /// Returns a new charge for filing. Base fields are copied, and only options whose Id
        /// appears in the given lists (ignoring case) are cloned into the Selected lists. The
        /// offered option lists are left empty, so HasSelectableDetails is false on the result. The
        /// source is normalized in place but otherwise untouched, and a null id list selects
        /// nothing.
        /// </summary>
        public static ArrestCharge CloneForReport(
            ArrestCharge source,
            IEnumerable<string> selectedModifierIds,
            IEnumerable<string> selectedEnhancementIds)
        {
            if (source == null) return null;

            Normalize(source);

            var modifierIds = new HashSet<string>(selectedModifierIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var enhancementIds = new HashSet<string>(selectedEnhancementIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            // An option with a blank Id can never be selected; if two offered options share an Id,
            // both are taken.
            var selectedModifiers = (source.Modifiers ?? new List<ChargeModifier>())
                .Where(m => m != null && !string.IsNullOrWhiteSpace(m.Id) && modifierIds.Contains(m.Id))
                .Select(CloneModifier)
                .ToList();

            var selectedEnhancements = (source.Enhancements ?? new List<ChargeEnhancement>())
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Id) && enhancementIds.Contains(e.Id))
                .Select(CloneEnhancement)
                .ToList();

            var result = new ArrestCharge
            {
                ChargeCode = source.ChargeCode,
                Description = source.Description,
                Severity = source.Severity,
                Category = source.Category,
                Tier = source.Tier,
                LegalClass = source.LegalClass,
                Statute = source.Statute,
                Notes = source.Notes,
                CourtNotes = source.CourtNotes,
                Wobbler = source.Wobbler,
                SeriousFelony = source.SeriousFelony,
                ViolentFelony = source.ViolentFelony,
                SelectedModifiers = selectedModifiers,
                SelectedEnhancements = selectedEnhancements,
                Modifiers = new List<ChargeModifier>(),
                Enhancements = new List<ChargeEnhancement>()
            };

            // Modifiers are applied from lowest to highest tier, with a missing tier counted as 0
            // and ties broken by court weight. For fields a modifier overwrites, such as code,
            // description and severity, the highest-ranked modifier therefore wins. Tier only ever
            // rises, so the order does not affect it.
            foreach (var modifier in selectedModifiers.OrderBy(m => m.Tier ?? 0).ThenBy(m => m.CourtWeight))
            {
                ApplyModifier(result, modifier);
            }

            // Tier keeps what the modifiers set: every reader of the filed charge adds the enhancement
            // tier deltas and the felony floors through EffectiveTier, so they are not folded in here.
            // Example: base tier 2, modifier tier 3 and an enhancement with delta 1 gives tier 4.
            // Severity is recomputed from that final tier, which overrides any severity a modifier
            // set. Tier 3 and above become Felony.
            result.Severity = SeverityFromTier(EffectiveTier(result), result.Severity);
            if (string.IsNullOrWhiteSpace(result.LegalClass))
            {
                result.LegalClass = LegalClassFromSeverity(result.Severity, result.Wobbler);
            }

            return result;
        }

        /// <summary>
        /// Stored tier, raised to the highest selected modifier tier, plus each positive
        /// enhancement TierDelta (negative deltas count as 0). A floor of 5 applies for violent
        /// felonies and 4 for serious ones, then the value is clamped. Example: tier 2, modifier
        /// tier 3, deltas 1 and -2 gives 4; with ViolentFelony set it becomes 5. A null charge
        /// yields MinTier.
        /// </summary>
        public static int EffectiveTier(ArrestCharge charge)
        {
            if (charge == null) return MinTier;
            // The argument is normalized in place, so even label methods that only read a charge
            // fill in its defaults.
            Normalize(charge);

            int tier = charge.Tier > 0 ? charge.Tier : TierFromSeverity(charge.Severity);

            if (charge.SelectedModifiers != null)
            {
                foreach (var modifier in charge.SelectedModifiers)
                {
                    if (modifier == null) continue;
                    if (modifier.Tier.HasValue) tier = Math.Max(tier, modifier.Tier.Value);
                }
            }

            if (charge.SelectedEnhancements != null)
            {
                foreach (var enhancement in charge.SelectedEnhancements)
                {
                    tier += Math.Max(0, enhancement?.TierDelta ?? 0);
                }
            }

            // Violent takes precedence; when both flags are set only the floor of 5 applies, which
            // already covers 4.
            if (charge.ViolentFelony)
            {
                tier = Math.Max(tier, 5);
            }
            else if (charge.SeriousFelony)
            {
                tier = Math.Max(tier, 4);
            }

            // The clamp also caps stacked enhancements: tier 4 plus deltas totalling 3 gives 5,
            // not 7.
            return ClampTier(tier);
        }

        /// <summary>
        /// Uncapped weight: two points per effective tier above 1, plus 1 for wobbler, 3 for
        /// serious and 5 for violent (serious and violent can both add), plus the court weights of
        /// all selected options. Example: effective tier 4, serious, one enhancement of weight 2
        /// gives 6 + 3 + 2 = 11.
        /// </summary>
        public static int CourtWeight(ArrestCharge charge)
        {
            if (charge == null) return 0;
            Normalize(charge);

            int weight = Math.Max(0, EffectiveTier(charge) - 1) * 2;
            if (charge.Wobbler) weight += 1;
            if (charge.SeriousFelony) weight += 3;
            if (charge.ViolentFelony) weight += 5;

            if (charge.SelectedModifiers != null)
            {
                // Negative option weights count as 0, so an option can never lower the total.
                weight += charge.SelectedModifiers.Sum(m => Math.Max(0, m?.CourtWeight ?? 0));
            }

            if (charge.SelectedEnhancements != null)
            {
                weight += charge.SelectedEnhancements.Sum(e => Math.Max(0, e?.CourtWeight ?? 0));
            }

            return weight;
        }

        /// <summary>
        /// False for a null charge; otherwise true when any modifier or enhancement is offered for
        /// selection. Copies made by CloneForReport give false because their offered lists are
        /// empty.
        /// </summary>
        public static bool HasSelectableDetails(ArrestCharge charge)
        {
            Normalize(charge);
            return charge?.Modifiers != null && charge.Modifiers.Count > 0 ||
                   charge?.Enhancements != null && charge.Enhancements.Count > 0;
        }

        /// <summary>
        /// Uses the effective tier; the wobbler wording appears only at tier 3, and a null charge
        /// gives "T1 CITE".
        /// </summary>
        public static string DisplayTierLabel(ArrestCharge charge)
        {
            return DisplayTierLabel(EffectiveTier(charge), charge?.Wobbler == true || IsWobbler(charge?.LegalClass));
        }

        /// <summary>
        /// The tier is clamped first, so 0 reads as T1 and any value above 5 reads as T5.
        /// </summary>
        public static string DisplayTierLabel(int tier, bool wobbler = false)
        {
            switch (ClampTier(tier))
            {
                case 1: return "T1 CITE";
                case 2: return "T2 MISD";
                case 3: return wobbler ? "T3 WOBBLER" : "T3 LOW FEL";
                case 4: return "T4 SERIOUS";
                default: return "T5 VIOLENT";
            }
        }

        /// <summary>
        /// Severity is passed to the string overload as its enum name, which that overload parses
        /// back; a null charge gives an empty string.
        /// </summary>
        public static string PublicClassLabel(ArrestCharge charge)
        {
            if (charge == null) return string.Empty;
            Normalize(charge);
            return PublicClassLabel(EffectiveTier(charge), charge.Severity.ToString(), charge.LegalClass, charge.Wobbler);
        }

        /// <summary>
        /// A wobbler flag or a legal class containing "wobbler" always wins. Otherwise severity
        /// comes from the severity string, then from a keyword in the legal class, else Felony, but
        /// that value is returned only when tier is 0 or below. For a positive tier the label
        /// follows the tier alone: tier 2 with severity "Felony" gives "Misdemeanor".
        /// </summary>
        public static string PublicClassLabel(int tier, string severity = null, string legalClass = null, bool wobbler = false)
        {
            if (wobbler || IsWobbler(legalClass)) return "Wobbler";

            ChargeSeverity resolvedSeverity = ChargeSeverity.Felony;
            if (!string.IsNullOrWhiteSpace(severity) && Enum.TryParse(severity, true, out ChargeSeverity parsedSeverity))
            {
                resolvedSeverity = parsedSeverity;
            }
            else if (TryKnownClass(legalClass, out ChargeSeverity classSeverity))
            {
                resolvedSeverity = classSeverity;
            }

            if (tier <= 0) return resolvedSeverity.ToString();
            return SeverityFromTier(tier, resolvedSeverity).ToString();
        }

        /// <summary>
        /// Wobbler charges never count as public felonies here, even at tier 5, because their label
        /// is "Wobbler"; a null charge returns false.
        /// </summary>
        public static bool IsPublicFelony(ArrestCharge charge)
        {
            return string.Equals(PublicClassLabel(charge), "Felony", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Code and description are joined by three spaces; with no code only the description is
        /// returned. The charge is not normalized here.
        /// </summary>
        public static string DisplayChargeLine(ArrestCharge charge)
        {
            if (charge == null) return string.Empty;
            string code = DisplayCode(charge);
            string desc = charge.Description ?? string.Empty;
            return string.IsNullOrWhiteSpace(code) ? desc : code + "   " + desc;
        }

        /// <summary>
        /// Appends enhancement codes to the charge code: code "X" with enhancement codes "E1", "e1"
        /// and "E2" gives "X + E1, E2". If either side is blank, only the other side is returned.
        /// </summary>
        public static string DisplayCode(ArrestCharge charge)
        {
            if (charge == null) return string.Empty;
            string code = charge.ChargeCode ?? string.Empty;
            string enhancements = EnhancementCodes(charge);
            if (string.IsNullOrWhiteSpace(enhancements)) return code;
            if (string.IsNullOrWhiteSpace(code)) return enhancements;
            return code + " + " + enhancements;
        }

        public static string EnhancementCodes(ArrestCharge charge)
        {
            if (charge?.SelectedEnhancements == null || charge.SelectedEnhancements.Count == 0)
                return string.Empty;
            // Blank codes are skipped, and duplicates that differ only in case collapse to their
            // first spelling, keeping selection order.
            return string.Join(", ", charge.SelectedEnhancements
                .Where(e => !string.IsNullOrWhiteSpace(e?.Code))
                .Select(e => e.Code)
                .Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Modifier labels come before enhancement labels; blank labels are skipped and duplicates
        /// are kept.
        /// </summary>
        public static string DetailSummary(ArrestCharge charge)
        {
            if (charge == null) return string.Empty;
            var parts = new List<string>();
            if (charge.SelectedModifiers != null)
            {
                parts.AddRange(charge.SelectedModifiers.Where(m => !string.IsNullOrWhiteSpace(m?.Label)).Select(m => m.Label));
            }
            if (charge.SelectedEnhancements != null)
            {
                parts.AddRange(charge.SelectedEnhancements.Where(e => !string.IsNullOrWhiteSpace(e?.Label)).Select(e => e.Label));
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Unlike PublicClassLabel, this ignores the tier and reports the stored legal class text
        /// as it stands; severity is used only when no legal class is set.
        /// </summary>
        public static string LegalClassLabel(ArrestCharge charge)
        {
            if (charge == null) return string.Empty;
            if (charge.Wobbler || IsWobbler(charge.LegalClass)) return "Wobbler";
            if (!string.IsNullOrWhiteSpace(charge.LegalClass)) return charge.LegalClass;
            return charge.Severity.ToString();
        }

        /// <summary>
        /// Maps after clamping, so tier 0 or below is Infraction and every tier from 3 up is
        /// Felony.
        /// </summary>
        public static ChargeSeverity SeverityFromTier(int tier, ChargeSeverity fallback)
        {
            switch (ClampTier(tier))
            {
                case 1: return ChargeSeverity.Infraction;
                case 2: return ChargeSeverity.Misdemeanor;
                default: return ChargeSeverity.Felony;
            }
        }

        /// <summary>
        /// Any severity other than Infraction or Misdemeanor maps to 3, the lowest felony tier.
        /// </summary>
        public static int TierFromSeverity(ChargeSeverity severity)
        {
            switch (severity)
            {
                case ChargeSeverity.Infraction: return 1;
                case ChargeSeverity.Misdemeanor: return 2;
                default: return 3;
            }
        }

        public static int ClampTier(int tier)
        {
            if (tier < MinTier) return MinTier;
            if (tier > MaxTier) return MaxTier;
            return tier;
        }

        /// <summary>
        /// Field-by-field copy. The Tags list is rebuilt, so edits to a clone's tags leave the
        /// source list alone, and null tags become an empty list.
        /// </summary>
        public static ChargeModifier CloneModifier(ChargeModifier source)
        {
            if (source == null) return null;
            return new ChargeModifier
            {
                Id = source.Id,
                Label = source.Label,
                Group = source.Group,
                Code = source.Code,
                Description = source.Description,
                Severity = source.Severity,
                Tier = source.Tier,
                LegalClass = source.LegalClass,
                Statute = source.Statute,
                Notes = source.Notes,
                Wobbler = source.Wobbler,
                SeriousFelony = source.SeriousFelony,
                ViolentFelony = source.ViolentFelony,
                CourtWeight = source.CourtWeight,
                Tags = source.Tags != null ? new List<string>(source.Tags) : new List<string>()
            };
        }

        /// <summary>
        /// Same copy pattern as CloneModifier, with Tags rebuilt as a new list.
        /// </summary>
        public static ChargeEnhancement CloneEnhancement(ChargeEnhancement source)
        {
            if (source == null) return null;
            return new ChargeEnhancement
            {
                Id = source.Id,
                Code = source.Code,
                Label = source.Label,
                Description = source.Description,
                Statute = source.Statute,
                Notes = source.Notes,
                TierDelta = source.TierDelta,
                CourtWeight = source.CourtWeight,
                SentenceMonths = source.SentenceMonths,
                TrueEnhancement = source.TrueEnhancement,
                Tags = source.Tags != null ? new List<string>(source.Tags) : new List<string>()
            };
        }

        /// <summary>
        /// Folds one modifier into the charge. Only values the modifier actually sets (non-null
        /// flags, non-blank text) overwrite, and tier only rises. The modifier's Notes go into
        /// CourtNotes, so the charge's own Notes are kept.
        /// </summary>
        private static void ApplyModifier(ArrestCharge charge, ChargeModifier modifier)
        {
            if (charge == null || modifier == null) return;
            if (!string.IsNullOrWhiteSpace(modifier.Code)) charge.ChargeCode = modifier.Code;
            if (!string.IsNullOrWhiteSpace(modifier.Description)) charge.Description = modifier.Description;
            if (modifier.Severity.HasValue) charge.Severity = modifier.Severity.Value;
            if (modifier.Tier.HasValue) charge.Tier = Math.Max(charge.Tier, modifier.Tier.Value);
            if (!string.IsNullOrWhiteSpace(modifier.LegalClass)) charge.LegalClass = modifier.LegalClass;
            if (!string.IsNullOrWhiteSpace(modifier.Statute)) charge.Statute = modifier.Statute;
            if (!string.IsNullOrWhiteSpace(modifier.Notes)) charge.CourtNotes = modifier.Notes;
            if (modifier.Wobbler.HasValue) charge.Wobbler = modifier.Wobbler.Value;
            if (modifier.SeriousFelony.HasValue) charge.SeriousFelony = modifier.SeriousFelony.Value;
            if (modifier.ViolentFelony.HasValue) charge.ViolentFelony = modifier.ViolentFelony.Value;
        }

        /// <summary>
        /// The wobbler flag wins over severity; any severity other than Infraction and Misdemeanor
        /// reads as Felony.
        /// </summary>
        private static string LegalClassFromSeverity(ChargeSeverity severity, bool wobbler)
        {
            if (wobbler) return "Wobbler";
            switch (severity)
            {
                case ChargeSeverity.Infraction: return "Infraction";
                case ChargeSeverity.Misdemeanor: return "Misdemeanor";
                default: return "Felony";
            }
        }

        /// <summary>
        /// Substring match, so any legal class text containing "wobbler", in any case, counts.
        /// </summary>
        private static bool IsWobbler(string legalClass)
        {
            return !string.IsNullOrWhiteSpace(legalClass) &&
                   legalClass.IndexOf("wobbler", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Keywords are checked in the order infraction, misdemeanor, felony, so a class mentioning
        /// both misdemeanor and felony resolves to Misdemeanor. When it returns false, the out
        /// value is Felony.
        /// </summary>
        private static bool TryKnownClass(string legalClass, out ChargeSeverity severity)
        {
            severity = ChargeSeverity.Felony;
            if (string.IsNullOrWhiteSpace(legalClass)) return false;
            if (legalClass.IndexOf("infraction", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                severity = ChargeSeverity.Infraction;
                return true;
            }
            if (legalClass.IndexOf("misdemeanor", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                severity = ChargeSeverity.Misdemeanor;
                return true;
            }
            if (legalClass.IndexOf("felony", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                severity = ChargeSeverity.Felony;
                return true;
            }
            return false;
        }
    }
}
