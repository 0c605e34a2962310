/*
 * Keeps an in-memory list of people the officer has met, keyed by full name without regard to
 * case, so they stay listed after the game unloads the ped. ID checks add the ped handle, a
 * persona snapshot and the live ped. Bare personas and database records are added separately.
 * Incoming records are merged into any record already stored under the same name, and searches run
 * over those name keys. Clear resets all four collections together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using Rage;
using pdComp.Data;
using pdComp.Data.Models;

namespace pdComp.Tracking {
    /// <summary>
    /// Pd-Comp-owned tracking list of “known people” so the citizen/record UI can list them
    /// (e.g. all ID/eCheck encounters and manual CAD entries), not only currently spawned peds.
    /// </summary>
    internal class KnownPedRegistry : IDisposable {
        /// <summary>
        /// Handles of peds that went through an ID check; read only by HasCollectedId.
        /// </summary>
        private readonly HashSet<PoolHandle> _identifiedHandles = new HashSet<PoolHandle>();
        /// <summary>
        /// Persona snapshots by full name; the source for AllCollected and SearchByName.
        /// </summary>
        private readonly Dictionary<string, Persona> _personaByFullName =
            new Dictionary<string, Persona>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Live ped last linked to each name; GetLivePed filters out peds that no longer exist.
        /// </summary>
        private readonly Dictionary<string, Ped> _pedByFullName =
            new Dictionary<string, Ped>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Merged records by full name; kept apart from personas, so a name can have a record
        /// without a persona.
        /// </summary>
        private readonly Dictionary<string, PedRecord> _recordByFullName =
            new Dictionary<string, PedRecord>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True only while the ped still exists and its handle was added by MarkIdentified.
        /// </summary>
        public bool HasCollectedId(Ped ped) =>
            ped != null && ped.Exists() && _identifiedHandles.Contains(ped.Handle);

        /// <summary>
        /// Called immediately after LSPDFR ID/eCheck so the snapshot exists the same frame
        /// LSPDFR can unload the ped from World (long context-menu is when that was seen).
        /// </summary>
        public void MarkIdentified(Ped ped) {
            // The handle is stored before the persona lookup, so HasCollectedId still reports true
            // if that lookup throws or returns null.
            if (ped == null || !ped.Exists()) return;
            _identifiedHandles.Add(ped.Handle);
            Persona persona;
            try {
                persona = Functions.GetPersonaForPed(ped);
            } catch (Exception ex) {
                Game.LogTrivial("[pdComp] ID persona snapshot failed: " + ex.Message);
                return;
            }
            if (persona == null) return;

            // The name key is built from forename and surname here, not taken from
            // persona.FullName as MarkPersona does. GetLivePed falls back to the same pair.
            var fullName = persona.Forename + " " + persona.Surname;
            _personaByFullName[fullName] = persona;
            _pedByFullName[fullName] = ped;
        }

        /// <summary>
        /// When a record with the same name already exists, Merge returns a new object. The stored
        /// instance is then not the one the caller passed in.
        /// </summary>
        public void MarkRecord(PedRecord record) {
            if (record == null || string.IsNullOrWhiteSpace(record.FullName)) return;
            if (_recordByFullName.TryGetValue(record.FullName, out var existing)) {
                record = Merge(existing, record);
            }
            // A missing warrant reason is filled in after the merge, so a reason carried over from
            // the earlier record is kept.
            if (record.IsWanted && string.IsNullOrWhiteSpace(record.WarrantReason)) {
                record.WarrantReason = WarrantReasonResolver.ForPedRecord(record);
            }
            _recordByFullName[record.FullName] = record;
        }

        /// <summary>Snapshot a live persona (e.g. trunk occupant) even before LSPDFR ID sets a handle flag.</summary>
        public void MarkPersona(Persona persona) {
            if (persona == null || string.IsNullOrWhiteSpace(persona.FullName)) return;
            _personaByFullName[persona.FullName] = persona;
        }

        /// <summary>
        /// Returns the live value collection, so changing the registry while a caller enumerates it
        /// will throw.
        /// </summary>
        public IEnumerable<Persona> AllCollected() => _personaByFullName.Values;

        public Ped GetLivePed(Persona persona) {
            if (persona == null) return null;
            var fullName = persona.FullName;
            if (string.IsNullOrWhiteSpace(fullName))
                fullName = persona.Forename + " " + persona.Surname;
            return _pedByFullName.TryGetValue(fullName, out var ped)
                && ped != null && ped.Exists()
                    ? ped
                    : null;
        }

        public void Clear() {
            _identifiedHandles.Clear();
            _personaByFullName.Clear();
            _pedByFullName.Clear();
            _recordByFullName.Clear();
        }

        /// <summary>
        /// Counts distinct names across personas and records. A person with both is counted once,
        /// and each access re-enumerates both key sets.
        /// </summary>
        public int Count => AllKnownNames().Count();

        /// <summary>
        /// Lazy case-insensitive substring match on full names, so "ann" matches "Joanne Smith". An
        /// empty query yields nothing.
        /// </summary>
        public IEnumerable<Persona> SearchByName(string query) {
            if (string.IsNullOrWhiteSpace(query)) yield break;
            foreach (var kv in _personaByFullName) {
                if (kv.Key.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    yield return kv.Value;
            }
        }

        public PedRecord FindRecordByName(string query) {
            if (string.IsNullOrWhiteSpace(query)) return null;

            // An exact trimmed match wins. Otherwise the first substring match in dictionary order
            // is returned, and that order is not defined. The query is not trimmed for this second
            // pass.
            var exact = FindRecordByExactName(query);
            if (exact != null) return exact;

            foreach (var kv in _recordByFullName) {
                if (kv.Key.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                    return kv.Value;
            }

            return null;
        }

        public PedRecord FindRecordByExactName(string fullName) {
            if (string.IsNullOrWhiteSpace(fullName)) return null;
            return _recordByFullName.TryGetValue(fullName.Trim(), out var record) ? record : null;
        }

        /// <summary>
        /// Incoming values mostly win, but Address keeps the existing value and flags and counters
        /// never move backwards. For example, TimesStopped of 3 stored and 1 incoming merges to 3.
        /// A sparse incoming record cannot clear a stored licence status or wanted flag, and only a
        /// full incoming record can replace permit statuses.
        /// </summary>
        private static PedRecord Merge(PedRecord existing, PedRecord incoming) {
            if (existing == null) return incoming;
            if (incoming == null) return existing;

            var sparseRefresh = IsSparsePedRecord(incoming);

            return new PedRecord {
                FirstName = Prefer(incoming.FirstName, existing.FirstName),
                LastName = Prefer(incoming.LastName, existing.LastName),
                DateOfBirth = incoming.DateOfBirth ?? existing.DateOfBirth,
                Gender = Prefer(incoming.Gender, existing.Gender),
                Address = Prefer(existing.Address, incoming.Address),
                LicenseStatus = sparseRefresh && incoming.LicenseStatus == DocumentStatus.None && existing.LicenseStatus != DocumentStatus.None
                    ? existing.LicenseStatus
                    : incoming.LicenseStatus,
                LicenseExpiry = incoming.LicenseExpiry ?? existing.LicenseExpiry,
                WeaponPermitStatus = !sparseRefresh && incoming.WeaponPermitStatus != DocumentStatus.None
                    ? incoming.WeaponPermitStatus
                    : existing.WeaponPermitStatus,
                HuntingPermitStatus = !sparseRefresh && incoming.HuntingPermitStatus != DocumentStatus.None
                    ? incoming.HuntingPermitStatus
                    : existing.HuntingPermitStatus,
                FishingPermitStatus = !sparseRefresh && incoming.FishingPermitStatus != DocumentStatus.None
                    ? incoming.FishingPermitStatus
                    : existing.FishingPermitStatus,
                IsWanted = sparseRefresh && !incoming.IsWanted && existing.IsWanted
                    ? existing.IsWanted
                    : incoming.IsWanted,
                WarrantReason = Prefer(incoming.WarrantReason, existing.WarrantReason),
                IsOnParole = incoming.IsOnParole || existing.IsOnParole,
                IsOnProbation = incoming.IsOnProbation || existing.IsOnProbation,
                TimesStopped = Math.Max(incoming.TimesStopped, existing.TimesStopped),
                CitationCount = Math.Max(incoming.CitationCount, existing.CitationCount),
                AdvisoryText = Prefer(incoming.AdvisoryText, existing.AdvisoryText),
            };
        }

        /// <summary>
        /// Sparse means the record carries nothing beyond names, address and licence data: no birth
        /// date, gender, warrant, advisory, flags, counts or permits. A null record counts as
        /// sparse.
        /// </summary>
        private static bool IsSparsePedRecord(PedRecord record) {
            if (record == null) return true;

            return record.DateOfBirth == null
                && string.IsNullOrWhiteSpace(record.Gender)
                && string.IsNullOrWhiteSpace(record.WarrantReason)
                && string.IsNullOrWhiteSpace(record.AdvisoryText)
                && !record.IsWanted
                && !record.IsOnParole
                && !record.IsOnProbation
                && record.TimesStopped <= 0
                && record.CitationCount <= 0
                && record.WeaponPermitStatus == DocumentStatus.None
                && record.HuntingPermitStatus == DocumentStatus.None
                && record.FishingPermitStatus == DocumentStatus.None;
        }

        /// <summary>
        /// Blank incoming text falls back to the other value; non-blank text is trimmed. The
        /// fallback itself is not trimmed.
        /// </summary>
        private static string Prefer(string incoming, string fallback) {
            return string.IsNullOrWhiteSpace(incoming) ? fallback : incoming.Trim();
        }

        /// <summary>
        /// Persona names come first and record names follow, with case-insensitive duplicates
        /// skipped.
        /// </summary>
        private IEnumerable<string> AllKnownNames() {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in _personaByFullName.Keys) {
                if (seen.Add(key)) yield return key;
            }
            foreach (var key in _recordByFullName.Keys) {
                if (seen.Add(key)) yield return key;
            }
        }

        public void Dispose() { }
    }
}
