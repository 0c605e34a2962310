/*
 * Builds a catalog of STP search items from two XML files in the StopThePed plugin folder and
 * turns item descriptions into EvidenceItem records. Load reads PatDownItems.xml as Ped scope and
 * VehicleItems.xml as Vehicle scope, drops duplicate keys and sorts the result. Evidence kind
 * comes from keyword matching on the description, and strength from that kind plus the tier.
 * TierForDescription calls Load, reading both files again on every lookup, and falls back to
 * Yellow whenever no tier can be found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using pdComp.Data.Models;

namespace pdComp.Integration
{
    internal class StpSearchCatalogItem
    {
        public string Scope { get; set; }
        public string Tier { get; set; }
        public string Chance { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Used by Load to drop duplicates; because scope is part of the key, only duplicates
        /// within the same file collapse.
        /// </summary>
        public string Key
        {
            get { return Scope + "|" + Tier + "|" + Description; }
        }
    }

    internal static class StpSearchCatalog
    {
        public static List<StpSearchCatalogItem> Load()
        {
            var items = new List<StpSearchCatalogItem>();
            items.AddRange(LoadFile(Path.Combine(StpFolder, "PatDownItems.xml"), "Ped"));
            items.AddRange(LoadFile(Path.Combine(StpFolder, "VehicleItems.xml"), "Vehicle"));

            // Grouping ignores case and keeps the first item in load order; sorting is by scope,
            // then Red, Yellow, Green, then description.
            return items
                .GroupBy(i => i.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(i => i.Scope, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => TierOrder(i.Tier))
                .ThenBy(i => i.Description, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static pdComp.Data.Models.EvidenceItem ToEvidence(StpSearchCatalogItem item, string subjectFullName, string vehicleFoundOn)
        {
            // Returns null for a null item or blank description rather than building an empty
            // record.
            if (item == null || String.IsNullOrWhiteSpace(item.Description)) return null;
            return ToEvidenceFromDescription(item.Description, item.Scope, item.Tier, subjectFullName, vehicleFoundOn);
        }

        public static pdComp.Data.Models.EvidenceItem ToEvidenceFromDescription(string description, string scope, string tier,
            string subjectFullName, string vehicleFoundOn)
        {
            if (String.IsNullOrWhiteSpace(description)) return null;

            // Vehicle items get no subject name and take vehicleFoundOn; every other scope is
            // recorded as found on "Subject".
            bool vehicle = String.Equals(scope, "Vehicle", StringComparison.OrdinalIgnoreCase);
            var kind = KindFor(description);
            return new pdComp.Data.Models.EvidenceItem
            {
                SubjectFullName = vehicle ? null : subjectFullName,
                Description = description.Trim(),
                Kind = kind,
                Strength = StrengthFor(tier, kind),
                RequiresAnalysis = false,
                HasBeenAnalyzed = false,
                BaggedAt = DateTime.UtcNow,
                Source = "Stop The Ped search",
                FoundOn = vehicle ? vehicleFoundOn : "Subject"
            };
        }

        public static string TierForDescription(string description, string scope)
        {
            // A blank description, no match, a match with a blank tier, or any exception all
            // return "Yellow"; both descriptions are trimmed before comparing.
            if (String.IsNullOrWhiteSpace(description)) return "Yellow";
            try
            {
                var match = Load().FirstOrDefault(i =>
                    String.Equals(i.Scope, scope, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(i.Description?.Trim(), description.Trim(), StringComparison.OrdinalIgnoreCase));
                return String.IsNullOrWhiteSpace(match?.Tier) ? "Yellow" : match.Tier;
            }
            catch { return "Yellow"; }
        }

        private static IEnumerable<StpSearchCatalogItem> LoadFile(string path, string scope)
        {
            // A missing or unparsable file yields nothing; the iterator runs lazily when Load's
            // AddRange enumerates it.
            if (!File.Exists(path)) yield break;

            XDocument doc;
            try { doc = XDocument.Load(path); }
            catch { yield break; }

            // Each child of the root is a tier group; only its direct Item children are read.
            foreach (var tierNode in doc.Root?.Elements() ?? Enumerable.Empty<XElement>())
            {
                // The tier comes from the element name's prefix, so an element named RedItems maps
                // to Red and any unmatched name maps to Green.
                string tier = TierFromElement(tierNode.Name.LocalName);
                foreach (var itemNode in tierNode.Elements("Item"))
                {
                    string description = (itemNode.Value ?? String.Empty).Trim();
                    if (String.IsNullOrWhiteSpace(description)) continue;
                    yield return new StpSearchCatalogItem
                    {
                        Scope = scope,
                        Tier = tier,
                        Chance = ((string)itemNode.Attribute("chance") ?? "normal").Trim(),
                        Description = description
                    };
                }
            }
        }

        private static EvidenceKind KindFor(string value)
        {
            // Categories are tried in order and the first hit wins, so "Knife and handgun" becomes
            // Firearm. Matching is a case-insensitive substring test, so "id" also matches inside
            // "Liquid".
            if (ContainsAny(value, "gun", "pistol", "rifle", "firearm", "ammo", "ammunition", "revolver", "shotgun", "ar-15", "sniper"))
                return EvidenceKind.Firearm;
            if (ContainsAny(value, "knife", "weapon", "explosive", "bomb", "ied", "grenade", "machete", "hatchet", "axe", "baton", "nightstick", "nunchuck", "tazer"))
                return EvidenceKind.Weapon;
            if (ContainsAny(value, "drug", "cocaine", "meth", "heroin", "heroine", "fentanyl", "marijuana", "weed", "pcp", "pill", "powder", "crystal", "blotter", "shrooms"))
                return EvidenceKind.Drug;
            if (ContainsAny(value, "cash", "money", "bills", "$"))
                return EvidenceKind.Currency;
            if (ContainsAny(value, "id", "card", "paperwork", "document", "letter", "ticket", "passport", "visa"))
                return EvidenceKind.Document;
            if (ContainsAny(value, "lockpick", "tool", "cutter", "screwdriver", "crowbar", "hammer", "scale"))
                return EvidenceKind.Tool;
            return EvidenceKind.General;
        }

        private static EvidenceStrength StrengthFor(string tier, EvidenceKind kind)
        {
            // Drugs and firearms are Strong whatever their tier; otherwise Red is Strong, Yellow
            // Moderate, and anything else, including null, Weak.
            if (kind == EvidenceKind.Drug || kind == EvidenceKind.Firearm) return EvidenceStrength.Strong;
            if (String.Equals(tier, "Red", StringComparison.OrdinalIgnoreCase)) return EvidenceStrength.Strong;
            if (String.Equals(tier, "Yellow", StringComparison.OrdinalIgnoreCase)) return EvidenceStrength.Moderate;
            return EvidenceStrength.Weak;
        }

        private static string TierFromElement(string name)
        {
            if (name.StartsWith("Red", StringComparison.OrdinalIgnoreCase)) return "Red";
            if (name.StartsWith("Yellow", StringComparison.OrdinalIgnoreCase)) return "Yellow";
            return "Green";
        }

        private static int TierOrder(string tier)
        {
            // Sort weights put Red first and treat any unrecognised tier like Green.
            if (String.Equals(tier, "Red", StringComparison.OrdinalIgnoreCase)) return 0;
            if (String.Equals(tier, "Yellow", StringComparison.OrdinalIgnoreCase)) return 1;
            return 2;
        }

        private static bool ContainsAny(string value, params string[] needles)
        {
            // A blank value never matches, so KindFor falls through to General.
            if (String.IsNullOrWhiteSpace(value)) return false;
            foreach (var n in needles)
                if (value.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static string StpFolder
        {
            // Relative path, resolved against the process's current working directory.
            get { return Path.Combine("Plugins", "LSPDFR", "StopThePed"); }
        }
    }
}
