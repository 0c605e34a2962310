/*
 * Drives the simulated game host to check how ComputerHotkey reads the configured key, its
 * keyboard modifier and the pad buttons frame by frame, and how KeyNames labels keys. Host is
 * static and shared, so each hotkey test resets it at the start and the end, and an input only
 * counts once frames have run.
 */
using System.Windows.Forms;
using pdComp.Config;
using pdComp.UI.Input;
using Rage;
using Xunit;

namespace pdComp.Tests
{
    /// <summary>The computer's hotkey on keyboard and pad, and how key names are shown.</summary>
    public class RulesInputTests
    {
        /// <summary>
        /// Punctuation keys show their character, two spaces, then a spelled-out name in
        /// parentheses, and other keys show the enum name.
        /// </summary>
        [Theory]
        [InlineData(Keys.None, "None")]
        [InlineData(Keys.OemQuotes, "'  (apostrophe)")]
        [InlineData(Keys.OemPipe, "\\  (backslash)")]
        [InlineData(Keys.F7, "F7")]
        public void KeyNamesClarifyPunctuationAndOtherwiseUseTheKeysName(Keys key, string expected)
        {
            Assert.Equal(expected, KeyNames.Describe(key));
        }

        /// <summary>
        /// The pad controls these tests set by number, while the config names the same buttons by
        /// string.
        /// </summary>
        private const int DPadLeft = 189, LB = 205;

        /// <summary>The input is set, one frame samples it (two for "held"), then the hotkey is asked.</summary>
        [Theory]
        [InlineData("tap", Keys.OemQuotes, Keys.None, "None", true, true)]
        [InlineData("tap", Keys.OemQuotes, Keys.LControlKey, "None", false, false)]    // modifier not held
        [InlineData("tap+modifier", Keys.OemQuotes, Keys.LControlKey, "None", true, true)]
        [InlineData("tap", Keys.None, Keys.None, "None", false, false)]                 // unbound key
        [InlineData("held", Keys.OemQuotes, Keys.None, "None", false, true)]            // a press lasts one frame
        [InlineData("pad", Keys.OemQuotes, Keys.None, "DPadLeft", true, true)]
        [InlineData("pad, keyboard in use", Keys.OemQuotes, Keys.None, "DPadLeft", false, false)]
        [InlineData("pad", Keys.OemQuotes, Keys.None, "LB", false, false)]              // pad modifier not held
        [InlineData("pad+modifier", Keys.OemQuotes, Keys.None, "LB", true, true)]
        public void TheHotkeyNeedsItsModifierAndReadsThePadOnlyWhileThePadIsInUse(
            string input, Keys openKey, Keys modifier, string padModifier, bool pressed, bool down)
        {
            Host.Reset();
            var config = new PluginConfig { OpenKey = openKey, ModifierKey = modifier, ControllerOpenButton = "DPadLeft", ControllerOpenModifier = padModifier };
            // Pad rows press the configured open button and, for the modifier row, LB. The
            // "keyboard in use" row sets the keyboard flag, which must stop the pad from being
            // read at all.
            if (input.StartsWith("pad"))
            {
                Host.UsingKeyboardAndMouse = input.EndsWith("in use");
                Host.SetControl(DPadLeft, true);
                if (input.EndsWith("modifier")) Host.SetControl(LB, true);
            }
            else
            {
                Host.PressKey(openKey);
                // LControlKey is the only modifier any row configures. The plain tap row with that
                // modifier fails both checks because Ctrl is not held.
                if (input.EndsWith("modifier")) Host.SetKey(Keys.LControlKey, true);
                // For "held", the extra frame lets the one-frame press expire while the key stays
                // down, so Pressed reads false and Down reads true.
                if (input == "held") { Host.SetKey(openKey, true); Host.RunFrames(1); }
            }

            Host.RunFrames(1);

            Assert.Equal(pressed, ComputerHotkey.Pressed(config));
            Assert.Equal(down, ComputerHotkey.Down(config));
            Host.Reset();
        }

        [Fact]
        public void WhileATextPromptIsOpenTheHotkeyIsNotPressedButStillReadsDown()
        {
            Host.Reset();
            var config = new PluginConfig();
            // Show is started on its own fiber, and two frames are run before the prompt reports
            // itself active.
            GameFiber.StartNew(() => TextInputPrompt.Show("Name"));
            Host.RunFrames(2);
            Assert.True(TextInputPrompt.IsActive);

            Host.PressKey(config.OpenKey);
            Host.RunFrames(1);

            // While the prompt is active Pressed is suppressed, but Down still sees the held key.
            Assert.False(ComputerHotkey.Pressed(config));
            Assert.True(ComputerHotkey.Down(config));
            // The queued cancel closes the prompt, so it is not left active for later tests.
            Host.QueueKeyboardCancel();
            Host.RunFrames(2);
            Assert.False(TextInputPrompt.IsActive);
            Host.Reset();
        }
    }
}
