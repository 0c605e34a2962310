/*
 * Runs a game fiber that, every five seconds, looks through stored reports for pending reviews and
 * asks ReportReviewEngine to complete any that are due. Nothing happens while reviews are disabled
 * in the config or the config or store is missing. Pending reports are ordered by due time, with a
 * missing due time sorted last. The first report the engine completes is marked as notified, saved
 * back through the store and shown as a notification. One outcome is saved per scan, so several
 * due reviews are spread over ticks five seconds apart.
 */
using System;
using System.Linq;
using pdComp.Config;
using pdComp.Data;
using pdComp.Data.Models;
using pdComp.Storage;
using Rage;

namespace pdComp.Tracking
{
    /// <summary>
    /// Time-based report-review scanner: completes due pending reviews and
    /// notifies their outcome.
    /// </summary>
    internal class ReportReviewController
    {
        private readonly PluginConfig _config;
        private readonly RecordStore _store;
        private bool _running;

        public ReportReviewController(PluginConfig config, RecordStore store)
        {
            _config = config;
            _store = store;
        }

        public void Start()
        {
            if (_running)
                return;
            _running = true;
            GameFiber.StartNew(Loop);
        }

        public void Stop()
        {
            _running = false;
        }

        private void Loop()
        {
            while (_running)
            {
                try
                {
                    Scan();
                }
                catch (Exception e)
                {
                    Game.LogTrivial("[pdComp] Report review scan failed: " + e.Message);
                }
                // The wait comes after the scan, so the first scan runs as soon as the loop
                // starts.
                GameFiber.Wait(5000);
            }
        }

        private void Scan()
        {
            if (_store == null || _config == null || !_config.ReportReviewsEnabled)
                return;

            var now = DateTime.UtcNow;
            // ToList materializes the ordered pending reports before any of them are updated.
            foreach (var report in _store.Reports
                .Where(r => r != null && r.ReviewStatus == GeneralReportReviewStatus.Pending)
                .OrderBy(r => r.ReviewDueAtUtc ?? DateTime.MaxValue)
                .ToList())
            {
                string notification;
                if (!ReportReviewEngine.TryCompleteDueReview(report, now, out notification))
                    continue;

                report.ReviewNotificationShown = true;
                _store.UpdateReport(report);
                Notify(notification);
                break; // Notify one saved outcome per scan tick.
            }
        }

        private static void Notify(string notification)
        {
            // Blank text skips the display, but the report has already been saved as notified.
            if (string.IsNullOrWhiteSpace(notification))
                return;
            Game.DisplayNotification("char_call911", "char_call911", "pdComp", "~b~Report Review", notification);
        }
    }
}
