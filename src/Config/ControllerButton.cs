using System;

namespace pdComp.Config
{
    /// <summary>
    /// Maps human-readable gamepad button names ("A", "X", "DPadDown", "Y",
    /// ...) to Rage's underlying <c>ControllerButtons</c> enum values.
    /// Numeric strings are accepted directly so users are never locked out
    /// if a new Rage build adds a button the table doesn't know about.
    /// </summary>
    internal static class ControllerButton
    {
        public const int None = -1;

        public static int Resolve(string name)
        {
            // Null, empty or whitespace-only names resolve to None rather than throwing, so a
            // blank setting simply leaves the button unbound.
            if (string.IsNullOrWhiteSpace(name)) return None;
            var trimmed = name.Trim();
            // Digits win over the name table, so "201" and "A" both yield 201; a value like "-3"
            // parses but is rejected below.
            if (int.TryParse(trimmed, out var asInt))
            {
                // Numeric strings are treated as literal ControllerButtons
                // enum values. We deliberately do not range-check beyond
                // rejecting negatives.
                if (asInt < 0) return None;
                return asInt;
            }

            // Upper-casing makes the lookup case-insensitive, so "dpaddown" and "DPadDown" both
            // resolve to 187.
            switch (trimmed.ToUpperInvariant())
            {
                case "A": return 201;
                case "B": return 202;
                case "X": return 203;
                case "Y": return 204;
                case "DPADUP": return 188;
                case "DPADDOWN": return 187;
                case "DPADLEFT": return 189;
                case "DPADRIGHT": return 190;
                case "LB": return 205;
                case "RB": return 206;
                case "LT": return 207;
                case "RT": return 208;
                case "LSB": return 209;
                case "RSB": return 210;
                // Several platform spellings share one code: Select, Back and View all give 217,
                // just as Menu, Start and Pause all give 199.
                case "SELECT":
                case "BACK":
                case "VIEW":
                    return 217;
                case "MENU":
                case "START":
                case "PAUSE":
                    return 199;
                default: return None;
            }
        }
    }
}
