/*
 * Supplies the time the overlay shows: real local time, or the game world's time when the config
 * asks for it. Tick stores the chosen time as ticks through Interlocked, so Now can read it from
 * another thread without a torn value. One failed read of the world clock switches to real time
 * for the rest of the session.
 */
using System;
using System.Threading;
using pdComp.Config;
using Rage;

namespace pdComp.UI.Overlay
{
    internal static class ClockService
    {
        private static int _gameClockDisabled;
        /// <summary>
        /// Starts at real time so Now has a value before the first Tick.
        /// </summary>
        private static long _cachedClockTicks = DateTime.Now.Ticks;

        public static void Tick(PluginConfig config)
        {
            if (config == null || !config.ClockUsesGameTime || IsGameClockDisabled())
            {
                Cache(DateTime.Now);
                return;
            }

            try
            {
                Cache(Rage.World.DateTime);
            }
            catch (Exception ex)
            {
                DisableGameClock(ex);
                Cache(DateTime.Now);
            }
        }

        public static DateTime Now(PluginConfig config)
        {
            if (config == null || !config.ClockUsesGameTime || IsGameClockDisabled())
            {
                return DateTime.Now;
            }
            // Game time only changes when Tick runs, so this value can lag by up to one tick
            // interval.
            return DateTime.SpecifyKind(new DateTime(Interlocked.Read(ref _cachedClockTicks)), DateTimeKind.Local);
        }

        public static DateTime Display(DateTime? wall, DateTime real)
        {
            return wall ?? real;
        }

        private static void Cache(DateTime value)
        {
            Interlocked.Exchange(ref _cachedClockTicks, value.Ticks);
        }

        private static bool IsGameClockDisabled()
        {
            return Interlocked.CompareExchange(ref _gameClockDisabled, 0, 0) != 0;
        }

        private static void DisableGameClock(Exception ex)
        {
            // Only the first failure logs; later calls find the flag already set and return.
            if (Interlocked.Exchange(ref _gameClockDisabled, 1) != 0)
            {
                return;
            }

            try
            {
                Game.LogTrivial("[pdComp] Failed to read game world clock; disabling game-time clock for this session and using real clock: " + (ex == null ? "unknown error" : ex.Message));
            }
            catch
            {
                // Ignore logging failures on the UI tick.
            }
        }
    }
}
