// Stands in for Callout Interface's CalloutInterface.API.Events: the callout stream (details and
// messages of the running callout) pdComp's CalloutInterfaceBridge subscribes to by name.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Host")]

namespace CalloutInterface.API
{
    public delegate void CalloutDetailsEventHandler(object sender, string priority, string agency);

    public delegate void MessageEventHandler(object sender, string message);

    /// <summary>The callout an event is about; handed as the events' sender.</summary>
    public sealed class Callout
    {
        internal Callout(string friendlyName)
        {
            FriendlyName = friendlyName;
        }

        public string FriendlyName { get; }
    }

    public static class Events
    {
        public static event CalloutDetailsEventHandler OnCalloutDetailsReceived;
        public static event MessageEventHandler OnMessageReceived;

        // ---------- host-facing: the running callout's stream ----------

        internal static void RaiseCalloutDetails(string calloutName, string priority, string agency)
            => OnCalloutDetailsReceived?.Invoke(new Callout(calloutName), priority, agency);

        internal static void RaiseMessage(string calloutName, string message)
            => OnMessageReceived?.Invoke(new Callout(calloutName), message);
    }
}
