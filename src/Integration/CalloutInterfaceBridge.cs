/*
 * Connects to the Callout Interface plugin entirely through reflection. Start finds the
 * CalloutInterfaceAPI assembly, binds compiled delegates to its static OnPedCheck and OnPlateCheck
 * events, and optionally hooks message and details events in the separate CalloutInterface
 * assembly. Incoming records are read property by property, converted to PedRecord or
 * VehicleRecord, and pushed into the ped, mugshot, vehicle, BOLO and call-context registries, any
 * of which may be null. Each import and each outgoing SendVehicle adds an entry to a bounded,
 * lock-guarded activity list, and sends are throttled per plate. Stop detaches every handler and
 * resets all state so Start can run again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Rage;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Tracking;

namespace pdComp.Integration
{
    /// <summary>
    /// Client that subscribes to Callout Interface events and, when CI drives the plate scanner,
    /// harvests advisories / BOLOs / ownership / warrant flags into pdComp's subject caches.
    /// Also hands BOLO vehicles to CI and imports CI's callout messages and details.
    /// </summary>
    internal class CalloutInterfaceBridge : IExternalPlateDisplay
    {
        /// <summary>
        /// Cap on the activity list. AddActivity inserts newest first and trims everything past
        /// this count, so readers see at most the 80 most recent entries.
        /// </summary>
        private const int MaxActivityItems = 80;

        /// <summary>
        /// Registries supplied by the caller; any of them may be null. Every use goes through a
        /// null check or a null-conditional call, so a missing registry only skips that step.
        /// </summary>
        private readonly KnownPedRegistry _peds;
        private readonly PedMugshotRegistry _mugshots;
        private readonly KnownVehicleRegistry _vehicles;
        private readonly VehicleBoloRegistry _bolos;
        private readonly CallContext _callContext;

        /// <summary>
        /// Reflection handles captured by Start and TryStartCalloutStream. Stop needs the stored
        /// delegates to detach exactly the instances that were attached, and then nulls all of
        /// them.
        /// </summary>
        private Assembly _apiAssembly;
        private Assembly _interfaceAssembly;
        private Type _eventsType;
        private Type _functionsType;
        private Type _streamEventsType;
        private Delegate _pedCheckDelegate;
        private Delegate _plateCheckDelegate;
        private Delegate _messageReceivedDelegate;
        private Delegate _calloutDetailsDelegate;
        private MethodInfo _sendVehicleMethod;
        /// <summary>
        /// Set only after the reflection setup in Start completes without an exception; it keeps
        /// Start from wiring handlers twice.
        /// </summary>
        private bool _active;

        public bool IsActive { get { return _active; } }

        public bool IsCalloutInterfaceAvailable { get; private set; }

        public bool HasCalloutStream { get; private set; }

        /// <summary>
        /// Callout history is taken from this bridge only while it is running and at least one
        /// stream event was hooked.
        /// </summary>
        public bool ProvidesCalloutHistory { get { return _active && HasCalloutStream; } }

        public IReadOnlyList<CalloutInterfaceActivity> RecentActivity
        {
            // Returns a copy taken under the lock, so callers can enumerate it while handlers keep
            // inserting.
            get { lock (_activityGate) return _activity.ToList(); }
        }

        private readonly object _activityGate = new object();
        private readonly List<CalloutInterfaceActivity> _activity = new List<CalloutInterfaceActivity>();
        /// <summary>
        /// Time each plate was last handed to SendVehicle, keyed case-insensitively.
        /// ShouldSuppressPlateSend uses it for a 45-second throttle, and it shares the activity
        /// lock.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastSentPlateAtUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public CalloutInterfaceBridge(KnownPedRegistry peds, PedMugshotRegistry mugshots,
            KnownVehicleRegistry vehicles, VehicleBoloRegistry bolos, CallContext callContext = null)
        {
            _peds = peds;
            _mugshots = mugshots;
            _vehicles = vehicles;
            _bolos = bolos;
            _callContext = callContext;
        }

        public void Start()
        {
            // A second call while active does nothing; call Stop first to rebind.
            if (_active) return;

            _apiAssembly = FindApiAssembly();
            if (_apiAssembly == null)
            {
                Game.LogTrivial("[pdComp] Callout Interface API not found - compatibility bridge inactive.");
                return;
            }

            try
            {
                // Both types are required (throwOnError true), so a missing type throws into the
                // catch, whose Stop call unwinds any handlers already attached. SendVehicle may be
                // absent, which leaves _sendVehicleMethod null and turns SendVehicle into a no-op.
                _eventsType = _apiAssembly.GetType("CalloutInterfaceAPI.Events", true);
                _functionsType = _apiAssembly.GetType("CalloutInterfaceAPI.Functions", true);
                _sendVehicleMethod = _functionsType.GetMethod("SendVehicle", BindingFlags.Static | BindingFlags.Public);

                Subscribe("OnPedCheck", "OnPedCheck");
                Subscribe("OnPlateCheck", "OnPlateCheck");
                // The stream lives in another assembly and catches its own failures, so lacking it
                // still leaves the bridge active, with HasCalloutStream false.
                TryStartCalloutStream();

                // Read after subscribing; any lookup problem yields false rather than failing
                // Start.
                IsCalloutInterfaceAvailable = ReadIsCalloutInterfaceAvailable();
                _active = true;
                Game.LogTrivial("[pdComp] Callout Interface bridge active (CalloutInterfaceAvailable="
                    + IsCalloutInterfaceAvailable + ").");
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] Callout Interface bridge failed: " + ex.Message);
                Stop();
            }
        }

        public void Stop()
        {
            // Handlers are detached only while their owning events type is still known.
            // Unsubscribe and UnsubscribeStream skip null delegates and swallow errors, so Stop
            // also works after a partial Start.
            if (_eventsType != null)
            {
                Unsubscribe("OnPedCheck", _pedCheckDelegate);
                Unsubscribe("OnPlateCheck", _plateCheckDelegate);
            }

            if (_streamEventsType != null)
            {
                UnsubscribeStream("OnMessageReceived", _messageReceivedDelegate);
                UnsubscribeStream("OnCalloutDetailsReceived", _calloutDetailsDelegate);
            }

            _pedCheckDelegate = null;
            _plateCheckDelegate = null;
            _messageReceivedDelegate = null;
            _calloutDetailsDelegate = null;
            _eventsType = null;
            _functionsType = null;
            _streamEventsType = null;
            _sendVehicleMethod = null;
            _apiAssembly = null;
            _interfaceAssembly = null;
            _active = false;
            IsCalloutInterfaceAvailable = false;
            HasCalloutStream = false;

            // Cleared under the lock so concurrent readers see consistent state; a restarted
            // bridge begins with no history and no plate suppression.
            lock (_activityGate)
            {
                _activity.Clear();
                _lastSentPlateAtUtc.Clear();
            }
        }

        /// <summary>
        /// Hands a vehicle to CI so it shows up in CI's scanner / BOLO window.
        /// </summary>
        public void SendVehicle(Vehicle vehicle)
        {
            // Nothing is sent when the vehicle is gone or the API exposes no SendVehicle method.
            if (vehicle == null || !vehicle.Exists() || _sendVehicleMethod == null) return;

            // A null or blank plate becomes "Unknown", so all plateless vehicles share one
            // throttle slot.
            var plate = (vehicle.LicensePlate ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(plate))
                plate = "Unknown";

            // A repeat send of the same plate within 45 seconds returns here, before an activity
            // entry is logged or the API is called.
            if (ShouldSuppressPlateSend(plate))
                return;

            // The entry is added before the invoke, so it appears even if the call into the API
            // fails.
            AddActivity("ALPR", plate, vehicle.Model.Name ?? "Unknown vehicle", "pdComp", isBolo: true,
                detail: "BOLO hit sent to Callout Interface.");

            // Reflection wraps exceptions thrown inside the target in a TargetInvocationException,
            // so the inner message is logged when there is one.
            try { _sendVehicleMethod.Invoke(null, new object[] { vehicle }); }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] Callout Interface SendVehicle failed: "
                    + (ex.InnerException?.Message ?? ex.Message));
            }
        }

        // ---------- CI event handlers (parameters are CI's own types; accessed by reflection) ----------

        private void OnPedCheck(object record, string source)
        {
            // Reached through the compiled delegate with the API's record boxed as object. The
            // record type is never referenced directly, so every field is read by name through
            // GetProperty.
            if (record == null) return;
            try
            {
                // A live ped on the record is marked identified and registered for a mugshot
                // before the data import, whether or not the conversion below yields anything.
                var entity = GetProperty<Ped>(record, "Entity");
                if (entity != null && entity.Exists())
                {
                    _peds?.MarkIdentified(entity);
                    _mugshots?.Register(entity);
                }

                // ConvertPedRecord prefers the record's Persona and otherwise builds the record
                // from loose properties.
                var ped = ConvertPedRecord(record);
                if (ped != null)
                {
                    _peds?.MarkRecord(ped);
                    // The activity entry uses the ped's name ("Unknown" when blank), the PedStatus
                    // summary, and the advisory text as detail.
                    AddActivity("PED", string.IsNullOrWhiteSpace(ped.FullName) ? "Unknown" : ped.FullName, PedStatus(ped),
                        source, isBolo: false, detail: ped.AdvisoryText);
                    _callContext?.AddPedCheck(ped, source, PedStatus(ped));
                }

                Game.LogTrivial("[pdComp] Imported Callout Interface ped check from " + (source ?? "unknown") + ": "
                    + (ped?.FullName ?? "Unknown") + ".");
            }
            catch (Exception ex)
            {
                // Any reflection or registry failure is logged here and goes no further, so it
                // does not propagate back into the API's event raise.
                Game.LogTrivial("[pdComp] Callout Interface ped import failed: " + ex.Message);
            }
        }

        private void OnPlateCheck(object record, string source)
        {
            if (record == null) return;
            try
            {
                // A live vehicle is tagged as seen by the Callout Interface scanner. If its plate,
                // taken from the record first and the entity second, has an active BOLO, the
                // registry captures a snapshot of that vehicle.
                var entity = GetProperty<Vehicle>(record, "Entity");
                if (entity != null && entity.Exists())
                {
                    _vehicles?.Tag(entity, calloutInterfaceAlpr: true);
                    var recordPlate = GetString(record, "LicensePlate") ?? entity.LicensePlate;
                    if (_bolos != null && _bolos.IsActive(recordPlate))
                        _bolos.CaptureVehicleSnapshot(recordPlate, entity);
                }

                // An owner persona, when present, is registered twice: once as a persona and once
                // as a converted PedRecord.
                var owner = GetProperty<LSPD_First_Response.Engine.Scripting.Entities.Persona>(record, "OwnerPersona");
                if (owner != null)
                {
                    _peds?.MarkPersona(owner);
                    _peds?.MarkRecord(FromPersona(owner));
                }

                // The plate falls back from the record to the entity to "Unknown". The entity may
                // be null here, hence the null-conditional.
                var plate = GetString(record, "LicensePlate") ?? entity?.LicensePlate ?? "Unknown";
                var data = ConvertVehicleRecord(record, entity, owner);
                // Flagged when the BOLO registry has the plate active, or the converted record is
                // stolen, has active BOLOs, or carries a BOLO summary. Example: IsStolen true with
                // no summary gives isFlagged true, HasActiveBolos true and BoloSummary "Active
                // BOLO".
                bool isFlagged = IsFlaggedPlate(plate, data);

                if (data != null)
                {
                    data.IsCalloutInterfaceAlpr = true;
                    data.HasActiveBolos = data.HasActiveBolos || isFlagged;
                    if (isFlagged && string.IsNullOrWhiteSpace(data.BoloSummary))
                        data.BoloSummary = "Active BOLO";
                    _vehicles?.MarkRecord(data, calloutInterfaceAlpr: true);
                    _callContext?.AddPlateCheck(data, source);
                }
                else
                {
                    // ConvertVehicleRecord returned null because no usable plate was found, so the
                    // plate resolved above is marked by string alone.
                    _vehicles?.MarkPlate(plate, calloutInterfaceAlpr: true);
                }

                // The detail text is built from the record's raw BoloSummary property, not from
                // the adjusted summary on data.
                AddActivity("ALPR", plate, PlateStatus(record, entity, owner), source, isBolo: isFlagged,
                    BuildAlprDetail(isFlagged, GetString(record, "BoloSummary")),
                    isCalloutInterfaceAlpr: true);

                Game.LogTrivial("[pdComp] Imported Callout Interface plate check from " + (source ?? "unknown")
                    + ": " + plate + ".");
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] Callout Interface plate import failed: " + ex.Message);
            }
        }

        // ---------- CI callout stream (CalloutInterface.API.Events) ----------

        private void OnCalloutMessageReceived(object sender, string message)
        {
            // Blank messages are dropped before any lookup. The title comes from the sender's
            // FriendlyName, CalloutMessage or Name, and falls back to the sender's type name.
            if (string.IsNullOrWhiteSpace(message)) return;

            try
            {
                var title = GetCalloutTitle(sender);
                _callContext?.AddCalloutInterfaceMessage(title, message);
                Game.LogTrivial("[pdComp] Imported Callout Interface callout message: " + message.Trim());
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] Callout Interface message import failed: " + ex.Message);
            }
        }

        private void OnCalloutDetailsReceived(object sender, string priority, string agency)
        {
            // Skipped only when both values are blank; one of them alone is still forwarded, with
            // the other possibly blank.
            if (string.IsNullOrWhiteSpace(priority) && string.IsNullOrWhiteSpace(agency)) return;

            try
            {
                var title = GetCalloutTitle(sender);
                _callContext?.UpdateCalloutInterfaceDetails(title, priority, agency);
                Game.LogTrivial("[pdComp] Imported Callout Interface callout details.");
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] Callout Interface details import failed: " + ex.Message);
            }
        }

        // ---------- Event wiring ----------

        private void Subscribe(string eventName, string handlerName)
        {
            // A missing event is skipped silently rather than failing Start, so the other event
            // can still be wired.
            var evt = _eventsType.GetEvent(eventName, BindingFlags.Static | BindingFlags.Public);
            if (evt == null) return;

            // The handler is found by name among this class's private instance methods, so
            // renaming a handler stops its event from being wired.
            var handler = GetType().GetMethod(handlerName, BindingFlags.Instance | BindingFlags.NonPublic);
            var del = CreateEventDelegate(evt.EventHandlerType, handler);
            evt.AddEventHandler(null, del);

            // Only these two names are recorded, and Stop relies on them to remove the exact
            // delegate instance that was added.
            if (eventName == "OnPedCheck") _pedCheckDelegate = del;
            else if (eventName == "OnPlateCheck") _plateCheckDelegate = del;
        }

        private void Unsubscribe(string eventName, Delegate del)
        {
            // Null means the event was never hooked; errors during removal are ignored so the rest
            // of Stop still runs.
            if (del == null) return;
            try
            {
                var evt = _eventsType.GetEvent(eventName, BindingFlags.Static | BindingFlags.Public);
                evt?.RemoveEventHandler(null, del);
            }
            catch { }
        }

        private void TryStartCalloutStream()
        {
            try
            {
                // Looks for a second assembly, CalloutInterface, separate from the API one; when
                // it is absent the method returns quietly.
                _interfaceAssembly = FindInterfaceAssembly();
                if (_interfaceAssembly == null) return;

                // With throwOnError false, a missing type returns null instead of throwing.
                _streamEventsType = _interfaceAssembly.GetType("CalloutInterface.API.Events", throwOnError: false);
                if (_streamEventsType == null) return;

                _messageReceivedDelegate = SubscribeStream("OnMessageReceived", "OnCalloutMessageReceived");
                _calloutDetailsDelegate = SubscribeStream("OnCalloutDetailsReceived", "OnCalloutDetailsReceived");
                // Either event on its own is enough to report a stream.
                HasCalloutStream = _messageReceivedDelegate != null || _calloutDetailsDelegate != null;

                if (HasCalloutStream)
                    Game.LogTrivial("[pdComp] Callout Interface callout stream bridge active.");
            }
            catch (Exception ex)
            {
                // All stream state is cleared on failure, so Stop does not try to detach from a
                // half-wired type.
                Game.LogTrivial("[pdComp] Callout Interface stream bridge unavailable: " + ex.Message);
                _messageReceivedDelegate = null;
                _calloutDetailsDelegate = null;
                _streamEventsType = null;
                _interfaceAssembly = null;
                HasCalloutStream = false;
            }
        }

        private Delegate SubscribeStream(string eventName, string handlerName)
        {
            // NonPublic is included and the add accessor is fetched with nonPublic true, so events
            // whose accessors are not public can still be hooked. A missing event or accessor
            // returns null instead of throwing.
            var evt = _streamEventsType.GetEvent(eventName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (evt == null) return null;

            var addMethod = evt.GetAddMethod(true);
            if (addMethod == null) return null;

            var handler = GetType().GetMethod(handlerName, BindingFlags.Instance | BindingFlags.NonPublic);
            var del = CreateStreamDelegate(evt.EventHandlerType, handler);
            // The add accessor is invoked directly with a null target, which works because the
            // event is static.
            addMethod.Invoke(null, new object[] { del });
            return del;
        }

        private void UnsubscribeStream(string eventName, Delegate del)
        {
            if (del == null) return;
            try
            {
                var evt = _streamEventsType.GetEvent(eventName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // Mirrors SubscribeStream through the non-public remove accessor; a missing
                // accessor just returns.
                var removeMethod = evt?.GetRemoveMethod(true);
                if (removeMethod == null) return;
                removeMethod.Invoke(null, new object[] { del });
            }
            catch { }
        }

        /// <summary>
        /// Builds a delegate of the API's own event type whose body calls the private handler on
        /// this instance, boxing the first parameter to object. The handler type must have two
        /// parameters, and the second must be passable as the handler's string. Example: for (R r,
        /// string s) the compiled lambda is (r, s) =&gt; this.OnPlateCheck((object)r, s).
        /// </summary>
        private Delegate CreateEventDelegate(Type eventHandlerType, MethodInfo handler)
        {
            var invoke = eventHandlerType.GetMethod("Invoke");
            var parameters = invoke.GetParameters();

            var recordParam = Expression.Parameter(parameters[0].ParameterType, "record");
            var sourceParam = Expression.Parameter(parameters[1].ParameterType, "source");

            var instance = Expression.Constant(this);
            var call = Expression.Call(instance, handler,
                Expression.Convert(recordParam, typeof(object)), sourceParam);

            var lambda = Expression.Lambda(eventHandlerType, call, recordParam, sourceParam);
            return lambda.Compile();
        }

        /// <summary>
        /// Generalises the same pattern to any arity. Handler parameter i is fed from event
        /// parameter i, converted to the handler's parameter type, so the event needs at least as
        /// many parameters as the handler. Invalid conversions throw while the expression is built,
        /// not when the event fires.
        /// </summary>
        private Delegate CreateStreamDelegate(Type eventHandlerType, MethodInfo handler)
        {
            var invoke = eventHandlerType.GetMethod("Invoke");
            var parameters = invoke.GetParameters();
            // Unnamed parameters get the placeholder name "arg".
            var eventArgs = parameters.Select(p => Expression.Parameter(p.ParameterType, p.Name ?? "arg")).ToArray();
            var call = Expression.Call(
                Expression.Constant(this),
                handler,
                handler.GetParameters().Select((p, i) =>
                {
                    Expression expr = eventArgs[i];
                    return p.ParameterType == typeof(object)
                        ? Expression.Convert(expr, typeof(object))
                        : Expression.Convert(expr, p.ParameterType);
                }).ToArray());

            return Expression.Lambda(eventHandlerType, call, eventArgs).Compile();
        }

        private bool ReadIsCalloutInterfaceAvailable()
        {
            try
            {
                // Reads a public static field, not a property. An absent field, a non-bool value
                // or any exception yields false.
                var field = _functionsType.GetField("IsCalloutInterfaceAvailable", BindingFlags.Static | BindingFlags.Public);
                if (field != null)
                {
                    var value = field.GetValue(null);
                    if (value is bool) return (bool)value;
                }
            }
            catch { }
            return false;
        }

        private static Assembly FindApiAssembly()
        {
            // An already-loaded assembly with this simple name (matched case-insensitively) wins,
            // so the bridge binds to the same Assembly instance the plugin uses. Otherwise the
            // first existing file among three paths under the working directory is loaded, and a
            // load error moves on to the next path.
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "CalloutInterfaceAPI", StringComparison.OrdinalIgnoreCase));
            if (loaded != null) return loaded;

            var cwd = Directory.GetCurrentDirectory();
            foreach (var path in new[]
            {
                Path.Combine(cwd, "CalloutInterfaceAPI.dll"),
                Path.Combine(cwd, "Plugins", "LSPDFR", "CalloutInterfaceAPI.dll"),
                Path.Combine(cwd, "Plugins", "LSPDFR", "pdComp", "CalloutInterfaceAPI.dll")
            })
            {
                if (!File.Exists(path)) continue;
                try { return Assembly.LoadFrom(path); }
                catch (Exception ex) { Game.LogTrivial("[pdComp] Could not load " + path + ": " + ex.Message); }
            }
            return null;
        }

        private static Assembly FindInterfaceAssembly()
        {
            // Same search for the CalloutInterface assembly; the last two candidates differ only
            // in the letter case of the plugins folder name.
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "CalloutInterface", StringComparison.OrdinalIgnoreCase));
            if (loaded != null) return loaded;

            var cwd = Directory.GetCurrentDirectory();
            foreach (var path in new[]
            {
                Path.Combine(cwd, "CalloutInterface.dll"),
                Path.Combine(cwd, "Plugins", "LSPDFR", "CalloutInterface.dll"),
                Path.Combine(cwd, "plugins", "LSPDFR", "CalloutInterface.dll")
            })
            {
                if (!File.Exists(path)) continue;
                try { return Assembly.LoadFrom(path); }
                catch (Exception ex) { Game.LogTrivial("[pdComp] Could not load " + path + ": " + ex.Message); }
            }
            return null;
        }

        private void AddActivity(string kind, string primary, string secondary, string source, bool isBolo,
            string detail, bool isCalloutInterfaceAlpr = false)
        {
            // Blank fields are normalised: kind becomes "CI", primary "Unknown", source "unknown",
            // and secondary and detail empty. All other values are trimmed.
            var item = new CalloutInterfaceActivity
            {
                AtUtc = DateTime.UtcNow,
                Kind = string.IsNullOrWhiteSpace(kind) ? "CI" : kind.Trim(),
                Primary = string.IsNullOrWhiteSpace(primary) ? "Unknown" : primary.Trim(),
                Secondary = string.IsNullOrWhiteSpace(secondary) ? string.Empty : secondary.Trim(),
                Source = string.IsNullOrWhiteSpace(source) ? "unknown" : source.Trim(),
                IsBolo = isBolo,
                Detail = string.IsNullOrWhiteSpace(detail) ? string.Empty : detail.Trim(),
                IsCalloutInterfaceAlpr = isCalloutInterfaceAlpr
            };

            lock (_activityGate)
            {
                // Newest first. Once the count exceeds 80, the tail past index 79 is removed, so
                // an 81st insert drops exactly the one oldest entry.
                _activity.Insert(0, item);
                if (_activity.Count > MaxActivityItems)
                    _activity.RemoveRange(MaxActivityItems, _activity.Count - MaxActivityItems);
            }
        }

        private bool ShouldSuppressPlateSend(string plate)
        {
            // Returns true when the same plate, in any letter case, was accepted less than 45
            // seconds ago; otherwise it records now and returns false. Suppressed calls do not
            // refresh the timestamp, so with attempts at t=0, t=30 and t=50, the sends at 0 and 50
            // go through.
            var now = DateTime.UtcNow;
            lock (_activityGate)
            {
                DateTime lastAt;
                if (_lastSentPlateAtUtc.TryGetValue(plate, out lastAt))
                {
                    if ((now - lastAt).TotalSeconds < 45)
                        return true;
                }

                _lastSentPlateAtUtc[plate] = now;
                return false;
            }
        }

        private static string PedStatus(PedRecord record)
        {
            // Builds a pipe-joined alert line in a fixed order: wanted (with the resolved reason
            // when non-blank), any non-valid licence status in upper case, citation count, stop
            // count. Example: wanted with no reason, a suspended licence and 2 citations gives
            // "WANTED | LIC SUSPENDED | 2 CIT". Nothing set gives "No alerts".
            if (record == null) return string.Empty;
            var parts = new List<string>();
            if (record.IsWanted) parts.Add(WarrantReasonResolver.ForPedRecord(record) is var reason && !string.IsNullOrWhiteSpace(reason) ? "WANTED: " + reason : "WANTED");
            if (record.LicenseStatus != DocumentStatus.Valid) parts.Add("LIC " + record.LicenseStatus.ToString().ToUpperInvariant());
            if (record.CitationCount > 0) parts.Add(record.CitationCount + " CIT");
            if (record.TimesStopped > 0) parts.Add(record.TimesStopped + " STOP");
            return parts.Count == 0 ? "No alerts" : string.Join(" | ", parts);
        }

        private static string PlateStatus(object record, Vehicle vehicle, LSPD_First_Response.Engine.Scripting.Entities.Persona owner)
        {
            // Model goes in first, and make is inserted in front of it unless it equals the model
            // text; the owner name is appended. Example: make "MakeA", model "ModelB", no owner
            // gives "MakeA | ModelB". An empty result becomes "Vehicle check".
            var parts = new List<string>();
            var model = GetString(record, "Model") ?? vehicle?.Model.Name;
            if (!string.IsNullOrWhiteSpace(model)) parts.Add(model);
            var make = GetString(record, "Make");
            if (!string.IsNullOrWhiteSpace(make) && !parts.Contains(make)) parts.Insert(0, make);
            if (owner != null) parts.Add(("Owner " + owner.Forename + " " + owner.Surname).Trim());
            var summary = string.Join(" | ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
            return string.IsNullOrWhiteSpace(summary) ? "Vehicle check" : summary;
        }

        private static string BuildAlprDetail(bool activeBolo, string boloSummary)
        {
            // An active flag takes precedence and hides any supplied summary; otherwise a
            // non-blank summary is prefixed to the pickup sentence.
            var basePickup = "Picked up by Callout Interface ALPR.";
            if (activeBolo) return "Active BOLO. " + basePickup;
            if (!string.IsNullOrWhiteSpace(boloSummary)) return boloSummary.Trim() + " " + basePickup;
            return basePickup;
        }

        private bool IsFlaggedPlate(string plate, VehicleRecord snapshot)
        {
            // The registry check runs first, so a plate with an active BOLO is flagged even when
            // no record could be converted.
            if (_bolos != null && _bolos.IsActive(plate))
                return true;

            if (snapshot == null)
                return false;

            return snapshot.HasActiveBolos || snapshot.IsStolen || !string.IsNullOrWhiteSpace(snapshot.BoloSummary);
        }

        private static VehicleRecord ConvertVehicleRecord(object source, Vehicle vehicle,
            LSPD_First_Response.Engine.Scripting.Entities.Persona owner)
        {
            // Returns null when the plate is blank. The plate comes from the record, or from the
            // vehicle when the record has none, so a blank plate on the record does not fall
            // through to the vehicle.
            var plate = GetString(source, "LicensePlate") ?? vehicle?.LicensePlate;
            if (string.IsNullOrWhiteSpace(plate)) return null;

            var ownerRecord = owner == null ? null : FromPersona(owner);
            // Several fields try alternative property names in turn (BoloSummary, Bolo, Advisory;
            // Vin, VIN; Status or State), so records using either naming can be read. Missing
            // values fall back to the live vehicle or to "Unknown".
            var bolo = GetString(source, "BoloSummary") ?? GetString(source, "Bolo") ?? GetString(source, "Advisory");
            return new VehicleRecord
            {
                LicensePlate = plate.Trim().ToUpperInvariant(),
                Vin = GetString(source, "Vin") ?? GetString(source, "VIN"),
                Make = GetString(source, "Make") ?? "Unknown",
                Model = GetString(source, "Model") ?? vehicle?.Model.Name ?? "Unknown",
                Color = GetString(source, "Color") ?? VehicleColorName(vehicle, primary: true),
                SecondaryColor = GetString(source, "SecondaryColor") ?? VehicleColorName(vehicle, primary: false),
                Owner = ownerRecord,
                OwnerType = GetString(source, "OwnerType"),
                RegistrationStatus = MapLicense(GetProperty<object>(source, "RegistrationStatus") ?? GetProperty<object>(source, "RegistrationState")),
                InsuranceStatus = MapLicense(GetProperty<object>(source, "InsuranceStatus") ?? GetProperty<object>(source, "InsuranceState")),
                IsStolen = GetProperty<bool>(source, "IsStolen"),
                HasActiveBolos = GetProperty<bool>(source, "HasActiveBolos") || !string.IsNullOrWhiteSpace(bolo),
                BoloSummary = bolo,
                IsCalloutInterfaceAlpr = true
            };
        }

        private static string VehicleColorName(Vehicle vehicle, bool primary)
        {
            // Returns null for a missing or despawned vehicle. An exception from the colour lookup
            // also becomes null, so the record still builds.
            if (vehicle == null || !vehicle.Exists()) return null;
            try { return ColorNamer.Name(primary ? vehicle.PrimaryColor : vehicle.SecondaryColor); }
            catch { return null; }
        }

        private static PedRecord ConvertPedRecord(object source)
        {
            // When the record has a Persona, it is used for every field. Otherwise fields come
            // from loose properties with defaults: first name "Unknown", last name empty, and
            // gender Male unless IsMale is present and false.
            var persona = GetProperty<LSPD_First_Response.Engine.Scripting.Entities.Persona>(source, "Persona");
            if (persona != null) return FromPersona(persona);

            return new PedRecord
            {
                FirstName = GetString(source, "First") ?? "Unknown",
                LastName = GetString(source, "Last") ?? string.Empty,
                DateOfBirth = GetDate(source, "Birthday"),
                Gender = GetProperty<bool>(source, "IsMale", true) ? "Male" : "Female",
                LicenseStatus = MapLicense(GetProperty<object>(source, "LicenseState")),
                IsWanted = GetProperty<bool>(source, "IsWanted"),
                WarrantReason = BuildWarrantReason(source, "Advisory"),
                CitationCount = GetProperty<int>(source, "Citations"),
                AdvisoryText = GetString(source, "Advisory")
            };
        }

        private static PedRecord FromPersona(LSPD_First_Response.Engine.Scripting.Entities.Persona persona)
        {
            // Copies the persona's fields directly, including stop count and advisory text, which
            // the loose-property path does not fill in full.
            if (persona == null) return null;
            return new PedRecord
            {
                FirstName = persona.Forename,
                LastName = persona.Surname,
                DateOfBirth = persona.Birthday,
                Gender = persona.Gender.ToString(),
                LicenseStatus = MapLicense(persona.ELicenseState),
                IsWanted = persona.Wanted,
                WarrantReason = WarrantReasonResolver.ForPersona(persona),
                TimesStopped = persona.TimesStopped,
                CitationCount = persona.Citations,
                AdvisoryText = persona.AdvisoryText
            };
        }

        private static DocumentStatus MapLicense(object value)
        {
            // Matches on the value's ToString text, so it accepts enums from any assembly that use
            // these member names. Null and any unrecognised text map to Valid.
            switch (value == null ? null : value.ToString())
            {
                case "Expired": return DocumentStatus.Expired;
                case "Suspended": return DocumentStatus.Suspended;
                case "Revoked": return DocumentStatus.Revoked;
                case "None": return DocumentStatus.None;
                default: return DocumentStatus.Valid;
            }
        }

        private static string BuildWarrantReason(object source, string advisoryProperty)
        {
            // Returns null unless IsWanted is true. Otherwise the resolver receives the wanted
            // info (under either property name), the advisory, the trimmed name, the birth date
            // and the citation count.
            if (!GetProperty<bool>(source, "IsWanted")) return null;
            var wantedInfo = GetProperty<object>(source, "WantedInfo") ?? GetProperty<object>(source, "WantedInformation");
            var advisory = GetString(source, advisoryProperty);
            var ownerName = (GetString(source, "First") + " " + GetString(source, "Last")).Trim();
            return WarrantReasonResolver.FromWantedInfo(wantedInfo, advisory, ownerName, GetDate(source, "Birthday"),
                GetProperty<int>(source, "Citations"), 0);
        }

        private static DateTime? GetDate(object obj, string property)
        {
            // DateTime.MinValue is also what GetProperty returns for a missing or non-DateTime
            // property, and it is treated as having no date.
            var value = GetProperty<DateTime>(obj, property);
            return value == DateTime.MinValue ? (DateTime?)null : value;
        }

        private static string GetString(object obj, string property)
        {
            return GetProperty<string>(obj, property);
        }

        private static string GetCalloutTitle(object sender)
        {
            var title = GetString(sender, "FriendlyName")
                ?? GetString(sender, "CalloutMessage")
                ?? GetString(sender, "Name");
            // A null sender yields a null title.
            return string.IsNullOrWhiteSpace(title) ? sender?.GetType().Name : title.Trim();
        }

        private static T GetProperty<T>(object obj, string property, T fallback = default)
        {
            if (obj == null) return fallback;
            // Reads a public instance property by its exact name. A null object, a missing
            // property, a null value or a value of another type all return the fallback.
            // Exceptions thrown by a getter are not caught here; they reach the calling handler's
            // try block.
            var prop = obj.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null) return fallback;
            var value = prop.GetValue(obj);
            return value is T ? (T)value : fallback;
        }
    }
}
