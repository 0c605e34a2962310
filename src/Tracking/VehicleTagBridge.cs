/*
 * Every 500 milliseconds, asks LSPDFR for the current pullover. When a new pullover handle
 * appears, it tags the vehicle its suspect is sitting in through the known-vehicle registry.
 * _lastPullover remembers the handle already processed so each pullover is handled once. It is
 * reset to null when there is no pullover or a call throws, so the next handle counts as new.
 */
using System;
using LSPD_First_Response.Mod.API;
using Rage;

namespace pdComp.Tracking
{
    /// <summary>
    /// Polls the current pullover and tags its suspect's vehicle as a known vehicle
    /// once per pullover.
    /// </summary>
    internal class VehicleTagBridge
    {
        private readonly KnownVehicleRegistry _vehicles;
        private bool _running;
        private LSPD_First_Response.Mod.API.LHandle _lastPullover;

        public VehicleTagBridge(KnownVehicleRegistry vehicles)
        {
            _vehicles = vehicles;
        }

        public void Start()
        {
            if (_running) return;
            _running = true;
            GameFiber.StartNew(Loop);
        }

        /// <summary>
        /// The loop ends after its current wait.
        /// </summary>
        public void Stop() => _running = false;

        private void Loop()
        {
            while (_running)
            {
                GameFiber.Wait(500);
                LHandle pullover;
                try { pullover = Functions.GetCurrentPullover(); }
                catch (Exception ex) { Game.LogTrivial("[pdComp] VehicleTagBridge: GetCurrentPullover threw: " + ex.Message); _lastPullover = null; continue; }
                if (pullover == null) { _lastPullover = null; continue; }
                // This is reference identity; the same pullover is expected to come back as the
                // same handle object.
                if (ReferenceEquals(pullover, _lastPullover)) continue;
                _lastPullover = pullover;

                Ped suspect;
                try { suspect = Functions.GetPulloverSuspect(pullover); }
                catch (ArgumentException ex) { Game.LogTrivial("[pdComp] VehicleTagBridge: pullover handle went invalid mid-tick (" + ex.Message + "); skipping."); _lastPullover = null; continue; }
                catch (Exception ex) { Game.LogTrivial("[pdComp] VehicleTagBridge: GetPulloverSuspect threw: " + ex.Message); _lastPullover = null; continue; }
                // _lastPullover is already set at this point, so if the suspect is not in a
                // vehicle on this tick, the same pullover is not tried again.
                if (suspect == null || !suspect.Exists() || !suspect.IsInAnyVehicle(false)) continue;
                if (!suspect.CurrentVehicle.Exists()) continue;

                _vehicles.Tag(suspect.CurrentVehicle);
            }
        }
    }
}
