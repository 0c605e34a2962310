/*
 * Hands a finished citation over to STP by writing two boolean flags into the suspect ped's
 * metadata, then watching those flags until STP reacts. The shared state is the Pending map and
 * the _monitorRunning flag. Queuing and the monitor's decision to exit both happen under
 * PendingLock, so the monitor fiber can end when there is no work and be started again on demand.
 * Metadata is reached either as a DynamicObject through small custom binders or as a string-keyed
 * dictionary, and each read or write reports failure by returning false instead of throwing.
 * Animation work runs on separate fibers, so the polling loop only starts them and does not wait
 * on them.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using pdComp.Data.Models;
using Rage;
using Rage.Native;

namespace pdComp.Integration
{
    /// <summary>
    /// Bridges a completed pdComp citation to STP's ticket flow.
    ///
    /// Flow:
    ///   1. Push() sets the HasOutstandingTicket flag and clears the TrafficStopGiveTicket flag
    ///      in the suspect's metadata, then queues a pending handoff.
    ///   2. A GameFiber polls the pending handoffs. A handoff is done once the give-ticket flag
    ///      is set or the outstanding flag is cleared; it expires after a timeout or when the
    ///      suspect no longer exists.
    ///   3. For each finished handoff a hand-over animation is played on its own fiber.
    /// </summary>
    internal static class StpCitationBridge
    {
        // STP flag names.
        private const string HasOutstandingTicketKey = "CompuLiteHasOutstandingTicket";
        private const string TrafficStopGiveTicketKey = "STPTrafficStopGiveTicket";

        // How often the monitor checks for handoff completion.
        private const int PollIntervalMs = 200;

        // Give up waiting this long after the initial push.
        private const int PendingTimeoutMinutes = 30;

        /// <summary>
        /// Both clips come from this one dictionary: the officer plays the _a clip and the suspect
        /// the _b clip at the same time, so one load serves both.
        /// </summary>
        private const string HandoffAnimationDictionary = "mp_common";
        private const string OfficerHandoffAnimation = "givetake1_a";
        private const string SuspectHandoffAnimation = "givetake1_b";

        /// <summary>
        /// Guards Pending and the decision to start or end the monitor fiber; Push runs on the
        /// caller's fiber while the monitor runs on its own.
        /// </summary>
        private static readonly object PendingLock = new object();
        /// <summary>
        /// Keyed by PedKey, so a second Push for the same ped replaces the earlier entry and
        /// restarts its timeout.
        /// </summary>
        private static readonly Dictionary<string, PendingHandoff> Pending =
            new Dictionary<string, PendingHandoff>(StringComparer.Ordinal);

        /// <summary>
        /// Set when a monitor fiber is started; cleared when that fiber finds Pending empty or when
        /// Stop is called. QueuePending reads it so it does not start another loop while one is
        /// running.
        /// </summary>
        private static bool _monitorRunning;

        /// <summary>
        /// One queued handoff; Details is used only in the log line written after the animation
        /// plays.
        /// </summary>
        private sealed class PendingHandoff
        {
            public PendingHandoff(Ped suspect, string details, DateTime queuedAtUtc)
            {
                Suspect = suspect;
                Details = details;
                QueuedAtUtc = queuedAtUtc;
            }

            public Ped Suspect { get; }
            public string Details { get; }
            public DateTime QueuedAtUtc { get; }
        }

        /// <summary>
        /// Queues an STP ticket handoff for a just-issued pdComp citation. Safe to call when STP is not
        /// installed (returns false and does nothing). Returns true if a handoff was queued.
        /// </summary>
        public static bool Push(Ped suspect, Citation citation)
        {
            // Each guard returns false before any metadata is touched, so a rejected call leaves
            // the ped's flags as they were.
            if (!StpApi.IsInstalledOrLoaded())
            {
                return false;
            }

            if (suspect == null || !suspect.Exists())
            {
                return false;
            }

            if (citation?.Lines == null || citation.Lines.Count == 0)
            {
                return false;
            }

            try
            {
                object meta = suspect.Metadata;
                if (meta == null)
                {
                    return false;
                }

                // The outstanding flag is the one write that must succeed; if the metadata cannot
                // take it, nothing is queued.
                if (!TrySet(meta, HasOutstandingTicketKey, true))
                {
                    return false;
                }
                // Clearing the give flag first means a value left from an earlier stop is not read
                // by Evaluate as this handoff's completion; the result is ignored because Evaluate
                // treats an unreadable flag like false.
                TrySet(meta, TrafficStopGiveTicketKey, false);

                QueuePending(suspect, BuildTicketText(citation));

                Game.LogTrivial($"[pdComp] Queued citation for STP ticket handoff ({citation.Lines.Count} line(s)).");
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] STP citation push failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Stops the fiber (e.g. on plugin shutdown) and drops pending handoffs.</summary>
        public static void Stop()
        {
            // The flag is cleared outside the lock; a loop that is mid-wait finds the map empty on
            // its next pass and exits, unless something was queued in the meantime.
            _monitorRunning = false;
            lock (PendingLock)
            {
                Pending.Clear();
            }
        }

        private static string BuildTicketText(Citation citation)
        {
            var parts = new List<string>();
            foreach (var line in citation.Lines ?? Enumerable.Empty<CitationLine>())
            {
                // A blank description falls back to the charge code, then to the word Citation,
                // e.g. a line with no description, charge code A1 and fine 150 becomes "A1
                // ($150)".
                var description = string.IsNullOrWhiteSpace(line.Description)
                    ? line.ChargeCode ?? "Citation"
                    : line.Description.Trim();

                parts.Add($"{description} (${line.Fine:0})");
            }

            var details = string.Join("; ", parts);
            if (string.IsNullOrWhiteSpace(details))
            {
                details = "Citation";
            }

            // Caps the text at 240 characters: a 300-character string keeps its first 237
            // characters and gains "...", giving exactly 240.
            return details.Length > 240 ? details.Substring(0, 237) + "..." : details;
        }

        private static void QueuePending(Ped suspect, string details)
        {
            // An empty key means the ped could not be keyed after Push's existence check; nothing
            // is queued, while Push still returns true.
            var key = PedKey(suspect);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            lock (PendingLock)
            {
                // Adding the entry and starting the monitor share one lock section, so the monitor
                // cannot find the map empty and exit between these two steps and leave this entry
                // unwatched.
                Pending[key] = new PendingHandoff(suspect, details, DateTime.UtcNow);
                EnsureMonitorLocked();
            }
        }

        // Caller holds PendingLock.
        private static void EnsureMonitorLocked()
        {
            if (_monitorRunning)
            {
                return;
            }

            // Set before StartNew so any later call that takes the lock sees a running monitor and
            // returns.
            _monitorRunning = true;
            GameFiber.StartNew(MonitorLoop);
        }

        private static void MonitorLoop()
        {
            while (_monitorRunning)
            {
                // Waiting at the top means a newly queued handoff is first checked about 200 ms
                // after it is queued.
                GameFiber.Wait(PollIntervalMs);

                var consumed = default(List<PendingHandoff>);
                lock (PendingLock)
                {
                    // Exiting happens under the lock, so a Push after this point sees
                    // _monitorRunning false and starts a fresh fiber.
                    if (Pending.Count == 0)
                    {
                        _monitorRunning = false;
                        break;
                    }

                    // Keys are collected and removed after the foreach because removing from a
                    // Dictionary while enumerating it throws.
                    var finished = default(List<string>);
                    foreach (var pair in Pending)
                    {
                        switch (Evaluate(pair.Value))
                        {
                            case PendingState.Waiting:
                                break;
                            // Consumed handoffs are both removed and animated; expired ones are
                            // removed without an animation.
                            case PendingState.Consumed:
                                finished ??= new List<string>();
                                finished.Add(pair.Key);
                                consumed ??= new List<PendingHandoff>();
                                consumed.Add(pair.Value);
                                break;
                            case PendingState.Expired:
                                finished ??= new List<string>();
                                finished.Add(pair.Key);
                                break;
                        }
                    }

                    if (finished != null)
                    {
                        foreach (var key in finished)
                        {
                            Pending.Remove(key);
                        }
                    }
                }

                // Start the animations outside the lock.
                if (consumed != null)
                {
                    // Each animation gets its own fiber because it blocks for the dictionary load
                    // and an 1800 ms wait, which would otherwise stall polling of the remaining
                    // handoffs.
                    foreach (var handoff in consumed)
                    {
                        StartHandoffAnimation(handoff);
                    }
                }
            }
        }

        private enum PendingState
        {
            Waiting,
            Consumed,
            Expired
        }

        private static PendingState Evaluate(PendingHandoff pending)
        {
            // The timeout is checked before anything else, so an entry older than 30 minutes
            // expires even if its flags changed, e.g. one queued 31 minutes ago is dropped without
            // an animation.
            if (DateTime.UtcNow - pending.QueuedAtUtc > TimeSpan.FromMinutes(PendingTimeoutMinutes))
            {
                return PendingState.Expired;
            }

            var suspect = pending.Suspect;
            if (suspect == null)
            {
                return PendingState.Expired;
            }

            try
            {
                if (!suspect.Exists())
                {
                    return PendingState.Expired;
                }

                object meta = suspect.Metadata;
                if (meta == null)
                {
                    // Missing metadata does not end the entry; it keeps waiting until its flags
                    // can be read or the timeout removes it.
                    return PendingState.Waiting;
                }

                // The give-ticket flag being set marks the handoff as done; reset both flags.
                if (TryGetBool(meta, TrafficStopGiveTicketKey, out var giveFlag) && giveFlag)
                {
                    TrySet(meta, TrafficStopGiveTicketKey, false);
                    TrySet(meta, HasOutstandingTicketKey, false);
                    return PendingState.Consumed;
                }

                // If the outstanding flag was cleared without the give flag being seen set,
                // treat the handoff as done rather than lingering.
                if (TryGetBool(meta, HasOutstandingTicketKey, out var outstanding) && !outstanding)
                {
                    // The give flag is left untouched on this path; an unreadable outstanding flag
                    // falls through to Waiting.
                    return PendingState.Consumed;
                }
            }
            catch (Exception ex)
            {
                // An exception from the ped or its metadata is logged and the entry keeps waiting;
                // the timeout still removes it later.
                Game.LogTrivial("[pdComp] STP citation handoff monitor failed: " + ex.Message);
            }

            return PendingState.Waiting;
        }

        private static void StartHandoffAnimation(PendingHandoff handoff)
        {
            GameFiber.StartNew(() => PlayHandoffAnimation(handoff));
        }

        private static void PlayHandoffAnimation(PendingHandoff handoff)
        {
            var dictionary = default(AnimationDictionary);
            // Becomes true only after LoadAndWait returns, so the finally block dismisses only a
            // dictionary that finished loading.
            var loadedDictionary = false;

            try
            {
                var officer = Game.LocalPlayer.Character;
                var suspect = handoff.Suspect;

                // If either ped is missing, dead or in a vehicle the animation is skipped, but the
                // handoff has already been removed from Pending.
                if (!CanPlayHandoff(officer) || !CanPlayHandoff(suspect))
                {
                    return;
                }

                // Turn both participants to face each other.
                TryTurnToFace(officer, suspect);
                // The turn tasks are issued without waiting for them to finish; loading and
                // playing follow at once.
                TryTurnToFace(suspect, officer);

                dictionary = new AnimationDictionary(HandoffAnimationDictionary);
                dictionary.LoadAndWait();
                loadedDictionary = true;

                // UpperBodyOnly with SecondaryTask plays the clip over the ped's current primary
                // task instead of replacing it.
                const AnimationFlags upperBodySecondary = AnimationFlags.UpperBodyOnly | AnimationFlags.SecondaryTask;
                officer.Tasks.PlayAnimation(dictionary, OfficerHandoffAnimation, 8.0f, upperBodySecondary);
                suspect.Tasks.PlayAnimation(dictionary, SuspectHandoffAnimation, 8.0f, upperBodySecondary);
                // Holds this fiber for 1800 ms, after which the secondary clips are cleared
                // regardless of their length.
                GameFiber.Wait(1800);

                ClearSecondary(officer);
                ClearSecondary(suspect);

                Game.LogTrivial($"[pdComp] Played STP citation handoff animation ({handoff.Details}).");
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[pdComp] STP citation handoff animation failed: {ex.Message}");
            }
            finally
            {
                try
                {
                    if (loadedDictionary)
                    {
                        dictionary.Dismiss();
                    }
                }
                catch
                {
                    // Already unloaded or disposed during shutdown.
                }
            }
        }

        private static bool CanPlayHandoff(Ped ped)
        {
            try
            {
                // A ped is usable only if it exists, is alive and is not in any vehicle; an
                // exception from a stale handle counts as unusable.
                return ped != null && ped.Exists() && !ped.IsDead && !ped.IsInAnyVehicle(false);
            }
            catch
            {
                return false;
            }
        }

        private static void TryTurnToFace(Ped ped, Ped target)
        {
            try
            {
                // Both peds are checked again here so a stale handle does not reach the native
                // call.
                if (ped != null && ped.Exists() && target != null && target.Exists())
                {
                    NativeFunction.Natives.TASK_TURN_PED_TO_FACE_ENTITY(ped, target, 1000);
                }
            }
            catch
            {
                // Rotation is only a pose convenience; the handoff must continue if it is unavailable.
            }
        }

        private static void ClearSecondary(Ped ped)
        {
            try
            {
                if (ped != null && ped.Exists())
                {
                    // Only the secondary task slot is cleared, so each ped's primary task keeps
                    // running.
                    ped.Tasks.ClearSecondary();
                }
            }
            catch
            {
                // Character may already be gone; nothing else needs cleanup.
            }
        }

        private static string PedKey(Ped ped)
        {
            try
            {
                // The handle number as text identifies the ped in Pending; an empty string marks a
                // ped that cannot be keyed.
                return ped != null && ped.Exists() ? ped.Handle.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Metadata is read as a dynamic object; a dictionary-backed store is handled as well.
        private static bool TryGetBool(object metadata, string key, out bool value)
        {
            value = false;
            object raw;

            try
            {
                // If the dynamic lookup finds the member, the coercion result is final, even when
                // it is false, and the dictionary path is not tried.
                if (metadata is DynamicObject dynObj
                    && dynObj.TryGetMember(new MetadataGetMemberBinder(key), out raw))
                {
                    return TryCoerceBool(raw, out value);
                }
            }
            catch
            {
                // Missing key or non-dynamic backing store.
            }

            try
            {
                // Reached when metadata is not a DynamicObject, when the dynamic lookup reports no
                // member, or when it throws.
                if (metadata is System.Collections.Generic.IDictionary<string, object> dict
                    && dict.TryGetValue(key, out raw))
                {
                    return TryCoerceBool(raw, out value);
                }
            }
            catch
            {
                // Not a dictionary-backed metadata object.
            }

            return false;
        }

        private static bool TryCoerceBool(object raw, out bool value)
        {
            // Only a real bool or a string that bool.TryParse accepts, such as "True" or "false",
            // counts; a number like 1 is rejected.
            if (raw is bool b)
            {
                value = b;
                return true;
            }

            if (raw is string s && bool.TryParse(s, out value))
            {
                return true;
            }

            value = false;
            return false;
        }

        private static bool TrySet(object metadata, string key, object value)
        {
            try
            {
                if (metadata is DynamicObject dynObj)
                {
                    // TrySetMember's own answer is returned as is; the dictionary path below runs
                    // only if metadata is not a DynamicObject or this call throws.
                    return dynObj.TrySetMember(new MetadataSetMemberBinder(key), value);
                }
            }
            catch
            {
                // Treat as unwritable.
            }

            try
            {
                if (metadata is System.Collections.Generic.IDictionary<string, object> dict)
                {
                    // Indexer assignment adds or overwrites, so setting the same key again is
                    // fine.
                    dict[key] = value;
                    return true;
                }
            }
            catch
            {
                // Not a dictionary-backed metadata object.
            }

            return false;
        }

        // Minimal binders that let the metadata's dynamic members be read and written under a key
        // known only at runtime.
        private sealed class MetadataGetMemberBinder : GetMemberBinder
        {
            /// <summary>
            /// Case-insensitive matching is requested; whether it is applied is up to the
            /// metadata's TryGetMember, which receives this binder.
            /// </summary>
            public MetadataGetMemberBinder(string name) : base(name, ignoreCase: true)
            {
            }

            public override DynamicMetaObject FallbackGetMember(DynamicMetaObject target, DynamicMetaObject errorSuggestion)
            {
                // Used only when the binder is bound through the dynamic language runtime instead
                // of being passed straight to TryGetMember as here; a failed bind then yields a
                // null object, restricted to the target's runtime type, instead of an error.
                return errorSuggestion ?? new DynamicMetaObject(
                    System.Linq.Expressions.Expression.Default(typeof(object)),
                    BindingRestrictions.GetTypeRestriction(target.Expression, target.LimitType));
            }
        }

        private sealed class MetadataSetMemberBinder : SetMemberBinder
        {
            public MetadataSetMemberBinder(string name) : base(name, ignoreCase: true)
            {
            }

            public override DynamicMetaObject FallbackSetMember(DynamicMetaObject target, DynamicMetaObject value, DynamicMetaObject errorSuggestion)
            {
                // Same fallback for writes: a failed bind produces a default object value
                // restricted to the target's type instead of throwing.
                return errorSuggestion ?? new DynamicMetaObject(
                    System.Linq.Expressions.Expression.Default(typeof(object)),
                    BindingRestrictions.GetTypeRestriction(target.Expression, target.LimitType));
            }
        }
    }
}
