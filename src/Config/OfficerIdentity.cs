using LSPD_First_Response.Engine.Scripting.Entities;
using LSPD_First_Response.Mod.API;
using pdComp;

namespace pdComp.Config
{
    /// <summary>
    /// Resolves the active officer's display name and callsign.
    /// The name is user-editable and persisted to the plugin config so it
    /// survives restarts; the callsign falls back to a fixed default when
    /// none is configured.
    /// </summary>
    internal static class OfficerIdentity
    {
        /// <summary>
        /// Returns the current officer name. Prefers the explicit operator
        /// override in config; falls back to deriving from the player ped's
        /// in-game persona when the override is blank.
        /// </summary>
        public static string Current(PluginConfig config)
        {
            var configured = Clean(config?.OfficerName);
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }
            return DeriveFromPlayer();
        }

        /// <summary>
        /// Persist a new officer name to config. Pass an empty string to
        /// clear the override and revert to in-game-identity derivation.
        /// </summary>
        public static void Persist(PluginConfig config, string officerName)
        {
            if (config == null) return;
            // Cleaning turns null into "", so passing null clears the override the same way an
            // empty string does.
            config.OfficerName = Clean(officerName);
            // The save outcome is discarded, so a failed write goes unreported while the in-memory
            // name keeps the new value.
            config.Save(out _);
        }

        public static string Callsign(PluginConfig config)
        {
            var callsign = Clean(config?.OfficerCallsign);
            // Whitespace-only or missing callsigns fall back to the default, and a null config
            // also yields it.
            return string.IsNullOrWhiteSpace(callsign) ? "1-LINCOLN-18" : callsign;
        }

        private static string DeriveFromPlayer()
        {
            try
            {
                // Any exception from the persona lookup is swallowed, so the caller always gets a
                // name.
                Persona persona = Functions.GetPersonaForPed(Rage.Game.LocalPlayer.Character);
                if ((object)persona != null)
                {
                    // A persona with blank forename and surname yields "" here after trimming, not
                    // the "Officer" fallback.
                    return Clean(persona.Forename + " " + persona.Surname);
                }
            }
            catch
            {
                // Stay usable with the fallback if persona access throws.
            }
            return "Officer";
        }

        private static string Clean(string value)
        {
            return (value ?? string.Empty).Trim();
        }
    }
}
