/*
 * Keeps the in-memory list of evidence for the current stop and decides which items belong to
 * which subject. Local updates match on trimmed, case-insensitive description, source and
 * location, while externally bagged evidence matches on a letters-and-digits form of the
 * description, with a containment fallback. Evidence found on a vehicle, trunk, plate or car, or
 * with no real subject, counts as shared and can follow whichever suspect is being edited; other
 * evidence stays tied to its subject. Merges only raise strength and set analysis flags, never
 * lower or clear them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pdComp.Data.Models;

namespace pdComp.Tracking
{
    internal class EvidenceRegistry
    {
        /// <summary>
        /// The single backing list; All returns it directly rather than a copy, so callers see
        /// later changes.
        /// </summary>
        private readonly System.Collections.Generic.List<pdComp.Data.Models.EvidenceItem> _items = new System.Collections.Generic.List<pdComp.Data.Models.EvidenceItem>();
        public System.Collections.Generic.IReadOnlyList<pdComp.Data.Models.EvidenceItem> All => _items;

        public void AddOrUpdate(pdComp.Data.Models.EvidenceItem item)
        {
            // Items with no usable description are dropped silently; otherwise the first item
            // matching on description, source, location and subject absorbs the new one through
            // Merge instead of being duplicated.
            if (item == null || string.IsNullOrWhiteSpace(item.Description)) return;
            var existing = _items.FirstOrDefault(e => MatchesForUpdate(e, item));
            if (existing != null)
            {
                Merge(existing, item);
                return;
            }
            _items.Add(item);
        }

        /// <summary>
        /// Bagged items sort first, then stronger ones, then the most recently discovered, so any
        /// bagged item precedes any unbagged one regardless of strength.
        /// </summary>
        public List<EvidenceItem> ForSubject(string subjectFullName) =>
            _items
                .Where(e => MatchesSubjectForDisplay(e, subjectFullName))
                .OrderBy(e => e.IsBagged ? 0 : 1)
                .ThenByDescending(e => e.Strength)
                .ThenByDescending(e => e.DiscoveredAt)
                .ToList();

        /// <summary>
        /// Syncs trunk/trunk-card evidence that another plugin has already marked bagged.
        /// New bagged evidence is added under the current suspect name, or left unassigned
        /// when it was found on a vehicle, trunk or plate.
        /// </summary>
        public int MarkBaggedFromExternal(IEnumerable<string> descriptions, string subjectFullName = null)
        {
            // Each bare description becomes a state with default fields, so its strength is
            // Moderate and its kind is the default kind.
            if (descriptions == null)
                return 0;

            return MarkBaggedFromExternal(
                descriptions.Select(d => new EvidenceExternalState { Description = d }),
                subjectFullName);
        }

        public int MarkBaggedFromExternal(IEnumerable<EvidenceExternalState> states, string subjectFullName = null)
        {
            if (states == null)
                return 0;

            // States are grouped by normalized description, so "Bag of Cocaine" and
            // "bag-of-cocaine" share the key "bagofcocaine"; a group keeps the first description
            // text, the highest strength, the first non-default kind and the first non-blank
            // location, and ORs the analysis flags. Blank keys are dropped.
            var bagged = states
                .Where(s => s != null)
                .GroupBy(s => Normalize(s.Description), StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrWhiteSpace(g.Key))
                .ToDictionary(g => g.Key, g => new EvidenceExternalState
                {
                    Description = g.First().Description,
                    RequiresAnalysis = g.Any(s => s.RequiresAnalysis),
                    HasBeenAnalyzed = g.Any(s => s.HasBeenAnalyzed),
                    Kind = g.FirstOrDefault(s => s.Kind != default)?.Kind ?? default,
                    Strength = g.Max(s => s.Strength),
                    FoundOn = g.Select(s => s.FoundOn).FirstOrDefault(f => !string.IsNullOrWhiteSpace(f))
                }, StringComparer.OrdinalIgnoreCase);

            if (bagged.Count == 0)
                return 0;

            // Counts items newly marked bagged plus items added below; re-syncing an item already
            // bagged merges its data but adds nothing.
            int changed = 0;
            var matchedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in _items)
            {
                // Shared items and items whose subject is blank, unknown or equal to the given
                // name take part; with no name given, every item does.
                if (!SubjectCompatibleForBaggedSync(item, subjectFullName))
                    continue;

                if (!TryFindBaggedState(item, bagged, out var key, out var state))
                    continue;

                // Several registry items can claim the same bagged key and each is marked;
                // recording the key stops it from also being added as a new item below.
                matchedKeys.Add(key);
                if (!item.BaggedAt.HasValue)
                {
                    item.BaggedAt = DateTime.UtcNow;
                    changed++;
                }
                Merge(item, state);
            }

            // Unmatched bagged states become new items only when a subject name is known; with no
            // name they are ignored.
            if (!string.IsNullOrWhiteSpace(subjectFullName))
            {
                foreach (var unmatched in bagged)
                {
                    if (matchedKeys.Contains(unmatched.Key))
                        continue;

                    var state = unmatched.Value;
                    // Items at a shared location are stored without a subject so any suspect in
                    // the stop can use them.
                    bool shared = IsSharedEvidenceState(state);
                    _items.Add(new EvidenceItem
                    {
                        SubjectFullName = shared ? null : subjectFullName,
                        Description     = state.Description,
                        Kind            = state.Kind,
                        Strength        = state.Strength,
                        RequiresAnalysis= state.RequiresAnalysis,
                        HasBeenAnalyzed = state.HasBeenAnalyzed,
                        BaggedAt        = DateTime.UtcNow,
                        Source          = "Policing Redefined trunk",
                        FoundOn         = string.IsNullOrWhiteSpace(state.FoundOn)
                            ? "Evidence inventory"
                            : state.FoundOn
                    });
                    changed++;
                }
            }

            return changed;
        }

        public bool Link(Guid id, string chargeCode)
        {
            var e = _items.FirstOrDefault(i => i.Id == id);
            // Only bagged items take a charge; an unknown id, an unbagged item or a blank code
            // returns false and changes nothing.
            if (e == null || !e.IsBagged || string.IsNullOrWhiteSpace(chargeCode)) return false;
            e.AddLinkedCharge(chargeCode);
            return true;
        }

        public void Unlink(Guid id)
        {
            // Drops every linked charge at once; an unknown id is ignored.
            var e = _items.FirstOrDefault(i => i.Id == id);
            e?.ClearLinkedCharges();
        }

        /// <summary>Bagged evidence the officer has linked to a charge, for attaching to a court file.</summary>
        public List<EvidenceItem> LinkedForSubject(string subjectFullName) =>
            ForSubject(subjectFullName)
                .Where(e => e.IsBagged && e.HasLinkedCharges())
                .Select(Clone)
                .ToList();

        public void RemoveFiledEvidence(IEnumerable<EvidenceItem> filedEvidence, string subjectFullName)
        {
            if (filedEvidence == null)
                return;

            // Shared evidence stays so other suspects can still file it, and only items whose
            // subject matches the filed subject are removed.
            var ids = filedEvidence
                .Where(e => !IsSharedAcrossSubjects(e) && Same(e.SubjectFullName, subjectFullName))
                .Select(e => e.Id);
            Remove(ids);
        }

        public void Remove(IEnumerable<Guid> ids)
        {
            if (ids == null)
                return;

            // Building the set enumerates the ids once, rather than re-running a lazy query for
            // every item RemoveAll tests.
            var set = new HashSet<Guid>(ids);
            _items.RemoveAll(e => set.Contains(e.Id));
        }

        public int Clear()
        {
            // Returns how many items were dropped, which the call data reset reports.
            int n = _items.Count;
            _items.Clear();
            return n;
        }

        /// <summary>
        /// Linked evidence is handed out as these new objects, so changes to the returned items do
        /// not alter the registry's own instances.
        /// </summary>
        private static EvidenceItem Clone(EvidenceItem e) => new EvidenceItem
        {
            Id              = e.Id,
            DiscoveredAt    = e.DiscoveredAt,
            BaggedAt        = e.BaggedAt,
            SubjectFullName = e.SubjectFullName,
            Description     = e.Description,
            Kind            = e.Kind,
            Strength        = e.Strength,
            RequiresAnalysis= e.RequiresAnalysis,
            HasBeenAnalyzed = e.HasBeenAnalyzed,
            Source          = e.Source,
            FoundOn         = e.FoundOn,
            LinkedChargeCode = e.LinkedChargeCode,
            LinkedChargeCodes = e.GetLinkedChargeCodes()
        };

        /// <summary>
        /// Trimmed, case-insensitive comparison; two nulls are equal, but null and an empty string
        /// are not.
        /// </summary>
        private static bool Same(string a, string b) =>
            string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        private static bool SubjectCompatible(string existing, string incoming)
        {
            // A blank incoming subject matches anything; otherwise the names must be equal, or the
            // existing one unassigned so any incoming name can claim it.
            if (string.IsNullOrWhiteSpace(incoming))
                return true;
            return Same(existing, incoming) || IsUnassignedSubject(existing);
        }

        /// <summary>
        /// Bagged sync also claims unmatched plate rows (Unknown) or vehicle/trunk locations for this suspect.
        /// Weapons/IDs on pedestrians stay subject-locked so outcomes don't steal another ped's gun.
        /// </summary>
        private static bool SubjectCompatibleForBaggedSync(EvidenceItem item, string subjectFullName)
        {
            if (item == null)
                return false;

            if (IsSharedAcrossSubjects(item))
                return true;

            return SubjectCompatible(item.SubjectFullName, subjectFullName);
        }

        private static bool MatchesSubjectForDisplay(EvidenceItem item, string subjectFullName)
        {
            if (item == null)
                return false;

            // With no subject selected, bagged and unassigned items show; with a subject, its own
            // items show plus bagged unassigned ones, so an unbagged unassigned item is hidden.
            if (string.IsNullOrWhiteSpace(subjectFullName))
                return item.IsBagged || IsUnassignedSubject(item.SubjectFullName);

            if (Same(item.SubjectFullName, subjectFullName))
                return true;
            if (item.IsBagged && IsUnassignedSubject(item.SubjectFullName))
                return true;
            return false;
        }

        /// <summary>
        /// Blank, "Unknown" and "Unknown Subject" all count as no subject.
        /// </summary>
        private static bool IsUnassignedSubject(string subject) =>
            string.IsNullOrWhiteSpace(subject) ||
            Same(subject, "Unknown") ||
            Same(subject, "Unknown Subject");

        /// <summary>Plate / vehicle evidence can be used on any Outcomes suspect in the same stop.</summary>
        internal static bool IsSharedAcrossSubjects(EvidenceItem item)
        {
            if (item == null)
                return false;
            // Either condition is enough, so a named item found in a trunk still counts as shared.
            return IsUnassignedSubject(item.SubjectFullName) || IsSharedLocation(item.FoundOn);
        }

        private static bool MatchesForUpdate(EvidenceItem existing, EvidenceItem incoming)
        {
            if (existing == null || incoming == null)
                return false;

            if (!Same(existing.Description, incoming.Description) ||
                !Same(existing.Source, incoming.Source) ||
                !Same(existing.FoundOn, incoming.FoundOn))
                return false;

            bool incomingShared = IsSharedAcrossSubjects(incoming);
            bool existingShared = IsSharedAcrossSubjects(existing);
            // Shared incoming evidence only updates shared existing evidence, so a named item at a
            // non-shared location is never overwritten by it.
            if (incomingShared)
                return existingShared || IsSharedLocation(existing.FoundOn);

            return SubjectCompatible(existing.SubjectFullName, incoming.SubjectFullName);
        }

        private static bool IsSharedEvidenceState(EvidenceExternalState state)
        {
            return state != null && IsSharedLocation(state.FoundOn);
        }

        private static bool IsSharedLocation(string foundOn)
        {
            // "vehicle", "trunk" and "plate" match anywhere, but "car" must stand as a whole word:
            // "car seat" or "rear car" qualifies, "scarf" and "cardboard" do not.
            if (string.IsNullOrWhiteSpace(foundOn))
                return false;

            string f = foundOn.Trim();
            return Contains(foundOn, "vehicle") ||
                   Contains(foundOn, "trunk") ||
                   Contains(foundOn, "plate") ||
                   Same(f, "car") ||
                   f.StartsWith("car ", StringComparison.OrdinalIgnoreCase) ||
                   f.EndsWith(" car", StringComparison.OrdinalIgnoreCase) ||
                   Contains(f, " car ");
        }

        /// <summary>
        /// Case-insensitive substring test that treats a null value as empty.
        /// </summary>
        private static bool Contains(string value, string part) =>
            (value ?? string.Empty).IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        private static void Merge(EvidenceItem item, EvidenceItem update)
        {
            if (item == null || update == null)
                return;

            // Plate / vehicle evidence should follow the Outcomes suspect we're editing
            // later in the stop (e.g. stopped before a known ID was recorded). Weapons
            // and paraphernalia still stay locked to the subject they were found on.
            if (IsSharedAcrossSubjects(update) && !IsUnassignedSubject(update.SubjectFullName))
                item.SubjectFullName = update.SubjectFullName;
            else if (IsUnassignedSubject(item.SubjectFullName) && !string.IsNullOrWhiteSpace(update.SubjectFullName))
                item.SubjectFullName = update.SubjectFullName;
            // Strength only rises, kind is overwritten only by a non-default value, and analysis
            // flags are ORed, so a merge never clears them.
            if (update.Strength > item.Strength)
                item.Strength = update.Strength;
            if (update.Kind != default)
                item.Kind = update.Kind;
            item.RequiresAnalysis = item.RequiresAnalysis || update.RequiresAnalysis;
            item.HasBeenAnalyzed = item.HasBeenAnalyzed || update.HasBeenAnalyzed;
        }

        /// <summary>
        /// Follows the item merge rules but never changes the subject, and fills the location only
        /// when the item has none.
        /// </summary>
        private static void Merge(EvidenceItem item, EvidenceExternalState state)
        {
            if (item == null || state == null)
                return;

            if (state.Strength > item.Strength)
                item.Strength = state.Strength;
            if (state.Kind != default)
                item.Kind = state.Kind;
            item.RequiresAnalysis = item.RequiresAnalysis || state.RequiresAnalysis;
            item.HasBeenAnalyzed = item.HasBeenAnalyzed || state.HasBeenAnalyzed;
            if (!string.IsNullOrWhiteSpace(state.FoundOn) && string.IsNullOrWhiteSpace(item.FoundOn))
                item.FoundOn = state.FoundOn;
        }

        private static bool TryFindBaggedState(EvidenceItem item,
                                               Dictionary<string, EvidenceExternalState> bagged,
                                               out string key,
                                               out EvidenceExternalState state)
        {
            // Exact lookup on the normalized description first, e.g. an item "Cocaine" looks up
            // "cocaine".
            key = Normalize(item?.Description);
            if (!string.IsNullOrWhiteSpace(key) && bagged.TryGetValue(key, out state))
                return true;

            // Some PR cards append quantity/amount text; tolerate contains-match only when
            // kind is compatible and the bagged key is at least four characters long.
            if (string.IsNullOrWhiteSpace(key))
            {
                state = null;
                return false;
            }

            foreach (var kv in bagged)
            {
                // The four-character floor applies to the bagged key only, so a short item key
                // such as "gun" can still match a longer bagged key.
                if (kv.Key.Length < 4)
                    continue;
                if ((kv.Key.Contains(key) || key.Contains(kv.Key)) &&
                    KindCompatible(item.Kind, kv.Value.Kind))
                {
                    // E.g. item key "cocaine" matches bagged "cocaine3g"; key is switched to the
                    // bagged key so the caller marks the right entry matched, and the first hit in
                    // dictionary order wins.
                    key = kv.Key;
                    state = kv.Value;
                    return true;
                }
            }

            state = null;
            return false;
        }

        private static bool KindCompatible(EvidenceKind a, EvidenceKind b)
        {
            // The default kind acts as a wildcard on either side.
            return a == default || b == default || a == b;
        }

        private static string Normalize(string value)
        {
            // Keeps letters and digits only, lower-cased invariantly: "9mm Pistol!" becomes
            // "9mmpistol"; blank input gives an empty key that lookups treat as no match.
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }
    }

    internal class EvidenceExternalState
    {
        public string Description;
        public bool RequiresAnalysis;
        public bool HasBeenAnalyzed;
        public EvidenceKind Kind;
        /// <summary>
        /// States built from bare descriptions keep this Moderate strength.
        /// </summary>
        public EvidenceStrength Strength = EvidenceStrength.Moderate;
        public string FoundOn;
    }
}
