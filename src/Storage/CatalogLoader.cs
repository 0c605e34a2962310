/*
 * Loads the charge, citation and court personnel catalogs from JSON files and turns loosely filled
 * rows into the plugin's model objects. Each public Load method reads its file through a reader
 * that returns null when the file is missing or cannot be parsed. Each row then goes through
 * Resolve/Infer helpers that fill in missing codes, descriptions and severities from the other
 * fields, with counts and log lines for repaired and skipped rows. Clean, Contains and
 * TryParseSeverity are the shared normalization rules under every mapping. Charges and citations
 * come back as fresh lists to the caller, while court personnel is installed into
 * CourtPersonnelDatabase.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using pdComp.Data;
using pdComp.Data.Models;
using Rage;
using pdComp.Court;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace pdComp.Storage
{
    internal static class CatalogLoader
    {
        /// <summary>
        /// These paths are relative, so File.Exists and File.ReadAllText resolve them against the
        /// process's current working directory.
        /// </summary>
        private static readonly string DataDir = System.IO.Path.Combine("Plugins", "LSPDFR", "pdComp", "data");
        private static readonly string ChargesPath = System.IO.Path.Combine(DataDir, "charges.json");
        private static readonly string CitationsPath = System.IO.Path.Combine(DataDir, "citations.json");
        private static readonly string CourtPersonnelPath = System.IO.Path.Combine(DataDir, "court_personnel.json");

        /// <summary>
        /// Reads court_personnel.json and installs a roster with CourtPersonnelDatabase.Use. It
        /// takes no return value, so callers read the result back through CourtPersonnelDatabase.
        /// </summary>
        public static void LoadCourtPersonnel()
        {
            var file = ReadFile<CourtPersonnelFile>(CourtPersonnelPath, "court personnel");
            // A missing or unparseable file installs the built-in default roster instead of an
            // empty one. An empty or partly filled file still goes on to build a roster, which may
            // have zero people in some roles.
            if (file == null)
            {
                CourtPersonnelDatabase.Use(CourtPersonnelDatabase.Default);
                return;
            }

            // Each role has its own fallback style for rows that leave Style blank. Duplicate
            // checking is done per role, so one name can appear as both a judge and a prosecutor.
            var judges = MapPersonnelRows(file.Judges, "judges", "Balanced");
            var prosecutors = MapPersonnelRows(file.Prosecutors, "prosecutors", "Case Reviewer");
            var defenseCounsel = MapPersonnelRows(file.DefenseCounsel, "defense counsel", "Steady Advocate");
            CourtPersonnelDatabase.Use(new CourtPersonnelRoster(judges, prosecutors, defenseCounsel));
            // The counts are read back from the database after Use, so they reflect rows that
            // survived MapPersonnelRows rather than the raw row counts in the file.
            Game.LogTrivial("[pdComp] Loaded court personnel from " + CourtPersonnelPath + ": "
                + $"{CourtPersonnelDatabase.Judges.Count} judges, "
                + $"{CourtPersonnelDatabase.Prosecutors.Count} prosecutors, "
                + $"{CourtPersonnelDatabase.DefenseCounsel.Count} defense counsel.");
        }

        /// <summary>
        /// Returns the charge list; on a missing or broken file it returns an empty list rather
        /// than null, so callers can always iterate it.
        /// </summary>
        public static List<ArrestCharge> LoadCharges()
        {
            var charges = new List<ArrestCharge>();
            // The file may be either a bare JSON array of rows or an object with a Charges
            // property; the lambda wraps the bare-array form into the same ChargesFile shape.
            var file = ReadCatalogFile<ChargesFile, ChargeRow>(ChargesPath, "charges", rows => new ChargesFile
            {
                Charges = rows,
            });
            if (file?.Charges == null)
            {
                return charges;
            }

            var skipped = 0;
            var repaired = 0;
            // rowNumber is 1-based and counts null rows too, so a generated code always matches
            // the row's position in the file.
            var rowNumber = 0;

            foreach (var row in file.Charges)
            {
                rowNumber++;
                if (row == null)
                {
                    skipped++;
                    LogSkip("charges", null, "empty row");
                    continue;
                }

                // The code is resolved before the description because the description falls back
                // to the code as its last resort. Both calls may bump repaired through the ref
                // argument.
                var code = ResolveChargeCode(row, rowNumber, ref repaired);
                var description = ResolveChargeDescription(row, code, ref repaired);
                // A row is kept only when it ends up with both a code and a description. Because
                // each one falls back to the other's sources, this fails only when the row carries
                // no usable text at all.
                if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(description))
                {
                    skipped++;
                    LogSkip("charges", code, "missing displayable code and description");
                    continue;
                }

                // Severity never fails here; an unreadable value is inferred and counted as a
                // repair.
                var severity = ResolveChargeSeverity(row, code, ref repaired);
                // An explicit wobbler flag, including false, overrides the legal class. Only when
                // the flag is absent does a legal class containing "wobbler" mark the charge.
                var wobbler = row.Wobbler ?? IsWobbler(row.LegalClass);

                // Optional numeric and flag fields fall back to safe defaults. A blank Category
                // becomes the severity name plus "s", for example "Misdemeanor" becomes
                // "Misdemeanors". CourtNotes falls back to Notes when the row has no CourtNotes of
                // its own.
                charges.Add(new ArrestCharge
                {
                    ChargeCode = code,
                    Description = description,
                    Severity = severity,
                    Tier = row.Tier ?? ChargeMetadata.TierFromSeverity(severity),
                    LegalClass = CleanLegalClass(row.LegalClass),
                    Statute = Clean(row.Statute),
                    Notes = Clean(row.Notes),
                    CourtNotes = Clean(row.CourtNotes ?? row.Notes),
                    Wobbler = wobbler,
                    SeriousFelony = row.SeriousFelony ?? false,
                    ViolentFelony = row.ViolentFelony ?? false,
                    Modifiers = MapModifiers(row.Modifiers, code),
                    Enhancements = MapEnhancements(row.Enhancements, code),
                    Category = !string.IsNullOrWhiteSpace(row.Category)
                        ? row.Category.Trim()
                        : severity + "s",
                });
                // Each charge is passed to ChargeMetadata.Normalize right after it is added, so it
                // sees the fully built object, defaults included.
                ChargeMetadata.Normalize(charges[charges.Count - 1]);
            }

            Game.LogTrivial($"[pdComp] Loaded {charges.Count} charges "
                + (skipped > 0 ? $"({skipped} skipped) " : "")
                + (repaired > 0 ? $"({repaired} repaired/defaulted) " : "")
                + $"from {ChargesPath}");
            return charges;
        }

        /// <summary>
        /// Mirrors LoadCharges for citations. Citations have no severity step, and their defaults
        /// come from CitationMetadata.
        /// </summary>
        public static List<CitationLine> LoadCitations()
        {
            var citations = new List<CitationLine>();
            var file = ReadCatalogFile<CitationsFile, CitationRow>(CitationsPath, "citations", rows => new CitationsFile
            {
                Citations = rows,
            });
            if (file?.Citations == null)
            {
                return citations;
            }

            var skipped = 0;
            var repaired = 0;
            var rowNumber = 0;

            foreach (var row in file.Citations)
            {
                rowNumber++;
                if (row == null)
                {
                    skipped++;
                    LogSkip("citations", null, "empty row");
                    continue;
                }

                var code = ResolveCitationCode(row, rowNumber, ref repaired);
                var description = ResolveCitationDescription(row, code, ref repaired);
                if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(description))
                {
                    skipped++;
                    LogSkip("citations", code, "missing displayable code and description");
                    continue;
                }

                // A missing Correctable counts as false before it feeds the enforcement-type
                // default, so an absent flag and an explicit false lead to the same default.
                var correctable = (row.Correctable ?? false);
                // The default enforcement type gets the raw row.Category, which may be null or
                // untrimmed, not the "Other" fallback that is stored on the citation.
                var enforcementType = Clean(row.EnforcementType)
                    ?? CitationMetadata.DefaultEnforcementType(row.Category, correctable);

                // Fine and Points default to 0 and Category to "Other". AppearanceRequired keeps
                // an explicit value; otherwise it is derived from the code, the raw category and
                // the enforcement type chosen above.
                citations.Add(new CitationLine
                {
                    ChargeCode = code,
                    Description = description,
                    Fine = row.Fine ?? 0,
                    Category = !string.IsNullOrWhiteSpace(row.Category) ? row.Category.Trim() : "Other",
                    Statute = Clean(row.Statute),
                    Points = row.Points ?? 0,
                    Correctable = correctable,
                    EnforcementType = enforcementType,
                    AppearanceRequired = row.AppearanceRequired ?? CitationMetadata.DefaultAppearanceRequired(code, row.Category, enforcementType),
                    Notes = Clean(row.Notes),
                });
            }

            Game.LogTrivial($"[pdComp] Loaded {citations.Count} citations "
                + (skipped > 0 ? $"({skipped} skipped) " : "")
                + (repaired > 0 ? $"({repaired} repaired/defaulted) " : "")
                + $"from {CitationsPath}");
            return citations;
        }

        /// <summary>
        /// Plain typed deserialization used only for the court personnel file. Both a missing file
        /// and any parse exception log a message and return null, which the caller treats as "use
        /// defaults".
        /// </summary>
        private static T ReadFile<T>(string path, string label) where T : class
        {
            if (!File.Exists(path))
            {
                Game.LogTrivial($"[pdComp] {label} catalog not found at {path}; using empty list.");
                return null;
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[pdComp] Failed to parse {path}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads a catalog that may be either a top-level array of rows or a wrapper object.
        /// fromRows builds the wrapper from a bare array, so callers only ever deal with TFile. It
        /// returns null on a missing file or any exception.
        /// </summary>
        private static TFile ReadCatalogFile<TFile, TRow>(
            string path,
            string label,
            Func<List<TRow>, TFile> fromRows) where TFile : class
        {
            if (!File.Exists(path))
            {
                Game.LogTrivial($"[pdComp] {label} catalog not found at {path}; using empty list.");
                return null;
            }

            try
            {
                using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(path)))
                {
                    // DateParseHandling.None keeps date-looking text as plain strings, so string
                    // fields such as Notes are not turned into dates.
                    DateParseHandling = DateParseHandling.None,
                })
                {
                    // Comments in the JSON are skipped, so hand-edited catalog files may contain
                    // them without failing the parse.
                    var token = JToken.ReadFrom(reader, new JsonLoadSettings
                    {
                        CommentHandling = CommentHandling.Ignore,
                    });

                    if (token.Type == JTokenType.Array)
                    {
                        // An array that deserializes to null is replaced with an empty list, so
                        // the wrapper always holds a list.
                        return fromRows(token.ToObject<List<TRow>>() ?? new List<TRow>());
                    }

                    return token.ToObject<TFile>();
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[pdComp] Failed to parse {path}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// code is null for rows that were dropped before any code could be resolved, and the log
        /// then shows "null".
        /// </summary>
        private static void LogSkip(string catalog, string code, string reason)
        {
            Game.LogTrivial($"[pdComp] {catalog} row skipped (code=\"{code ?? "null"}\"): {reason}");
        }

        private static void LogDefault(string catalog, string code, string reason)
        {
            Game.LogTrivial($"[pdComp] {catalog} row kept with default (code=\"{code ?? "null"}\"): {reason}");
        }

        /// <summary>
        /// Tries three sources in order: an explicit code, then the statute, then a generated code.
        /// For example, row 7 with no code or statute but with a description gets
        /// "CUSTOM.CHARGE.007". A row with no text in any of these fields returns null and is later
        /// skipped.
        /// </summary>
        private static string ResolveChargeCode(ChargeRow row, int rowNumber, ref int repaired)
        {
            var code = Clean(row.Code);
            if (code != null)
            {
                return code;
            }

            var statute = Clean(row.Statute);
            if (statute != null)
            {
                repaired++;
                LogDefault("charges", statute, "missing code; using statute");
                return statute;
            }

            if (HasAnyText(row.Description, row.Notes, row.CourtNotes))
            {
                repaired++;
                // The 000 format pads to at least three digits; row 1234 yields
                // "CUSTOM.CHARGE.1234", so codes stay unique per row position.
                var customCode = $"CUSTOM.CHARGE.{rowNumber:000}";
                LogDefault("charges", customCode, "missing code; generated custom code");
                return customCode;
            }

            return null;
        }

        /// <summary>
        /// Fallback order is Notes, CourtNotes, Statute, then the resolved code. Because the code
        /// is usually non-null by this point, this path almost always yields text.
        /// </summary>
        private static string ResolveChargeDescription(ChargeRow row, string code, ref int repaired)
        {
            var description = Clean(row.Description);
            if (description != null)
            {
                return description;
            }

            description = Clean(row.Notes) ?? Clean(row.CourtNotes) ?? Clean(row.Statute) ?? code;
            if (description != null)
            {
                repaired++;
                LogDefault("charges", code, "missing description; using best available text");
                return description;
            }

            return null;
        }

        /// <summary>
        /// Only an explicit severity that TryParseSeverity accepts avoids the repair count; every
        /// other case, including a missing value, is inferred, counted and logged.
        /// </summary>
        private static ChargeSeverity ResolveChargeSeverity(ChargeRow row, string code, ref int repaired)
        {
            if (TryParseSeverity(row.Severity, out var severity))
            {
                return severity;
            }

            severity = InferChargeSeverity(row);
            repaired++;
            LogDefault("charges", code, $"missing or unknown severity \"{row.Severity ?? "null"}\"; using {severity}");
            return severity;
        }

        /// <summary>
        /// Inference goes from the most specific field to the least: the legal class parsed as a
        /// severity, then the wobbler signals (treated as felony), then the tier, then keywords in
        /// the free text, and finally misdemeanor.
        /// </summary>
        private static ChargeSeverity InferChargeSeverity(ChargeRow row)
        {
            if (TryParseSeverity(row.LegalClass, out var severity))
            {
                return severity;
            }

            if (IsWobbler(row.LegalClass) || (row.Wobbler ?? false))
            {
                return ChargeSeverity.Felony;
            }

            if (row.Tier.HasValue)
            {
                return ChargeMetadata.SeverityFromTier(row.Tier.Value, ChargeSeverity.Misdemeanor);
            }

            // Keyword matching is case-insensitive and by substring over the joined category,
            // code, description and notes. The infraction words are checked first, so text that
            // contains both "citation" and "felony" yields Infraction.
            var haystack = $"{row.Category} {row.Code} {row.Description} {row.Notes}";
            if (Contains(haystack, "infraction") || Contains(haystack, "citation") || Contains(haystack, "cite"))
            {
                return ChargeSeverity.Infraction;
            }

            if (Contains(haystack, "felony") || Contains(haystack, "homicide") || Contains(haystack, "murder"))
            {
                return ChargeSeverity.Felony;
            }

            return ChargeSeverity.Misdemeanor;
        }

        /// <summary>
        /// Same three-step code resolution as for charges, with a CUSTOM.CITE prefix. Citations
        /// have no CourtNotes, so only Description and Notes count toward generating a code.
        /// </summary>
        private static string ResolveCitationCode(CitationRow row, int rowNumber, ref int repaired)
        {
            var code = Clean(row.Code);
            if (code != null)
            {
                return code;
            }

            var statute = Clean(row.Statute);
            if (statute != null)
            {
                repaired++;
                LogDefault("citations", statute, "missing code; using statute");
                return statute;
            }

            if (HasAnyText(row.Description, row.Notes))
            {
                repaired++;
                var customCode = $"CUSTOM.CITE.{rowNumber:000}";
                LogDefault("citations", customCode, "missing code; generated custom code");
                return customCode;
            }

            return null;
        }

        /// <summary>
        /// Fallback order is Notes, Statute, then the resolved code, with each use counted as a
        /// repair.
        /// </summary>
        private static string ResolveCitationDescription(CitationRow row, string code, ref int repaired)
        {
            var description = Clean(row.Description);
            if (description != null)
            {
                return description;
            }

            description = Clean(row.Notes) ?? Clean(row.Statute) ?? code;
            if (description != null)
            {
                repaired++;
                LogDefault("citations", code, "missing description; using best available text");
                return description;
            }

            return null;
        }

        /// <summary>
        /// On false the out value is left as Misdemeanor, so callers must check the return value
        /// before using it. Matching first tries a case-insensitive enum name and then falls back
        /// to loose spellings.
        /// </summary>
        private static bool TryParseSeverity(string value, out ChargeSeverity severity)
        {
            severity = ChargeSeverity.Misdemeanor;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (Enum.TryParse(value, true, out severity))
            {
                return true;
            }

            var normalized = Clean(value);
            if (normalized == null)
            {
                return false;
            }

            // Spaces, hyphens, underscores and dots are stripped before matching. For example,
            // "Misd." becomes "misd" and maps to Misdemeanor, and "Felony - Class B" becomes
            // "felonyclassb", which contains "felony".
            normalized = normalized
                .Replace(" ", "")
                .Replace("-", "")
                .Replace("_", "")
                .Replace(".", "")
                .ToLowerInvariant();

            // The order of these checks decides mixed text: "misdemeanor or felony" contains
            // "misdemeanor" first and yields Misdemeanor, while any text containing "infraction"
            // yields Infraction.
            if (normalized.Contains("infraction") || normalized == "ticket" || normalized == "citation" || normalized == "cite")
            {
                severity = ChargeSeverity.Infraction;
                return true;
            }

            if (normalized.Contains("misdemeanor") || normalized.Contains("misdemeanour") || normalized == "misd" || normalized == "misdo")
            {
                severity = ChargeSeverity.Misdemeanor;
                return true;
            }

            if (normalized.Contains("felony") || normalized == "fel")
            {
                severity = ChargeSeverity.Felony;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Normalizes a legal class for display. Any value containing "wobbler" becomes "Wobbler",
        /// a recognizable severity becomes its enum name (for example "misd" becomes
        /// "Misdemeanor"), and any other value such as "Class A" is only trimmed.
        /// </summary>
        private static string CleanLegalClass(string value)
        {
            var cleaned = Clean(value);
            if (cleaned == null)
            {
                return null;
            }

            if (IsWobbler(cleaned))
            {
                return "Wobbler";
            }

            if (TryParseSeverity(cleaned, out var severity))
            {
                return severity.ToString();
            }

            return cleaned;
        }

        private static bool IsWobbler(string value)
        {
            return Contains(value, "wobbler");
        }

        /// <summary>
        /// This is null-tolerant and case-insensitive, so callers can pass row fields without
        /// checking them for null first.
        /// </summary>
        private static bool Contains(string value, string token)
        {
            return value != null && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true if at least one argument has non-whitespace text; with no arguments it
        /// returns false.
        /// </summary>
        private static bool HasAnyText(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Produces ids such as "modifier_003" for the third row; the rowNumber that callers pass
        /// in counts skipped rows as well.
        /// </summary>
        private static string FallbackId(string prefix, int index)
        {
            return $"{prefix}_{index:000}";
        }

        /// <summary>
        /// Maps the optional modifier rows of one charge. A null list gives an empty list, and rows
        /// with no identifying text are dropped silently, without a log line or a skip count.
        /// </summary>
        private static List<ChargeModifier> MapModifiers(List<ChargeModifierRow> rows, string chargeCode)
        {
            var mapped = new List<ChargeModifier>();
            if (rows == null)
            {
                return mapped;
            }

            var rowNumber = 0;
            foreach (var row in rows)
            {
                rowNumber++;
                if (row == null || !HasAnyText(row.Id, row.Label, row.Code, row.Description, row.Notes))
                {
                    continue;
                }

                var id = Clean(row.Id) ?? FallbackId("modifier", rowNumber);
                // The label falls back through Description and Code to a numbered placeholder such
                // as "Modifier 2", so every kept modifier has a label.
                var label = Clean(row.Label) ?? Clean(row.Description) ?? Clean(row.Code) ?? $"Modifier {rowNumber}";
                // Unlike a charge, a modifier's severity is left null when it cannot be parsed,
                // instead of being inferred.
                ChargeSeverity? severity = null;
                if (TryParseSeverity(row.Severity, out var parsedSeverity))
                {
                    severity = parsedSeverity;
                }

                mapped.Add(new ChargeModifier
                {
                    Id = id,
                    Label = label,
                    Group = Clean(row.Group),
                    Code = Clean(row.Code),
                    Description = Clean(row.Description),
                    Severity = severity,
                    Tier = row.Tier,
                    LegalClass = CleanLegalClass(row.LegalClass),
                    Statute = Clean(row.Statute),
                    Notes = Clean(row.Notes),
                    Wobbler = row.Wobbler,
                    SeriousFelony = row.SeriousFelony,
                    ViolentFelony = row.ViolentFelony,
                    CourtWeight = row.CourtWeight ?? 0,
                    Tags = row.Tags ?? new List<string>(),
                });

                // The generated-id log uses the parent charge code, because the modifier itself
                // may have no identifying code.
                if (string.IsNullOrWhiteSpace(row.Id))
                {
                    LogDefault("charge modifiers", chargeCode, "missing id; generated " + id);
                }
            }

            return mapped;
        }

        /// <summary>
        /// Follows the same skip, id and label rules as MapModifiers. A missing TrueEnhancement
        /// counts as true, and missing numeric fields count as 0.
        /// </summary>
        private static List<ChargeEnhancement> MapEnhancements(List<ChargeEnhancementRow> rows, string chargeCode)
        {
            var mapped = new List<ChargeEnhancement>();
            if (rows == null)
            {
                return mapped;
            }

            var rowNumber = 0;
            foreach (var row in rows)
            {
                rowNumber++;
                if (row == null || !HasAnyText(row.Id, row.Label, row.Code, row.Description, row.Notes))
                {
                    continue;
                }

                var id = Clean(row.Id) ?? FallbackId("enhancement", rowNumber);
                var label = Clean(row.Label) ?? Clean(row.Description) ?? Clean(row.Code) ?? $"Enhancement {rowNumber}";
                mapped.Add(new ChargeEnhancement
                {
                    Id = id,
                    Code = Clean(row.Code),
                    Label = label,
                    Description = Clean(row.Description),
                    Statute = Clean(row.Statute),
                    Notes = Clean(row.Notes),
                    TierDelta = row.TierDelta ?? 0,
                    CourtWeight = row.CourtWeight ?? 0,
                    SentenceMonths = row.SentenceMonths ?? 0,
                    TrueEnhancement = row.TrueEnhancement ?? true,
                    Tags = row.Tags ?? new List<string>(),
                });

                if (string.IsNullOrWhiteSpace(row.Id))
                {
                    LogDefault("charge enhancements", chargeCode, "missing id; generated " + id);
                }
            }

            return mapped;
        }

        /// <summary>
        /// Builds the profiles for one role. Rows with a blank name are skipped and logged. Names
        /// are trimmed and compared case-insensitively, so " Name " and "name" collide and only the
        /// first one is kept.
        /// </summary>
        private static List<CourtPersonnelProfile> MapPersonnelRows(
            List<CourtPersonnelRow> rows,
            string catalog,
            string defaultStyle)
        {
            var profiles = new List<CourtPersonnelProfile>();
            if (rows == null)
            {
                return profiles;
            }

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                if (row == null || string.IsNullOrWhiteSpace(row.Name))
                {
                    LogSkip(catalog, row?.Name, "missing name");
                    continue;
                }

                var name = row.Name.Trim();
                if (!names.Add(name))
                {
                    LogSkip(catalog, name, "duplicate name");
                    continue;
                }

                // Bias values are clamped to -10..10 and the sentence multiplier to 0.75..1.35. A
                // missing Style falls back to the role's default, and a missing Tendency to a
                // fixed sentence.
                profiles.Add(new CourtPersonnelProfile
                {
                    Name = name,
                    Style = Clean(row.Style) ?? defaultStyle,
                    Tendency = Clean(row.Tendency) ?? "No special tendency.",
                    Department = Clean(row.Department),
                    ConvictionBias = ClampBias(row.ConvictionBias),
                    PleaBias = ClampBias(row.PleaBias),
                    DismissalBias = ClampBias(row.DismissalBias),
                    AcquittalBias = ClampBias(row.AcquittalBias),
                    SentenceMultiplier = ClampSentenceMultiplier(row.SentenceMultiplier),
                });
            }

            return profiles;
        }

        /// <summary>
        /// This is the central normalization step: whitespace-only text becomes null, so the ??
        /// chains across the loader treat blank fields as missing.
        /// </summary>
        private static string Clean(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Example: 15 becomes 10, -12 becomes -10, and 4 stays 4. A bias missing from the JSON is
        /// already 0 here.
        /// </summary>
        private static int ClampBias(int value)
        {
            if (value < -10)
            {
                return -10;
            }
            if (value > 10)
            {
                return 10;
            }
            return value;
        }

        /// <summary>
        /// A zero or negative value means "unset" and becomes the neutral 1.0 rather than the 0.75
        /// floor. For example, 0.5 becomes 0.75, 2 becomes 1.35, and -1 becomes 1.0.
        /// </summary>
        private static double ClampSentenceMultiplier(double value)
        {
            if (value <= 0)
            {
                return 1.0;
            }
            if (value < 0.75)
            {
                return 0.75;
            }
            if (value > 1.35)
            {
                return 1.35;
            }
            return value;
        }

        private sealed class CourtPersonnelFile
        {
            public string Schema { get; set; }
            public List<CourtPersonnelRow> Judges { get; set; }
            public List<CourtPersonnelRow> Prosecutors { get; set; }
            public List<CourtPersonnelRow> DefenseCounsel { get; set; }
        }

        /// <summary>
        /// The bias fields are non-nullable, so a missing key reads as 0. SentenceMultiplier starts
        /// at 1.0, so a missing key keeps the neutral value.
        /// </summary>
        private sealed class CourtPersonnelRow
        {
            public string Name { get; set; }
            public string Style { get; set; }
            public string Tendency { get; set; }
            public string Department { get; set; }
            public int ConvictionBias { get; set; }
            public int PleaBias { get; set; }
            public int DismissalBias { get; set; }
            public int AcquittalBias { get; set; }
            public double SentenceMultiplier { get; set; } = 1.0;
        }

        private sealed class ChargesFile
        {
            public List<ChargeRow> Charges { get; set; }
        }

        /// <summary>
        /// Nearly every field is nullable so the loader can tell an absent key from an explicit
        /// false or 0 and apply its own defaults.
        /// </summary>
        private sealed class ChargeRow
        {
            public string Code { get; set; }
            public string Description { get; set; }
            public string Severity { get; set; }
            public int? Tier { get; set; }
            public string LegalClass { get; set; }
            public string Statute { get; set; }
            public string Notes { get; set; }
            public string CourtNotes { get; set; }
            public bool? Wobbler { get; set; }
            public bool? SeriousFelony { get; set; }
            public bool? ViolentFelony { get; set; }
            public decimal? Fine { get; set; }
            public string Category { get; set; }
            public List<ChargeModifierRow> Modifiers { get; set; }
            public List<ChargeEnhancementRow> Enhancements { get; set; }
        }

        private sealed class ChargeModifierRow
        {
            public string Id { get; set; }
            public string Label { get; set; }
            public string Group { get; set; }
            public string Code { get; set; }
            public string Description { get; set; }
            public string Severity { get; set; }
            public int? Tier { get; set; }
            public string LegalClass { get; set; }
            public string Statute { get; set; }
            public string Notes { get; set; }
            public bool? Wobbler { get; set; }
            public bool? SeriousFelony { get; set; }
            public bool? ViolentFelony { get; set; }
            public int? CourtWeight { get; set; }
            public List<string> Tags { get; set; }
        }

        private sealed class ChargeEnhancementRow
        {
            public string Id { get; set; }
            public string Code { get; set; }
            public string Label { get; set; }
            public string Description { get; set; }
            public string Statute { get; set; }
            public string Notes { get; set; }
            public int? TierDelta { get; set; }
            public int? CourtWeight { get; set; }
            public int? SentenceMonths { get; set; }
            public bool? TrueEnhancement { get; set; }
            public List<string> Tags { get; set; }
        }

        private sealed class CitationsFile
        {
            public List<CitationRow> Citations { get; set; }
        }

        /// <summary>
        /// Nullable Fine, Points and flags let LoadCitations choose defaults only when a key is
        /// absent, leaving explicit zeros and false values as written.
        /// </summary>
        private sealed class CitationRow
        {
            public string Code { get; set; }
            public string Description { get; set; }
            public decimal? Fine { get; set; }
            public string Category { get; set; }
            public string Statute { get; set; }
            public int? Points { get; set; }
            public bool? Correctable { get; set; }
            public string EnforcementType { get; set; }
            public bool? AppearanceRequired { get; set; }
            public string Notes { get; set; }
        }
    }
}
