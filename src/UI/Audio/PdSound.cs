/*
 * Names the overlay's sound cues, from window, button and text input feedback to lookup, report,
 * notification, alert and hit sounds; values run from 0 in declared order.
 */
namespace pdComp.UI.Audio
{
    internal enum PdSound
    {
        Startup,
        WindowOpen,
        WindowClose,
        WindowMinimize,
        WindowRestore,
        WindowSnap,
        ButtonClick,
        ButtonBack,
        TextInputOpen,
        TextInputSubmit,
        TextInputCancel,
        LookupHit,
        ReportFiled,
        CitationPrinted,
        Notification,
        Error,
        Denied,
        Alert,
        /// <summary>BOLO hit.</summary>
        BoloHit,
        /// <summary>Warrant hit.</summary>
        WarrantHit,
    }
}
