using System;
using System.Drawing;
using pdComp.UI.Input;
using Rage;
using Rage.Native;

namespace pdComp.UI.Overlay
{
    /// <summary>
    /// Mouse state for one overlay, read once per tick from the game's disabled controls. The
    /// game controls are switched off while an overlay is open, so the disabled-control natives
    /// are the ones that still report the mouse. Clicks are edges (press this tick, up the last)
    /// so a held button never repeats.
    /// </summary>
    internal class OverlayInput
    {
        private const int CursorAccept = 237;
        private const int CursorX = 239;
        private const int CursorY = 240;
        private const int CursorScrollUp = 241;
        private const int CursorScrollDown = 242;

        private bool _wasDown;
        private bool _suppressUntilReleased;
        private bool _failureLogged;

        /// <summary>Cursor position in screen pixels.</summary>
        public PointF Cursor { get; private set; }
        public bool LeftClicked { get; private set; }
        public bool LeftDown { get; private set; }
        public bool LeftReleased { get; private set; }
        /// <summary>Wheel notches this tick: positive up, negative down, as ScrollState reads them.</summary>
        public int ScrollDelta { get; private set; }

        /// <summary>
        /// Must run every frame while open: the game controls are disabled for one frame at a
        /// time, and the HUD (with its reticle) is hidden when asked.
        /// </summary>
        public void Tick(bool suppressHudCursor)
        {
            InputLock.Apply(suppressHudCursor);
            LeftClicked = false;
            LeftReleased = false;
            ScrollDelta = 0;
            try
            {
                Size res = Game.Resolution;
                float x = NativeFunction.Natives.GET_DISABLED_CONTROL_NORMAL<float>(0, CursorX);
                float y = NativeFunction.Natives.GET_DISABLED_CONTROL_NORMAL<float>(0, CursorY);
                Cursor = new PointF(Clamp01(x) * res.Width, Clamp01(y) * res.Height);

                bool down = NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, CursorAccept);
                // A press that was held when the overlay opened, or that already produced a
                // click, counts for nothing until the button comes up.
                if (_suppressUntilReleased)
                {
                    if (!down) _suppressUntilReleased = false;
                    LeftDown = false;
                }
                else
                {
                    LeftClicked = down && !_wasDown;
                    LeftReleased = !down && _wasDown;
                    LeftDown = down;
                }
                _wasDown = down;

                if (NativeFunction.Natives.IS_DISABLED_CONTROL_JUST_PRESSED<bool>(0, CursorScrollUp)) ScrollDelta++;
                if (NativeFunction.Natives.IS_DISABLED_CONTROL_JUST_PRESSED<bool>(0, CursorScrollDown)) ScrollDelta--;
            }
            catch (Exception ex)
            {
                // Logged once: the tick runs every frame.
                if (!_failureLogged) Game.LogTrivial("[pdComp] overlay mouse read: " + ex.Message);
                _failureLogged = true;
            }
        }

        /// <summary>Forgets the last tick, and ignores a button still held from before.</summary>
        public void Reset()
        {
            LeftClicked = LeftDown = LeftReleased = false;
            ScrollDelta = 0;
            _wasDown = false;
            _suppressUntilReleased = true;
        }

        public void SuppressClickUntilReleased()
        {
            _suppressUntilReleased = true;
            LeftDown = false;
        }

        private static float Clamp01(float v) => Math.Max(0f, Math.Min(1f, v));
    }
}
