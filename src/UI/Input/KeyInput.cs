/*
 * Wraps RAGE key polling: IsDown reports a key currently held, and IsPressed uses Game.IsKeyDown's
 * per-tick press check.
 */
using System.Windows.Forms;
using Rage;

namespace pdComp.UI.Input
{
    internal static class KeyInput
    {
        public static bool IsDown(Keys key)
        {
            return Game.IsKeyDownRightNow(key);
        }

        public static bool IsPressed(Keys key)
        {
            return Game.IsKeyDown(key);
        }
    }
}
