/*
 * Every 1.5 seconds on its own game fiber, walks every world vehicle except the player's current
 * one and looks its plate up in the registry. A vehicle whose plate has no BOLO may receive a
 * remembered BOLO plate when its model and colors match a stored snapshot; the chance is rolled
 * once per vehicle handle. On a hit, the stored snapshot is refreshed and the vehicle is tagged.
 * It is then passed to the optional sync, plate display and call context, and a notification is
 * shown, throttled per plate. Stop clears the per-plate and per-handle state, and the loop ends on
 * its next check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rage;
using pdComp.Config;
using pdComp.Data;

namespace pdComp.Tracking
{
    /// <summary>
    /// Watches world vehicles for BOLO hits and optionally materializes a remembered BOLO plate
    /// onto a same-model/color neutral NPC vehicle.
    /// </summary>
    internal class VehicleBoloScanner
    {
        private readonly VehicleBoloRegistry _bolos;
        private readonly KnownVehicleRegistry _vehicles;
        private readonly PluginConfig _config;
        private readonly IVehicleBoloSync _sync;
        private readonly IExternalPlateDisplay _externalPlateDisplay;
        private readonly CallContext _callContext;
        private readonly Random _random = new Random();
        /// <summary>
        /// Handles that have already had their recovery roll. They are kept until Stop, so each
        /// vehicle gets one roll per run.
        /// </summary>
        private readonly HashSet<PoolHandle> _recoveryRolledHandles = new HashSet<PoolHandle>();
        private bool _running;
        /// <summary>
        /// Time of the last notification per plate, used for the 45-second throttle.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastHitByPlate = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public VehicleBoloScanner(
            VehicleBoloRegistry bolos,
            KnownVehicleRegistry vehicles,
            PluginConfig config,
            IVehicleBoloSync sync,
            IExternalPlateDisplay externalPlateDisplay = null,
            CallContext callContext = null)
        {
            _bolos = bolos;
            _vehicles = vehicles;
            _config = config;
            _sync = sync;
            _externalPlateDisplay = externalPlateDisplay;
            _callContext = callContext;
        }

        public void Start()
        {
            if (_running) return;
            _running = true;
            GameFiber.StartNew(Loop);
        }

        /// <summary>
        /// The fiber notices the flag only after its current wait, so one more scan can run after
        /// Stop.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _lastHitByPlate.Clear();
            _recoveryRolledHandles.Clear();
        }

        private void Loop()
        {
            while (_running)
            {
                // Waiting before scanning means the first scan runs 1.5 seconds after Start.
                GameFiber.Wait(1500);
                // An exception ends only this pass; it is logged and the loop keeps going.
                try { ScanOnce(); } catch (Exception ex) { Game.LogTrivial("[pdComp] BOLO scanner: " + ex.Message); }
            }
        }

        private void ScanOnce()
        {
            if (_bolos == null || _bolos.Count == 0) return;
            if (Game.IsPaused) return;
            // Copied once per pass. Because it is sorted newest first, TryMaterialize picks the
            // most recently created matching BOLO.
            var active = _bolos.All;
            if (active.Count == 0) return;

            Ped player = Game.LocalPlayer.Character;
            // The player's own vehicle is skipped so it never registers as a hit.
            Vehicle ignored = player != null && player.Exists() && player.IsInAnyVehicle(false) ? player.CurrentVehicle : null;

            foreach (var vehicle in Rage.World.GetAllVehicles())
            {
                if (vehicle == null || !vehicle.Exists()) continue;
                if (ignored != null && ignored.Exists() && vehicle.Handle == ignored.Handle) continue;

                string plate = vehicle.LicensePlate?.Trim();
                var bolo = _bolos.Get(plate);
                // Materialization is tried only when the plate itself is not a BOLO.
                if (bolo == null) bolo = TryMaterialize(vehicle, active);
                // This fires on every pass while the vehicle stays in the world. Only the
                // notification is throttled.
                if (bolo != null) OnBoloVehicleSeen(vehicle, bolo);
            }
        }

        private VehicleBolo TryMaterialize(Vehicle vehicle, IReadOnlyList<VehicleBolo> active)
        {
            if (_config == null || !_config.BoloRecoveryEnabled) return null;
            if (vehicle == null || !vehicle.Exists()) return null;
            // Vehicles that are already tagged keep their own identity and are never given a BOLO
            // plate.
            if (_vehicles != null && _vehicles.IsTagged(vehicle)) return null;
            if (_recoveryRolledHandles.Contains(vehicle.Handle)) return null;
            if (vehicle.Model.IsEmergencyVehicle || vehicle.Model.IsLawEnforcementVehicle) return null;

            VehicleBolo chosen = null;
            foreach (var bolo in active)
            {
                if (!IsRecoveryCandidate(bolo, vehicle)) continue;
                chosen = bolo;
                break;
            }
            if (chosen == null) return null;

            // The handle is recorded before the roll, so a failed roll is not retried on later
            // passes.
            _recoveryRolledHandles.Add(vehicle.Handle);
            // NextDouble returns a value in [0,1). With a chance of 0.25, a roll of 0.30 fails and
            // 0.10 succeeds.
            if (_random.NextDouble() > _config.BoloRecoveryChance) return null;

            // Once the plate is rewritten, later passes find this vehicle through Get directly.
            vehicle.LicensePlate = chosen.Plate;
            _bolos.MarkMaterialized(chosen.Plate);
            Game.LogTrivial($"[pdComp] BOLO recovery materialized {chosen.Plate} on {vehicle.Model.Name}.");
            return chosen;
        }

        /// <summary>
        /// Requires a stored model and primary color. A missing secondary color is accepted through
        /// ColorMatches, and a recent materialization blocks reuse until the cooldown has passed.
        /// </summary>
        private bool IsRecoveryCandidate(VehicleBolo bolo, Vehicle vehicle)
        {
            if (bolo == null || vehicle == null || !vehicle.Exists()) return false;
            if (!bolo.ModelHash.HasValue || !bolo.PrimaryColorArgb.HasValue) return false;
            if (bolo.ModelHash.Value != vehicle.Model.Hash) return false;
            if (!ColorMatches(bolo.PrimaryColorArgb, bolo.PrimaryColorName, vehicle.PrimaryColor)) return false;
            if (!ColorMatches(bolo.SecondaryColorArgb, bolo.SecondaryColorName, vehicle.SecondaryColor)) return false;
            if (bolo.LastMaterializedAtUtc.HasValue
                && (DateTime.UtcNow - bolo.LastMaterializedAtUtc.Value).TotalMinutes < _config.BoloRecoveryCooldownMinutes)
                return false;
            return true;
        }

        /// <summary>
        /// A match is either the exact ARGB value or the same ColorNamer name, ignoring case, so
        /// close shades with one name still count. An absent expected value matches anything.
        /// </summary>
        private static bool ColorMatches(int? expectedArgb, string expectedName, System.Drawing.Color actual)
        {
            if (!expectedArgb.HasValue) return true;
            if (expectedArgb.Value == actual.ToArgb()) return true;
            return !string.IsNullOrWhiteSpace(expectedName) && string.Equals(expectedName, ColorNamer.Name(actual), StringComparison.OrdinalIgnoreCase);
        }

        private void OnBoloVehicleSeen(Vehicle vehicle, VehicleBolo bolo)
        {
            // The snapshot is refreshed first, so the consumers below all see the BOLO's current
            // details.
            _bolos.CaptureVehicleSnapshot(bolo.Plate, vehicle);
            _vehicles?.Tag(vehicle);
            _sync?.Sync(vehicle, bolo);
            _externalPlateDisplay?.SendVehicle(vehicle);
            _callContext?.AddBoloHit(bolo);
            NotifyHit(bolo);
        }

        private void NotifyHit(VehicleBolo bolo)
        {
            if (bolo == null || string.IsNullOrWhiteSpace(bolo.Plate)) return;
            DateTime now = DateTime.UtcNow;
            if (_lastHitByPlate.TryGetValue(bolo.Plate, out var last) && (now - last).TotalSeconds < 45) return;
            _lastHitByPlate[bolo.Plate] = now;
            Game.DisplayNotification("~r~ALPR HIT:~s~ " + bolo.Plate + "~n~~y~BOLO:~s~ " + bolo.Reason);
        }
    }
}
