/*
 * Connects to the STP public API when it is present, binds a set of its events to handlers here,
 * and turns each event into identification marks, records, call-context checks and evidence in the
 * pdComp registries. Start must run first. It stores each binding that succeeds in _bindings, and
 * Stop disposes and clears them. Handlers call the shared helpers CapturePed and CaptureVehicle at
 * once, then start short game fibers that wait and poll for search items or test results, adding a
 * weak observation when nothing readable turns up. With diagnostics enabled, every public event
 * name is also bound to a logging handler, which schedules delayed world probes for search, drug
 * test and weapon serial events. _vehicleSearchPrepared persists across events and limits item
 * injection to one attempt per vehicle handle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using Rage;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Tracking;

namespace pdComp.Integration
{
    /// <summary>
    /// Any injected registry or provider may be null. Each use goes through ?. or an explicit null
    /// check, so a missing dependency only skips that part of the import.
    /// </summary>
    internal class StpCompatibilityBridge
    {
        private readonly KnownPedRegistry _peds;
        private readonly KnownVehicleRegistry _vehicles;
        private readonly PedMugshotRegistry _mugshots;
        private readonly EvidenceRegistry _evidence;
        private readonly IRecordProvider _records;
        private readonly CallContext _callContext;
        private readonly StpDiagnosticsLogger _diag;
        /// <summary>
        /// Holds both operational and diagnostic bindings, so the count logged in Start covers both
        /// kinds. Stop disposes every entry.
        /// </summary>
        private readonly List<StpEventBinding> _bindings = new List<StpEventBinding>();
        /// <summary>
        /// Handle strings of vehicles for which injection was attempted. Nothing in this class
        /// removes entries, not even Stop, so each handle gets at most one attempt for the bridge's
        /// lifetime.
        /// </summary>
        private readonly HashSet<string> _vehicleSearchPrepared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _active;

        public StpCompatibilityBridge(
            KnownPedRegistry peds,
            KnownVehicleRegistry vehicles,
            PedMugshotRegistry mugshots,
            EvidenceRegistry evidence,
            IRecordProvider records,
            CallContext callContext,
            bool diagnosticsEnabled)
        {
            _peds = peds;
            _vehicles = vehicles;
            _mugshots = mugshots;
            _evidence = evidence;
            _records = records;
            _callContext = callContext;
            // The logger's Enabled flag gates the diagnostic subscriptions and the delayed probes
            // further down.
            _diag = new StpDiagnosticsLogger(diagnosticsEnabled);
        }

        public void Start()
        {
            // Returns before diagnostics start or any event is bound, which leaves _bindings
            // empty.
            if (!StpApi.IsAvailable())
            {
                Game.LogTrivial("[pdComp] Stop The Ped public API not available - STP bridge inactive.");
                return;
            }

            _diag.Start();

            // Several events share a handler. ID, driver licence and arrest events all go to
            // OnPedIdentified, and registration and insurance requests both go to
            // OnDocumentRequested. nameof keeps each string in step if a handler is renamed.
            Subscribe("stopPedEvent", nameof(OnPedStopped));
            Subscribe("askIdEvent", nameof(OnPedIdentified));
            Subscribe("askDriverLicenseEvent", nameof(OnPedIdentified));
            Subscribe("askRegistrationEvent", nameof(OnDocumentRequested));
            Subscribe("askInsuranceEvent", nameof(OnDocumentRequested));
            Subscribe("patDownPedEvent", nameof(OnPedSearched));
            Subscribe("pedArrestedEvent", nameof(OnPedIdentified));
            Subscribe("breathalyzerTestEvent", nameof(OnBreathalyzerTest));
            Subscribe("drugSwabTestEvent", nameof(OnDrugSwabTest));
            Subscribe("askPassengerIdEvent", nameof(OnPassengerIdRequested));
            Subscribe("searchVehicleEvent", nameof(OnVehicleSearched));
            Subscribe("performWeaponSerialCheckEvent", nameof(OnWeaponSerialCheck));

            // Diagnostic bindings are added after the operational ones, and the _active check
            // below counts both.
            SubscribeDiagnosticEvents();
            _active = _bindings.Count > 0;
            _diag.Note(_active
                ? "Stop The Ped bridge active (" + _bindings.Count + " total operational/diagnostic event binding(s))."
                : "Stop The Ped bridge found no subscribable events.");
            Game.LogTrivial(_active
                ? "[pdComp] Stop The Ped bridge active (" + _bindings.Count + " events)."
                : "[pdComp] Stop The Ped bridge found no subscribable events.");
        }

        public void Stop()
        {
            // The list is cleared after disposal, so a later Start rebuilds it from empty instead
            // of adding to disposed bindings.
            foreach (var b in _bindings) b.Dispose();
            _bindings.Clear();
            _active = false;
            _diag.Stop();
        }

        private void Subscribe(string eventName, string methodName)
        {
            // A null binding means the event could not be bound. It is logged through the
            // diagnostics logger and not retried.
            var binding = StpApi.Subscribe(eventName, this, methodName);
            if (binding != null) _bindings.Add(binding);
            _diag.Subscription(eventName, binding != null, "operational");
        }

        private void SubscribeDiagnosticEvents()
        {
            if (!_diag.Enabled) return;

            // Each name the API reports as public is bound to the same generic handler, alongside
            // any operational binding that name already has.
            foreach (string eventName in StpApi.GetPublicEventNames())
            {
                StpEventBinding binding = StpApi.SubscribeAny(eventName, this, nameof(OnStpDiagnosticEvent));
                if (binding != null) _bindings.Add(binding);
                _diag.Subscription(eventName, binding != null, "diagnostic");
            }
        }

        private void OnStpDiagnosticEvent(string eventName, object[] args)
        {
            _diag.Event(eventName, args);
            ScheduleDeepDiagnosticProbe(eventName, args);
        }

        private void ScheduleDeepDiagnosticProbe(string eventName, object[] args)
        {
            // Only runs when diagnostics are on and the event name matches one of the substrings
            // checked in NeedsDeepDiagnosticProbe.
            if (!_diag.Enabled || !NeedsDeepDiagnosticProbe(eventName)) return;

            Ped focusPed = null;
            Vehicle focusVehicle = null;
            // Picks the first Ped and the first Vehicle among the arguments. A null args array
            // gives no focus entities, and the probe still runs with nulls.
            foreach (object arg in args ?? Array.Empty<object>())
            {
                if (focusPed == null)
                {
                    Ped p = arg as Ped;
                    if (p != null) focusPed = p;
                }

                if (focusVehicle == null)
                {
                    Vehicle v = arg as Vehicle;
                    if (v != null) focusVehicle = v;
                }
            }

            // The probe runs on its own fiber after a 750 ms wait, so the event callback returns
            // without blocking on the wait.
            GameFiber.StartNew(() =>
            {
                GameFiber.Wait(750);
                _diag.WorldMetadataProbe("after " + eventName, focusPed, focusVehicle);
            });
        }

        private static bool NeedsDeepDiagnosticProbe(string eventName)
        {
            // A null name is treated as empty and matches nothing. The test is a case-insensitive
            // substring search, so "searchVehicleEvent" and "performWeaponSerialCheckEvent"
            // qualify, while "drugSwabTestEvent" does not because it lacks "FieldDrugTest".
            string n = eventName ?? string.Empty;
            return n.IndexOf("searchVehicle", StringComparison.OrdinalIgnoreCase) >= 0
                   || n.IndexOf("FieldDrugTest", StringComparison.OrdinalIgnoreCase) >= 0
                   || n.IndexOf("WeaponSerialCheck", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---------- STP events -> pdComp ----------

        private void OnPedStopped(Ped ped)
        {
            // A stop alone does not count as identification. The persona is marked, but the ped is
            // not marked identified, no mugshot is registered and no call-context check is added.
            // A record, if found, is still marked.
            CapturePed(ped, false, "Stopped by Stop The Ped", false);
        }

        private void OnPedIdentified(Ped ped)
        {
            CapturePed(ped, true, "Identification collected through Stop The Ped", true);

            // If the identified ped sits in a vehicle, that vehicle is imported too, and its
            // search items are prepared ahead of any later vehicle search.
            Vehicle occupiedVehicle = VehicleFromPed(ped);
            if (occupiedVehicle != null && occupiedVehicle.Exists())
            {
                CaptureVehicle(occupiedVehicle, "Driver/occupant identification collected through Stop The Ped", true);
                PrepareVehicleSearchItems(occupiedVehicle, "driver/occupant identification");
            }
        }

        private void OnDocumentRequested(Ped ped)
        {
            CapturePed(ped, true, "Documents requested through Stop The Ped", true);

            Vehicle occupiedVehicle = VehicleFromPed(ped);
            if (occupiedVehicle != null && occupiedVehicle.Exists())
            {
                CaptureVehicle(occupiedVehicle, "Documents requested through Stop The Ped", true);
                PrepareVehicleSearchItems(occupiedVehicle, "documents requested");
            }
        }

        private void OnPedSearched(Ped ped)
        {
            CapturePed(ped, true, "Pat-down/search completed through Stop The Ped", true);

            // Search items may appear after this event returns. Poll briefly and add a
            // fallback observation when nothing readable turns up.
            GameFiber.StartNew(() =>
            {
                // Polls five times, 400 ms apart, so the wait is up to about two seconds, with the
                // first read after 400 ms. The fallback observation is added when no items were
                // read or none of them converted into evidence.
                if (!TryCapturePedSearchItems(ped, 5, 400))
                {
                    AddSearchObservation(ped, "Pat-down/search completed", "Subject");
                }
            });
        }

        private void OnPassengerIdRequested(Vehicle vehicle)
        {
            CaptureVehicle(vehicle, "Passenger identification requested through Stop The Ped", true);
            PrepareVehicleSearchItems(vehicle, "passenger identification");

            // OccupantsOf scans every ped in the world and keeps those whose current vehicle has
            // the same handle as this one.
            foreach (Ped occ in OccupantsOf(vehicle))
                CapturePed(occ, true, "Vehicle occupant ID collected through Stop The Ped", true);
        }

        private void OnVehicleSearched(Vehicle vehicle)
        {
            CaptureVehicle(vehicle, "Vehicle search completed through Stop The Ped", true);

            GameFiber.StartNew(() =>
            {
                // Same five-by-400 ms polling as the ped search, but the reads also include items
                // from the player, occupants and nearby peds.
                if (!TryCaptureVehicleSearchItems(vehicle, 5, 400))
                {
                    AddVehicleSearchObservation(vehicle);
                }
            });
        }

        private void OnBreathalyzerTest(Ped ped)
        {
            CapturePed(ped, true, "Breathalyzer test completed through Stop The Ped", true);

            GameFiber.StartNew(() =>
            {
                // After 250 ms, evidence is added only when the read succeeds and reports over the
                // limit. A failed read or an under-limit result adds nothing.
                GameFiber.Wait(250);
                _diag.PedSnapshot("delayed breathalyzer snapshot", ped);
                bool over;
                if (StpApi.TryIsPedAlcoholOverLimit(ped, out over) && over)
                    AddTestEvidence(ped, "Breathalyzer result over legal limit", "Stop The Ped breathalyzer");
            });
        }

        private void OnDrugSwabTest(Ped ped)
        {
            CapturePed(ped, true, "Drug swab completed through Stop The Ped", true);

            GameFiber.StartNew(() =>
            {
                GameFiber.Wait(250);
                _diag.PedSnapshot("delayed drug swab snapshot", ped);
                bool influenced;
                // As with the breathalyzer, a failed read and a negative result both leave
                // evidence untouched.
                if (StpApi.TryIsPedUnderDrugsInfluence(ped, out influenced) && influenced)
                    AddTestEvidence(ped, "Drug swab indicated drug influence", "Stop The Ped drug swab");
            });
        }

        private void OnWeaponSerialCheck()
        {
            // If a recent STP search weapon is already in evidence, only that item is updated.
            // Otherwise a new scene-level recovered firearm is passed to AddOrUpdate on each call.
            if (TryMarkRecentSpecificStpWeaponSerialChecked()) return;

            AddRecoveredWeaponEvidence();
        }

        // ---------- capture helpers ----------

        private void CapturePed(Ped ped, bool identified, string detail, bool addContext)
        {
            if (ped == null || !ped.Exists()) return;

            Persona persona = null;
            // A persona lookup failure is logged and treated as no persona. The identified branch
            // below still runs, because it does not depend on the persona.
            try { persona = Functions.GetPersonaForPed(ped); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] STP ped persona import failed: " + ex.Message); }
            // Identified peds are marked and get a mugshot registered. An unidentified ped only
            // has its persona marked, and only when one was found.
            if (identified)
            {
                _peds?.MarkIdentified(ped);
                _mugshots?.Register(ped);
            }
            else if (persona != null)
            {
                _peds?.MarkPersona(persona);
            }

            PedRecord r = null;
            // The record lookup is independent of the persona. A null record or a thrown lookup
            // skips both record marking and the call-context check.
            try { r = _records?.GetPedRecord(ped); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] STP ped record import failed: " + ex.Message); }
            if (r != null)
            {
                _peds?.MarkRecord(r);
                if (addContext) _callContext?.AddPedCheck(r, "Stop The Ped", detail);
            }
        }

        private void CaptureVehicle(Vehicle vehicle, string detail, bool addContext)
        {
            if (vehicle == null || !vehicle.Exists()) return;

            // Tagging happens before the record lookup, so the vehicle stays tagged even if the
            // lookup throws.
            _vehicles?.Tag(vehicle);
            VehicleRecord rec = null;
            try { rec = _records?.GetVehicleRecord(vehicle); }
            catch (Exception ex) { Game.LogTrivial("[pdComp] STP vehicle record import failed: " + ex.Message); }

            // Without a record, the raw plate string is marked if it is not blank. A blank plate
            // leaves only the tag. The log line uses the normalised form from PlateOf.
            if (rec != null)
            {
                _vehicles?.MarkRecord(rec);
                if (addContext) _callContext?.AddPlateCheck(rec, "Stop The Ped");
            }
            else if (!string.IsNullOrWhiteSpace(vehicle.LicensePlate))
            {
                _vehicles?.MarkPlate(vehicle.LicensePlate);
            }

            Game.LogTrivial("[pdComp] Imported STP vehicle interaction: " + PlateOf(vehicle) + " - " + detail + ".");
        }

        private void PrepareVehicleSearchItems(Vehicle vehicle, string reason)
        {
            if (vehicle == null || !vehicle.Exists()) return;

            // When items are already readable, injection is skipped and the vehicle is not
            // recorded in _vehicleSearchPrepared. A later call therefore checks it again.
            List<string> existingItems = StpSearchResultReader.ReadVehicleItems(vehicle);
            if (existingItems.Count > 0)
            {
                _diag.LogItems("Vehicle search items already readable before " + reason, existingItems);
                return;
            }

            string key = EntityKey(vehicle);
            // HashSet.Add returns false for a handle already seen, so injection is attempted at
            // most once per handle, whether or not that attempt worked. An empty key, meaning the
            // handle was unreadable, also skips.
            if (string.IsNullOrWhiteSpace(key) || !_vehicleSearchPrepared.Add(key))
                return;

            bool called = StpApi.TryInjectVehicleSearchItems(vehicle);
            _diag.Note("STP injectVehicleSearchItems before vehicle search (" + reason + ") on " + PlateOf(vehicle) + " => " + (called ? "called" : "unavailable/failed") + ".");

            if (called)
            {
                // The follow-up snapshot is only scheduled when the injection call went through.
                GameFiber.StartNew(() =>
                {
                    GameFiber.Wait(250);
                    _diag.VehicleSnapshot("post-inject vehicle search item snapshot", vehicle);
                });
            }
        }

        private void AddSearchObservation(Ped ped, string description, string foundOn)
        {
            // The subject name comes from the persona, or "Unknown" when there is none.
            if (_evidence == null || ped == null || !ped.Exists()) return;
            _evidence.AddOrUpdate(new EvidenceItem
            {
                SubjectFullName = SubjectNameOf(ped),
                Description = description,
                Kind = EvidenceKind.Observation,
                Strength = EvidenceStrength.Weak,
                BaggedAt = DateTime.UtcNow,
                Source = "Stop The Ped search",
                FoundOn = foundOn
            });
        }

        private int AddPedSearchItems(Ped ped, List<string> items)
        {
            if (_evidence == null || ped == null || !ped.Exists() || items == null) return 0;
            string subject = SubjectNameOf(ped);
            int added = 0;

            foreach (string raw in items)
            {
                // Each raw description is mapped through the catalog with a tier for the "Ped"
                // context. Ped items carry the subject name and a null FoundOn. A null result
                // means the text was not converted, and it is skipped and not counted.
                EvidenceItem item = StpSearchCatalog.ToEvidenceFromDescription(raw, "Ped", StpSearchCatalog.TierForDescription(raw, "Ped"), subject, null);
                if (item == null) continue;
                _evidence.AddOrUpdate(item);
                _diag.Note("Evidence add: STP ped item='" + item.Description + "', kind=" + item.Kind + ", subject='" + item.SubjectFullName + "', foundOn='" + item.FoundOn + "'.");
                added++;
            }

            if (added > 0)
                Game.LogTrivial("[pdComp] Captured " + added + " STP ped search item(s) from metadata.");

            return added;
        }

        private bool TryCapturePedSearchItems(Ped ped, int attempts, int waitMs)
        {
            // Waits before every read and stops at the first non-empty read. The result is true
            // only if at least one of those items became evidence, and no further attempts are
            // made even when none did.
            for (int i = 0; i < attempts; i++)
            {
                GameFiber.Wait(waitMs);
                List<string> items = StpSearchResultReader.ReadPedItems(ped);
                if (items.Count == 0) continue;

                _diag.PedSnapshot("delayed ped search snapshot attempt " + (i + 1), ped);
                _diag.LogItems("Delayed ped search reader result", items);
                return AddPedSearchItems(ped, items) > 0;
            }

            _diag.PedSnapshot("delayed ped search snapshot final - no readable search items", ped);
            // An empty item list is logged so the diagnostics show the miss explicitly.
            _diag.LogItems("Delayed ped search reader result", new List<string>());
            return false;
        }

        private int AddVehicleSearchItems(Vehicle vehicle, List<string> items)
        {
            if (_evidence == null || vehicle == null || !vehicle.Exists() || items == null) return 0;
            string foundOn = "Vehicle " + PlateOf(vehicle);
            int added = 0;

            foreach (string raw in items)
            {
                // Vehicle items carry no subject name. FoundOn is set to "Vehicle " plus the
                // normalised plate, for example "Vehicle AB12CD".
                EvidenceItem item = StpSearchCatalog.ToEvidenceFromDescription(raw, "Vehicle", StpSearchCatalog.TierForDescription(raw, "Vehicle"), null, foundOn);
                if (item == null) continue;
                _evidence.AddOrUpdate(item);
                _diag.Note("Evidence add: STP vehicle item='" + item.Description + "', kind=" + item.Kind + ", foundOn='" + item.FoundOn + "'.");
                added++;
            }

            if (added > 0)
                Game.LogTrivial("[pdComp] Captured " + added + " STP vehicle search item(s) from metadata.");

            return added;
        }

        private bool TryCaptureVehicleSearchItems(Vehicle vehicle, int attempts, int waitMs)
        {
            for (int i = 0; i < attempts; i++)
            {
                GameFiber.Wait(waitMs);
                List<string> items = ReadVehicleSearchItemsFromContext(vehicle);
                if (items.Count == 0) continue;

                // Successful reads log a world probe focused on the vehicle alone. The failure
                // path below uses a plain vehicle snapshot instead.
                _diag.WorldMetadataProbe("delayed vehicle search snapshot attempt " + (i + 1), null, vehicle);
                _diag.LogItems("Delayed vehicle search reader result", items);
                return AddVehicleSearchItems(vehicle, items) > 0;
            }

            _diag.VehicleSnapshot("delayed vehicle search snapshot final - no readable search items", vehicle);
            _diag.LogItems("Delayed vehicle search reader result", new List<string>());
            return false;
        }

        private List<string> ReadVehicleSearchItemsFromContext(Vehicle vehicle)
        {
            List<string> result = new List<string>();

            // Vehicle items first, then items readable from the player, occupants and nearby peds.
            AddUnique(result, StpSearchResultReader.ReadVehicleItems(vehicle));

            foreach (Ped context in VehicleSearchContextPeds(vehicle))
                AddUnique(result, StpSearchResultReader.ReadVehicleContextItems(context));

            return result;
        }

        private static void AddUnique(List<string> result, IEnumerable<string> items)
        {
            if (result == null || items == null) return;

            foreach (string item in items)
            {
                // Blank entries are dropped. Comparison trims both sides and ignores case, and
                // stored entries are trimmed, so " Pistol " followed by "pistol" leaves one entry,
                // "Pistol".
                if (string.IsNullOrWhiteSpace(item)) continue;

                bool exists = false;
                foreach (string existing in result)
                {
                    if (string.Equals(existing?.Trim(), item.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists) result.Add(item.Trim());
            }
        }

        private void AddVehicleSearchObservation(Vehicle vehicle)
        {
            if (_evidence == null || vehicle == null || !vehicle.Exists()) return;
            _evidence.AddOrUpdate(new EvidenceItem
            {
                Description = "Vehicle search completed",
                Kind = EvidenceKind.Observation,
                Strength = EvidenceStrength.Weak,
                BaggedAt = DateTime.UtcNow,
                Source = "Stop The Ped search",
                FoundOn = "Vehicle " + PlateOf(vehicle)
            });
        }

        private void AddTestEvidence(Ped ped, string description, string source)
        {
            // Test results are stored as strong observations already marked analysed, so they need
            // no analysis step.
            if (_evidence == null || ped == null || !ped.Exists()) return;
            _evidence.AddOrUpdate(new EvidenceItem
            {
                SubjectFullName = SubjectNameOf(ped),
                Description = description,
                Kind = EvidenceKind.Observation,
                Strength = EvidenceStrength.Strong,
                RequiresAnalysis = false,
                HasBeenAnalyzed = true,
                BaggedAt = DateTime.UtcNow,
                Source = source,
                FoundOn = "Subject"
            });
        }

        private void AddRecoveredWeaponEvidence()
        {
            if (_evidence == null) return;

            EvidenceItem item = new EvidenceItem
            {
                Description = "Recovered firearm from STP Evidence Box",
                Kind = EvidenceKind.Firearm,
                Strength = EvidenceStrength.Strong,
                RequiresAnalysis = false,
                HasBeenAnalyzed = true,
                BaggedAt = DateTime.UtcNow,
                Source = "Stop The Ped weapon serial check",
                FoundOn = "Scene"
            };

            _evidence.AddOrUpdate(item);
            _diag.Note("Evidence add: STP recovered weapon fallback item='" + item.Description + "', kind=" + item.Kind + ", foundOn='" + item.FoundOn + "'.");
        }

        private bool TryMarkRecentSpecificStpWeaponSerialChecked()
        {
            if (_evidence?.All == null) return false;

            // Only STP search weapons bagged within the last 20 minutes count, using DiscoveredAt
            // when BaggedAt is null. The newest one wins. An item from 25 minutes ago is skipped,
            // and of items from 15 and 5 minutes ago, the 5-minute one is chosen.
            DateTime cutoff = DateTime.UtcNow.AddMinutes(-20);
            EvidenceItem match = null;
            DateTime matchTime = DateTime.MinValue;

            foreach (EvidenceItem item in _evidence.All)
            {
                if (!IsSpecificStpSearchWeapon(item)) continue;

                DateTime observed = item.BaggedAt ?? item.DiscoveredAt;
                if (observed < cutoff) continue;

                if (match == null || observed > matchTime)
                {
                    match = item;
                    matchTime = observed;
                }
            }

            if (match == null) return false;

            // The existing notable is already backed by a real STP search item. Do not change its legal status or
            // create a generic weapon row. We only make sure a weapon-only serial-check action can surface it as evidence.
            match.RequiresAnalysis = false;
            match.HasBeenAnalyzed = true;
            _diag.Note("STP weapon serial check matched existing search evidence item='" + match.Description + "', subject='" + match.SubjectFullName + "'. Fallback not added.");
            return true;
        }

        private static bool IsSpecificStpSearchWeapon(EvidenceItem item)
        {
            if (item == null) return false;
            // The Source must contain the search source string, ignoring case. Kind Firearm or
            // Weapon then qualifies directly, and any other kind falls back to the description
            // keyword test.
            if (!Contains(item.Source, "Stop The Ped search")) return false;
            if (item.Kind == EvidenceKind.Firearm || item.Kind == EvidenceKind.Weapon) return true;
            return LooksLikeWeaponDescription(item.Description);
        }

        private static bool LooksLikeWeaponDescription(string value)
        {
            // Matching is a case-insensitive substring test, so a keyword also hits inside longer
            // words. "blade" matches "Switchblade", and "gun" matches "Shotgun".
            return ContainsAny(value,
                "gun", "handgun", "pistol", "revolver", "firearm", "rifle", "shotgun", "ammo", "ammunition",
                "weapon", "knife", "blade", "machete", "hatchet", "uzi", "smg", "ak-47", "ar-15", "glock",
                "colt", "beretta", "desert eagle", "micro smg", "assault rifle");
        }

        private static Vehicle VehicleFromPed(Ped ped)
        {
            // Any exception from the entity calls yields null instead of propagating to the event
            // handler.
            try { return ped != null && ped.Exists() && ped.IsInAnyVehicle(false) ? ped.CurrentVehicle : null; }
            catch { return null; }
        }

        private static List<Ped> VehicleSearchContextPeds(Vehicle vehicle)
        {
            List<Ped> result = new List<Ped>();
            // Peds are deduplicated by handle string, so a player who is also an occupant is
            // listed once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddPed(result, seen, PlayerPed());
            foreach (Ped occ in OccupantsOf(vehicle))
                AddPed(result, seen, occ);

            Vector3 pos;
            // If the vehicle's position cannot be read, the first context ped with a readable
            // position (the player first) becomes the centre. If none has one, only the player and
            // occupants are returned.
            bool hasPos = TryGetPosition(vehicle, out pos);
            if (!hasPos)
            {
                foreach (Ped candidate in result)
                {
                    if (TryGetPosition(candidate, out pos)) { hasPos = true; break; }
                }
            }

            if (!hasPos) return result;

            try
            {
                // An exception during the world scan ends the scan but keeps the peds already
                // added.
                foreach (Ped p in Rage.World.GetAllPeds())
                {
                    if (!EntityExists(p) || !WithinRadius(p, pos, 45f)) continue;
                    AddPed(result, seen, p);
                }
            }
            catch { }

            return result;
        }

        private static IEnumerable<Ped> OccupantsOf(Vehicle vehicle)
        {
            // Being an iterator, this runs its checks on first enumeration, not when called.
            // Occupancy is matched by handle equality.
            if (vehicle == null || !vehicle.Exists()) yield break;

            foreach (Ped p in Rage.World.GetAllPeds())
            {
                if (p == null || !p.Exists()) continue;
                Vehicle v = VehicleFromPed(p);
                if (v != null && v.Exists() && v.Handle == vehicle.Handle)
                    yield return p;
            }
        }

        private static Ped PlayerPed()
        {
            try
            {
                Ped p = Game.LocalPlayer.Character;
                return EntityExists(p) ? p : null;
            }
            catch { return null; }
        }

        private static bool AddPed(List<Ped> result, HashSet<string> seen, Ped ped)
        {
            if (result == null || seen == null || !EntityExists(ped)) return false;
            try
            {
                if (!seen.Add(HandleKey(ped))) return false;
                result.Add(ped);
                return true;
            }
            catch { return false; }
        }

        private static string HandleKey(Entity entity)
        {
            try { return entity?.Handle.ToString() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static bool EntityExists(Entity entity)
        {
            try { return entity != null && entity.Exists(); }
            catch { return false; }
        }

        private static bool TryGetPosition(Entity entity, out Vector3 position)
        {
            position = default(Vector3);
            try
            {
                if (!EntityExists(entity)) return false;
                position = entity.Position;
                return true;
            }
            catch { return false; }
        }

        private static bool WithinRadius(Entity entity, Vector3 origin, float radius)
        {
            // Comparing squared distances avoids a square root. A 45 m radius becomes 2025.
            try { return Vector3.DistanceSquared(origin, entity.Position) <= radius * radius; }
            catch { return false; }
        }

        private static string SubjectNameOf(Ped ped)
        {
            try
            {
                var p = Functions.GetPersonaForPed(ped);
                // Forename and surname are joined and trimmed, so a missing part leaves no stray
                // space. A persona with both names empty yields an empty string, not "Unknown".
                if (p != null) return (p.Forename + " " + p.Surname).Trim();
            }
            catch { }
            return "Unknown";
        }

        private static string PlateOf(Vehicle vehicle)
        {
            try
            {
                string plate = vehicle?.LicensePlate;
                // The plate is trimmed and upper-cased, so " ab12 cd " becomes "AB12 CD". A blank
                // or unreadable plate gives "Unknown".
                return string.IsNullOrWhiteSpace(plate) ? "Unknown" : plate.Trim().ToUpperInvariant();
            }
            catch { return "Unknown"; }
        }

        private static string EntityKey(Entity entity)
        {
            // An unreadable handle gives an empty key, which PrepareVehicleSearchItems treats as a
            // reason to skip.
            try { return entity?.Handle.ToString() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static bool Contains(string value, string part)
        {
            // A null value is treated as empty and so never contains a non-empty part.
            return (value ?? string.Empty).IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool ContainsAny(string value, params string[] parts)
        {
            // A null or blank value returns false before any part is tested.
            if (string.IsNullOrWhiteSpace(value) || parts == null) return false;
            foreach (string part in parts)
            {
                if (Contains(value, part)) return true;
            }
            return false;
        }
    }
}
