/*
 * Distinguishes citation from arrest charge entry help; Citation is the default.
 */
namespace pdComp.UI.Overlay
{
    internal enum ChargeEntryHelpKind
    {
        Citation,
        Arrest,
    }
}
