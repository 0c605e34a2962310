using System;
using System.Collections.Generic;
using System.Drawing;

namespace pdComp.UI.Overlay
{
    /// <summary>
    /// Eased hover fades for controls that are redrawn from scratch every frame and so cannot keep
    /// state of their own. A control is named by a key built from a caller-chosen id and its rect;
    /// each Tick moves that key's value toward 1 while hovered and toward 0 otherwise.
    /// </summary>
    internal static class OverlayAnimator
    {
        /// <summary>Keys not ticked for this long belong to controls that moved or went away.</summary>
        private static readonly TimeSpan Forget = TimeSpan.FromSeconds(5);
        private const int PruneAbove = 512;

        private static readonly Dictionary<long, Fade> _fades = new Dictionary<long, Fade>();

        private struct Fade
        {
            public float Value;
            public DateTime LastUtc;
        }

        /// <summary>
        /// Combines the id with the rect rounded to whole pixels, so the same control keeps its
        /// key across frames while two controls at the same place differ by id.
        /// </summary>
        public static long Key(int id, RectangleF rect)
        {
            unchecked
            {
                long h = id;
                h = h * 397 ^ (int)Math.Round(rect.X);
                h = h * 397 ^ (int)Math.Round(rect.Y);
                h = h * 397 ^ (int)Math.Round(rect.Width);
                h = h * 397 ^ (int)Math.Round(rect.Height);
                return h;
            }
        }

        /// <summary>
        /// Returns the key's fade in 0..1. The step is exponential in the time since the key's last
        /// tick (capped at 0.25 s), so the fade takes the same time at any frame rate; a first tick
        /// starts from 0.
        /// </summary>
        public static float Tick(long key, bool active, float speed)
        {
            DateTime now = DateTime.UtcNow;
            Fade fade;
            if (!_fades.TryGetValue(key, out fade)) fade = new Fade { Value = 0f, LastUtc = now };

            float dt = (float)(now - fade.LastUtc).TotalSeconds;
            if (dt > 0.25f) dt = 0.25f;
            float target = active ? 1f : 0f;
            if (dt > 0f)
            {
                fade.Value += (target - fade.Value) * (1f - (float)Math.Exp(-dt * speed));
                // The last 0.5% snaps, so a settled control reports exactly 0 or 1.
                if (Math.Abs(target - fade.Value) < 0.005f) fade.Value = target;
            }
            fade.LastUtc = now;

            if (_fades.Count > PruneAbove) Prune(now);
            _fades[key] = fade;
            return fade.Value;
        }

        private static void Prune(DateTime now)
        {
            var stale = new List<long>();
            foreach (var pair in _fades)
                if (now - pair.Value.LastUtc > Forget) stale.Add(pair.Key);
            foreach (long key in stale) _fades.Remove(key);
        }
    }
}
