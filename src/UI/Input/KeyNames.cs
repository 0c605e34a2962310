/*
 * Turns a Keys value into display text, spelling out punctuation keys whose bare symbol is easy to
 * misread.
 */
using System.Windows.Forms;

namespace pdComp.UI.Input
{
    internal static class KeyNames
    {
        /// <summary>Clean key name, with a clarification appended where the keyboard symbol is ambiguous (punctuation keys).</summary>
        public static string Describe(Keys key)
        {
            switch (key)
            {
                case Keys.None: return "None";
                // Each of these labels is the symbol, two spaces, then the key's name in
                // parentheses.
                case Keys.OemQuotes: return "'  (apostrophe)";
                case Keys.OemSemicolon: return ";  (semicolon)";
                case Keys.OemQuestion: return "/  (slash)";
                case Keys.Oemtilde: return "`  (backtick)";
                case Keys.OemOpenBrackets: return "[  (bracket)";
                case Keys.OemPipe: return "\\  (backslash)";
                case Keys.OemCloseBrackets: return "]  (bracket)";
                case Keys.Oemcomma: return ",  (comma)";
                case Keys.OemPeriod: return ".  (period)";
                case Keys.OemMinus: return "-  (minus)";
                case Keys.Oemplus: return "+  (plus)";
                // Every other key uses the enum name, so modifier combinations print as
                // comma-separated flag names such as "A, Control".
                default: return key.ToString();
            }
        }
    }
}
