// Stands in for the game's plug-in host API: GameFiber. Each fiber runs on its own thread, but only
// while the frame loop (Host.RunFrames) hands it the turn: one fiber at a time, each once a frame
// until it yields, waits or ends. Off a fiber (the host's own thread), Yield runs one frame and
// Wait runs frames until that much game time has passed.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Rage
{
    public sealed class GameFiber
    {
        [ThreadStatic] private static GameFiber _current;
        private static int _count;

        private readonly Action _action;
        private readonly Thread _thread;
        private readonly SemaphoreSlim _turn = new SemaphoreSlim(0);
        private readonly SemaphoreSlim _yielded = new SemaphoreSlim(0);

        private GameFiber(Action action, string name)
        {
            _action = action;
            Name = string.IsNullOrEmpty(name) ? "fiber" + Interlocked.Increment(ref _count) : name;
            _thread = new Thread(Run) { IsBackground = true, Name = Name };
        }

        internal string Name { get; }
        internal bool Finished { get; private set; }

        /// <summary>Game time (ms) before which the fiber is not given the turn.</summary>
        internal long WakeAt;

        public static GameFiber StartNew(Action action, string name = null)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            var fiber = new GameFiber(action, name);
            fiber._thread.Start();
            Host.AddFiber(fiber);
            return fiber;
        }

        public static void Yield()
        {
            var fiber = _current;
            if (fiber == null) { Host.FrameOffFiber(); return; }
            fiber._yielded.Release();
            fiber._turn.Wait();
        }

        /// <summary>Gives the turn back for at least that many milliseconds of game time.</summary>
        public static void Wait(int milliseconds)
        {
            var fiber = _current;
            long until = Host.GameTime + Math.Max(0, milliseconds);
            if (fiber == null)
            {
                while (Host.GameTime < until && Host.FrameOffFiber()) { }
                return;
            }
            fiber.WakeAt = until;
            Yield();
        }

        /// <summary>Yields until the condition holds or the timeout (ms of game time; 0 for none) passes.</summary>
        public static void WaitUntil(Func<bool> condition, int timeout)
        {
            long until = timeout > 0 ? Host.GameTime + timeout : long.MaxValue;
            while (!condition())
            {
                if (Host.GameTime >= until) return;
                if (_current == null && !Host.FrameOffFiber()) return;
                if (_current != null) Yield();
            }
        }

        /// <summary>Called by the frame loop: runs the fiber until it yields, waits or ends.</summary>
        internal void Resume()
        {
            _turn.Release();
            _yielded.Wait();
        }

        internal void Abort()
        {
            Finished = true;
            try { _thread.Abort(); } catch (Exception) { }
        }

        private void Run()
        {
            try
            {
                _turn.Wait();
                _current = this;
                _action();
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
                return;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[GameFiber " + Name + "] crashed: " + ex);
            }
            Finished = true;
            _yielded.Release();
        }
    }
}
