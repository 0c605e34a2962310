/*
 * Forwards LSPDFR's callout lifecycle events to the shared CallContext, so displayed, accepted,
 * declined and finished callouts are recorded. Start subscribes four handlers and Stop removes
 * them, with the _active flag keeping repeated calls from adding or removing handlers twice. Each
 * event is keyed by its callout handle and given a readable title, and only acceptance also
 * records a location.
 */
using System;
using LSPD_First_Response.Mod.API;
using pdComp.Tracking;
using pdComp.World;
using Rage;

namespace pdComp.Integration
{
    internal class LspdfrCalloutBridge
    {
        private readonly CallContext _callContext;
        private bool _active;

        public LspdfrCalloutBridge(CallContext callContext)
        {
            _callContext = callContext;
        }

        public void Start()
        {
            if (_active) return;
            // If a subscription throws partway, _active stays false while the earlier handlers
            // remain attached.
            try
            {
                Events.OnCalloutDisplayed += OnCalloutDisplayed;
                Events.OnCalloutAccepted += OnCalloutAccepted;
                Events.OnCalloutNotAccepted += OnCalloutNotAccepted;
                Events.OnCalloutFinished += OnCalloutFinished;
                _active = true;
                Game.LogTrivial("[pdComp] LSPDFR callout history bridge active.");
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] LSPDFR callout history bridge failed: " + ex.Message);
            }
        }

        public void Stop()
        {
            if (!_active) return;
            try
            {
                Events.OnCalloutDisplayed -= OnCalloutDisplayed;
                Events.OnCalloutAccepted -= OnCalloutAccepted;
                Events.OnCalloutNotAccepted -= OnCalloutNotAccepted;
                Events.OnCalloutFinished -= OnCalloutFinished;
            }
            catch
            {
                // The plugin is stopping; unsubscribing is only defensive.
            }
            // Cleared even when unsubscribing threw, so a later Start subscribes again.
            _active = false;
        }

        private void OnCalloutDisplayed(LHandle handle)
        {
            _callContext?.RecordCalloutDisplayed(KeyFor(handle), TitleFor(handle), null);
        }

        private void OnCalloutAccepted(LHandle handle)
        {
            _callContext?.RecordCalloutAccepted(KeyFor(handle), TitleFor(handle), SafeLocation());
        }

        private void OnCalloutNotAccepted(LHandle handle)
        {
            _callContext?.RecordCalloutNotAccepted(KeyFor(handle), TitleFor(handle), null);
        }

        private void OnCalloutFinished(LHandle handle)
        {
            _callContext?.RecordCalloutFinished(KeyFor(handle), TitleFor(handle));
        }

        /// <summary>
        /// The key is the handle's hash code as eight uppercase hex digits, so 255 becomes
        /// "000000FF". A null handle gives null, and if hashing throws, a fresh random GUID is
        /// used, so that event gets a key unrelated to any other.
        /// </summary>
        private static string KeyFor(LHandle handle)
        {
            if (handle == null) return null;
            try
            {
                return handle.GetHashCode().ToString("X8");
            }
            catch
            {
                return Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>
        /// Prefers the friendly name, then the callout name, each trimmed. Blank values and
        /// exceptions move on to the next source, ending at the fixed "Callout".
        /// </summary>
        private static string TitleFor(LHandle handle)
        {
            if (handle == null) return "Callout";
            try
            {
                var friendly = Functions.GetCalloutFriendlyName(handle);
                if (!string.IsNullOrWhiteSpace(friendly)) return friendly.Trim();
            }
            catch
            {
            }

            try
            {
                var callout = Functions.GetCalloutName(handle);
                if (!string.IsNullOrWhiteSpace(callout)) return callout.Trim();
            }
            catch
            {
                // Fall through to a stable generic title.
            }

            return "Callout";
        }

        /// <summary>
        /// Any failure reading the location label records the acceptance with no location instead
        /// of dropping it.
        /// </summary>
        private static string SafeLocation()
        {
            try
            {
                return SceneHelper.GetLocationLabel();
            }
            catch
            {
                return null;
            }
        }
    }
}
