/*
 * Hands a pdComp citation to PR and reads back what PR holds for a ped. Push checks that PR is
 * loaded, the suspect ped still exists and the citation has line items, then gives PR one citation
 * per line and logs PR's pending citation count from before and after the handoff.
 * PendingCitationCount finds PR's per-ped runtime data by reflection and counts its Citations
 * collection, returning -1 when the count can't be read. IsPedStopped only relays PR's own answer,
 * and it returns false whenever PR is absent or the call throws.
 */
using System;
using System.Linq;
using System.Reflection;
using Rage;
using Rage.Native;
using pdComp.Data.Models;

namespace pdComp.Integration
{
    // pdComp/CDF -> PR bridge. When the player prints and issues a CDF
    // citation, hands the same line items to PolicingRedefined's native in-game
    // citation so PR records it without the player maintaining two tickets.
    //
    // Every entry point is a no-op unless the PolicingRedefined assembly is
    // already loaded.
    internal static class PrCitationBridge
    {
        /// <summary>
        /// Scans the loaded assemblies on every read and caches nothing, so an assembly loaded
        /// later is picked up on the next call.
        /// </summary>
        public static bool IsPrLoaded =>
            AppDomain.CurrentDomain.GetAssemblies().Any(a =>
                string.Equals(a.GetName().Name, "PolicingRedefined", StringComparison.OrdinalIgnoreCase));

        // Pushes the citation's line items to PR. Returns true when PR's API
        // was reached; false if PR isn't loaded or the call failed.
        public static bool Push(Ped suspect, Citation citation)
        {
            if (!IsPrLoaded) return false;
            if (suspect == null)
            {
                Game.LogTrivial("[pdComp] PR citation push skipped: no live suspect ped was resolved.");
                return false;
            }
            if (!suspect.Exists())
            {
                Game.LogTrivial("[pdComp] PR citation push skipped: resolved suspect ped no longer exists.");
                return false;
            }
            if (citation?.Lines == null || citation.Lines.Count == 0)
            {
                Game.LogTrivial("[pdComp] PR citation push skipped: citation has no line items.");
                return false;
            }
            try
            {
                // The before and after counts only feed the log line; PendingCitationCount catches
                // its own errors, so only failures from PushImpl reach the catch below.
                int before = PendingCitationCount(suspect);
                int queued = PushImpl(suspect, citation);
                int after = PendingCitationCount(suspect);
                Game.LogTrivial($"[pdComp] PR citation handoff queued {queued} line(s) for ped {PedKey(suspect)} (pending before={FormatCount(before)}, after={FormatCount(after)}).");
                // Returns true even when queued is 0, for example when every line was null.
                return true;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] PR citation push failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns -1 for "unknown" (PR absent, ped gone, the controller type or GetPedRuntimeData
        /// not found, or Citations not an ICollection) and 0 when PR reports no runtime data for
        /// the ped.
        /// </summary>
        public static int PendingCitationCount(Ped suspect)
        {
            if (!IsPrLoaded) return -1;
            if (suspect == null || !suspect.Exists()) return -1;
            try
            {
                // With createIfMissing false, a ped that PR says has no runtime data comes back as
                // success with data null, which the next line turns into a count of 0.
                if (!TryGetRuntimeData(suspect, createIfMissing: false, out object data))
                    return -1;
                if (data == null) return 0;
                var field = data.GetType().GetField("Citations", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return field?.GetValue(data) is System.Collections.ICollection list
                    ? list.Count
                    : -1;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] PR pending citation count failed: " + ex.Message);
                return -1;
            }
        }

        // Asks PR whether it currently considers the ped stopped.
        public static bool IsPedStopped(Ped ped)
        {
            if (!IsPrLoaded) return false;
            if (ped == null || !ped.Exists()) return false;
            try { return IsPedStoppedImpl(ped); }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] PR stopped-ped check failed: " + ex.Message);
                return false;
            }
        }

        // PR's own API, reached via the compile-time reference.
        private static bool IsPedStoppedImpl(Ped ped) =>
            PolicingRedefined.API.PedAPI.IsPedStopped(ped);

        // Pushes each line item to PR's own citation system through its public
        // API: object construction plus PedAPI.GiveCitationToPed.
        private static int PushImpl(Ped suspect, Citation citation)
        {
            int queued = 0;
            foreach (var line in citation.Lines)
            {
                if (line == null) continue;
                // The reason falls back from a non-blank Description to ChargeCode and then to
                // "Citation", so a line with neither still produces a PR citation.
                string reason = string.IsNullOrWhiteSpace(line.Description)
                    ? (line.ChargeCode ?? "Citation")
                    : line.Description;
                // The fine is cast to int, so a fractional fine such as 150.75 becomes 150.
                var prCitation = new PolicingRedefined.Interaction.Assets.PedAttributes.Citation(
                    suspect, reason, (int)line.Fine, false);
                PolicingRedefined.API.PedAPI.GiveCitationToPed(suspect, prCitation);
                queued++;
            }
            return queued;
        }

        /// <summary>
        /// Returns false only when the controller type or GetPedRuntimeData can't be found. It
        /// returns true with data null when HasPedRuntimeData reports false. If HasPedRuntimeData
        /// is missing or returns a non-bool, the code falls through to GetPedRuntimeData.
        /// </summary>
        private static bool TryGetRuntimeData(Ped suspect, bool createIfMissing, out object data)
        {
            data = null;
            var controllerType = Type.GetType(
                "PolicingRedefined.Interaction.Assets.PedAttributes.PedRuntimeDataController, PolicingRedefined",
                throwOnError: false);
            if (controllerType == null) return false;

            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            if (!createIfMissing)
            {
                var hasData = controllerType.GetMethod("HasPedRuntimeData", flags)?.Invoke(null, new object[] { suspect });
                if (hasData is bool has && !has) return true;
            }
            var getData = controllerType.GetMethod("GetPedRuntimeData", flags);
            if (getData == null) return false;
            data = getData.Invoke(null, new object[] { suspect });
            return true;
        }

        /// <summary>
        /// Any negative count, which is the -1 sentinel from PendingCitationCount, is printed as
        /// "unknown".
        /// </summary>
        private static string FormatCount(int count) => count < 0 ? "unknown" : count.ToString();

        /// <summary>
        /// Returns the ped handle as text, "none" for a null or vanished ped, and "unknown" if
        /// Exists or Handle throws.
        /// </summary>
        private static string PedKey(Ped ped)
        {
            try { return ped != null && ped.Exists() ? ped.Handle.ToString() : "none"; }
            catch { return "unknown"; }
        }
    }
}
