/*
 * Counts and wipes the per-call data held by the ped, vehicle, evidence and call-context
 * registries, and reports the result in-game. Any registry dependency may be null; a null one
 * counts as zero and is skipped when clearing. Clear reads the counts before clearing, so its
 * result describes what was removed, and NotifyCleared turns that result into a single
 * notification.
 */
using System;
using pdComp.Data.Models;
using pdComp.Integration;
using pdComp.Tracking;

namespace pdComp.Tracking
{
    internal class CallDataResetter
    {
        private readonly KnownPedRegistry _peds;
        private readonly KnownVehicleRegistry _vehicles;
        private readonly ActiveSubject _active;
        private readonly PedMugshotRegistry _mugshots;
        private readonly EvidenceRegistry _evidence;
        private readonly CallContext _callContext;

        public CallDataResetter(KnownPedRegistry peds,
                                KnownVehicleRegistry vehicles,
                                ActiveSubject active,
                                PedMugshotRegistry mugshots,
                                EvidenceRegistry evidence,
                                CallContext callContext = null)
        {
            _peds = peds; _vehicles = vehicles; _active = active;
            _mugshots = mugshots; _evidence = evidence;
            _callContext = callContext;
        }

        /// <summary>
        /// Reports current counts without changing any registry.
        /// </summary>
        public CallDataSnapshot Snapshot()
        {
            return new CallDataSnapshot
            {
                Ids        = _peds?.Count ?? 0,
                Plates     = _vehicles?.Count ?? 0,
                Evidence   = _evidence?.All.Count ?? 0,
                CallEvents = _callContext?.Snapshot.Events.Count ?? 0
            };
        }

        public CallDataResetResult Clear()
        {
            // Ped and vehicle counts must be read here, before their Clear calls below, or they
            // would report zero.
            int ids  = _peds?.Count ?? 0;
            int plat = _vehicles?.Count ?? 0;
            int ev   = _evidence?.Clear() ?? 0;
            // Trunk evidence held by the external inventory is cleared through the static bridge
            // whether or not an evidence registry was supplied.
            int trunkEv = PrEvidenceInventoryBridge.ClearBaggedEvidence();
            int callEv = _callContext?.Clear() ?? 0;

            _peds?.Clear();
            _vehicles?.Clear();
            _active?.Clear();
            _mugshots?.Clear();

            // Evidence reports the larger of the two counts, not their sum: 3 registry items and 5
            // trunk items report 5.
            return new CallDataResetResult { Ids = ids, Plates = plat, Evidence = Math.Max(ev, trunkEv), CallEvents = callEv };
        }

        public void NotifyCleared(CallDataResetResult r)
        {
            // The ~b~ and ~s~ tokens are in-game text colour codes around the plugin name.
            Rage.Game.DisplayNotification(
                $"~b~pdComp:~s~ cleared call data — {r.Ids} ID(s), " +
                $"{r.Plates} plate(s), {r.Evidence} evidence item(s), {r.CallEvents} event(s).");
        }
    }
}
