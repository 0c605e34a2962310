/*
 * Picks the person-data provider at startup from the configured integration mode. An explicit Cdf
 * or Stp mode requires that integration and throws if it is missing. Auto mode tries CDF first,
 * then Stop The Ped, and throws if neither is found. CDF is detected by loading its DLL from
 * Plugins/LSPDFR, and the provider is created only after waiting up to 30 seconds for CDF to
 * report ready.
 */
using pdComp.Config;
using System.Reflection;
using pdComp.Integration;

namespace pdComp.Data
{
    /// <summary>
    /// Chooses the best person-data source at startup.
    /// </summary>
    internal static class RecordProviderFactory
    {
        public static IRecordProvider Create(PluginConfig config)
        {
            // A null config, and any mode other than Cdf or Stp, falls through to auto-detection.
            ExternalIntegrationMode mode = config?.IntegrationMode ?? ExternalIntegrationMode.Auto;
            if (mode == ExternalIntegrationMode.Cdf)
            {
                return CreateCdfRequired();
            }
            if (mode == ExternalIntegrationMode.Stp)
            {
                return CreateStpRequired();
            }

            // CDF wins when both integrations are present.
            if (IsCdfAvailable()) return CreateCdfRequired();
            if (StpApi.IsInstalledOrLoaded()) return CreateStpRequired();

            throw new System.InvalidOperationException("pdComp requires Policing Redefined/Common Data Framework or Stop The Ped. Install one of those integrations, or set [Integration] Mode to the one you use.");
        }

        public static bool IsStpProvider(IRecordProvider provider)
        {
            return provider is StpRecordProvider;
        }

        private static IRecordProvider CreateCdfRequired()
        {
            if (!IsCdfAvailable())
            {
                throw new System.InvalidOperationException("Integration mode is Cdf, but CommonDataFramework.dll was not found in Plugins/LSPDFR.");
            }
            // WaitForCdfReady catches its own errors and times out quietly, so a provider is still
            // returned if CDF never reports ready.
            WaitForCdfReady();
            return new CdfRecordProvider();
        }

        private static IRecordProvider CreateStpRequired()
        {
            if (!StpApi.IsInstalledOrLoaded())
            {
                throw new System.InvalidOperationException("Integration mode is Stp, but StopThePed.dll was not found in Plugins/LSPDFR.");
            }
            // Finding the DLL is not enough; the Stop The Ped API must also load.
            if (!StpApi.IsAvailable())
            {
                throw new System.InvalidOperationException("Stop The Ped was found, but its public API could not be loaded.");
            }
            return new StpRecordProvider(new LocalRecordCache());
        }

        private static bool IsCdfAvailable()
        {
            try
            {
                // The path is built from the current working directory, so detection depends on
                // where the process was started.
                string dllPath = System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Plugins", "LSPDFR"), "CommonDataFramework.dll");
                if (!System.IO.File.Exists(dllPath)) return false;
                // Any load failure is logged and reported as unavailable rather than thrown.
                Assembly.LoadFrom(dllPath);
                return true;
            }
            catch (System.Exception ex)
            {
                Rage.Game.LogTrivial("[pdComp] CDF probe failed: " + ex.Message);
                return false;
            }
        }

        private static void WaitForCdfReady()
        {
            try
            {
                Rage.Game.LogTrivial("[pdComp] CDF detected; waiting for CDF readiness.");
                // Yields the calling game fiber until CDF reports ready or 30000 ms pass.
                Rage.GameFiber.WaitUntil(CommonDataFramework.API.CDFFunctions.IsPluginReady, 30000);
                // The check is repeated here because WaitUntil itself does not report whether it
                // timed out.
                Rage.Game.LogTrivial(CommonDataFramework.API.CDFFunctions.IsPluginReady() ? "[pdComp] CDF ready." : "[pdComp] CDF did not report ready within 30s; continuing with available defaults.");
            }
            catch (System.Exception ex)
            {
                Rage.Game.LogTrivial("[pdComp] CDF readiness wait failed: " + ex.Message);
            }
        }
    }
}
