/*
 * Feeds Policing Redefined identification and search events into pdComp's person, mugshot,
 * evidence and call-context stores. Start subscribes only when an assembly named PolicingRedefined
 * is loaded. Stop removes the handlers and clears the throttle cache. Each handled event for a
 * live ped marks it identified, registers a mugshot when a mugshot registry was given, and stores
 * a ped record taken from the record provider or, failing that, built from the LSPDFR persona.
 * Search events also turn each search item into an evidence entry, classed by item type or by
 * keywords in its text. Call-context entries for one name are held back for five seconds after one
 * is added.
 */
using System;
using System.Collections.Generic;
using PolicingRedefined.API;
using PolicingRedefined.Interaction.Assets;
using LSPD_First_Response.Mod.API;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Tracking;
using Rage;

namespace pdComp.Integration
{
    /// <summary>
    /// Imports PR ped identification and search events into pdComp's own
    /// known-persons and evidence stores.
    ///
    /// Identifications run through PR's <see cref="EventsAPI.OnIdentificationGiven"/>
    /// family and pat-down results run through <see cref="EventsAPI.OnPedPatDown"/>
    /// and <see cref="EventsAPI.OnDeadPedSearched"/>. The items found on a ped are
    /// read through <see cref="SearchItemsAPI.GetPedSearchItems"/>.
    /// </summary>
    internal class PrIdentificationBridge
    {
        private readonly KnownPedRegistry _peds;
        private readonly PedMugshotRegistry _mugshots;
        private readonly EvidenceRegistry _evidence;
        private readonly IRecordProvider _records;
        private readonly CallContext _callContext;
        /// <summary>
        /// Time of the last call-context entry per subject name, with case ignored in the key; only
        /// ShouldAddContext reads or writes it, and Stop empties it.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastContextAtUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only once every handler has been subscribed; Stop uses it to skip unsubscribing when
        /// Start never got that far.
        /// </summary>
        private bool _active;

        public PrIdentificationBridge(KnownPedRegistry peds, PedMugshotRegistry mugshots, EvidenceRegistry evidence, IRecordProvider records, CallContext callContext)
        {
            _peds = peds;
            _mugshots = mugshots;
            _evidence = evidence;
            _records = records;
            _callContext = callContext;
        }

        public void Start()
        {
            // The check runs before any EventsAPI member is touched, so the bridge stays inactive
            // when Policing Redefined is not loaded.
            if (!IsPrLoaded())
            {
                Game.LogTrivial("[pdComp] Policing Redefined not loaded — ID autopopulate inactive.");
                return;
            }
            try
            {
                Subscribe();
                _active = true;
                Game.LogTrivial("[pdComp] PR ID-given bridge active.");
            }
            catch (Exception e)
            {
                Game.LogTrivial($"[pdComp] Failed to subscribe to PR events: {e.Message}");
            }
        }

        public void Stop()
        {
            if (!_active) return;
            // Exceptions from unsubscribing are swallowed so that the cache is still cleared and
            // the bridge marked inactive.
            try { Unsubscribe(); } catch { }
            _lastContextAtUtc.Clear();
            _active = false;
        }

        private void Subscribe()
        {
            // All three identification events share one handler, which ignores the identification
            // type, so driver, occupant and plain identifications are stored the same way.
            EventsAPI.OnIdentificationGiven += OnIdGiven;
            EventsAPI.OnDriverIdentificationGiven += OnIdGiven;
            EventsAPI.OnOccupantIdentificationGiven += OnIdGiven;
            EventsAPI.OnPedPatDown += OnPedSearched;
            EventsAPI.OnDeadPedSearched += OnPedSearched;
        }

        private void Unsubscribe()
        {
            EventsAPI.OnIdentificationGiven -= OnIdGiven;
            EventsAPI.OnDriverIdentificationGiven -= OnIdGiven;
            EventsAPI.OnOccupantIdentificationGiven -= OnIdGiven;
            EventsAPI.OnPedPatDown -= OnPedSearched;
            EventsAPI.OnDeadPedSearched -= OnPedSearched;
        }

        /// <summary>
        /// Identification events store the ped record and call context but never read search items.
        /// </summary>
        private void OnIdGiven(Ped ped, EGivenIdentification idType)
        {
            if (ped == null || !ped.Exists()) return;
            _peds.MarkIdentified(ped);
            _mugshots?.Register(ped);
            CapturePedRecord(ped, "Identification collected through Policing Redefined", addContext: true);
        }

        private void OnPedSearched(Ped ped)
        {
            if (ped == null || !ped.Exists()) return;
            _peds.MarkIdentified(ped);
            _mugshots?.Register(ped);
            CapturePedRecord(ped, "Pat-down/search completed through Policing Redefined", addContext: true);
            CapturePedSearchItems(ped);

            // The delayed second read repeats CapturePedSearchItems on its own game fiber 250 ms
            // later, so items that were not yet attached when the event fired are still captured.
            GameFiber.StartNew(delegate
            {
                // Read the search items once more shortly after the event in
                // case they were filled in after it fired.
                GameFiber.Wait(250);
                CapturePedSearchItems(ped);
            });
        }

        /// <summary>
        /// Prefers the configured record provider; if it throws, the error is logged and the
        /// persona-based BuildRecord is used instead, and with no record from either the method
        /// stops without touching the registries.
        /// </summary>
        private void CapturePedRecord(Ped ped, string detail, bool addContext)
        {
            if (ped == null || !ped.Exists()) return;

            PedRecord record = null;
            try { record = _records?.GetPedRecord(ped); }
            catch (Exception e) { Game.LogTrivial($"[pdComp] PR ped record import failed: {e.Message}"); }
            if (record == null) record = BuildRecord(ped);
            if (record == null) return;

            _peds?.MarkRecord(record);
            // A call-context entry is added only when the caller asks for one and the same full
            // name has not produced an entry within the last five seconds.
            if (addContext && ShouldAddContext(record.FullName))
                _callContext?.AddPedCheck(record, "Policing Redefined", detail);
        }

        /// <summary>
        /// Blank names always pass and are never stored. Otherwise the trimmed name is the key, so
        /// with entries at 0 s, 3 s and 6 s, the 3 s one is refused and the 6 s one is added; a
        /// refusal leaves the stored time unchanged, so the window counts from the last entry that
        /// was actually added.
        /// </summary>
        private bool ShouldAddContext(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return true;
            DateTime now = DateTime.UtcNow;
            string key = subject.Trim();
            if (_lastContextAtUtc.TryGetValue(key, out DateTime last) &&
                (now - last).TotalSeconds < 5.0)
                return false;
            _lastContextAtUtc[key] = now;
            return true;
        }

        /// <summary>
        /// Builds a record straight from the LSPDFR persona, with licence status and warrant reason
        /// mapped by helper types; a null persona or any exception gives null, which
        /// CapturePedRecord treats as no record.
        /// </summary>
        private static PedRecord BuildRecord(Ped ped)
        {
            try
            {
                var persona = Functions.GetPersonaForPed(ped);
                if (persona == null) return null;
                return new PedRecord
                {
                    FirstName = persona.Forename,
                    LastName = persona.Surname,
                    DateOfBirth = persona.Birthday,
                    Gender = persona.Gender.ToString(),
                    LicenseStatus = VanillaRecordProvider.MapLicense(persona.ELicenseState),
                    IsWanted = persona.Wanted,
                    WarrantReason = WarrantReasonResolver.ForPersona(persona),
                    TimesStopped = persona.TimesStopped,
                    CitationCount = persona.Citations
                };
            }
            catch (Exception e)
            {
                Game.LogTrivial($"[pdComp] PR ped persona fallback failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The subject name is resolved once per call, and a null item list from the API is treated
        /// as empty. An exception in any item stops the rest of the loop and is logged.
        /// </summary>
        private void CapturePedSearchItems(Ped ped)
        {
            if (ped == null || !ped.Exists() || _evidence == null) return;
            try
            {
                string subject = SubjectNameOf(ped);
                List<SearchItem> items = SearchItemsAPI.GetPedSearchItems(ped) ?? new List<SearchItem>();
                foreach (var item in items)
                {
                    EvidenceItem evidence = ConvertSearchItem(item, subject);
                    if (evidence != null) _evidence.AddOrUpdate(evidence);
                }
            }
            catch (Exception e)
            {
                Game.LogTrivial($"[pdComp] PR evidence import failed: {e.Message}");
            }
        }

        /// <summary>
        /// Returns null when the item is null or its value is empty, blank, or made only of tilde
        /// colour marks, so such items are never added. Otherwise the cleaned text becomes the
        /// description, and the kind chosen here drives both strength and the analysis flag.
        /// </summary>
        internal static EvidenceItem ConvertSearchItem(SearchItem item, string subject, string foundOn = "Subject")
        {
            string cleanedValue = CleanSearchItemValue(item?.Value);
            if (string.IsNullOrWhiteSpace(cleanedValue)) return null;
            EvidenceKind kind = KindFor(item);

            return new EvidenceItem
            {
                SubjectFullName = subject,
                Description = cleanedValue,
                Kind = kind,
                Strength = StrengthFor(item, kind),
                RequiresAnalysis = RequiresAnalysis(kind),
                HasBeenAnalyzed = ReadAnalyzedFlag(item),
                Source = "Policing Redefined search",
                FoundOn = foundOn
            };
        }

        /// <summary>
        /// Item type wins over text. Text checks then run group by group in this order, and the
        /// first group with a case-insensitive substring match decides, so "Pistol ammo" is Firearm
        /// and "Cash in bag" is Currency. The item is never null here, because ConvertSearchItem
        /// returns first for a null item.
        /// </summary>
        private static EvidenceKind KindFor(SearchItem item)
        {
            if (item is FirearmItem) return EvidenceKind.Firearm;
            if (item is WeaponItem) return EvidenceKind.Weapon;
            if (item is DrugItem) return EvidenceKind.Drug;

            string value = item.Value ?? string.Empty;
            if (Contains(value, "gun") || Contains(value, "pistol") || Contains(value, "rifle") ||
                Contains(value, "firearm") || Contains(value, "ammo") || Contains(value, "ammunition"))
                return EvidenceKind.Firearm;
            if (Contains(value, "knife") || Contains(value, "weapon") || Contains(value, "explosive") ||
                Contains(value, "bomb") || Contains(value, "ied") || Contains(value, "grenade"))
                return EvidenceKind.Weapon;
            if (Contains(value, "drug") || Contains(value, "cocaine") || Contains(value, "meth") ||
                Contains(value, "heroin") || Contains(value, "fentanyl") || Contains(value, "marijuana") ||
                Contains(value, "weed") || Contains(value, "pcp") || Contains(value, "pills"))
                return EvidenceKind.Drug;
            if (Contains(value, "cash") || Contains(value, "currency") || Contains(value, "bills"))
                return EvidenceKind.Currency;
            if (Contains(value, "id") || Contains(value, "card") || Contains(value, "paperwork") ||
                Contains(value, "document") || Contains(value, "letter") || Contains(value, "note"))
                return EvidenceKind.Document;
            if (Contains(value, "lock") || Contains(value, "tool") || Contains(value, "cutter") ||
                Contains(value, "skimmer"))
                return EvidenceKind.Tool;

            return EvidenceKind.General;
        }

        private static EvidenceStrength StrengthFor(SearchItem item, EvidenceKind kind)
        {
            // A firearm item is Verified when it is stolen, when its state name is ScratchedSN, or
            // when its text mentions "scratched"; any other firearm item is Strong.
            if (item is FirearmItem firearm)
            {
                if (firearm.IsStolen ||
                    firearm.FirearmState.ToString() == "ScratchedSN" ||
                    Contains(item.Value ?? string.Empty, "scratched"))
                    return EvidenceStrength.Verified;
                return EvidenceStrength.Strong;
            }

            if (kind == EvidenceKind.Drug) return EvidenceStrength.Strong;
            if (kind == EvidenceKind.Weapon) return EvidenceStrength.Moderate;
            if (kind == EvidenceKind.Document || kind == EvidenceKind.Tool) return EvidenceStrength.Moderate;
            // Every other kind ends here as Weak: Currency, General, and a Firearm kind found only
            // by keyword in an item that is not a FirearmItem.
            return EvidenceStrength.Weak;
        }

        private static bool RequiresAnalysis(EvidenceKind kind)
        {
            return kind == EvidenceKind.Drug || kind == EvidenceKind.Firearm;
        }

        /// <summary>
        /// Reads a HasBeenAnalyzed field, then a property of that name, public or not, on the
        /// item's runtime type. A value is used only when it is a bool, and a missing member or any
        /// reflection exception gives false.
        /// </summary>
        private static bool ReadAnalyzedFlag(SearchItem item)
        {
            if (item == null) return false;
            try
            {
                var field = item.GetType().GetField("HasBeenAnalyzed",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                if (field != null && field.GetValue(item) is bool b) return b;

                var prop = item.GetType().GetProperty("HasBeenAnalyzed",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                if (prop != null && prop.GetValue(item) is bool value) return value;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns "Forename Surname" from the LSPDFR persona, or "Unknown" when there is no
        /// persona or the lookup throws.
        /// </summary>
        private static string SubjectNameOf(Ped ped)
        {
            try
            {
                var persona = Functions.GetPersonaForPed(ped);
                if (persona != null) return $"{persona.Forename} {persona.Surname}";
            }
            catch { }
            return "Unknown";
        }

        private static bool Contains(string value, string part)
        {
            return value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string CleanSearchItemValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            string clean = value.Trim();
            // Removes every three-character run of a tilde, any character and a tilde. For
            // "~r~Pistol~s~" the run at 0 goes first, leaving "Pistol~s~", then the run at 6,
            // leaving "Pistol". After a removal, i is set back two and the loop's increment makes
            // it one before the removal point, so marks that the removal brings together are
            // checked again; Math.Max keeps the result from going below -1.
            for (int i = 0; i + 2 < clean.Length; i++)
            {
                if (clean[i] == '~' && clean[i + 2] == '~')
                {
                    clean = clean.Remove(i, 3);
                    i = Math.Max(-1, i - 2);
                }
            }
            return clean.Trim();
        }

        private static bool IsPrLoaded()
        {
            // Looks only at assemblies already loaded into the current AppDomain, comparing the
            // simple assembly name with case ignored.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(assembly.GetName().Name, "PolicingRedefined",
                        StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
