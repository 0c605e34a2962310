/*
 * Runs a background game-fiber loop that reads hotkeys and, on timed intervals, scans vehicles
 * near the player's patrol vehicle with two simulated sensors: a plate reader (ALPR) and a speed
 * radar. The plate reader filters vehicles by range, camera cone and a raycast, then finds or
 * sometimes attaches a BOLO. It rolls a random verdict once per plate and caches it, builds a
 * vehicle record, pushes the state to the record backend and raises notifications, sounds and
 * blips. The radar keeps the fastest target ahead and behind, lights overspeed alerts, tracks each
 * vehicle's peak speed until it settles or leaves, and feeds a display overlay. Start must come
 * before any scanning, and Stop ends the loop and clears every per-plate and per-vehicle cache;
 * both sensors pause during police activity unless the user overrides.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using pdComp.UI.Audio;
using pdComp.UI.Input;
using Rage;
using Rage.Native;

namespace pdComp.Tracking
{
    /// <summary>
    /// Holds the per-sensor enable flags, suspension overrides, scan schedules and caches that the
    /// loop fiber and the public toggle methods share.
    /// </summary>
    internal class TrafficEnforcementController
    {
        /// <summary>
        /// Plate-reader geometry: a target must be at least 4 units ahead or behind and inside a
        /// 24-degree half-angle cone whose lateral allowance is capped at 16; IsDirectionalCone
        /// turns these into a width.
        /// </summary>
        private const float AlprMinimumAxialDistance = 4.0f;
        private const float AlprMaximumLateralOffset = 16.0f;
        private const float AlprConeHalfAngleDegrees = 24.0f;
        /// <summary>
        /// Camera origin in vehicle-local space: 0.85 out to the side facing the target, 2.4
        /// forward or back, 0.85 up. The raycast to the target starts here.
        /// </summary>
        private const float AlprCameraLateralOffset = 0.85f;
        private const float AlprCameraForwardOffset = 2.4f;
        private const float AlprCameraHeightOffset = 0.85f;
        /// <summary>
        /// Radar uses a narrower cone (14 degrees, lateral cap 10) and a 7-unit minimum axial
        /// distance, so vehicles close alongside never enter either sector.
        /// </summary>
        private const float RadarMinimumAxialDistance = 7.0f;
        /// <summary>
        /// Range checks are measured from a point 10 units ahead of or behind the patrol vehicle,
        /// while line-of-sight rays start 2.4 out and 0.85 up.
        /// </summary>
        private const float RadarScanOriginOffset = 10.0f;
        private const float RadarLosOriginOffset = 2.4f;
        private const float RadarLosHeightOffset = 0.85f;
        /// <summary>
        /// A target whose sight point sits more than 5.5 above or below the ray origin is rejected
        /// before any raycast.
        /// </summary>
        private const float RadarMaximumVerticalOffset = 5.5f;
        private const float RadarMaximumLateralOffset = 10.0f;
        private const float RadarConeHalfAngleDegrees = 14.0f;
        /// <summary>
        /// Targets slower than 1 unit of the configured speed metric are skipped entirely, so
        /// parked cars never show or track.
        /// </summary>
        private const float RadarMinimumTargetSpeed = 1.0f;
        /// <summary>
        /// A reading counts as near the peak when within max(4, 6% of the speed) of it; a peak is
        /// reported after at least 2000 ms, or four scan intervals if longer, with no such reading.
        /// </summary>
        private const float RadarPeakDropFraction = 0.06f;
        private const float RadarPeakDropFloor = 4.0f;
        private const int RadarPeakSettleFloorMs = 2000;
        private const int ClearLosTraceMask = 17;

        private readonly Config.PluginConfig _config;
        private readonly Data.IRecordProvider _records;
        private readonly KnownVehicleRegistry _vehicles;
        private readonly CallContext _callContext;
        /// <summary>
        /// Optional collaborators; every use goes through a null-conditional call or a prior null
        /// check.
        /// </summary>
        private readonly VehicleBoloRegistry? _bolos;
        private readonly IVehicleBoloSync? _boloSync;
        private readonly UI.Overlay.RadarDisplayOverlay _radarDisplay;
        /// <summary>
        /// _running gates the loop. The user flags are the sensor switches, and the override flags
        /// let a switched-on sensor keep running while police activity would otherwise suspend it.
        /// </summary>
        private bool _running;
        private bool _alprUserEnabled;
        private bool _radarUserEnabled;
        private bool _alprActivityOverride;
        private bool _radarActivityOverride;

        private readonly Random _random = new Random();
        /// <summary>
        /// Keys are cleaned, upper-case plates, also compared case-insensitively.
        /// _generatedAlprByPlate caches each plate's verdict, so a plate keeps the same result
        /// across scans until Stop.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastAlprReadByPlate = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _lastAlprHitByPlate = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AlprEvaluation> _generatedAlprByPlate = new Dictionary<string, AlprEvaluation>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Radar silence keys join direction and plate or handle, e.g. "Front:ABC123", so the same
        /// car can alert once ahead and once behind.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastRadarHitByVehicle = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Peak-speed tracks per vehicle handle, created only while radar notifications are on and
        /// removed once the vehicle has been unseen for the exit window.
        /// </summary>
        private readonly Dictionary<PoolHandle, RadarTrack> _radarTracks = new Dictionary<PoolHandle, RadarTrack>();
        /// <summary>
        /// Vehicles that have already had their one BOLO-recovery roll, so re-scanning the same car
        /// cannot roll again.
        /// </summary>
        private readonly HashSet<PoolHandle> _boloRecoveryRolledHandles = new HashSet<PoolHandle>();
        /// <summary>
        /// MinValue makes the first tick after Start scan at once.
        /// </summary>
        private DateTime _nextAlprScanAtUtc = DateTime.MinValue;
        private DateTime _nextRadarScanAtUtc = DateTime.MinValue;
        /// <summary>
        /// The overlay's alert lamps stay lit while the current time is before these instants.
        /// </summary>
        private DateTime _frontRadarAlertUntilUtc = DateTime.MinValue;
        private DateTime _rearRadarAlertUntilUtc = DateTime.MinValue;

        /// <summary>
        /// Starting on/off state comes from the config; a null config leaves both sensors off. The
        /// overlay is created here but only started in Start.
        /// </summary>
        public TrafficEnforcementController(
            Config.PluginConfig config,
            Data.IRecordProvider records,
            KnownVehicleRegistry vehicles,
            CallContext callContext,
            VehicleBoloRegistry? bolos = null,
            IVehicleBoloSync? boloSync = null)
        {
            _config = config;
            _records = records;
            _vehicles = vehicles;
            _callContext = callContext;
            _bolos = bolos;
            _boloSync = boloSync;
            _alprUserEnabled = config?.AlprStartEnabled ?? false;
            _radarUserEnabled = config?.RadarStartEnabled ?? false;
            _radarDisplay = new UI.Overlay.RadarDisplayOverlay(config);
        }

        /// <summary>
        /// A second call while already running returns without spawning a second loop fiber.
        /// </summary>
        public void Start()
        {
            if (_running)
            {
                return;
            }
            _running = true;
            _radarDisplay?.Start();
            GameFiber.StartNew(Loop);
        }

        /// <summary>
        /// Clearing _running lets the loop fiber exit after its current pass; the caches are
        /// emptied so a later Start begins with no silence windows, cached verdicts or recovery
        /// rolls.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _radarDisplay?.Stop();
            _lastAlprReadByPlate.Clear();
            _lastAlprHitByPlate.Clear();
            _generatedAlprByPlate.Clear();
            _lastRadarHitByVehicle.Clear();
            _radarTracks.Clear();
            _boloRecoveryRolledHandles.Clear();
        }

        /// <summary>
        /// Yields before doing any work in each pass, so the loop advances at most one pass per
        /// game frame.
        /// </summary>
        private void Loop()
        {
            while (_running)
            {
                GameFiber.Yield();
                try
                {
                    // Hotkeys and overlay placement keys are ignored while a text prompt, the
                    // overlay or the tablet holds input, but scanning continues regardless.
                    if (!PdCompInputOwnsFocus())
                    {
                        HandleRadarPlacementInput();
                        HandleHotkeys();
                    }
                    TickScanners();
                }
                catch (Exception ex)
                {
                    // A failing pass is logged and followed by a 500 ms pause, so a fault that
                    // repeats every pass is logged roughly twice a second instead of every frame.
                    Game.LogTrivial("[pdComp] traffic enforcement: " + ex.Message);
                    GameFiber.Wait(500);
                }
            }
        }

        private void HandleHotkeys()
        {
            if (TextInputPrompt.IsActive)
            {
                return;
            }

            // Police activity is read once here and passed to both toggles, so they act on the
            // same state within one call.
            var policeActive = IsPoliceActivityActive();
            if (_config.AlprEnabled && KeyChordPressed(_config.AlprToggleKey, _config.AlprModifierKey))
            {
                ToggleAlpr(policeActive);
            }

            // When radar is disabled in the config, its layout, toggle, mode and threshold keys
            // all do nothing.
            if (!_config.RadarEnabled)
            {
                return;
            }

            if (KeyChordPressed(_config.RadarDisplayLayoutKey, _config.RadarDisplayLayoutModifierKey))
            {
                _radarDisplay?.TogglePlacementMode();
            }
            if (KeyChordPressed(_config.RadarToggleKey, _config.RadarToggleModifierKey))
            {
                ToggleRadar(policeActive);
            }
            if (KeyChordPressed(_config.RadarChangeModeKey, _config.RadarChangeModeModifierKey))
            {
                ChangeRadarMode();
            }
            // Both threshold keys share one modifier; if both are pressed in the same frame, only
            // the increase applies because of the else-if.
            if (KeyChordPressed(_config.RadarIncreaseThresholdKey, _config.RadarThresholdModifierKey))
            {
                AdjustRadarThreshold(_config.RadarThresholdStep);
            }
            else if (KeyChordPressed(_config.RadarDecreaseThresholdKey, _config.RadarThresholdModifierKey))
            {
                AdjustRadarThreshold(-_config.RadarThresholdStep);
            }
        }

        /// <summary>
        /// The overlay returns a signed step count while it is being positioned; each step moves
        /// the threshold by RadarThresholdStep without saving, e.g. step -2 with a step size of 5
        /// lowers the threshold by 10.
        /// </summary>
        private void HandleRadarPlacementInput()
        {
            var step = _radarDisplay?.TickPlacementInput() ?? 0;
            if (step == 0)
            {
                return;
            }

            AdjustRadarThreshold(_config.RadarThresholdStep * step, save: false);
        }

        /// <summary>
        /// Decides per sensor whether it should run and whether its interval has elapsed, then
        /// scans both from one shared nearby-vehicle list taken once per tick.
        /// </summary>
        private void TickScanners()
        {
            var now = DateTime.UtcNow;
            bool policeActive = IsPoliceActivityActive();
            // Overrides last for one incident only: once activity ends they are cleared, so the
            // next incident suspends a sensor again until the user presses its toggle.
            if (!policeActive)
            {
                _alprActivityOverride = false;
                _radarActivityOverride = false;
            }

            // A sensor runs when enabled in the config, switched on by the user, and either no
            // activity is in progress or the user has overridden the suspension.
            var runAlpr = _config.AlprEnabled && _alprUserEnabled && (!policeActive || _alprActivityOverride);
            var runRadar = _config.RadarEnabled && _radarUserEnabled && (!policeActive || _radarActivityOverride);

            // With radar not running, tracks are dropped and the overlay hidden, except in
            // placement mode where the overlay stays so it can be positioned.
            if (!runRadar)
            {
                if (_radarTracks.Count > 0)
                {
                    _radarTracks.Clear();
                }
                if (_radarDisplay?.PlacementMode != true)
                {
                    _radarDisplay?.Update(new UI.Overlay.RadarDisplayState { Visible = false, SpeedLimit = _config.RadarSpeedThreshold });
                }
            }

            var dueAlpr = runAlpr && now >= _nextAlprScanAtUtc;
            var dueRadar = runRadar && now >= _nextRadarScanAtUtc;
            if (!dueAlpr && !dueRadar)
            {
                return;
            }

            // Without a usable patrol vehicle, tracks are cleared, the overlay shows only in
            // placement mode, and both schedules are pushed out by at least 250 ms so the vehicle
            // check is not repeated every frame.
            if (!TryGetPatrolVehicle(out var patrolVehicle))
            {
                if (_radarTracks.Count > 0)
                {
                    _radarTracks.Clear();
                }
                if (runRadar)
                {
                    _radarDisplay?.Update(new UI.Overlay.RadarDisplayState { Visible = _radarDisplay?.PlacementMode == true, SpeedLimit = _config.RadarSpeedThreshold });
                }
                _nextAlprScanAtUtc = now.AddMilliseconds(Math.Max(250, _config.AlprScanIntervalMs));
                _nextRadarScanAtUtc = now.AddMilliseconds(Math.Max(250, _config.RadarScanIntervalMs));
                return;
            }

            var nearby = GetNearbyVehicles();
            if (dueAlpr)
            {
                // Each schedule is set before its scan runs, so an exception thrown by the scan
                // still leaves the next attempt delayed. The floors differ: 150 ms for ALPR and
                // 100 ms for radar.
                _nextAlprScanAtUtc = now.AddMilliseconds(Math.Max(150, _config.AlprScanIntervalMs));
                ScanAlpr(patrolVehicle, nearby, now);
            }
            if (dueRadar)
            {
                _nextRadarScanAtUtc = now.AddMilliseconds(Math.Max(100, _config.RadarScanIntervalMs));
                ScanRadar(patrolVehicle, nearby, now);
            }
        }

        /// <summary>
        /// The Active properties report only the user switch; the Suspended properties are true
        /// when a sensor is switched on but paused by police activity with no override.
        /// </summary>
        public bool AlprActive => _alprUserEnabled;
        public bool RadarActive => _radarUserEnabled;
        public bool AlprSuspended => _alprUserEnabled && !_alprActivityOverride && IsPoliceActivityActive();
        public bool RadarSuspended => _radarUserEnabled && !_radarActivityOverride && IsPoliceActivityActive();

        /// <summary>
        /// Public entry points that sample police activity themselves before toggling.
        /// </summary>
        public void ToggleAlpr()
        {
            ToggleAlpr(IsPoliceActivityActive());
        }

        public void ToggleRadar()
        {
            ToggleRadar(IsPoliceActivityActive());
        }

        /// <summary>
        /// While on and suspended, the first press resumes the sensor instead of turning it off,
        /// and a later press turns it off. Turning it on during activity sets the override at once,
        /// so it runs without a second press; turning it off clears the override.
        /// </summary>
        private void ToggleAlpr(bool activity)
        {
            if (_alprUserEnabled && activity && !_alprActivityOverride && _config.TrafficAutoSuspendDuringPoliceActivity)
            {
                _alprActivityOverride = true;
                Notify("~b~pdComp ALPR:~s~ resumed during active incident.");
                return;
            }

            _alprUserEnabled = !_alprUserEnabled;
            _alprActivityOverride = _alprUserEnabled && activity;
            Notify(_alprUserEnabled ? "~b~pdComp ALPR:~s~ on." : "~b~pdComp ALPR:~s~ off.");
        }

        /// <summary>
        /// Same three-way logic as ToggleAlpr, applied to the radar flags.
        /// </summary>
        private void ToggleRadar(bool activity)
        {
            if (_radarUserEnabled && activity && !_radarActivityOverride && _config.TrafficAutoSuspendDuringPoliceActivity)
            {
                _radarActivityOverride = true;
                Notify("~b~pdComp Radar:~s~ resumed during active incident.");
                return;
            }

            _radarUserEnabled = !_radarUserEnabled;
            _radarActivityOverride = _radarUserEnabled && activity;
            Notify(_radarUserEnabled ? "~b~pdComp Radar:~s~ on." : "~b~pdComp Radar:~s~ off.");
        }

        /// <summary>
        /// Cycles Auto, Front, Rear and back to Auto; any other value also returns to Auto. The new
        /// mode is saved through the config.
        /// </summary>
        private void ChangeRadarMode()
        {
            _config.RadarMode = _config.RadarMode switch
            {
                Config.TrafficRadarMode.Auto => Config.TrafficRadarMode.Front,
                Config.TrafficRadarMode.Front => Config.TrafficRadarMode.Rear,
                _ => Config.TrafficRadarMode.Auto
            };
            Notify($"~b~pdComp Radar:~s~ mode {_config.RadarMode}.");
            SaveConfigQuietly();
        }

        /// <summary>
        /// Clamps to 5..250 in the configured unit, e.g. 248 plus a step of 5 gives 250.
        /// Placement-mode adjustments pass save false, so only hotkey changes are saved.
        /// </summary>
        private void AdjustRadarThreshold(int delta, bool save = true)
        {
            _config.RadarSpeedThreshold = (int)Clamp(_config.RadarSpeedThreshold + delta, 5, 250);
            Notify($"~b~pdComp Radar:~s~ threshold {_config.RadarSpeedThreshold} {_config.RadarMetric}.");
            if (save)
            {
                SaveConfigQuietly();
            }
        }

        /// <summary>
        /// For each vehicle that passes the candidate and camera checks, resolves the plate and
        /// BOLO, gets the cached or rolled verdict and, for alerts, builds and reports a record.
        /// Backend and registry updates happen on every scan that sees an alerting vehicle; the
        /// sound, notification, plate check and blip happen only once per silence window per plate.
        /// </summary>
        private void ScanAlpr(Vehicle patrolVehicle, IReadOnlyList<Vehicle> allVehicles, DateTime now)
        {
            foreach (var vehicle in allVehicles)
            {
                if (!IsAlprCandidate(vehicle, patrolVehicle))
                {
                    continue;
                }
                if (!TryCameraFor(vehicle, patrolVehicle, out var camera))
                {
                    continue;
                }

                // materializedBolo holds a BOLO registered under the vehicle's own plate or, when
                // there is none, one attached by recovery, which may rewrite the vehicle's plate.
                var plate = CleanPlate(vehicle.LicensePlate);
                var materializedBolo = string.IsNullOrWhiteSpace(plate)
                    ? null
                    : _bolos?.Get(plate);
                materializedBolo ??= TryMaterializeBolo(vehicle);
                if (materializedBolo != null)
                {
                    // The BOLO's plate replaces the read plate, so later lookups, caches and
                    // silence keys use the BOLO tag.
                    plate = CleanPlate(materializedBolo.Plate);
                }

                // Vehicles with a blank plate and no BOLO are skipped.
                if (string.IsNullOrWhiteSpace(plate))
                {
                    continue;
                }

                var bolo = materializedBolo ?? _bolos?.Get(plate);
                // A BOLO makes the verdict an alert regardless of the random roll.
                var evaluation = EvaluateAlpr(plate, bolo);
                if (!evaluation.IsAlert)
                {
                    continue;
                }

                // The record starts from live vehicle data with stolen cleared and documents
                // valid, so only the BOLO and the verdict decide what is flagged.
                var source = BuildAlprVehicleRecord(vehicle);
                if (source == null)
                {
                    continue;
                }
                source.LicensePlate = plate;
                ApplyBolo(source, bolo);
                var record = ApplyAlprEvaluation(source, evaluation);
                ApplyAlprStateToRecordBackend(vehicle, evaluation);
                _vehicles?.MarkAlprHit(vehicle, record, evaluation.Label, evaluation.Detail, now);

                // Silence is per plate, so the same tag seen by several cameras or scans within
                // the window alerts once.
                if (!IsSuppressed(_lastAlprHitByPlate, plate, now, _config.AlprSilencePeriodAfterHitMs))
                {
                    _lastAlprHitByPlate[plate] = now;
                    // Snapshot and sync run for any BOLO hit, whether it was found by plate or
                    // attached by recovery.
                    if (materializedBolo != null)
                    {
                        _bolos?.CaptureVehicleSnapshot(materializedBolo.Plate, vehicle);
                        _boloSync?.Sync(vehicle, materializedBolo);
                    }
                    // The check label carries the camera code, e.g. "pdComp ALPR F-L".
                    _callContext?.AddPlateCheck(record, "pdComp ALPR " + camera);
                    SoundService.PlayAlert(PdSound.BoloHit);
                    NotifyAlprHit(vehicle, record, evaluation);
                    if (_config.AlprBlipAlertedVehicle)
                    {
                        BlipVehicle(vehicle, _config.AlprBlipDurationMs, Color.Red, "pdComp ALPR Hit");
                    }
                }
            }
        }

        /// <summary>
        /// Each direction reports only its fastest qualifying target, and a vehicle in both the
        /// front and rear sectors counts as front only. Every vehicle seen in either sector feeds
        /// the peak tracker before that choice.
        /// </summary>
        private void ScanRadar(Vehicle patrolVehicle, IReadOnlyList<Vehicle> allVehicles, DateTime now)
        {
            RadarCapture? front = null;
            RadarCapture? rear = null;
            // Origins depend only on the patrol vehicle, so they are computed once per scan rather
            // than per target.
            var frontScanOrigin = GetRadarScanOrigin(patrolVehicle, true);
            var rearScanOrigin = GetRadarScanOrigin(patrolVehicle, false);
            var frontLosOrigin = GetRadarLosOrigin(patrolVehicle, true);
            var rearLosOrigin = GetRadarLosOrigin(patrolVehicle, false);

            foreach (var vehicle in allVehicles)
            {
                if (!IsRadarCandidate(vehicle, patrolVehicle))
                {
                    continue;
                }

                var rel = RelativeToPatrol(vehicle, patrolVehicle);
                // This is the target's own speed converted to the display unit, not its speed
                // relative to the patrol vehicle.
                var speed = ConvertSpeed(vehicle.Speed);
                if (speed < RadarMinimumTargetSpeed)
                {
                    continue;
                }

                // The mode can rule out a direction entirely; the cheaper geometry tests run
                // before the raycast because && short-circuits.
                var frontLos = RadarModeAllowsFront() && IsRadarScanSector(vehicle, frontScanOrigin, rel, true) && HasClearRadarLineOfSight(frontLosOrigin, vehicle, patrolVehicle);
                var rearLos = RadarModeAllowsRear() && IsRadarScanSector(vehicle, rearScanOrigin, rel, false) && HasClearRadarLineOfSight(rearLosOrigin, vehicle, patrolVehicle);
                if (!frontLos && !rearLos)
                {
                    continue;
                }

                UpdateRadarTrack(vehicle, speed, now);

                if (frontLos)
                {
                    if (front == null || speed > front.Speed)
                    {
                        front = new RadarCapture
                        {
                            Vehicle = vehicle,
                            Speed = speed,
                            Plate = CleanPlate(vehicle.LicensePlate),
                            Direction = "Front"
                        };
                    }
                }
                else if (rearLos && (rear == null || speed > rear.Speed))
                {
                    rear = new RadarCapture
                    {
                        Vehicle = vehicle,
                        Speed = speed,
                        Plate = CleanPlate(vehicle.LicensePlate),
                        Direction = "Rear"
                    };
                }
            }

            // Overspeed alerts are judged on the two displayed captures only; the sweep runs
            // afterwards so track reports include this scan's readings.
            HandleRadarOverspeed(front, now);
            HandleRadarOverspeed(rear, now);
            SweepRadarTracks(now);

            // Alert lamps follow the alert-until instants, so they stay lit between scans for the
            // whole alert duration.
            _radarDisplay?.Update(new UI.Overlay.RadarDisplayState
            {
                Visible = true,
                FrontSpeed = front == null ? (int?)null : (int)Math.Round(front.Speed),
                RearSpeed = rear == null ? (int?)null : (int)Math.Round(rear.Speed),
                SpeedLimit = _config.RadarSpeedThreshold,
                PatrolSpeed = (int)Math.Round(ConvertSpeed(patrolVehicle.Speed)),
                FrontAlert = now < _frontRadarAlertUntilUtc,
                RearAlert = now < _rearRadarAlertUntilUtc
            });
        }

        /// <summary>
        /// Attaches an existing BOLO to a civilian vehicle whose model and colours match it. Tagged
        /// vehicles and ones already rolled are skipped, and the first matching BOLO in registry
        /// order is taken. NextDouble returns a value in [0,1), so a chance of 0.25 succeeds when
        /// the roll is at most 0.25, and a chance of 1 or more always succeeds.
        /// </summary>
        private VehicleBolo? TryMaterializeBolo(Vehicle vehicle)
        {
            if (_bolos == null || _bolos.Count == 0)
            {
                return null;
            }
            if (_config == null || !_config.BoloRecoveryEnabled)
            {
                return null;
            }
            if (vehicle == null || !vehicle.Exists() || _vehicles?.IsTagged(vehicle) == true || _boloRecoveryRolledHandles.Contains(vehicle.Handle))
            {
                return null;
            }
            if (vehicle.Model.IsEmergencyVehicle || vehicle.Model.IsLawEnforcementVehicle)
            {
                return null;
            }

            VehicleBolo? candidate = null;
            foreach (var bolo in _bolos.All)
            {
                if (IsBoloRecoveryCandidate(bolo, vehicle))
                {
                    candidate = bolo;
                    break;
                }
            }
            if (candidate == null)
            {
                return null;
            }

            // The handle is recorded before the roll, so a failed roll is final for that vehicle
            // until Stop.
            _boloRecoveryRolledHandles.Add(vehicle.Handle);
            if (_random.NextDouble() > _config.BoloRecoveryChance)
            {
                return null;
            }

            // Writes the BOLO plate onto the game vehicle and marks the BOLO as materialized in
            // the registry.
            vehicle.LicensePlate = candidate.Plate;
            _bolos.MarkMaterialized(candidate.Plate);
            Game.LogTrivial("[pdComp] Integrated ALPR materialized BOLO " + candidate.Plate + " on " + vehicle.Model.Name + ".");
            return candidate;
        }

        /// <summary>
        /// A BOLO qualifies only when it has a model hash and a primary colour and both match; the
        /// secondary colour is checked only when the BOLO has one. It then needs no earlier
        /// materialization, or one at least BoloRecoveryCooldownMinutes ago.
        /// </summary>
        private bool IsBoloRecoveryCandidate(VehicleBolo bolo, Vehicle vehicle)
        {
            if (bolo == null || vehicle == null || !vehicle.Exists() ||
                !bolo.ModelHash.HasValue || !bolo.PrimaryColorArgb.HasValue ||
                bolo.ModelHash.Value != vehicle.Model.Hash ||
                !ColorMatches(bolo.PrimaryColorArgb, bolo.PrimaryColorName, vehicle.PrimaryColor) ||
                !ColorMatches(bolo.SecondaryColorArgb, bolo.SecondaryColorName, vehicle.SecondaryColor))
            {
                return false;
            }
            return !bolo.LastMaterializedAtUtc.HasValue ||
                (DateTime.UtcNow - bolo.LastMaterializedAtUtc.Value).TotalMinutes >= _config.BoloRecoveryCooldownMinutes;
        }

        /// <summary>
        /// A null expected ARGB accepts any colour. Otherwise an exact ARGB match passes, or, when
        /// a name is given, a case-insensitive match against the generated name of the actual
        /// colour, so different shades sharing a name also match.
        /// </summary>
        private static bool ColorMatches(int? expectedArgb, string? expectedName, Color actual)
        {
            if (!expectedArgb.HasValue)
            {
                return true;
            }
            return expectedArgb.Value == actual.ToArgb() ||
                (!string.IsNullOrWhiteSpace(expectedName) &&
                 string.Equals(expectedName, Data.ColorNamer.Name(actual), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Keeps an existing BOLO summary; otherwise uses the BOLO reason, or "Active BOLO" when
        /// the reason is blank.
        /// </summary>
        private static void ApplyBolo(Data.Models.VehicleRecord record, VehicleBolo bolo)
        {
            if (record == null || bolo == null)
            {
                return;
            }
            record.HasActiveBolos = true;
            if (string.IsNullOrWhiteSpace(record.BoloSummary))
            {
                record.BoloSummary = string.IsNullOrWhiteSpace(bolo.Reason) ? "Active BOLO" : bolo.Reason;
            }
        }

        /// <summary>
        /// A capture at or above the threshold triggers, e.g. threshold 65 and a reading of 65.0
        /// alerts. The alert lasts at least 1000 ms and the silence is never shorter than the
        /// alert: a blip duration of 500 gives 1000 ms of lamp and blip and a silence of
        /// max(configured, 1000).
        /// </summary>
        private void HandleRadarOverspeed(RadarCapture? capture, DateTime now)
        {
            if (capture == null || capture.Speed < _config.RadarSpeedThreshold)
            {
                return;
            }

            // Without a plate, the handle stands in for the key so plate-less cars are still
            // silenced individually.
            var key = capture.Direction + ":" + (!string.IsNullOrWhiteSpace(capture.Plate) ? capture.Plate : capture.Vehicle.Handle.ToString());
            var durationMs = Math.Max(1000, _config.RadarBlipDurationMs);
            var silenceMs = Math.Max(_config.RadarSilencePeriodAfterHitMs, durationMs);
            if (IsSuppressed(_lastRadarHitByVehicle, key, now, silenceMs))
            {
                return;
            }
            _lastRadarHitByVehicle[key] = now;
            var expires = now.AddMilliseconds(durationMs);
            // Directions come only from ScanRadar's captures, so anything other than Front is
            // treated as rear.
            if (string.Equals(capture.Direction, "Front", StringComparison.OrdinalIgnoreCase))
            {
                _frontRadarAlertUntilUtc = expires;
            }
            else
            {
                _rearRadarAlertUntilUtc = expires;
            }

            SoundService.PlayAlert(PdSound.Alert);
            if (_config.RadarBlipAlertedVehicle)
            {
                BlipVehicle(capture.Vehicle, durationMs, Color.Orange, "pdComp Speeding Vehicle");
            }
        }

        /// <summary>
        /// Tracks exist only while radar notifications are on. A new maximum updates the peak,
        /// plate and model; a reading within the drop margin of the peak refreshes LastNearPeakUtc,
        /// and any lower reading leaves it alone so the peak can settle.
        /// </summary>
        private void UpdateRadarTrack(Vehicle vehicle, float speed, DateTime now)
        {
            if (!_config.RadarNotifyAlertedVehicle)
            {
                return;
            }
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }

            if (!_radarTracks.TryGetValue(vehicle.Handle, out var track))
            {
                track = new RadarTrack();
                _radarTracks[vehicle.Handle] = track;
            }
            track.LastSeenUtc = now;

            if (speed > track.PeakSpeed)
            {
                track.PeakSpeed = speed;
                track.Plate = CleanPlate(vehicle.LicensePlate);
                track.Model = vehicle.Model.Name;
                track.LastNearPeakUtc = now;

                // Re-arms a report only when the new peak beats the reported one by the margin:
                // reported at 80, a peak of 84 needs 80 + 5.04 and stays silent, while 86 needs 80
                // + 5.16 and re-arms.
                if (track.Notified && speed >= track.NotifiedSpeed + RadarDropMargin(speed))
                {
                    track.Notified = false;
                }
            }
            else if (speed >= track.PeakSpeed - RadarDropMargin(track.PeakSpeed))
            {
                track.LastNearPeakUtc = now;
            }
        }

        /// <summary>
        /// Reports a peak at or over the threshold once the vehicle has been unseen for the exit
        /// window or has stayed out of its near-peak band for the settle window; e.g. a 400 ms
        /// interval gives an exit of 1500 ms and a settle of 2000 ms. Gone tracks are removed after
        /// the loop because the dictionary cannot change while it is enumerated.
        /// </summary>
        private void SweepRadarTracks(DateTime now)
        {
            if (_radarTracks.Count == 0)
            {
                return;
            }

            var exitMs = Math.Max(1500, _config.RadarScanIntervalMs * 3);
            var settleMs = Math.Max(RadarPeakSettleFloorMs, _config.RadarScanIntervalMs * 4);
            List<PoolHandle>? expired = null;

            foreach (var kvp in _radarTracks)
            {
                var track = kvp.Value;
                var gone = (now - track.LastSeenUtc).TotalMilliseconds >= exitMs;
                var settled = (now - track.LastNearPeakUtc).TotalMilliseconds >= settleMs;

                // Notified prevents a repeat report for the same peak; UpdateRadarTrack clears it
                // only for a clearly higher one.
                if (!track.Notified && track.PeakSpeed >= _config.RadarSpeedThreshold && (gone || settled))
                {
                    NotifyRadarClocked(track);
                    track.Notified = true;
                    track.NotifiedSpeed = track.PeakSpeed;
                }

                if (gone)
                {
                    (expired ?? (expired = new List<PoolHandle>())).Add(kvp.Key);
                }
            }

            if (expired == null)
            {
                return;
            }
            foreach (var handle in expired)
            {
                _radarTracks.Remove(handle);
            }
        }

        /// <summary>
        /// Margin examples: a speed of 50 gives max(4, 3) = 4; a speed of 100 gives 6.
        /// </summary>
        private static float RadarDropMargin(float speed)
        {
            return Math.Max(RadarPeakDropFloor, speed * RadarPeakDropFraction);
        }

        /// <summary>
        /// Example: a peak of 72.6 rounds to 73, and with a threshold of 65 the text shows +8 over
        /// 65; the excess is never shown as negative.
        /// </summary>
        private void NotifyRadarClocked(RadarTrack track)
        {
            if (track == null || !_config.RadarNotifyAlertedVehicle)
            {
                return;
            }
            var model = string.IsNullOrWhiteSpace(track.Model) ? "Unknown vehicle" : track.Model;
            var tag = string.IsNullOrWhiteSpace(track.Plate) ? "UNKNOWN" : track.Plate;
            var peak = (int)Math.Round(track.PeakSpeed);
            var threshold = _config.RadarSpeedThreshold;
            var over = Math.Max(0, peak - threshold);
            var unit = _config.RadarMetric.ToString();
            Game.DisplayNotification(
                "~o~RADAR HIT~s~~n~~c~" + model + "~s~ | Tag ~y~" + tag + "~s~~n~~y~Top speed:~s~ ~r~" + peak + " " + unit + "~s~ ~c~(~r~+" + over + "~c~ over " + threshold + ")~s~");
        }

        /// <summary>
        /// A BOLO always alerts and is not cached. Any other plate is rolled once: the roll lies in
        /// [0,100) and is compared with AlprHitProbability as a percentage, then a category is
        /// picked by weight. Clear results are cached too, so a plate that passes once stays clear
        /// until Stop.
        /// </summary>
        private AlprEvaluation EvaluateAlpr(string plate, VehicleBolo? bolo)
        {
            if (bolo != null)
            {
                return AlprEvaluation.Alert(AlprAlertKind.Bolo, "BOLO", bolo.Reason ?? "Active BOLO");
            }

            if (_generatedAlprByPlate.TryGetValue(plate, out var existing))
            {
                return existing;
            }

            // With AlprHitProbability at 5, a roll of 3.2 hits and a roll of 5.1 does not.
            var roll = _random.NextDouble() * 100.0;
            var evaluation = AlprEvaluation.Clear();
            if (roll <= _config.AlprHitProbability)
            {
                var category = WeightedPick(new[]
                {
                    Weighted("Registration", _config.AlprRegistrationIssueProbability),
                    Weighted("Stolen", _config.AlprStolenVehicleProbability),
                    Weighted("OwnerWanted", _config.AlprOwnerWantedProbability)
                });
                evaluation = GeneratedAlprEvaluation(category, plate);
            }

            _generatedAlprByPlate[plate] = evaluation;
            return evaluation;
        }

        /// <summary>
        /// Turns a category key into an alert, rolling between no and expired registration by their
        /// weights; any other key yields a clear verdict.
        /// </summary>
        private AlprEvaluation GeneratedAlprEvaluation(string category, string plate)
        {
            if (category == "Registration")
            {
                var detail = WeightedPick(new[]
                {
                    Weighted("None", _config.AlprNoRegistrationWeight),
                    Weighted("Expired", _config.AlprExpiredRegistrationWeight)
                }) == "None"
                    ? "No registration"
                    : "Expired registration";
                return AlprEvaluation.Alert(AlprAlertKind.Registration, "REGISTRATION", detail);
            }
            if (category == "Stolen")
            {
                return AlprEvaluation.Alert(AlprAlertKind.Stolen, "STOLEN", "Vehicle reported stolen");
            }
            if (category == "OwnerWanted")
            {
                // The warrant reason is looked up with a key built from the plate, falling back to
                // "Outstanding warrant" when the resolver returns null.
                var detail = Data.WarrantReasonResolver.CatalogReasonFor("alpr|owner-wanted|" + plate) ?? "Outstanding warrant";
                return AlprEvaluation.Alert(AlprAlertKind.OwnerWanted, "OWNER WANTED", detail);
            }

            return AlprEvaluation.Clear();
        }

        /// <summary>
        /// Works on a copy so the source record is not changed. A registration detail containing
        /// "No " maps to None and anything else to Expired, e.g. "No registration" gives None and
        /// "Expired registration" gives Expired.
        /// </summary>
        private Data.Models.VehicleRecord ApplyAlprEvaluation(Data.Models.VehicleRecord? source, AlprEvaluation evaluation)
        {
            var record = CloneRecord(source);
            switch (evaluation.Kind)
            {
                case AlprAlertKind.Registration:
                    record.RegistrationStatus = evaluation.Detail.IndexOf("No ", StringComparison.OrdinalIgnoreCase) >= 0
                        ? Data.Models.DocumentStatus.None
                        : Data.Models.DocumentStatus.Expired;
                    break;
                case AlprAlertKind.Stolen:
                    record.IsStolen = true;
                    break;
                case AlprAlertKind.Bolo:
                    record.HasActiveBolos = true;
                    if (string.IsNullOrWhiteSpace(record.BoloSummary))
                    {
                        record.BoloSummary = evaluation.Detail;
                    }
                    break;
                case AlprAlertKind.OwnerWanted:
                    // A placeholder owner is created when none exists, so the wanted flag and
                    // reason always have an owner to sit on.
                    EnsureOwner(record);
                    record.Owner!.IsWanted = true;
                    record.Owner.WarrantReason = evaluation.Detail;
                    break;
            }
            return record;
        }

        /// <summary>
        /// Mirrors the verdict into the record provider; BOLO verdicts are not pushed here. An
        /// expired registration gets an expiry one month before today's UTC date, and any failure
        /// is logged without stopping the scan.
        /// </summary>
        private void ApplyAlprStateToRecordBackend(Vehicle vehicle, AlprEvaluation evaluation)
        {
            try
            {
                if (evaluation.Kind == AlprAlertKind.Registration)
                {
                    var status = evaluation.Detail.IndexOf("No ", StringComparison.OrdinalIgnoreCase) >= 0
                        ? Data.Models.DocumentStatus.None
                        : Data.Models.DocumentStatus.Expired;
                    DateTime? expiry = status == Data.Models.DocumentStatus.Expired
                        ? DateTime.UtcNow.Date.AddMonths(-1)
                        : (DateTime?)null;
                    _records?.TrySetVehicleRegistrationStatus(vehicle, status, expiry);
                }
                else if (evaluation.Kind == AlprAlertKind.Stolen)
                {
                    _records?.TrySetVehicleStolenStatus(vehicle, true);
                }
                else if (evaluation.Kind == AlprAlertKind.OwnerWanted)
                {
                    _records?.TrySetVehicleOwnerWantedStatus(vehicle, true, evaluation.Detail);
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] ALPR backend update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The player must be seated in an existing vehicle, and when RequirePoliceVehicle is set
        /// it must be a law-enforcement model.
        /// </summary>
        private bool TryGetPatrolVehicle(out Vehicle vehicle)
        {
            vehicle = null!;
            var ped = Game.LocalPlayer.Character;
            if (ped == null || !ped.Exists() || !ped.IsInAnyVehicle(false))
            {
                return false;
            }
            var current = ped.CurrentVehicle;
            if (current == null || !current.Exists())
            {
                return false;
            }
            if (_config.RequirePoliceVehicle && !current.Model.IsLawEnforcementVehicle)
            {
                return false;
            }
            vehicle = current;
            return true;
        }

        /// <summary>
        /// Any failure yields an empty array, so both scans simply find nothing that tick.
        /// </summary>
        private static Vehicle[] GetNearbyVehicles()
        {
            try
            {
                var ped = Game.LocalPlayer.Character;
                if (ped == null || !ped.Exists())
                {
                    return new Vehicle[0];
                }
                return ped.GetNearbyVehicles(16) ?? new Vehicle[0];
            }
            catch
            {
                return new Vehicle[0];
            }
        }

        /// <summary>
        /// ALPR ignores police and emergency models, bicycles, motorbikes and quads, and measures
        /// range from the patrol vehicle's center.
        /// </summary>
        private bool IsAlprCandidate(Vehicle vehicle, Vehicle patrolVehicle)
        {
            if (!IsCommonCandidate(vehicle, patrolVehicle, _config.AlprScanRange))
            {
                return false;
            }
            if (vehicle.Model.IsLawEnforcementVehicle || vehicle.Model.IsEmergencyVehicle)
            {
                return false;
            }
            if (vehicle.Model.IsBicycle || vehicle.Model.IsBike || vehicle.Model.IsQuadBike)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Radar applies no model or range filter here; range is checked later from the offset scan
        /// origin.
        /// </summary>
        private bool IsRadarCandidate(Vehicle vehicle, Vehicle patrolVehicle)
        {
            return IsBasicCandidate(vehicle, patrolVehicle);
        }

        private static bool IsCommonCandidate(Vehicle vehicle, Vehicle patrolVehicle, float range)
        {
            if (!IsBasicCandidate(vehicle, patrolVehicle))
            {
                return false;
            }
            // Compares squared distances to avoid a square root, e.g. a range of 40 means at most
            // 1600.
            if (DistanceSquared2D(vehicle.Position, patrolVehicle.Position) > range * range)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rejects missing entities, the patrol vehicle itself and any non-vehicle model.
        /// </summary>
        private static bool IsBasicCandidate(Vehicle vehicle, Vehicle patrolVehicle)
        {
            if (vehicle == null || !vehicle.Exists() || patrolVehicle == null || !patrolVehicle.Exists())
            {
                return false;
            }
            if (vehicle.Handle == patrolVehicle.Handle)
            {
                return false;
            }
            if (!vehicle.Model.IsVehicle)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forward of zero or more picks the front pair and negative the rear; Right below zero
        /// picks the left camera. The cone and raycast use the camera on the target's side, and if
        /// the view is clear but that side's camera is disabled, the vehicle is not read.
        /// </summary>
        private bool TryCameraFor(Vehicle vehicle, Vehicle patrolVehicle, out string camera)
        {
            var rel = RelativeToPatrol(vehicle, patrolVehicle);
            if (rel.Forward >= 0)
            {
                if (!IsAlprLineOfSight(rel, true) || !HasClearVehicleRaycast(GetAlprCameraOrigin(patrolVehicle, rel, true), vehicle, patrolVehicle))
                {
                    camera = null!;
                    return false;
                }
                if (rel.Right < 0 && _config.AlprEnableFrontLeftCamera)
                {
                    camera = "F-L";
                    return true;
                }
                if (rel.Right >= 0 && _config.AlprEnableFrontRightCamera)
                {
                    camera = "F-R";
                    return true;
                }
            }
            else
            {
                if (!IsAlprLineOfSight(rel, false) || !HasClearVehicleRaycast(GetAlprCameraOrigin(patrolVehicle, rel, false), vehicle, patrolVehicle))
                {
                    camera = null!;
                    return false;
                }
                if (rel.Right < 0 && _config.AlprEnableRearLeftCamera)
                {
                    camera = "R-L";
                    return true;
                }
                if (rel.Right >= 0 && _config.AlprEnableRearRightCamera)
                {
                    camera = "R-R";
                    return true;
                }
            }

            camera = null!;
            return false;
        }

        private bool RadarModeAllowsFront()
        {
            return _config.RadarMode == Config.TrafficRadarMode.Auto || _config.RadarMode == Config.TrafficRadarMode.Front;
        }

        private bool RadarModeAllowsRear()
        {
            return _config.RadarMode == Config.TrafficRadarMode.Auto || _config.RadarMode == Config.TrafficRadarMode.Rear;
        }

        private bool IsFrontRadarSector(RelativePosition rel)
        {
            return IsDirectionalCone(rel, true, RadarMinimumAxialDistance, RadarMaximumLateralOffset, RadarConeHalfAngleDegrees);
        }

        private bool IsRearRadarSector(RelativePosition rel)
        {
            return IsDirectionalCone(rel, false, RadarMinimumAxialDistance, RadarMaximumLateralOffset, RadarConeHalfAngleDegrees);
        }

        /// <summary>
        /// The cone uses the position relative to the patrol center, but range is measured from the
        /// offset scan origin, so front coverage reaches about RadarScanRange plus 10 ahead of the
        /// patrol vehicle's center.
        /// </summary>
        private bool IsRadarScanSector(Vehicle vehicle, Vector3 scanOrigin, RelativePosition rel, bool front)
        {
            if (!IsDirectionalCone(rel, front, RadarMinimumAxialDistance, RadarMaximumLateralOffset, RadarConeHalfAngleDegrees))
            {
                return false;
            }
            return DistanceSquared2D(vehicle.Position, scanOrigin) <= _config.RadarScanRange * _config.RadarScanRange;
        }

        private static bool IsAlprLineOfSight(RelativePosition rel, bool front)
        {
            return IsDirectionalCone(rel, front, AlprMinimumAxialDistance, AlprMaximumLateralOffset, AlprConeHalfAngleDegrees);
        }

        /// <summary>
        /// The half-width grows with distance plus 2, is floored at 4 and is capped by the lateral
        /// limit. Radar at axial 20: 20 × tan 14° ≈ 4.99, plus 2 is 6.99, so |Right| must be at
        /// most 6.99; at axial 40 it would be 11.97, capped to 10. Targets nearer than the minimum
        /// axial distance fail regardless of offset.
        /// </summary>
        private static bool IsDirectionalCone(
            RelativePosition rel,
            bool front,
            float minimumAxialDistance,
            float maximumLateralOffset,
            float halfAngleDegrees)
        {
            var axial = front ? rel.Forward : -rel.Forward;
            if (axial < minimumAxialDistance)
            {
                return false;
            }
            // Degrees to radians with a float value of pi.
            var angle = halfAngleDegrees * 3.1415927f / 180.0f;
            var coneHalfWidth = axial * (float)Math.Tan(angle) + 2.0f;
            var allowedLateralOffset = Math.Min(maximumLateralOffset, Math.Max(4.0f, coneHalfWidth));
            return Math.Abs(rel.Right) <= allowedLateralOffset;
        }

        private static Vector3 GetRadarScanOrigin(Vehicle patrolVehicle, bool front)
        {
            return patrolVehicle.GetOffsetPosition(new Vector3(0.0f, front ? RadarScanOriginOffset : -RadarScanOriginOffset, 0.0f));
        }

        private static Vector3 GetRadarLosOrigin(Vehicle patrolVehicle, bool front)
        {
            return patrolVehicle.GetOffsetPosition(new Vector3(0.0f, front ? RadarLosOriginOffset : -RadarLosOriginOffset, RadarLosHeightOffset));
        }

        /// <summary>
        /// The camera sits on the side facing the target, mirrored by the sign of Right.
        /// </summary>
        private static Vector3 GetAlprCameraOrigin(Vehicle patrolVehicle, RelativePosition rel, bool front)
        {
            var lateral = rel.Right < 0 ? -AlprCameraLateralOffset : AlprCameraLateralOffset;
            return patrolVehicle.GetOffsetPosition(new Vector3(lateral, front ? AlprCameraForwardOffset : -AlprCameraForwardOffset, AlprCameraHeightOffset));
        }

        /// <summary>
        /// Rejects missing targets and those whose sight point is too far above or below the
        /// origin, then defers to the raycast.
        /// </summary>
        private static bool HasClearRadarLineOfSight(Vector3 origin, Vehicle target, Vehicle patrolVehicle)
        {
            if (target == null || !target.Exists())
            {
                return false;
            }
            var sightPoint = GetVehicleSightPoint(target);
            if (Math.Abs(sightPoint.Z - origin.Z) > RadarMaximumVerticalOffset)
            {
                return false;
            }
            return HasClearVehicleRaycast(origin, target, patrolVehicle);
        }

        /// <summary>
        /// Ignores the patrol vehicle. Passes when nothing is hit, when the target itself is hit,
        /// or when the hit lies within 2.5 horizontally of the sight point. If the trace throws,
        /// the native entity line-of-sight check decides instead.
        /// </summary>
        private static bool HasClearVehicleRaycast(Vector3 origin, Vehicle target, Vehicle patrolVehicle)
        {
            try
            {
                var sightPoint = GetVehicleSightPoint(target);
                // The unchecked cast of -1 sets every trace flag bit.
                var hit = Rage.World.TraceLine(origin, sightPoint, unchecked((TraceFlags)(-1)), new[] { (Entity)patrolVehicle });
                if (!hit.Hit)
                {
                    return true;
                }
                if (hit.HitEntity != null && hit.HitEntity.Handle == target.Handle)
                {
                    return true;
                }
                return DistanceSquared2D(hit.HitPosition, sightPoint) <= 2.5f * 2.5f;
            }
            catch
            {
                return HasClearVehicleLineOfSight(patrolVehicle, target);
            }
        }

        /// <summary>
        /// Aims at half the target's height, clamped to 0.7..1.6 above its position: a height of
        /// 1.5 gives 0.75, a height of 4 gives 1.6.
        /// </summary>
        private static Vector3 GetVehicleSightPoint(Vehicle target)
        {
            var point = target.Position;
            point.Z += Math.Min(1.6f, Math.Max(0.7f, target.Height * 0.5f));
            return point;
        }

        /// <summary>
        /// If the native call throws, line of sight is taken as clear.
        /// </summary>
        private static bool HasClearVehicleLineOfSight(Vehicle patrolVehicle, Vehicle target)
        {
            try
            {
                return NativeFunction.Natives.HAS_ENTITY_CLEAR_LOS_TO_ENTITY<bool>(patrolVehicle, target, ClearLosTraceMask);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Always false when auto-suspend is off. Otherwise true during a pullover, a pursuit, or
        /// an accepted, unfinished callout whose status is Active; an error in any one check counts
        /// as no activity for that check.
        /// </summary>
        private bool IsPoliceActivityActive()
        {
            if (!_config.TrafficAutoSuspendDuringPoliceActivity)
            {
                return false;
            }

            try
            {
                if (LSPD_First_Response.Mod.API.Functions.GetCurrentPullover() != null)
                {
                    return true;
                }
            }
            catch
            {
            }

            if (HasActivePursuit())
            {
                return true;
            }

            try
            {
                var snapshot = _callContext?.Snapshot;
                return snapshot?.CalloutAcceptedAtUtc != null
                    && snapshot.CalloutFinishedAtUtc == null
                    && string.Equals(snapshot.CalloutStatus, "Active", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the pursuit getter by reflection and returns false when it is absent or throws; a
        /// non-null result means a pursuit is running.
        /// </summary>
        private static bool HasActivePursuit()
        {
            try
            {
                var method = typeof(LSPD_First_Response.Mod.API.Functions).GetMethod("GetActivePursuit", BindingFlags.Public | BindingFlags.Static);
                if (method == null)
                {
                    return false;
                }
                return method.Invoke(null, null) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Snapshot of live vehicle data with a cleaned plate and named colours; null for a missing
        /// vehicle.
        /// </summary>
        private static Data.Models.VehicleRecord? BuildVehicleRecord(Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return null;
            }
            return new Data.Models.VehicleRecord
            {
                LicensePlate = CleanPlate(vehicle.LicensePlate),
                Make = Data.VanillaRecordProvider.MakeName(vehicle),
                Model = vehicle.Model.Name,
                Color = Data.ColorNamer.Name(vehicle.PrimaryColor),
                SecondaryColor = Data.ColorNamer.Name(vehicle.SecondaryColor),
                IsStolen = vehicle.IsStolen
            };
        }

        /// <summary>
        /// Resets stolen and document statuses to clean, so flags on the final record come only
        /// from the ALPR verdict and BOLO.
        /// </summary>
        private static Data.Models.VehicleRecord? BuildAlprVehicleRecord(Vehicle vehicle)
        {
            var record = BuildVehicleRecord(vehicle);
            if (record == null)
            {
                return null;
            }

            record.IsStolen = false;
            record.RegistrationStatus = Data.Models.DocumentStatus.Valid;
            record.InsuranceStatus = Data.Models.DocumentStatus.Valid;
            return record;
        }

        /// <summary>
        /// Copies each field into a new record, and the owner into a new PedRecord, so the wanted
        /// edit in ApplyAlprEvaluation does not alter the source's owner. A null source gives an
        /// empty record.
        /// </summary>
        private static Data.Models.VehicleRecord CloneRecord(Data.Models.VehicleRecord? source)
        {
            if (source == null)
            {
                return new Data.Models.VehicleRecord();
            }
            return new Data.Models.VehicleRecord
            {
                LicensePlate = source.LicensePlate,
                Vin = source.Vin,
                Make = source.Make,
                Model = source.Model,
                Color = source.Color,
                SecondaryColor = source.SecondaryColor,
                Owner = ClonePedRecord(source.Owner),
                OwnerType = source.OwnerType,
                RegistrationStatus = source.RegistrationStatus,
                RegistrationExpiry = source.RegistrationExpiry,
                InsuranceStatus = source.InsuranceStatus,
                InsuranceExpiry = source.InsuranceExpiry,
                IsStolen = source.IsStolen,
                HasActiveBolos = source.HasActiveBolos,
                BoloSummary = source.BoloSummary,
                IsCalloutInterfaceAlpr = source.IsCalloutInterfaceAlpr,
                IsPdCompAlprHit = source.IsPdCompAlprHit,
                AlprHitLabel = source.AlprHitLabel,
                AlprHitDetail = source.AlprHitDetail,
                AlprHitAtUtc = source.AlprHitAtUtc
            };
        }

        private static Data.Models.PedRecord? ClonePedRecord(Data.Models.PedRecord? source)
        {
            if (source == null)
            {
                return null;
            }
            return new Data.Models.PedRecord
            {
                FirstName = source.FirstName,
                LastName = source.LastName,
                DateOfBirth = source.DateOfBirth,
                Gender = source.Gender,
                Address = source.Address,
                LicenseStatus = source.LicenseStatus,
                LicenseExpiry = source.LicenseExpiry,
                WeaponPermitStatus = source.WeaponPermitStatus,
                HuntingPermitStatus = source.HuntingPermitStatus,
                FishingPermitStatus = source.FishingPermitStatus,
                IsWanted = source.IsWanted,
                WarrantReason = source.WarrantReason,
                IsOnParole = source.IsOnParole,
                IsOnProbation = source.IsOnProbation,
                TimesStopped = source.TimesStopped,
                CitationCount = source.CitationCount,
                AdvisoryText = source.AdvisoryText
            };
        }

        /// <summary>
        /// Placeholder owner named "Registered Owner", added only when the record has none.
        /// </summary>
        private static void EnsureOwner(Data.Models.VehicleRecord record)
        {
            if (record.Owner != null)
            {
                return;
            }
            record.Owner = new Data.Models.PedRecord
            {
                FirstName = "Registered",
                LastName = "Owner"
            };
        }

        private bool ShouldWeakReadBeep(string plate, DateTime now)
        {
            if (string.IsNullOrWhiteSpace(plate))
            {
                return false;
            }
            if (_lastAlprReadByPlate.TryGetValue(plate, out var last) && (now - last).TotalSeconds < 5.0)
            {
                return false;
            }
            _lastAlprReadByPlate[plate] = now;
            return true;
        }

        /// <summary>
        /// Blank or unseen keys are never suppressed; otherwise a key is suppressed while less than
        /// silenceMs has passed since its stored time. Callers store the new time themselves after
        /// an alert.
        /// </summary>
        private static bool IsSuppressed(Dictionary<string, DateTime> map, string key, DateTime now, int silenceMs)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }
            if (!map.TryGetValue(key, out var last))
            {
                return false;
            }
            return (now - last).TotalMilliseconds < silenceMs;
        }

        /// <summary>
        /// KPH multiplies m/s by 3.6, anything else converts to mph: 20 m/s is 72 km/h or about
        /// 44.7 mph.
        /// </summary>
        private float ConvertSpeed(float metersPerSecond)
        {
            return _config.RadarMetric == Config.TrafficSpeedMetric.KPH
                ? metersPerSecond * 3.6f
                : metersPerSecond * 2.2369363f;
        }

        /// <summary>
        /// Projects the ground-plane offset onto the patrol vehicle's normalized forward and right
        /// vectors. Facing +Y with right +X, a target 3 east and 10 north gives Forward 10 and
        /// Right 3.
        /// </summary>
        private static RelativePosition RelativeToPatrol(Vehicle target, Vehicle patrol)
        {
            var patrolPos = patrol.Position;
            var targetPos = target.Position;
            var dx = targetPos.X - patrolPos.X;
            var dy = targetPos.Y - patrolPos.Y;
            var forward = patrol.ForwardVector;
            var right = patrol.RightVector;
            var fx = forward.X;
            var fy = forward.Y;
            var rx = right.X;
            var ry = right.Y;
            Normalize2D(ref fx, ref fy);
            Normalize2D(ref rx, ref ry);

            return new RelativePosition
            {
                Forward = dx * fx + dy * fy,
                Right = dx * rx + dy * ry
            };
        }

        /// <summary>
        /// Vectors with a squared length of 0.0001 or less are left unchanged rather than divided
        /// by a near-zero length.
        /// </summary>
        private static void Normalize2D(ref float x, ref float y)
        {
            var lengthSquared = x * x + y * y;
            if (lengthSquared <= 0.0001f)
            {
                return;
            }
            var length = (float)Math.Sqrt(lengthSquared);
            x /= length;
            y /= length;
        }

        /// <summary>
        /// Ignores height, so vehicles above or below count by ground distance only.
        /// </summary>
        private static float DistanceSquared2D(Vector3 a, Vector3 b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Keys.None disables the binding; when a modifier is set, it must be held while the key is
        /// pressed.
        /// </summary>
        private static bool KeyChordPressed(Keys key, Keys modifier)
        {
            if (key == Keys.None)
            {
                return false;
            }
            if (modifier != Keys.None && !KeyInput.IsDown(modifier))
            {
                return false;
            }
            return KeyInput.IsPressed(key);
        }

        /// <summary>
        /// True while any pdComp text prompt, overlay or tablet is open, so typing there does not
        /// fire hotkeys.
        /// </summary>
        private static bool PdCompInputOwnsFocus()
        {
            return TextInputPrompt.IsActive
                || (Main.Overlay != null && Main.Overlay.IsOpen)
                || (Main.Tablet != null && Main.Tablet.IsOpen);
        }

        /// <summary>
        /// Negative weights are stored as zero.
        /// </summary>
        private static WeightedOption Weighted(string key, double weight)
        {
            return new WeightedOption { Key = key, Weight = Math.Max(0.0, weight) };
        }

        /// <summary>
        /// Negative weights count as zero and a zero total returns the first key. The roll lies in
        /// [0,total): weights 2, 1, 1 and a roll of 2.5 pass cursor 2, then reach 3 and pick the
        /// second key. The final return covers rounding that leaves the roll past the last cursor.
        /// </summary>
        private string WeightedPick(IReadOnlyList<WeightedOption> options)
        {
            var total = options.Sum(o => Math.Max(0.0, o.Weight));
            if (total <= 0)
            {
                return options.Count > 0 ? options[0].Key : string.Empty;
            }

            var roll = _random.NextDouble() * total;
            var cursor = 0.0;
            foreach (var option in options)
            {
                cursor += Math.Max(0.0, option.Weight);
                if (roll <= cursor)
                {
                    return option.Key;
                }
            }
            return options[options.Count - 1].Key;
        }

        /// <summary>
        /// Trims and upper-cases; a null or blank plate becomes empty.
        /// </summary>
        private static string CleanPlate(string? plate)
        {
            return string.IsNullOrWhiteSpace(plate) ? string.Empty : plate!.Trim().ToUpperInvariant();
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        /// <summary>
        /// Save errors are logged rather than shown to the player.
        /// </summary>
        private void SaveConfigQuietly()
        {
            if (_config == null)
            {
                return;
            }
            if (!_config.Save(out var error))
            {
                Game.LogTrivial("[pdComp] traffic config save failed: " + error);
            }
        }

        private static void Notify(string message)
        {
            Game.DisplayNotification(message);
        }

        /// <summary>
        /// Each part falls back first to live vehicle data and then to a placeholder, so the
        /// notification always shows a tag, a vehicle name, a label and a detail.
        /// </summary>
        private static void NotifyAlprHit(Vehicle vehicle, Data.Models.VehicleRecord record, AlprEvaluation evaluation)
        {
            var plateRaw = record?.LicensePlate ?? vehicle?.LicensePlate;
            var plate = CleanPlate(plateRaw);
            if (string.IsNullOrWhiteSpace(plate))
            {
                plate = "UNKNOWN";
            }

            var makeRaw = record?.Make;
            var modelRaw = record?.Model;
            if (string.IsNullOrWhiteSpace(makeRaw) && vehicle != null && vehicle.Exists())
            {
                makeRaw = Data.VanillaRecordProvider.MakeName(vehicle);
            }
            if (string.IsNullOrWhiteSpace(modelRaw) && vehicle != null && vehicle.Exists())
            {
                modelRaw = vehicle.Model.Name;
            }

            var vehicleName = (makeRaw + " " + modelRaw).Trim();
            if (string.IsNullOrWhiteSpace(vehicleName))
            {
                vehicleName = "Unknown vehicle";
            }

            var label = evaluation?.Label ?? "ALPR";
            var detail = evaluation?.Detail ?? "Plate alert";
            Game.DisplayNotification(
                $"~r~ALPR HIT~s~" +
                $"~n~~c~{vehicleName}~s~ | Tag ~y~{plate}~s~" +
                $"~n~~y~{label}:~s~ {detail}");
        }

        /// <summary>
        /// Flashes a blip for durationMs and deletes it from a separate fiber after the same wait;
        /// a failure to create the blip is logged and skipped.
        /// </summary>
        private static void BlipVehicle(Vehicle vehicle, int durationMs, Color color, string name)
        {
            if (vehicle == null || !vehicle.Exists() || durationMs <= 0)
            {
                return;
            }
            try
            {
                var blip = vehicle.AttachBlip();
                blip.Color = color;
                blip.Scale = 0.85f;
                blip.Name = name;
                blip.Flash(500, durationMs);
                GameFiber.StartNew(() =>
                {
                    GameFiber.Wait(durationMs);
                    try
                    {
                        if (blip != null && blip.IsValid())
                        {
                            blip.Delete();
                        }
                    }
                    catch
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] traffic blip skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Fastest target for one direction within a single radar scan.
        /// </summary>
        private class RadarCapture
        {
            public Vehicle Vehicle = null!;
            public float Speed;
            public string? Plate;
            public string Direction = null!;
        }

        /// <summary>
        /// Peak state for one vehicle across scans; NotifiedSpeed holds the peak at the last report
        /// and decides when a higher peak may report again.
        /// </summary>
        private class RadarTrack
        {
            public float PeakSpeed;
            public float NotifiedSpeed;
            public string? Plate;
            public string? Model;
            public DateTime LastSeenUtc;
            public DateTime LastNearPeakUtc;
            public bool Notified;
        }

        /// <summary>
        /// Verdict for a plate; a clear verdict leaves Label and Detail unset, so callers read them
        /// only when IsAlert is true or supply defaults.
        /// </summary>
        private class AlprEvaluation
        {
            public AlprAlertKind Kind;
            public string Label = null!;
            public string Detail = null!;
            public bool IsAlert => Kind != AlprAlertKind.None;

            public static AlprEvaluation Clear()
            {
                return new AlprEvaluation { Kind = AlprAlertKind.None };
            }

            public static AlprEvaluation Alert(AlprAlertKind kind, string label, string detail)
            {
                return new AlprEvaluation { Kind = kind, Label = label, Detail = detail };
            }
        }

        private enum AlprAlertKind
        {
            None,
            Registration,
            Stolen,
            OwnerWanted,
            Bolo
        }

        /// <summary>
        /// Position in the patrol vehicle's ground frame: Forward is positive ahead and Right is
        /// positive to its right.
        /// </summary>
        private struct RelativePosition
        {
            public float Forward;
            public float Right;
        }

        private struct WeightedOption
        {
            public string Key;
            public double Weight;
        }
    }
}
