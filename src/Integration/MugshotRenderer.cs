using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Rage;
using Rage.Native;
using pdComp.Tracking;
using pdComp.UI.Overlay;

namespace pdComp.Integration
{
    // Renders the RAGE ped-headshot texture (headshot TXD/TXN -> DRAW_SPRITE)
    // onto the BAC mugshot card slots.
    internal class MugshotRenderer
    {
        private readonly PedMugshotRegistry _registry;
        private readonly MugshotSlots _slots;
        private bool _running;

        public MugshotRenderer(PedMugshotRegistry registry, MugshotSlots slots)
        {
            _registry = registry;
            _slots = slots;
        }

        public void Start()
        {
            // A second Start while the loop runs would spawn a second fiber drawing every slot
            // twice per frame.
            if (_running) return;
            _running = true;
            GameFiber.StartNew(Loop);
        }

        /// <summary>
        /// The loop exits on its next pass; a Start before then sees _running true and does not
        /// restart it.
        /// </summary>
        public void Stop() => _running = false;

        private void Loop()
        {
            while (_running)
            {
                try { TickRender(); }
                catch (Exception ex) { Game.LogTrivial("[pdComp] mugshot render: " + ex.Message); }
                // Yield hands the frame back to the game; without it the fiber would never let
                // other script code run. It also runs after a failed tick, so one exception costs
                // one frame, not the loop.
                GameFiber.Yield();
            }
        }

        private void TickRender()
        {
            // Stop drawing when the BAC mugshot surface disappears (toggle off, mod
            // unloaded) so the last headshots don't linger on screen.
            if (_slots.IsStale(TimeSpan.FromMilliseconds(200)))
                return;

            var slots = _slots.SnapshotDetailed();
            // Nothing registered means no native calls this frame.
            if (slots.Count == 0) return;

            // Native render-target screen coords are 0..1 across the game resolution.
            var res = Game.Resolution;
            if (res.Width <= 0 || res.Height <= 0) return;

            // Mugshots slide behind the BAC card by default. When a BAC evidence
            // popup is covering a slot we draw that mugshot in front of the card
            // instead, then restore the default for the rest.
            foreach (var slot in slots)
            {
                // Behind-card slots go first so the raised-order pass below always ends the frame,
                // and a popup-covered mugshot is never overdrawn by a default one.
                if (!slot.DrawAboveOverlay)
                    DrawSlot(slot, res);
            }
            foreach (var slot in slots)
            {
                if (slot.DrawAboveOverlay)
                    DrawSlot(slot, res);
            }
        }

        private void DrawSlot(MugshotSlot slot, Size res)
        {
            var entry = _registry.Get(slot.Name);
            if (entry == null || !entry.Ready || string.IsNullOrEmpty(entry.Texture)) return;

            // A ped handle is not a headshot handle. GET_PEDHEADSHOT_TXD_STRING returns
            // garbage for a handle that has no valid headshot, so never hand it to the
            // txd/txn sprite path.
            if (!IsPedHeadshotValid(entry.Handle)) return;

            // Shrinks by one pixel on every side, e.g. a 100x80 slot at (10,20) draws as 98x78 at
            // (11,21); Inset clamps size at zero, so tiny slots end up empty and are skipped.
            var b = Inset(slot.Bounds, 1f);
            if (b.Width <= 0f || b.Height <= 0f) return;

            // Slots covered by a BAC popup draw at a raised script draw order so the
            // mugshot appears in front of the card.
            bool above = slot.DrawAboveOverlay;
            // Draw order is global script state and applies to draw calls issued after it is set.
            SetDrawOrder(above ? 7 : 0);

            // DRAW_SPRITE positions the sprite by its centre.
            float cx = (b.X + b.Width / 2f) / res.Width;
            float cy = (b.Y + b.Height / 2f) / res.Height;
            float w = b.Width / res.Width;
            // Width and height are also fractions of the screen, e.g. 98 px on a 1920 px wide
            // screen is about 0.051.
            float h = b.Height / res.Height;
            try
            {
                // The same string is passed as both dictionary and texture name, as the headshot
                // texture is addressed that way.
                NativeFunction.CallByName<int>("DRAW_SPRITE", entry.Texture, entry.Texture, cx, cy, w, h, 0f, 255, 255, 255, 255);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] DRAW_SPRITE " + entry.Texture + ": " + ex.Message);
            }
            finally
            {
                // Reset in finally so a throwing draw cannot leave later slots at the raised
                // order.
                if (above) SetDrawOrder(0);
            }
        }

        private static void SetDrawOrder(int order)
        {
            try { _ = NativeFunction.CallByName<int>("SET_SCRIPT_GFX_DRAW_ORDER", order); }
            catch { /* best effort */ }
        }

        private static bool IsPedHeadshotValid(int handle)
        {
            try { return NativeFunction.CallByName<bool>("IS_PEDHEADSHOT_VALID", handle); }
            catch { return false; }
        }

        /// <summary>
        /// Width and height never go below zero; a 1 px slot inset by 1 yields 0 and is not drawn.
        /// </summary>
        private static RectangleF Inset(RectangleF r, float by) =>
            new RectangleF(r.X + by, r.Y + by,
                           Math.Max(0f, r.Width - by * 2), Math.Max(0f, r.Height - by * 2));
    }
}
