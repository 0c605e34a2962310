/*
 * Extracts search findings and raw diagnostic entries from an entity's dynamic Metadata object.
 * The public readers pick a key list and pass it to ReadItems or ReadMetadata; each reads
 * entity.Metadata once, walks candidate keys in order, and reads each one through TryRead with a
 * case-insensitive member binder. ReadItems turns each value into item strings via SplitItems,
 * SplitText and Clean, dropping blanks, "nothing found" phrases and case-insensitive duplicates.
 * ReadMetadata instead records each key with its runtime type and a truncated text form. A missing
 * entity, unreadable metadata or a failed member read gives a shorter or empty list instead of an
 * exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Dynamic;
using Rage;

namespace pdComp.Integration
{
    internal static class StpSearchResultReader
    {
        /// <summary>
        /// Tried in this order, before any dynamically discovered key; the first key that yields an
        /// item fixes that item's spelling in the result.
        /// </summary>
        private static readonly string[] PedKeys =
        {
            "searchPed",
            "pedSearch",
            "stpSearchPed",
            "stpPedSearch",
            "pedSearchItems",
            "searchPedItems",
            "pedSearchResults",
            "pedContraband",
            "pedEvidence",
            "searchItems"
        };

        private static readonly string[] VehicleKeys =
        {
            "searchVehicle",
            "vehicleSearch",
            "searchVeh",
            "vehSearch",
            "stpSearchVehicle",
            "stpVehicleSearch",
            "vehicleSearchItems",
            "searchVehicleItems",
            "vehicleSearchResults",
            "vehicleItems",
            "vehicleContraband",
            "vehicleEvidence",
            "searchItems"
        };

        /// <summary>
        /// Same as VehicleKeys minus the generic "searchItems", and read without dynamic key
        /// discovery, so only vehicle-specific entries are returned.
        /// </summary>
        private static readonly string[] VehicleContextKeys =
        {
            "searchVehicle",
            "vehicleSearch",
            "searchVeh",
            "vehSearch",
            "stpSearchVehicle",
            "stpVehicleSearch",
            "vehicleSearchItems",
            "searchVehicleItems",
            "vehicleSearchResults",
            "vehicleItems",
            "vehicleContraband",
            "vehicleEvidence"
        };

        public static List<string> ReadPedItems(Ped ped)
        {
            return ReadItems(ped, PedKeys, true);
        }

        public static List<string> ReadVehicleItems(Vehicle vehicle)
        {
            return ReadItems(vehicle, VehicleKeys, true);
        }

        /// <summary>
        /// Accepts any entity, so the vehicle-specific keys can also be read from a ped.
        /// </summary>
        public static List<string> ReadVehicleContextItems(Entity entity)
        {
            return ReadItems(entity, VehicleContextKeys, false);
        }

        /// <summary>
        /// Unlike the item readers, the diagnostic readers also list every non-blank dynamic
        /// member, not only search-like ones.
        /// </summary>
        public static List<StpMetadataEntry> ReadPedMetadata(Ped ped)
        {
            return ReadMetadata(ped, PedKeys);
        }

        public static List<StpMetadataEntry> ReadVehicleMetadata(Vehicle vehicle)
        {
            return ReadMetadata(vehicle, VehicleKeys);
        }

        private static List<string> ReadItems(Entity entity, IEnumerable<string> preferredKeys, bool includeDynamicKeys)
        {
            List<string> items = new List<string>();
            if (entity == null || !entity.Exists())
            {
                return items;
            }

            object metadata;
            try
            {
                // A throwing Metadata getter yields an empty list.
                metadata = entity.Metadata;
            }
            catch
            {
                return items;
            }

            if (metadata == null)
            {
                return items;
            }

            foreach (string key in CandidateKeys(metadata, preferredKeys, includeDynamicKeys))
            {
                object raw;
                if (!TryRead(metadata, key, out raw))
                {
                    continue;
                }

                foreach (string item in SplitItems(raw))
                {
                    // Linear check that ignores case and surrounding spaces; the first spelling
                    // seen is kept, so "Knife" followed by "knife " leaves just "Knife".
                    if (!items.Any(existing => Same(existing, item)))
                    {
                        items.Add(item);
                    }
                }
            }

            return items;
        }

        private static IEnumerable<string> CandidateKeys(object metadata, IEnumerable<string> preferredKeys, bool includeDynamicKeys)
        {
            // Case-insensitive, so a discovered "SearchPed" is not tried again after the preferred
            // "searchPed".
            HashSet<string> yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string key in preferredKeys ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(key) && yielded.Add(key))
                {
                    yield return key;
                }
            }

            if (!includeDynamicKeys)
            {
                yield break;
            }

            // Dynamic names are collected into a list first because C# does not allow yield return
            // inside a try block that has a catch clause; a failure while listing names ends
            // discovery with whatever was already gathered.
            List<string> dynamicKeys = new List<string>();
            try
            {
                DynamicObject dynamicMetadata = metadata as DynamicObject;
                if (dynamicMetadata != null)
                {
                    foreach (string key in dynamicMetadata.GetDynamicMemberNames())
                    {
                        // Only names passing LooksLikeSearchKey are added, so unrelated metadata
                        // members are never split into items.
                        if (!string.IsNullOrWhiteSpace(key) && LooksLikeSearchKey(key))
                        {
                            dynamicKeys.Add(key);
                        }
                    }
                }
            }
            catch
            {
            }

            foreach (string key in dynamicKeys)
            {
                if (yielded.Add(key))
                {
                    yield return key;
                }
            }
        }

        private static List<StpMetadataEntry> ReadMetadata(Entity entity, IEnumerable<string> preferredKeys)
        {
            List<StpMetadataEntry> entries = new List<StpMetadataEntry>();
            if (entity == null || !entity.Exists())
            {
                return entries;
            }

            object metadata;
            try
            {
                metadata = entity.Metadata;
            }
            catch
            {
                return entries;
            }

            if (metadata == null)
            {
                return entries;
            }

            foreach (string key in DiagnosticKeys(metadata, preferredKeys))
            {
                object raw;
                if (!TryRead(metadata, key, out raw))
                {
                    continue;
                }

                entries.Add(new StpMetadataEntry
                {
                    Key = key,
                    TypeName = raw?.GetType().FullName ?? "null",
                    Value = FormatValue(raw)
                });
            }

            return entries;
        }

        private static IEnumerable<string> DiagnosticKeys(object metadata, IEnumerable<string> preferredKeys)
        {
            HashSet<string> yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string key in preferredKeys ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(key) && yielded.Add(key))
                {
                    yield return key;
                }
            }

            List<string> dynamicKeys = new List<string>();
            try
            {
                DynamicObject dynamicMetadata = metadata as DynamicObject;
                if (dynamicMetadata != null)
                {
                    // Every non-blank member is included, sorted case-insensitively, so diagnostic
                    // output comes out in a stable order.
                    dynamicKeys.AddRange(dynamicMetadata.GetDynamicMemberNames().Where(k => !string.IsNullOrWhiteSpace(k)).OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
                }
            }
            catch
            {
            }

            foreach (string key in dynamicKeys)
            {
                if (yielded.Add(key))
                {
                    yield return key;
                }
            }
        }

        /// <summary>
        /// Substring test ignoring case, so names such as "pedSearchResults", "vehicleEvidence" or
        /// "foundItems" all qualify.
        /// </summary>
        private static bool LooksLikeSearchKey(string key)
        {
            return Contains(key, "search") ||
                   Contains(key, "evidence") ||
                   Contains(key, "contraband") ||
                   Contains(key, "founditem");
        }

        private static bool TryRead(object metadata, string key, out object value)
        {
            value = null;
            try
            {
                DynamicObject dynamicMetadata = metadata as DynamicObject;
                if (dynamicMetadata != null)
                {
                    // Requires the metadata to be a DynamicObject; any other type, a missing
                    // member, a stored null or a throwing lookup all count as not found.
                    return dynamicMetadata.TryGetMember(new MetadataMemberBinder(key), out value) && value != null;
                }
            }
            catch
            {
            }

            return false;
        }

        private static IEnumerable<string> SplitItems(object raw)
        {
            if (raw == null)
            {
                yield break;
            }

            // Numbers, flags and dates stored under a search key are not treated as found items,
            // including when they are nested in a list.
            if (IsNonItemScalar(raw))
            {
                yield break;
            }

            // Strings are checked before IEnumerable because a string is itself an IEnumerable of
            // chars and would otherwise be split into single characters.
            string text = raw as string;
            if (text != null)
            {
                foreach (string item in SplitText(text))
                {
                    yield return item;
                }
                yield break;
            }

            IEnumerable enumerable = raw as IEnumerable;
            if (enumerable != null)
            {
                // Nested collections are flattened recursively, each element going through the
                // same rules.
                foreach (object child in enumerable)
                {
                    foreach (string item in SplitItems(child))
                    {
                        yield return item;
                    }
                }
                yield break;
            }

            // Any other object contributes its ToString text.
            foreach (string item in SplitText(raw.ToString()))
            {
                yield return item;
            }
        }

        private static bool IsNonItemScalar(object raw)
        {
            return raw is bool ||
                   raw is byte ||
                   raw is sbyte ||
                   raw is short ||
                   raw is ushort ||
                   raw is int ||
                   raw is uint ||
                   raw is long ||
                   raw is ulong ||
                   raw is float ||
                   raw is double ||
                   raw is decimal ||
                   raw is DateTime;
        }

        private static IEnumerable<string> SplitText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                yield break;
            }

            // Clean runs here on the whole text and again on each piece below, where it also
            // strips a leading "and " left over after splitting.
            string normalized = Clean(text).Replace("\r\n", "\n").Replace("\r", "\n");
            // For example, "~r~Pistol~s~, Bag of pills and knife; Nothing else" gives "Pistol",
            // "Bag of pills" and "knife", while "Nothing else" is dropped by LooksLikeNoEvidence.
            foreach (string raw in normalized.Split(new[] { '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (string piece in SplitConjunction(raw))
                {
                    string value = Clean(piece);
                    if (!string.IsNullOrWhiteSpace(value) && !LooksLikeNoEvidence(value))
                    {
                        yield return value;
                    }
                }
            }
        }

        private static IEnumerable<string> SplitConjunction(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                yield break;
            }

            string trimmed = text.Trim();
            // Only the first " and " splits, so "rope and tape and gloves" yields "rope" and "tape
            // and gloves".
            int conjunction = trimmed.IndexOf(" and ", StringComparison.OrdinalIgnoreCase);
            if (conjunction <= 0)
            {
                yield return trimmed;
                yield break;
            }

            string left = trimmed.Substring(0, conjunction).Trim();
            // Adding 5 skips the five characters of " and ".
            string right = trimmed.Substring(conjunction + 5).Trim();

            if (!string.IsNullOrWhiteSpace(left))
            {
                yield return left;
            }

            if (!string.IsNullOrWhiteSpace(right))
            {
                yield return right;
            }
        }

        private static string FormatValue(object raw)
        {
            if (raw == null)
            {
                return "null";
            }

            string text = raw as string;
            if (text != null)
            {
                // Strings are caught before IEnumerable for the same reason as in SplitItems; the
                // text is cleaned and capped at 600 characters plus "...".
                return Limit(Clean(text), 600);
            }

            IEnumerable enumerable = raw as IEnumerable;
            if (enumerable != null)
            {
                List<string> parts = new List<string>();
                foreach (object child in enumerable)
                {
                    // At most 25 elements are shown, with "..." added only when more follow; the
                    // elements themselves are not length-limited.
                    if (parts.Count >= 25)
                    {
                        parts.Add("...");
                        break;
                    }
                    parts.Add(FormatScalar(child));
                }
                return "[" + string.Join(", ", parts) + "]";
            }

            return Limit(FormatScalar(raw), 600);
        }

        private static string FormatScalar(object value)
        {
            if (value == null)
            {
                return "null";
            }

            string text = value as string;
            if (text != null)
            {
                return Clean(text);
            }

            try
            {
                return value.ToString();
            }
            catch
            {
                // A throwing ToString falls back to the type's full name.
                return value.GetType().FullName;
            }
        }

        private static string Limit(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max)
            {
                // A null input comes back as an empty string.
                return value ?? string.Empty;
            }
            return value.Substring(0, max) + "...";
        }

        private static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string cleaned = value.Trim();
            // Removes every three-character run that starts and ends with "~", so "~r~Knife~s~"
            // becomes "Knife". After a removal the index steps back, so the loop's increment
            // resumes one character before the cut and catches runs that the removal brings
            // together.
            for (int i = 0; i + 2 < cleaned.Length; i++)
            {
                if (cleaned[i] == '~' && cleaned[i + 2] == '~')
                {
                    cleaned = cleaned.Remove(i, 3);
                    i = Math.Max(-1, i - 2);
                }
            }

            // Bullet characters are dropped and hyphens become spaces, so "Semi-automatic" turns
            // into "Semi automatic".
            cleaned = cleaned.Replace("•", string.Empty).Replace("-", " ").Trim();
            return StripLeadingConjunction(cleaned);
        }

        private static string StripLeadingConjunction(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim();
            // Substring(4) drops "and ", so a piece such as "and a knife" becomes "a knife".
            return trimmed.StartsWith("and ", StringComparison.OrdinalIgnoreCase) ? trimmed.Substring(4).Trim() : trimmed;
        }

        private static bool LooksLikeNoEvidence(string value)
        {
            string text = value.Trim();
            // Case-insensitive substring matches, so any item containing one of these words, such
            // as "Empty bottle", is dropped as well.
            return Contains(text, "nothing") || Contains(text, "no suspicious") || Contains(text, "no weapon") || Contains(text, "empty");
        }

        private static bool Same(string left, string right)
        {
            return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(string value, string part)
        {
            return (value ?? string.Empty).IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Carries a member name to DynamicObject.TryGetMember, letting TryRead look up keys that
        /// are only known as strings at run time.
        /// </summary>
        private sealed class MetadataMemberBinder : GetMemberBinder
        {
            /// <summary>
            /// ignoreCase is true, so a metadata implementation that honours the flag matches keys
            /// regardless of case.
            /// </summary>
            public MetadataMemberBinder(string name)
                : base(name, true)
            {
            }

            public override DynamicMetaObject FallbackGetMember(DynamicMetaObject target, DynamicMetaObject errorSuggestion)
            {
                // GetMemberBinder requires this override; when it is used, it returns the supplied
                // error suggestion or a null constant restricted to the target's runtime type.
                return errorSuggestion ?? new DynamicMetaObject(
                    Expression.Constant(null),
                    BindingRestrictions.GetTypeRestriction(target.Expression, target.LimitType));
            }
        }
    }

    /// <summary>
    /// One diagnostic row from ReadMetadata: the key that was read, the value's runtime type name
    /// and its formatted text.
    /// </summary>
    internal class StpMetadataEntry
    {
        public string Key { get; set; }
        public string TypeName { get; set; }
        public string Value { get; set; }
    }
}
