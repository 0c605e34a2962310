// Stands in for the police mod's opaque handle (LSPD_First_Response.Mod.API.LHandle) for a callout
// or a pull-over: the mod hands one out and later takes it back to answer questions about it.
using Rage;

namespace LSPD_First_Response.Mod.API
{
    public class LHandle
    {
        internal LHandle() { }

        /// <summary>Set for a callout handle; null for a pull-over handle.</summary>
        internal string CalloutName { get; set; }

        internal string CalloutFriendlyName { get; set; }

        /// <summary>Set for a pull-over handle; null for a callout handle.</summary>
        internal Ped PulloverSuspect { get; set; }

        internal bool IsPullover => CalloutName == null;
    }
}
