/*
 * Picks a warrant reason for a wanted subject. Two pieces of static state, the catalog reason list
 * and the source mode, are set by ConfigureCatalog or ConfigureSource and read under one lock.
 * Each resolver runs the same sequence: a catalog-derived reason first when the mode is Catalog,
 * then real data (wanted info read by reflection, or a stored reason), then advisory text, and
 * finally Generated. Generated draws from the catalog, or from a fixed list when the catalog is
 * off or empty. The pick is a deterministic hash of name, birth date, citations and stops, so the
 * same subject gets the same reason each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using pdComp.Config;
using pdComp.Data.Models;

namespace pdComp.Data
{
    internal static class WarrantReasonResolver
    {
        /// <summary>
        /// Extract tries these names in this order. LooksRelevant also uses them as substrings to
        /// find other properties.
        /// </summary>
        private static readonly string[] ReasonMembers = new[]
        {
            "Reason", "WantedReason", "WarrantReason", "Crime", "CrimeName",
            "CrimeDescription", "Offense", "Offence", "Charge", "ChargeName",
            "ChargeDescription", "Description", "Details", "Detail", "Summary",
            "Title", "Name"
        };

        /// <summary>
        /// Indexed by hash in Generated, so reordering or adding entries changes which reason a
        /// given subject receives.
        /// </summary>
        private static readonly string[] FallbackReasons = new[]
        {
            "Failure to appear",
            "Evading arrest",
            "Grand theft auto",
            "Assault with a deadly weapon",
            "Possession of a stolen vehicle",
            "Burglary",
            "Robbery",
            "Felony reckless evading",
            "Illegal firearm possession",
            "Probation violation",
            "Parole violation",
            "Outstanding felony warrant",
            "Failure to pay court fines"
        };

        /// <summary>
        /// Guards both CatalogReasons and ReasonSource. Readers copy the list reference under the
        /// lock and use the list outside it. This works because ConfigureCatalog swaps in a new
        /// list rather than changing the old one.
        /// </summary>
        private static readonly object CatalogGate = new object();
        private static List<string> CatalogReasons = new List<string>();
        private static WarrantReasonSource ReasonSource = WarrantReasonSource.CatalogFallback;

        public static void ConfigureCatalog(IEnumerable<ArrestCharge> chargeCatalog, WarrantReasonSource source)
        {
            // The list is built before the lock is taken, so the lock is held only for the swap.
            List<string> reasons = BuildCatalogReasons(chargeCatalog);
            lock (CatalogGate)
            {
                CatalogReasons = reasons;
                ReasonSource = source;
            }
        }

        /// <summary>
        /// Changes only the mode and keeps the current catalog list.
        /// </summary>
        public static void ConfigureSource(WarrantReasonSource source)
        {
            lock (CatalogGate)
            {
                ReasonSource = source;
            }
        }

        /// <summary>
        /// Returns null for a null or unwanted persona. The catalog reason is computed up front but
        /// used first only in Catalog mode. After that, the WantedInformation member is read by
        /// reflection, then WantedInfo.
        /// </summary>
        public static string ForPersona(LSPD_First_Response.Engine.Scripting.Entities.Persona persona)
        {
            if (persona == null || !persona.Wanted)
            {
                return null;
            }

            string catalogReason = CatalogGenerated(persona.FullName, persona.Birthday, persona.Citations, persona.TimesStopped);
            if (PreferCatalog() && !string.IsNullOrWhiteSpace(catalogReason))
            {
                return catalogReason;
            }

            string reason = Extract(ReflectMember(persona, "WantedInformation") ?? ReflectMember(persona, "WantedInfo"));
            if (!string.IsNullOrWhiteSpace(reason))
            {
                return reason;
            }

            if (!string.IsNullOrWhiteSpace(persona.AdvisoryText))
            {
                return Clean(persona.AdvisoryText);
            }

            return Generated(persona.FullName, persona.Birthday, persona.Citations, persona.TimesStopped);
        }

        /// <summary>
        /// Follows the same order as ForPersona, but uses the record's stored WarrantReason in
        /// place of reflected wanted info.
        /// </summary>
        public static string ForPedRecord(PedRecord record)
        {
            if (record == null || !record.IsWanted)
            {
                return null;
            }

            string catalogReason = CatalogGenerated(record.FullName, record.DateOfBirth, record.CitationCount, record.TimesStopped);
            if (PreferCatalog() && !string.IsNullOrWhiteSpace(catalogReason))
            {
                return catalogReason;
            }

            if (!string.IsNullOrWhiteSpace(record.WarrantReason))
            {
                return Clean(record.WarrantReason);
            }

            if (!string.IsNullOrWhiteSpace(record.AdvisoryText))
            {
                return Clean(record.AdvisoryText);
            }

            return Generated(record.FullName, record.DateOfBirth, record.CitationCount, record.TimesStopped);
        }

        /// <summary>
        /// Follows the same sequence for callers holding raw wanted info. The seed stands in for
        /// the name in the hash.
        /// </summary>
        public static string FromWantedInfo(object wantedInfo, string advisory, string seed, DateTime? birthday, int citations, int stops)
        {
            string catalogReason = CatalogGenerated(seed, birthday, citations, stops);
            if (PreferCatalog() && !string.IsNullOrWhiteSpace(catalogReason))
            {
                return catalogReason;
            }

            string reason = Extract(wantedInfo);
            if (!string.IsNullOrWhiteSpace(reason))
            {
                return reason;
            }

            if (!string.IsNullOrWhiteSpace(advisory))
            {
                return Clean(advisory);
            }

            return Generated(seed, birthday, citations, stops);
        }

        /// <summary>
        /// Returns null unless the mode is CatalogFallback or Catalog, and also when the catalog is
        /// empty.
        /// </summary>
        public static string CatalogReasonFor(string seed, DateTime? birthday = null, int citations = 0, int stops = 0)
        {
            if (!UseCatalogFallback())
            {
                return null;
            }

            return CatalogGenerated(seed, birthday, citations, stops);
        }

        /// <summary>
        /// Works in three passes: the exact names in ReasonMembers, in order; then any public
        /// non-indexed property whose name contains one of them; then ToString, unless it only
        /// returns the type name. Each hit is passed through Clean.
        /// </summary>
        public static string Extract(object wantedInfo)
        {
            if (wantedInfo == null)
            {
                return null;
            }

            foreach (string memberName in ReasonMembers)
            {
                string value = TextValue(ReflectMember(wantedInfo, memberName));
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return Clean(value);
                }
            }

            PropertyInfo[] properties = wantedInfo.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo prop in properties)
            {
                if (prop.GetIndexParameters().Length > 0 || !LooksRelevant(prop.Name))
                {
                    continue;
                }

                string value = TextValue(SafeGet(prop, wantedInfo));
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return Clean(value);
                }
            }

            string textValue = wantedInfo.ToString();
            if (string.IsNullOrWhiteSpace(textValue) || textValue == wantedInfo.GetType().FullName || textValue == wantedInfo.GetType().Name)
            {
                return null;
            }

            return Clean(textValue);
        }

        /// <summary>
        /// The check is a case-insensitive substring match. For example, a property named
        /// "PrimaryCrimeText" matches on "Crime".
        /// </summary>
        private static bool LooksRelevant(string name)
        {
            return ReasonMembers.Any(r => name.IndexOf(r, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Tries a public instance property first, then a field. Indexed properties are skipped,
        /// and any exception becomes null.
        /// </summary>
        private static object ReflectMember(object target, string member)
        {
            if (target == null || string.IsNullOrWhiteSpace(member))
            {
                return null;
            }

            Type type = target.GetType();
            try
            {
                PropertyInfo property = type.GetProperty(member, BindingFlags.Public | BindingFlags.Instance);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property.GetValue(target);
                }

                FieldInfo field = type.GetField(member, BindingFlags.Public | BindingFlags.Instance);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }
            catch
            {
            }

            return null;
        }

        private static object SafeGet(PropertyInfo prop, object target)
        {
            try
            {
                return prop.GetValue(target);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Text equal to the type's full or short name is treated as empty, since that is the
        /// default object.ToString output.
        /// </summary>
        private static string TextValue(object value)
        {
            if (value == null)
            {
                return null;
            }

            string text = value as string ?? value.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            Type type = value.GetType();
            return text == type.FullName || text == type.Name ? null : text;
        }

        /// <summary>
        /// When the catalog is enabled and yields a reason, that reason wins. Otherwise the same
        /// hash picks from FallbackReasons.
        /// </summary>
        private static string Generated(string seed, DateTime? birthday, int citations, int stops)
        {
            if (UseCatalogFallback())
            {
                string catalogReason = CatalogGenerated(seed, birthday, citations, stops);
                if (!string.IsNullOrWhiteSpace(catalogReason))
                {
                    return catalogReason;
                }
            }

            unchecked
            {
                int hash = 17;
                hash = AddHash(hash, seed);
                hash = hash * 31 + (birthday.HasValue ? birthday.Value.Date.GetHashCode() : 0);
                hash = hash * 31 + citations;
                hash = hash * 31 + stops;
                // Math.Abs throws on int.MinValue, so that value is mapped to 0 first. Worked
                // example: a blank seed, no birthday and zero counts give 17, 527, 16337, then
                // 506447; 506447 % 13 = 6, which picks "Robbery".
                int index = Math.Abs(hash == int.MinValue ? 0 : hash) % FallbackReasons.Length;
                return FallbackReasons[index];
            }
        }

        /// <summary>
        /// Uses the same formula as Generated but takes the index modulo the catalog size, so
        /// changing the catalog reshuffles which reason each subject gets.
        /// </summary>
        private static string CatalogGenerated(string seed, DateTime? birthday, int citations, int stops)
        {
            List<string> reasons;
            lock (CatalogGate)
            {
                reasons = CatalogReasons;
            }

            if (reasons == null || reasons.Count == 0)
            {
                return null;
            }

            unchecked
            {
                int hash = 17;
                hash = AddHash(hash, seed);
                hash = hash * 31 + (birthday.HasValue ? birthday.Value.Date.GetHashCode() : 0);
                hash = hash * 31 + citations;
                hash = hash * 31 + stops;
                int index = Math.Abs(hash == int.MinValue ? 0 : hash) % reasons.Count;
                return reasons[index];
            }
        }

        /// <summary>
        /// True only in Catalog mode, where the catalog overrides the real wanted data.
        /// </summary>
        private static bool PreferCatalog()
        {
            lock (CatalogGate)
            {
                return ReasonSource == WarrantReasonSource.Catalog;
            }
        }

        /// <summary>
        /// True in both catalog modes. Any other mode always falls back to the fixed list.
        /// </summary>
        private static bool UseCatalogFallback()
        {
            lock (CatalogGate)
            {
                return ReasonSource == WarrantReasonSource.CatalogFallback || ReasonSource == WarrantReasonSource.Catalog;
            }
        }

        /// <summary>
        /// Drops null charges and those missing a description or code, then keeps misdemeanors and
        /// felonies, or all usable charges if there are none. Each label is "Description (CODE)",
        /// deduplicated case-insensitively in first-seen order. Empty input gives an empty list,
        /// which CatalogGenerated treats as no catalog.
        /// </summary>
        private static List<string> BuildCatalogReasons(IEnumerable<ArrestCharge> chargeCatalog)
        {
            List<ArrestCharge> usableCharges = (chargeCatalog ?? Enumerable.Empty<ArrestCharge>())
                .Where(c => c != null
                    && !string.IsNullOrWhiteSpace(c.Description)
                    && !string.IsNullOrWhiteSpace(c.ChargeCode))
                .ToList();

            if (usableCharges.Count == 0)
            {
                return new List<string>();
            }

            List<ArrestCharge> preferred = usableCharges
                .Where(c => c.Severity == Data.Models.ChargeSeverity.Misdemeanor || c.Severity == Data.Models.ChargeSeverity.Felony)
                .ToList();

            if (preferred.Count == 0)
            {
                preferred = usableCharges;
            }

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> reasons = new List<string>();
            foreach (ArrestCharge charge in preferred)
            {
                string label = charge.Description.Trim() + " (" + charge.ChargeCode.Trim() + ")";
                if (seen.Add(label))
                {
                    reasons.Add(label);
                }
            }

            return reasons;
        }

        private static int AddHash(int hash, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return hash;
            }

            // Trimming and upper-casing make "john doe " and "JOHN DOE" hash the same. Each
            // character code is folded in with the same multiply-by-31 step.
            string normalized = value.Trim().ToUpperInvariant();
            for (int i = 0; i < normalized.Length; i++)
            {
                hash = hash * 31 + normalized[i];
            }

            return hash;
        }

        /// <summary>
        /// Blank input returns null so callers fall through to their next source. Otherwise the
        /// four tilde tokens are stripped and the result is trimmed.
        /// </summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Replace("~r~", string.Empty)
                        .Replace("~y~", string.Empty)
                        .Replace("~b~", string.Empty)
                        .Replace("~s~", string.Empty)
                        .Trim();
        }
    }
}
