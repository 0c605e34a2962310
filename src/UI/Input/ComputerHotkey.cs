/*
 * Decides whether the configured open-computer hotkey fires, checking a keyboard combination and
 * then a controller combination, either of which suffices. Pressed reports only the first frame of
 * a press and stays false while a text prompt is open; Down reports the combination being held.
 * Each path requires its optional modifier to be held, and any failed native call counts as not
 * pressed.
 */
using System.Windows.Forms;
using pdComp.Config;
using Rage;
using Rage.Native;

namespace pdComp.UI.Input {
    internal static class ComputerHotkey {
        public static bool Pressed(PluginConfig config) {
            if (config == null) {
                return false;
            }
            // Typing in an open prompt must not also open the computer; Down has no such guard.
            if (TextInputPrompt.IsActive) {
                return false;
            }
            return KeyboardPressed(config) || ControllerPressed(config);
        }

        public static bool Down(PluginConfig config) {
            if (config == null) {
                return false;
            }
            return KeyboardDown(config) || ControllerDown(config);
        }

        private static bool KeyboardPressed(PluginConfig config) {
            // Keys.None turns the keyboard hotkey off.
            if (config.OpenKey == Keys.None) {
                return false;
            }
            // With a modifier configured, the open key alone does nothing; the modifier must be
            // down in the same frame.
            if (config.ModifierKey != Keys.None && !KeyInput.IsDown(config.ModifierKey)) {
                return false;
            }
            return KeyInput.IsPressed(config.OpenKey);
        }

        private static bool KeyboardDown(PluginConfig config) {
            if (config.OpenKey == Keys.None) {
                return false;
            }
            if (config.ModifierKey != Keys.None && !KeyInput.IsDown(config.ModifierKey)) {
                return false;
            }
            return KeyInput.IsDown(config.OpenKey);
        }

        private static bool ControllerPressed(PluginConfig config) {
            // Controller state is read only when the game reports gamepad input, not keyboard and
            // mouse.
            if (!ControllerInputActive()) {
                return false;
            }
            int openButton = ControllerButton.Resolve(config.ControllerOpenButton);
            // A negative index means the configured button did not resolve, which disables the
            // controller path.
            if (openButton < 0) {
                return false;
            }
            try {
                int modifierButton = ControllerButton.Resolve(config.ControllerOpenModifier);
                // The disabled-control natives still read a button the game has disabled for
                // gameplay; a negative modifier means none is required.
                if (modifierButton >= 0 && !NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, modifierButton)) {
                    return false;
                }
                // True for a single frame, matching KeyInput.IsPressed on the keyboard path.
                return NativeFunction.Natives.IS_DISABLED_CONTROL_JUST_PRESSED<bool>(0, openButton);
            }
            catch {
                return false;
            }
        }

        private static bool ControllerDown(PluginConfig config) {
            if (!ControllerInputActive()) {
                return false;
            }
            int openButton = ControllerButton.Resolve(config.ControllerOpenButton);
            if (openButton < 0) {
                return false;
            }
            try {
                int modifierButton = ControllerButton.Resolve(config.ControllerOpenModifier);
                if (modifierButton >= 0 && !NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, modifierButton)) {
                    return false;
                }
                return NativeFunction.Natives.IS_DISABLED_CONTROL_PRESSED<bool>(0, openButton);
            }
            catch {
                return false;
            }
        }

        private static bool ControllerInputActive() {
            try {
                // A throwing check leaves the controller inactive.
                return !NativeFunction.Natives.IS_USING_KEYBOARD_AND_MOUSE<bool>(0);
            }
            catch {
                return false;
            }
        }
    }
}
