/*
 * Resolves UI text against a JSON catalog and falls back to built-in English. LocalizationService
 * loads the catalog on the first lookup, taken from the first candidate path that exists, into two
 * case-insensitive maps: keyed strings, flattened to dotted paths, and direct translations of
 * display text. Text looks up a key and, when it is missing, passes its fallback through Source.
 * Format then applies string.Format to the result. L only forwards to the service, and ChargeTerms
 * sends ChargeMetadata's English labels through Source, uppercasing them where asked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using pdComp.Data;
using pdComp.Data.Models;

namespace pdComp.Localization
{
    /// <summary>Localized charge-class labels built from ChargeMetadata.</summary>
    internal static class ChargeTerms
    {
        public static string PublicClassLabel(ArrestCharge charge)
        {
            // ChargeMetadata returns English display text, so it is translated through the source
            // map, and a label with no entry comes back unchanged.
            return L.Source(ChargeMetadata.PublicClassLabel(charge));
        }

        public static string PublicClassLabel(int tier, string severity = null, string legalClass = null,
            bool wobbler = false)
        {
            return L.Source(ChargeMetadata.PublicClassLabel(tier, severity, legalClass, wobbler));
        }

        public static string PublicClassLabelUpper(ArrestCharge charge)
        {
            // The label is translated before it is uppercased, so the source map is keyed by the
            // normal-case English label and not the uppercase form.
            return LocalizedUpperClassLabel(ChargeMetadata.PublicClassLabel(charge));
        }

        public static string PublicClassLabelUpper(int tier, string severity = null, string legalClass = null,
            bool wobbler = false)
        {
            return LocalizedUpperClassLabel(ChargeMetadata.PublicClassLabel(tier, severity, legalClass, wobbler));
        }

        public static string FelonyCount(int count)
        {
            // With no catalog entry and a count of 3, this gives "3 felony".
            return L.Format("charge_class.felony_count", "{0} felony", count);
        }

        public static string FelonyChargeSummary(int count)
        {
            // Only a count of exactly 1 takes the singular key and default, so 0 gives "0 FELONY
            // charges" and 1 gives "1 FELONY charge".
            return L.Format(count == 1 ? "charge_class.felony_charge_singular" :
                    "charge_class.felony_charge_plural",
                count == 1 ? "{0} FELONY charge" : "{0} FELONY charges", count);
        }

        public static string MisdemeanorOrLower()
        {
            return L.Text("charge_class.misdemeanor_or_lower", "misdemeanor or lower");
        }

        public static string MisdemeanorOrLowerUpper()
        {
            return L.Text("charge_class.misdemeanor_or_lower_upper", "MISDEMEANOR OR LOWER");
        }

        private static string LocalizedUpperClassLabel(string label)
        {
            // A blank label returns an empty string instead of being looked up; ToUpperInvariant
            // keeps the result the same whatever the thread's culture is.
            return string.IsNullOrWhiteSpace(label) ? string.Empty : L.Source(label).ToUpperInvariant();
        }
    }

    /// <summary>
    /// Process-local UI catalog loaded from localization.json. Text resolves stable lookup keys,
    /// Source translates display text; both fall back to the built-in English text.
    /// </summary>
    internal static class LocalizationService
    {
        private const string RelativePath = "Plugins/LSPDFR/pdComp/data/localization.json";
        private static readonly object Sync = new object();
        /// <summary>
        /// Both maps are replaced with new ones on every Load rather than cleared, and key matching
        /// ignores case.
        /// </summary>
        private static Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> _source = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays true after a missing or unparsable catalog, so lookups do not retry the load. Only
        /// Reload, or a direct call to Load, reads the catalog again.
        /// </summary>
        private static bool _loaded;
        private static string _loadedPath;

        public static string LoadedPath { get { return _loadedPath; } }

        public static void Load()
        {
            lock (Sync)
            {
                // Set before any file access, so that a failure below still counts as loaded and
                // EnsureLoaded does not try again on the next lookup.
                _loaded = true;
                _loadedPath = null;
                _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _source = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Candidates are tried in the order CandidatePaths yields them, and the first file
                // that exists wins even if it later fails to parse.
                string path = CandidatePaths().FirstOrDefault(File.Exists);
                if (string.IsNullOrWhiteSpace(path)) { Log("[pdComp] localization catalog not found; using built-in English UI."); return; }
                try
                {
                    // An error anywhere in reading or parsing lands in the catch, which empties
                    // both maps, so a catalog is used fully or not at all.
                    var root = JObject.Parse(File.ReadAllText(path));
                    LoadNamedStrings(root);
                    // The "as" cast yields null when "source" is missing or is not an object, and
                    // LoadSourceStrings then adds nothing.
                    LoadSourceStrings(root["source"] as JObject);
                    _loadedPath = path;
                    Log("[pdComp] Loaded localization from " + path + ": " + _strings.Count + " keys, " + _source.Count + " source strings.");
                }
                catch (Exception ex) { _strings.Clear(); _source.Clear(); Log("[pdComp] Failed to parse localization catalog: " + ex.Message); }
            }
        }

        /// <summary>
        /// Load does not check the flag itself, so it always rereads the file; clearing the flag
        /// under the lock first changes no lookups.
        /// </summary>
        public static void Reload() { lock (Sync) { _loaded = false; } Load(); }

        public static string Text(string key, string fallback)
        {
            // The flag is read without taking the lock.
            EnsureLoaded();
            string value;
            // A blank or unknown key falls back to Source(fallback), so the fallback text can
            // still be translated. A key whose value is null gives an empty string.
            return !string.IsNullOrWhiteSpace(key) && _strings.TryGetValue(key, out value) ? value ?? string.Empty : Source(fallback);
        }

        public static string Source(string sourceText)
        {
            EnsureLoaded();
            // Null becomes an empty string and an empty string is returned as it is, without any
            // map lookup.
            if (string.IsNullOrEmpty(sourceText)) return sourceText ?? string.Empty;
            string value; return _source.TryGetValue(sourceText, out value) ? value ?? string.Empty : sourceText;
        }

        public static string Format(string key, string fallback, params object[] args)
        {
            string pattern = Text(key, fallback);
            // A pattern that does not fit its arguments, such as "{1} felony" with one argument,
            // throws inside string.Format and is returned unformatted.
            try { return string.Format(pattern, args ?? Array.Empty<object>()); } catch { return pattern; }
        }

        private static void EnsureLoaded() { if (_loaded) return; Load(); }

        private static void LoadNamedStrings(JObject root)
        {
            JToken strings = root["strings"];
            if (strings != null) Flatten(strings, string.Empty, _strings);
            // Besides the "strings" section, each top-level property not named "strings" or
            // "source" and not starting with "_" is flattened under its own name.
            // {"charge_class":{"felony_count":"x"}} at the top level gives the same key as it
            // would inside "strings", and the later write wins.
            foreach (JProperty p in root.Properties())
                if (!p.Name.StartsWith("_", StringComparison.Ordinal) && !p.Name.Equals("strings", StringComparison.OrdinalIgnoreCase) && !p.Name.Equals("source", StringComparison.OrdinalIgnoreCase))
                    Flatten(p.Value, p.Name, _strings);
        }

        private static void LoadSourceStrings(JObject source)
        {
            if (source == null) return;
            foreach (JProperty p in source.Properties())
                if (!p.Name.StartsWith("_", StringComparison.Ordinal) && p.Value.Type == JTokenType.String)
                    _source[p.Name] = p.Value.Value<string>() ?? string.Empty;
        }

        private static void Flatten(JToken token, string prefix, Dictionary<string, string> sink)
        {
            if (token == null) return;
            // A string with no prefix has no key to go under and is dropped. Arrays, numbers and
            // other non-object tokens are skipped by the next check.
            if (token.Type == JTokenType.String) { if (!string.IsNullOrWhiteSpace(prefix)) sink[prefix] = token.Value<string>() ?? string.Empty; return; }
            if (token.Type != JTokenType.Object) return;
            foreach (JProperty p in ((JObject)token).Properties())
            {
                // Properties whose names start with "_" are skipped at every level, together with
                // everything under them.
                if (p.Name.StartsWith("_", StringComparison.Ordinal)) continue;
                string key = string.IsNullOrWhiteSpace(prefix) ? p.Name : prefix + "." + p.Name;
                Flatten(p.Value, key, sink);
            }
        }

        private static IEnumerable<string> CandidatePaths()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
            string cwd = Directory.GetCurrentDirectory() ?? string.Empty;
            // This relative path is resolved against the process's current directory, so it can
            // point at the same file as the fourth candidate.
            yield return RelativePath;
            yield return Path.Combine(baseDir, "pdComp", "data", "localization.json");
            yield return Path.Combine(baseDir, "data", "localization.json");
            yield return Path.Combine(cwd, RelativePath);
            yield return Path.Combine(cwd, "data", "localization.json");
        }

        /// <summary>
        /// Any exception from the game log call is swallowed, so logging can never make a lookup or
        /// load fail.
        /// </summary>
        private static void Log(string message) { try { Rage.Game.LogTrivial(message); } catch { } }
    }

    internal static class L
    {
        /// <summary>
        /// Short forwarders used by call sites elsewhere in this file, such as ChargeTerms.
        /// </summary>
        public static string Text(string key, string fallback) { return LocalizationService.Text(key, fallback); }
        public static string Source(string sourceText) { return LocalizationService.Source(sourceText); }
        public static string Format(string key, string fallback, params object[] args) { return LocalizationService.Format(key, fallback, args); }
    }

}
