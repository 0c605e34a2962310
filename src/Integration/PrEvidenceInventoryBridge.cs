/*
 * Copies PR's searched-vehicle items and bagged inventory into pdComp's EvidenceRegistry. All PR
 * types are found by name and read through reflection, except the vehicle search list, which comes
 * from PR's public API. Vehicle import needs PR's runtime data to mark the vehicle as searched;
 * each item is then converted by PrIdentificationBridge.ConvertSearchItem and labelled with the
 * vehicle's plate. Bagged import reads the vehicle inventory and four player inventory lists and
 * classifies each item by kind, strength and analysis state before handing the batch to
 * MarkBaggedFromExternal. ClearBaggedEvidence empties both PR stores. Each public entry point
 * returns early when PR isn't loaded and logs exceptions instead of throwing them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rage;
using Rage.Native;
using pdComp.Data.Models;
using pdComp.Tracking;

namespace pdComp.Integration
{
    // PR owns its own search result objects. For the photo-bag handoff we read
    // the public fields via reflection, then let pdComp register equivalent
    // first-class evidence under its own Evidence Bag numbers.
    internal static class PrEvidenceInventoryBridge
    {
        /// <summary>
        /// One-shot log flags shared across all calls. Each failure kind is logged only the first
        /// time, and nothing resets these flags.
        /// </summary>
        private static bool _vehicleSearchStateUnavailableLogged;
        private static bool _vehicleEvidenceLocationUnavailableLogged;
        private static bool _vehicleSearchItemsUnavailableLogged;

        // Reads PR's vehicle search result and imports it under pdComp's own
        // evidence numbers.
        public static void SyncVehicleSearchEvidence(
            EvidenceRegistry evidence,
            Vehicle vehicle,
            string subjectFullName = null)
        {
            if (evidence == null || vehicle == null || !IsPrLoaded()) return;
            try
            {
                if (!vehicle.Exists()) return;
                // Returns false both when the vehicle is unsearched and when any reflection lookup
                // fails, so an unreadable PR state imports nothing.
                if (!HasVehicleBeenSearched(vehicle)) return;
                string location = VehicleEvidenceLocation(vehicle);
                // GetVehicleSearchItemsSafe returns an empty list rather than null or an
                // exception, so this loop needs no guard.
                foreach (var item in GetVehicleSearchItemsSafe(vehicle))
                {
                    // A per-item try lets one bad item be logged and skipped without aborting the
                    // rest of the vehicle's items.
                    try
                    {
                        var evidenceItem = PrIdentificationBridge.ConvertSearchItem(item, null, location);
                        if (evidenceItem != null) evidence.AddOrUpdate(evidenceItem);
                    }
                    catch (Exception ex)
                    {
                        Game.LogTrivial("[pdComp] PR vehicle evidence item skipped: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] PR vehicle evidence import failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Gathers PR's bagged items and, only when there is at least one, passes them with the
        /// subject name to the registry in a single call.
        /// </summary>
        public static void SyncBaggedEvidence(
            EvidenceRegistry evidence,
            string subjectFullName = null)
        {
            if (evidence == null || !IsPrLoaded()) return;
            try
            {
                var items = GetInventoryEvidence();
                if (items.Count > 0) evidence.MarkBaggedFromExternal(items, subjectFullName);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] PR bagged evidence sync failed: " + ex.Message);
            }
        }

        // Explicit player action for the bag UI: clear the PR evidence store
        // after pdComp has kept its own first-class copy.
        public static int ClearBaggedEvidence()
        {
            if (!IsPrLoaded()) return 0;
            try
            {
                // GetPrAssembly can still return null here; both clear helpers tolerate a null
                // assembly and then do nothing.
                var pr = GetPrAssembly();
                // Clears both PR's vehicle and player inventories; the count
                // reported is the vehicle inventory's.
                int count = ClearVehicleInventory(pr);
                ClearPlayerInventory(pr);
                return count;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] PR bagged evidence clear failed: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Vehicle inventory items come first and fall back to the trunk label; player inventory
        /// items come after them.
        /// </summary>
        private static List<EvidenceExternalState> GetInventoryEvidence()
        {
            var pr = GetPrAssembly();
            if (pr == null) return new List<EvidenceExternalState>();

            var list = new List<EvidenceExternalState>();
            list.AddRange(ReadInventoryEvidence(GetVehicleInventory(pr), "Patrol vehicle trunk"));
            list.AddRange(GetPlayerInventoryEvidence(pr));
            return list;
        }

        /// <summary>
        /// Reads four static lists from PR's player inventory type in a fixed order: drugs,
        /// firearms, weapons, misc. A missing field yields null, which ReadInventoryEvidence turns
        /// into an empty list.
        /// </summary>
        private static List<EvidenceExternalState> GetPlayerInventoryEvidence(Assembly pr)
        {
            var type = pr?.GetType("PolicingRedefined.Interaction.Modules.General.PlayerInventory", false);
            if (type == null) return new List<EvidenceExternalState>();

            var list = new List<EvidenceExternalState>();
            list.AddRange(ReadInventoryEvidence(GetStaticField(type, "DrugItems"), "Player inventory"));
            list.AddRange(ReadInventoryEvidence(GetStaticField(type, "FirearmItems"), "Player inventory"));
            list.AddRange(ReadInventoryEvidence(GetStaticField(type, "WeaponItems"), "Player inventory"));
            list.AddRange(ReadInventoryEvidence(GetStaticField(type, "MiscItems"), "Player inventory"));
            return list;
        }

        /// <summary>
        /// A null or non-enumerable inventory yields an empty list. Items whose value reads as
        /// blank come back null from ReadEvidenceState and are dropped here.
        /// </summary>
        private static List<EvidenceExternalState> ReadInventoryEvidence(object inventory, string fallbackFoundOn)
        {
            var list = new List<EvidenceExternalState>();
            if (!(inventory is IEnumerable enumerable)) return list;
            foreach (var entry in enumerable)
            {
                // For dictionary-shaped inventories the key is the item. Any other entry, or an
                // entry whose Key is null, is used as the item itself.
                var value = GetDictionaryEntryKey(entry) ?? entry;
                var evidenceItem = ReadEvidenceState(value, fallbackFoundOn);
                if (evidenceItem != null && !string.IsNullOrWhiteSpace(evidenceItem.Description)) list.Add(evidenceItem);
            }
            return list;
        }

        private static int ClearVehicleInventory(Assembly pr)
        {
            var inventory = GetVehicleInventory(pr);
            if (inventory == null) return 0;
            // The count is taken before Clear runs so that it reports how many items were removed;
            // if no Clear method is found, the count is still returned.
            int count = CountOf(inventory);
            var clear = inventory.GetType().GetMethod("Clear", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            clear?.Invoke(inventory, null);
            return count;
        }

        /// <summary>
        /// PR's vehicle inventory is the static field Inventory on its VehicleInventory type; it is
        /// null when either the type or the field is missing.
        /// </summary>
        private static object GetVehicleInventory(Assembly pr)
        {
            var type = pr?.GetType("PolicingRedefined.Interaction.Modules.General.VehicleInventory", false);
            return type == null ? null : GetStaticField(type, "Inventory");
        }

        /// <summary>
        /// Static members are looked up at any visibility; a missing type or field yields null
        /// instead of an exception.
        /// </summary>
        private static object GetStaticField(Type type, string name)
        {
            var field = type?.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(null);
        }

        /// <summary>
        /// Invokes PR's static PlayerInventory.Clear with no arguments; a missing type or method
        /// leaves the player inventory untouched.
        /// </summary>
        private static void ClearPlayerInventory(Assembly pr)
        {
            var type = pr?.GetType("PolicingRedefined.Interaction.Modules.General.PlayerInventory", false);
            var clear = type?.GetMethod("Clear", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            clear?.Invoke(null, null);
        }

        /// <summary>
        /// Uses non-generic ICollection first, then any int Count property found by reflection, and
        /// otherwise 0.
        /// </summary>
        private static int CountOf(object collection)
        {
            if (collection is ICollection col) return col.Count;
            var count = collection.GetType().GetProperty("Count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(collection);
            return count is int n ? n : 0;
        }

        /// <summary>
        /// Handles both non-generic DictionaryEntry and any object with a public Key property, such
        /// as KeyValuePair.
        /// </summary>
        private static object GetDictionaryEntryKey(object entry)
        {
            if (entry is DictionaryEntry de) return de.Key;
            return entry.GetType().GetProperty("Key")?.GetValue(entry);
        }

        /// <summary>
        /// Prefers a string Value field and otherwise uses ToString, then strips ~x~ markers. Any
        /// reflection error yields null.
        /// </summary>
        private static string ReadSearchItemValue(object searchItem)
        {
            if (searchItem == null) return null;
            try
            {
                var t = searchItem.GetType();
                var valueField = t.GetField("Value", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return CleanSearchItemValue(valueField?.GetValue(searchItem) as string ?? searchItem.ToString());
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null for a null item or a blank value, and that null is how callers skip the
        /// entry.
        /// </summary>
        private static EvidenceExternalState ReadEvidenceState(object searchItem, string fallbackFoundOn)
        {
            if (searchItem == null) return null;
            string value = ReadSearchItemValue(searchItem);
            if (string.IsNullOrWhiteSpace(value)) return null;

            // Kind is worked out first because both RequiresAnalysis and StrengthFor branch on it.
            var kind = KindFor(searchItem, value);
            bool requiresAnalysis = RequiresAnalysis(searchItem, kind);
            bool analyzed = ReadBoolMember(searchItem, "HasBeenAnalyzed");
            return new EvidenceExternalState
            {
                Description = value.Trim(),
                RequiresAnalysis = requiresAnalysis,
                HasBeenAnalyzed = analyzed,
                Kind = kind,
                Strength = StrengthFor(searchItem, value, kind, analyzed),
                FoundOn = ReadFoundOn(searchItem, fallbackFoundOn),
            };
        }

        /// <summary>
        /// The type name is checked before the description, and Firearm before Weapon. Description
        /// matches are case-insensitive substrings, and the first group to match wins in this
        /// order: firearm, weapon, drug, currency, document, tool. For example, "Bag of weed and
        /// cash" is a Drug because the drug check runs before currency, and "Weapon ammo" is a
        /// Firearm because "ammo" is checked first.
        /// </summary>
        private static EvidenceKind KindFor(object searchItem, string value)
        {
            string typeName = searchItem?.GetType().Name ?? string.Empty;
            if (Contains(typeName, "Firearm")) return EvidenceKind.Firearm;
            if (Contains(typeName, "Weapon")) return EvidenceKind.Weapon;
            if (Contains(typeName, "Drug")) return EvidenceKind.Drug;

            if (Contains(value, "gun") || Contains(value, "pistol") || Contains(value, "rifle") ||
                Contains(value, "firearm") || Contains(value, "ammo") || Contains(value, "ammunition")) return EvidenceKind.Firearm;
            if (Contains(value, "knife") || Contains(value, "weapon") || Contains(value, "explosive") ||
                Contains(value, "bomb") || Contains(value, "ied") || Contains(value, "grenade")) return EvidenceKind.Weapon;
            if (Contains(value, "drug") || Contains(value, "cocaine") || Contains(value, "meth") ||
                Contains(value, "heroin") || Contains(value, "fentanyl") || Contains(value, "marijuana") ||
                Contains(value, "weed") || Contains(value, "pcp") || Contains(value, "pills")) return EvidenceKind.Drug;
            if (Contains(value, "cash") || Contains(value, "currency") || Contains(value, "bills")) return EvidenceKind.Currency;
            if (Contains(value, "id") || Contains(value, "card") || Contains(value, "paperwork") ||
                Contains(value, "document") || Contains(value, "letter") || Contains(value, "note")) return EvidenceKind.Document;
            if (Contains(value, "lock") || Contains(value, "tool") || Contains(value, "cutter") ||
                Contains(value, "skimmer")) return EvidenceKind.Tool;
            return EvidenceKind.General;
        }

        /// <summary>
        /// A firearm is Verified if stolen, if FirearmState contains "Scratched", or if the
        /// description says "scratched"; otherwise it is Verified once analyzed and Strong before
        /// that. Drugs follow the same analyzed rule. Weapons, documents and tools are Moderate,
        /// and currency and general items are Weak.
        /// </summary>
        private static EvidenceStrength StrengthFor(object searchItem, string value, EvidenceKind kind, bool analyzed)
        {
            if (kind == EvidenceKind.Firearm)
            {
                string state = ReadMember(searchItem, "FirearmState")?.ToString();
                if (ReadBoolMember(searchItem, "IsStolen") || Contains(state, "Scratched") || Contains(value, "scratched"))
                    return EvidenceStrength.Verified;
                return analyzed ? EvidenceStrength.Verified : EvidenceStrength.Strong;
            }
            if (kind == EvidenceKind.Drug)
                return analyzed ? EvidenceStrength.Verified : EvidenceStrength.Strong;
            if (kind == EvidenceKind.Weapon || kind == EvidenceKind.Document || kind == EvidenceKind.Tool)
                return EvidenceStrength.Moderate;
            return EvidenceStrength.Weak;
        }

        /// <summary>
        /// Drugs and firearms always need analysis. Any other kind needs it only if PR's object has
        /// a HasBeenAnalyzed member at all, whatever that member's value.
        /// </summary>
        private static bool RequiresAnalysis(object searchItem, EvidenceKind kind)
        {
            if (kind == EvidenceKind.Drug || kind == EvidenceKind.Firearm) return true;
            return HasField(searchItem, "HasBeenAnalyzed") || HasProperty(searchItem, "HasBeenAnalyzed");
        }

        private static bool HasField(object target, string name) =>
            target?.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;

        private static bool HasProperty(object target, string name) =>
            target?.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;

        /// <summary>
        /// True only for a boxed bool true; a missing member or a non-bool value counts as false.
        /// </summary>
        private static bool ReadBoolMember(object target, string name) => ReadMember(target, name) is bool value && value;

        /// <summary>
        /// A field wins over a property with the same name; returns null when neither exists.
        /// </summary>
        private static object ReadMember(object target, string name)
        {
            if (target == null) return null;
            var type = target.GetType();
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null) return field.GetValue(target);
            return type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(target);
        }

        /// <summary>
        /// A non-blank FoundOnName wins, trimmed; next comes FoundOn's ToString; any error or
        /// missing member falls back to the caller's label.
        /// </summary>
        private static string ReadFoundOn(object searchItem, string fallback)
        {
            try
            {
                if (ReadMember(searchItem, "FoundOnName") is string name && !string.IsNullOrWhiteSpace(name)) return name.Trim();
                var value = ReadMember(searchItem, "FoundOn");
                if (value != null) return value.ToString();
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Produces "Vehicle ABC123" from a readable plate, or plain "Vehicle" when the plate is
        /// blank or reading it throws.
        /// </summary>
        private static string VehicleEvidenceLocation(Vehicle vehicle)
        {
            string plate = null;
            try
            {
                if (vehicle != null && vehicle.Exists()) plate = vehicle.LicensePlate?.Trim();
            }
            catch (Exception ex)
            {
                if (!_vehicleEvidenceLocationUnavailableLogged)
                {
                    _vehicleEvidenceLocationUnavailableLogged = true;
                    Game.LogTrivial("[pdComp] PR vehicle evidence plate unavailable: " + ex.Message);
                }
            }
            if (!string.IsNullOrWhiteSpace(plate))
                return "Vehicle " + plate;
            return "Vehicle";
        }

        private static List<PolicingRedefined.Interaction.Assets.SearchItem> GetVehicleSearchItemsSafe(Vehicle vehicle)
        {
            try
            {
                return PolicingRedefined.API.SearchItemsAPI.GetVehicleSearchItems(vehicle)
                    ?? new List<PolicingRedefined.Interaction.Assets.SearchItem>();
            }
            catch (Exception ex)
            {
                if (!_vehicleSearchItemsUnavailableLogged)
                {
                    _vehicleSearchItemsUnavailableLogged = true;
                    Game.LogTrivial("[pdComp] PR vehicle search items unavailable: " + ex.Message);
                }
                return new List<PolicingRedefined.Interaction.Assets.SearchItem>();
            }
        }

        /// <summary>
        /// If HasVehicleRuntimeData exists and returns false, GetVehicleRuntimeData is never
        /// called. The result is true only when the HasBeenSearched field holds bool true.
        /// </summary>
        private static bool HasVehicleBeenSearched(Vehicle vehicle)
        {
            try
            {
                var pr = GetPrAssembly();
                var controllerType = pr?.GetType("PolicingRedefined.Interaction.Assets.VehicleAttributes.VehicleRuntimeDataController", false);
                if (controllerType == null) return false;

                var hasMethod = FindVehicleMethod(controllerType, "HasVehicleRuntimeData");
                if (hasMethod != null)
                {
                    var has = hasMethod.Invoke(null, new object[] { vehicle });
                    if (has is bool b && !b) return false;
                }

                var getMethod = FindVehicleMethod(controllerType, "GetVehicleRuntimeData");
                var runtimeData = getMethod?.Invoke(null, new object[] { vehicle });
                if (runtimeData == null) return false;
                var flag = runtimeData.GetType().GetField("HasBeenSearched", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var value = flag?.GetValue(runtimeData);
                return value is bool searched && searched;
            }
            catch (Exception ex)
            {
                if (!_vehicleSearchStateUnavailableLogged)
                {
                    _vehicleSearchStateUnavailableLogged = true;
                    Game.LogTrivial("[pdComp] PR vehicle search state unavailable: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Filters by name and by a single parameter that can accept a Vehicle, so overloads can't
        /// cause the AmbiguousMatchException that a plain GetMethod(name) call throws.
        /// </summary>
        private static MethodInfo FindVehicleMethod(Type type, string name)
        {
            if (type == null) return null;
            return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.Ordinal) &&
                                     m.GetParameters().Length == 1 &&
                                     m.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(Vehicle)));
        }

        /// <summary>
        /// Null-tolerant, case-insensitive substring test, so any part such as "id" also matches
        /// inside longer words.
        /// </summary>
        private static bool Contains(string value, string part) =>
            (value ?? string.Empty).IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Removes every three-character ~x~ sequence. For example, "~r~Pistol~s~" loses "~r~" at
        /// index 0, i steps back to -1 and then becomes 0 again, and "~s~" is removed later,
        /// leaving "Pistol". Stepping back two places rechecks markers made adjacent by a removal.
        /// </summary>
        private static string CleanSearchItemValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var cleaned = value.Trim();
            for (int i = 0; i + 2 < cleaned.Length; i++)
            {
                if (cleaned[i] == '~' && cleaned[i + 2] == '~')
                {
                    cleaned = cleaned.Remove(i, 3);
                    i = Math.Max(-1, i - 2);
                }
            }
            return cleaned.Trim();
        }

        private static bool IsPrLoaded() =>
            AppDomain.CurrentDomain.GetAssemblies().Any(a =>
                string.Equals(a.GetName().Name, "PolicingRedefined", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns null when no PR assembly is loaded; each caller guards the result with ?. or a
        /// null check.
        /// </summary>
        private static Assembly GetPrAssembly() =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
                string.Equals(a.GetName().Name, "PolicingRedefined", StringComparison.OrdinalIgnoreCase));
    }
}
