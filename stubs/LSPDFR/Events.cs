// Stands in for the police mod's event hub (LSPD_First_Response.Mod.API.Events): the callout events
// a plug-in subscribes to. They are raised by LspdfrHost.
namespace LSPD_First_Response.Mod.API
{
    public delegate void CalloutEventHandler(LHandle handle);

    public static class Events
    {
        public static event CalloutEventHandler OnCalloutDisplayed;
        public static event CalloutEventHandler OnCalloutAccepted;
        public static event CalloutEventHandler OnCalloutNotAccepted;
        public static event CalloutEventHandler OnCalloutFinished;

        internal static void RaiseCalloutDisplayed(LHandle h) => OnCalloutDisplayed?.Invoke(h);
        internal static void RaiseCalloutAccepted(LHandle h) => OnCalloutAccepted?.Invoke(h);
        internal static void RaiseCalloutNotAccepted(LHandle h) => OnCalloutNotAccepted?.Invoke(h);
        internal static void RaiseCalloutFinished(LHandle h) => OnCalloutFinished?.Invoke(h);
    }
}
