/*
 * Imports Policing Redefined vehicle-check events into pdComp's known-vehicle registry and the
 * current call context. Start subscribes two handlers only when an assembly named
 * PolicingRedefined is loaded, and Stop removes them and clears the throttle cache. Both handlers
 * go through Capture, which tags the vehicle, looks up its record, and stores either the record or
 * just the plate. A call-context plate check is added only for dispatch runs, at most once per
 * plate every five seconds.
 */
using System;
using System.Collections.Generic;
using PolicingRedefined.API;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Tracking;
using Rage;

namespace pdComp.Integration
{
    /// <summary>
    /// Imports Policing Redefined vehicle check events.
    ///
    /// PR exposes <see cref="EventsAPI.OnRequestVehicleCheck"/> and
    /// <see cref="EventsAPI.OnVehicleRanThroughDispatch"/>. pdComp looks the
    /// record up on the configured records source and tags the world vehicle.
    /// </summary>
    internal class PrVehicleCheckBridge
    {
        private readonly KnownVehicleRegistry _vehicles;
        private readonly IRecordProvider _records;
        private readonly CallContext _callContext;
        /// <summary>
        /// Time of the last call-context entry per plate, keyed by trimmed upper-case plate;
        /// emptied by Stop.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastContextAtUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private bool _active;

        public PrVehicleCheckBridge(KnownVehicleRegistry vehicles, IRecordProvider records, CallContext callContext)
        {
            _vehicles = vehicles;
            _records = records;
            _callContext = callContext;
        }

        public void Start()
        {
            if (!IsPrLoaded())
            {
                Game.LogTrivial("[pdComp] Policing Redefined not loaded - vehicle check import inactive.");
                return;
            }

            try
            {
                EventsAPI.OnRequestVehicleCheck += OnRequestVehicleCheck;
                EventsAPI.OnVehicleRanThroughDispatch += OnVehicleRanThroughDispatch;
                _active = true;
                Game.LogTrivial("[pdComp] PR vehicle check bridge active.");
            }
            catch (Exception e)
            {
                Game.LogTrivial($"[pdComp] Failed to subscribe to PR vehicle check events: {e.Message}");
            }
        }

        public void Stop()
        {
            if (!_active) return;
            try
            {
                EventsAPI.OnRequestVehicleCheck -= OnRequestVehicleCheck;
                EventsAPI.OnVehicleRanThroughDispatch -= OnVehicleRanThroughDispatch;
            }
            catch { }
            _lastContextAtUtc.Clear();
            _active = false;
        }

        private void OnRequestVehicleCheck(Vehicle vehicle, bool fromVin)
        {
            // An officer's own vehicle check records the vehicle but never adds a call-context
            // entry.
            Capture(vehicle, fromVin, "Policing Redefined vehicle check", addContext: false);
        }

        private void OnVehicleRanThroughDispatch(Vehicle vehicle, bool fromVin)
        {
            Capture(vehicle, fromVin, "Policing Redefined dispatch", addContext: true);
        }

        /// <summary>
        /// Tags the world vehicle before the lookup, so it is tagged even when the record provider
        /// throws or returns nothing.
        /// </summary>
        private void Capture(Vehicle vehicle, bool fromVin, string source, bool addContext)
        {
            if (vehicle == null || !vehicle.Exists()) return;

            _vehicles?.Tag(vehicle);

            VehicleRecord record = null;
            try { record = _records?.GetVehicleRecord(vehicle); }
            catch (Exception e) { Game.LogTrivial($"[pdComp] PR vehicle record import failed: {e.Message}"); }

            // The record's plate is preferred over the plate read from the vehicle, and the same
            // value is used for the throttle key and the log line.
            string plate = record?.LicensePlate ?? vehicle.LicensePlate;
            if (record != null)
            {
                _vehicles?.MarkRecord(record);
                if (addContext && ShouldAddContext(plate))
                    _callContext?.AddPlateCheck(record, source);
            }
            else if (!string.IsNullOrWhiteSpace(plate))
            {
                _vehicles?.MarkPlate(plate);
            }

            string checkKind = fromVin ? "VIN" : "plate";
            Game.LogTrivial($"[pdComp] Imported PR {checkKind} vehicle check: {(string.IsNullOrWhiteSpace(plate) ? "Unknown" : plate.Trim().ToUpperInvariant())}.");
        }

        private bool ShouldAddContext(string plate)
        {
            // Blank plates always pass and are never stored. A plate of " ab12 " becomes the key
            // "AB12", so a repeat dispatch run for that plate within five seconds adds no second
            // entry.
            if (string.IsNullOrWhiteSpace(plate)) return true;
            DateTime now = DateTime.UtcNow;
            string key = plate.Trim().ToUpperInvariant();
            if (_lastContextAtUtc.TryGetValue(key, out DateTime last) &&
                (now - last).TotalSeconds < 5.0)
                return false;
            _lastContextAtUtc[key] = now;
            return true;
        }

        private static bool IsPrLoaded()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(assembly.GetName().Name, "PolicingRedefined", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
