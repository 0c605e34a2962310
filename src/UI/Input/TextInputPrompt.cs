/*
 * Runs the game's on-screen keyboard as a blocking prompt. Show opens it, yields the current
 * GameFiber each tick until the player submits or cancels, and returns the normalized text or
 * null. Static flags tell other code that a prompt is open, and CancelActive, called from another
 * fiber, ends the wait. After a submit the title is kept briefly so callers can fade a highlight
 * with ReturnHighlightAlpha.
 */
using Rage;
using Rage.Native;
using System;

namespace pdComp.UI.Input
{
    internal static class TextInputPrompt
    {
        private const int ReturnHighlightMs = 760;
        private static DateTime _returnHighlightStartedUtc = DateTime.MinValue;
        private static string _returnTitle = null;
        private static bool _cancelRequested;

        public static bool IsActive { get; private set; }
        public static bool IsNativeInputActive { get; private set; }
        public static string Title { get; private set; }

        /// <summary>
        /// Fades linearly from 1 to 0 over ReturnHighlightMs after a submit. At 190 ms elapsed, t
        /// is 0.25 and the alpha is 0.75. Before any submit it stays 0.
        /// </summary>
        public static float ReturnHighlightAlpha
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_returnTitle))
                    return 0f;
                double elapsed = (DateTime.UtcNow - _returnHighlightStartedUtc).TotalMilliseconds;
                if (elapsed >= ReturnHighlightMs)
                    return 0f;
                float t = (float)(elapsed / ReturnHighlightMs);
                return 1f - t;
            }
        }

        public static string ReturnHighlightTitle => ReturnHighlightAlpha > 0f ? _returnTitle : null;

        public static string Show(string title, string defaultText = "", int maxLength = 64, bool multiline = false)
        {
            IsActive = true;
            IsNativeInputActive = true;
            Title = title ?? "Input";
            // Cleared at the start so a cancel left over from earlier cannot end this prompt
            // early.
            _cancelRequested = false;

            try
            {
                // The window title carries a pdComp prefix, and Math.Max turns a zero or negative
                // maxLength into 1.
                NativeFunction.Natives.DisplayOnscreenKeyboard(
                    0,
                    "pdComp - " + Title,
                    string.Empty,
                    defaultText ?? string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    Math.Max(1, maxLength));

                // Must run on a GameFiber because of the Yield. Status 0 keeps waiting, 1 returns
                // the text, 2 and 3 return null, and any other value keeps looping.
                while (!_cancelRequested)
                {
                    GameFiber.Yield();
                    int status = NativeFunction.Natives.UpdateOnscreenKeyboard<int>();
                    switch (status)
                    {
                        case 0:
                            continue;
                        case 1:
                        {
                            string result = NativeFunction.Natives.GetOnscreenKeyboardResult<string>();
                            // Only a submit starts the return highlight; a cancel leaves it
                            // unchanged.
                            MarkReturnHighlight(Title);
                            return NormalizeResult(result, multiline);
                        }
                        case 2:
                        case 3:
                            return null;
                    }
                }

                // Reached only after CancelActive has set the flag.
                return null;
            }
            finally
            {
                // Runs on every exit, including exceptions, so the flags never stay set after Show
                // returns.
                IsNativeInputActive = false;
                IsActive = false;
                _cancelRequested = false;
            }
        }

        public static void CancelActive()
        {
            if (!IsActive)
                return;

            _cancelRequested = true;
        }

        private static void MarkReturnHighlight(string title)
        {
            _returnTitle = title;
            _returnHighlightStartedUtc = DateTime.UtcNow;
        }

        private static string NormalizeResult(string result, bool multiline)
        {
            if (result == null)
                return null;

            // CRLF is replaced first so it becomes one newline rather than two, and any lone CR
            // then becomes LF.
            if (multiline)
                return result.Replace("\r\n", "\n").Replace('\r', '\n');

            // Each CR and LF becomes a space, so a CRLF between "a" and "b" yields "a  b" with two
            // spaces.
            return result.Replace("\r", " ").Replace("\n", " ");
        }
    }
}
