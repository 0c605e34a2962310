/*
 * Keeps one native ped headshot per ped full name and turns it into a texture dictionary name that
 * callers check with Get, IsReady and IsUnavailable. Register runs on the caller's fiber: it reads
 * the ped's persona, adds a placeholder entry and queues the ped. A game fiber started by Start
 * wakes about every 150 ms. It first registers queued peds through the native call and stores the
 * returned handle. It then polls each unresolved entry through validity, readiness and
 * texture-name checks. An entry moves to Ready with a texture or to Failed with a reason.
 * Dictionary and queue access goes through one lock, while native calls run outside it.
 */
using System;
using System.Collections.Generic;
using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace pdComp.Tracking
{
    /// <summary>
    /// Native pedheadshot registry: one headshot TXD handle per ped, keyed by the ped's full name.
    /// Requests are queued and handled by a single game fiber loop.
    /// </summary>
    internal class PedMugshotRegistry
    {
        /// <summary>
        /// How long a request may stay unresolved before it is marked as failed.
        /// </summary>
        private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(12);

        /// <summary>
        /// Guards _byName and _pending. Register runs on the caller's fiber while PumpPending and
        /// PollReadiness run on the background loop, so both sides take this lock.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keys compare case-insensitively, so "john smith" and "John Smith" share one entry and
        /// one headshot.
        /// </summary>
        private readonly Dictionary<string, Entry> _byName = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // Mugshot requests waiting to be registered by the background loop.
        private readonly Queue<PendingRequest> _pending = new Queue<PendingRequest>();
        /// <summary>
        /// Loop checks this on each pass, so after Stop the loop exits once its current wait and
        /// tick finish.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Handle stays 0 until the background loop registers the native headshot. Texture is set
        /// only together with Ready, and MarkFailed sets it back to null.
        /// </summary>
        public class Entry
        {
            public string Name;
            public int Handle;
            public string Texture;
            public bool Ready;
            public bool Failed;
            public string FailureReason;
            /// <summary>
            /// Starts the CaptureTimeout window. It is set by Register and set again when a handle
            /// is stored, so queueing and capture each get their own 12 seconds.
            /// </summary>
            public DateTime RequestedAtUtc;
        }

        private class PendingRequest
        {
            /// <summary>
            /// The ped is kept because REGISTER_PEDHEADSHOT takes the ped itself, and Name links
            /// the request back to its entry.
            /// </summary>
            public Ped Ped;
            public string Name;
        }

        /// <summary>
        /// Starts the single background loop that pumps queued mugshot requests, then polls registered handles until
        /// readiness is observed or a timeout elapses.
        /// </summary>
        public void Start()
        {
            // A second Start while running does nothing, so a single loop pumps the queue.
            if (_running) return;
            _running = true;
            GameFiber.StartNew(Loop);
        }

        public void Stop()
        {
            _running = false;
        }

        /// <summary>
        /// Returns the registry entry for the given ped full name.
        /// </summary>
        /// <param name="fullName">The ped's full name (FirstName LastName).</param>
        public Entry Get(string fullName)
        {
            // Null or empty names return null without taking the lock.
            if (string.IsNullOrEmpty(fullName)) return null;
            lock (_lock)
            {
                Entry entry;
                _byName.TryGetValue(fullName, out entry);
                return entry;
            }
        }

        public bool IsReady(string fullName)
        {
            var entry = Get(fullName);
            // Ready alone is not enough; a non-empty Texture is also required.
            return entry != null && entry.Ready && !string.IsNullOrEmpty(entry.Texture);
        }

        public bool IsUnavailable(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
                return true;
            var entry = Get(fullName);
            // An unknown name counts as unavailable, the same as a failed one. A pending entry is
            // neither ready nor unavailable.
            return entry == null || entry.Failed;
        }

        /// <summary>
        /// Schedules a pedheadshot for <paramref name="ped"/> on the mugshot background loop. Non-blocking: the persona
        /// is read here and the request is enqueued; registration happens on the background loop.
        /// </summary>
        public void Register(Ped ped)
        {
            if (ped == null || !ped.Exists()) return;

            Persona persona;
            string fullName;
            try
            {
                // If the persona lookup throws, the error is logged and the request is dropped, so
                // no entry is created.
                persona = Functions.GetPersonaForPed(ped);
            }
            catch (Exception e)
            {
                Game.LogTrivial("[pdComp] mugshot persona snapshot failed: " + e.Message);
                return;
            }
            if (persona == null) return;

            // The key is forename, a space and surname, so two peds with the same persona name
            // share one entry.
            fullName = persona.Forename + " " + persona.Surname;

            lock (_lock)
            {
                Entry existing;
                if (_byName.TryGetValue(fullName, out existing))
                {
                    // A ready or still-pending entry blocks a new request. Only a failed entry is
                    // replaced, which retries the capture.
                    if (existing.Ready || !existing.Failed)
                        return;
                    _byName.Remove(fullName);
                }

                // The placeholder is stored before queueing, so a second Register for the same
                // name is ignored while this one is pending.
                _byName[fullName] = new Entry
                {
                    Name = fullName,
                    Handle = 0,
                    RequestedAtUtc = DateTime.UtcNow,
                };
                _pending.Enqueue(new PendingRequest { Ped = ped, Name = fullName });
            }

            Game.LogTrivial("[pdComp] mugshot queued for " + fullName + ".");
        }

        /// <summary>Unregisters every active pedheadshot and clears the registry.</summary>
        public void Clear()
        {
            List<Entry> snapshot;
            lock (_lock)
            {
                // Entries are copied and both collections are cleared under the lock, and the
                // native handles are released afterwards outside it.
                snapshot = new List<Entry>(_byName.Values);
                _byName.Clear();
                _pending.Clear();
            }
            foreach (var entry in snapshot)
            {
                // Only positive handles refer to a registered headshot.
                if (entry.Handle > 0)
                {
                    // Exceptions are swallowed so that one failed unregister does not stop the
                    // rest.
                    try { NativeFunction.CallByName<int>("UNREGISTER_PEDHEADSHOT", entry.Handle); } catch { }
                }
            }
        }

        // One background loop: small waits between request pumps and readiness polls.
        private void Loop()
        {
            while (_running)
            {
                // The wait comes before the work, so a request queued right after Start is handled
                // about 150 ms later.
                GameFiber.Wait(150);
                try
                {
                    // Pumping before polling lets a handle obtained in this tick be polled in the
                    // same tick.
                    PumpPending();
                    PollReadiness();
                }
                catch (Exception e)
                {
                    Game.LogTrivial("[pdComp] mugshot tick: " + e.Message);
                }
            }
        }

        private void PumpPending()
        {
            // Drains the whole queue in one tick. Each item is dequeued under the lock, but
            // RegisterImpl is called outside it.
            while (true)
            {
                PendingRequest pending;
                lock (_lock)
                {
                    if (_pending.Count == 0)
                        break;
                    pending = _pending.Dequeue();
                }
                RegisterImpl(pending);
            }
        }

        private void RegisterImpl(PendingRequest request)
        {
            if (request == null)
                return;

            var ped = request.Ped;
            var fullName = request.Name;

            // Skip peds that are gone and entries that were resolved or removed in the meantime.
            if (ped == null || !ped.Exists()) return;
            // Clear may have removed the entry since it was queued, or the entry may already be
            // resolved.
            lock (_lock)
            {
                Entry raceCheck;
                if (!_byName.TryGetValue(fullName, out raceCheck) || raceCheck.Ready || raceCheck.Failed)
                    return;
            }

            int handle;
            try
            {
                handle = NativeFunction.CallByName<int>("REGISTER_PEDHEADSHOT", ped);
            }
            catch (Exception e)
            {
                MarkFailed(fullName, 0, "REGISTER_PEDHEADSHOT failed: " + e.Message);
                return;
            }

            Game.LogTrivial(string.Format("[pdComp] REGISTER_PEDHEADSHOT returned handle {0} for {1}.", handle, fullName));

            // A return of 0 is logged as no free slot and a negative value as invalid. Both mark
            // the entry failed, and MarkFailed unregisters nothing for these.
            if (handle <= 0)
            {
                string reason = handle == 0
                    ? "pedheadshot pool full - no slot available"
                    : "pedheadshot native returned an invalid handle";
                MarkFailed(fullName, handle, reason);
                return;
            }

            lock (_lock)
            {
                Entry entry;
                // The entry is checked again because it can change while the native call runs. The
                // handle is stored only if the entry is still pending.
                if (_byName.TryGetValue(fullName, out entry) && !entry.Ready && !entry.Failed)
                {
                    entry.Handle = handle;
                    entry.RequestedAtUtc = DateTime.UtcNow;
                }
            }
        }

        private void PollReadiness()
        {
            List<Entry> snapshot;
            // Works on a copy so the native calls below run without holding the lock.
            lock (_lock) snapshot = new List<Entry>(_byName.Values);

            foreach (var entry in snapshot)
            {
                if (entry.Ready || entry.Failed)
                    continue;

                var now = DateTime.UtcNow;
                // Example: requested at t and checked at t+13 s, so 13 s exceeds 12 s and timedOut
                // is true. A default timestamp never times out.
                var timedOut = entry.RequestedAtUtc != default(DateTime)
                    && (now - entry.RequestedAtUtc) > CaptureTimeout;

                // No handle yet means the request is still queued or its ped no longer existed.
                // Once the timeout passes, the entry fails.
                if (entry.Handle <= 0)
                {
                    if (timedOut)
                        MarkFailed(entry.Name, entry.Handle, "pedheadshot registration did not start before timeout");
                    continue;
                }

                bool valid;
                // Each check below is retried on later ticks until it passes or the timeout fails
                // the entry. An exception counts as a failed check.
                try { valid = NativeFunction.CallByName<bool>("IS_PEDHEADSHOT_VALID", entry.Handle); }
                catch { valid = false; }

                if (!valid)
                {
                    if (timedOut)
                        MarkFailed(entry.Name, entry.Handle, "pedheadshot handle stayed invalid until timeout");
                    continue;
                }

                bool ready;
                try { ready = NativeFunction.CallByName<bool>("IS_PEDHEADSHOT_READY", entry.Handle); }
                catch { ready = false; }

                if (!ready)
                {
                    if (timedOut)
                        MarkFailed(entry.Name, entry.Handle, "pedheadshot never became ready before timeout");
                    continue;
                }

                IntPtr ptr;
                // The texture dictionary name comes back as a native char pointer, which is read
                // as an ANSI string.
                try { ptr = NativeFunction.CallByName<IntPtr>("GET_PEDHEADSHOT_TXD_STRING", entry.Handle); }
                catch { ptr = IntPtr.Zero; }

                if (ptr == IntPtr.Zero)
                {
                    if (timedOut)
                        MarkFailed(entry.Name, entry.Handle, "pedheadshot TXD pointer was empty before timeout");
                    continue;
                }

                string txd;
                try { txd = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptr); }
                catch { txd = null; }

                if (string.IsNullOrEmpty(txd))
                {
                    if (timedOut)
                        MarkFailed(entry.Name, entry.Handle, "pedheadshot TXD string was empty before timeout");
                    continue;
                }

                // Texture and Ready are set together under the lock, so Get callers see both at
                // once.
                lock (_lock)
                {
                    entry.Texture = txd;
                    entry.Ready = true;
                    entry.Failed = false;
                    entry.FailureReason = null;
                }
                Game.LogTrivial("[pdComp] mugshot ready for " + entry.Name + ": " + txd);
            }
        }

        /// <summary>
        /// Records the failure on the entry if it still exists, then unregisters a positive handle
        /// to free its slot. The log line is written even when the entry is gone.
        /// </summary>
        private void MarkFailed(string name, int handle, string reason)
        {
            Entry entry = null;
            lock (_lock)
            {
                if (_byName.TryGetValue(name, out entry))
                {
                    entry.Handle = handle;
                    entry.Ready = false;
                    entry.Failed = true;
                    entry.FailureReason = reason;
                    entry.Texture = null;
                }
            }

            if (handle > 0)
            {
                try { NativeFunction.CallByName<int>("UNREGISTER_PEDHEADSHOT", handle); } catch { }
            }

            Game.LogTrivial(string.Format(
                "[pdComp] mugshot unavailable for {0}: {1} (handle={2}).",
                name,
                reason,
                handle));
        }
    }
}
