/*
 * Freezes gameplay while the UI is in front. BeginPause can pause the game with a screen effect
 * and blocks game controls, and EndPause or ForceRelease undoes the pause. _paused records whether
 * this class paused the game, so a release only acts after a pause set here.
 */
using Rage;
using Rage.Native;
using System;

namespace pdComp.UI.Input
{
    internal static class InputLock
    {
        private const string PauseEffect = "MinigameTransitionIn";
        private static bool _paused;

        /// <summary>Optionally pauses the game, then suppresses native game controls for this frame.</summary>
        public static void BeginPause(bool pauseGame, bool hideHudAndRadar = true)
        {
            if (pauseGame)
            {
                SetPaused(true);
                PlayPauseEffect();
            }
            // Control suppression and HUD hiding last one frame, so Apply has to be called every
            // frame the lock should hold.
            Apply(hideHudAndRadar);
        }

        public static void EndPause(bool pauseGame)
        {
            // Both paths lead to ForceRelease, which does nothing unless _paused is set, so
            // calling this without an earlier pause has no effect.
            if (!pauseGame && !_paused)
                return;

            ForceRelease();
        }

        /// <summary>Stops the pause effect and unpauses the game if a pause is active.</summary>
        public static void ForceRelease()
        {
            if (!_paused)
                return;

            StopPauseEffect();
            SetPaused(false);
        }

        public static void Apply(bool hideHudAndRadar = true)
        {
            try
            {
                NativeFunction.Natives.DISABLE_ALL_CONTROL_ACTIONS(0);
                NativeFunction.Natives.DISABLE_ALL_CONTROL_ACTIONS(2);
                if (hideHudAndRadar)
                    NativeFunction.Natives.HIDE_HUD_AND_RADAR_THIS_FRAME();
            }
            catch {}
        }

        private static void SetPaused(bool paused)
        {
            try { Game.IsPaused = paused; }
            catch (Exception ex) { Game.LogTrivial($"[pdComp] Game.IsPaused={paused} failed: {ex.Message}"); }
            // Set even when assigning Game.IsPaused throws, so a later release is still attempted.
            _paused = paused;
        }

        private static void PlayPauseEffect()
        {
            try
            {
                NativeFunction.Natives.ANIMPOSTFX_PLAY(PauseEffect, 0, true);
            }
            catch {}
        }

        private static void StopPauseEffect()
        {
            try
            {
                NativeFunction.Natives.ANIMPOSTFX_STOP(PauseEffect);
            }
            catch {}
        }
    }
}
