/*
 * Writes a startup report to the game log showing which companion plugins are on disk, which are
 * loaded, and whether they expose the API types this plugin calls. Presence is checked by file
 * path under the plugins folder and by name among assemblies already in the AppDomain. Depending
 * on the configured integration mode, CommonDataFramework and Stop The Ped are loaded from disk
 * when found but not yet loaded, so running the report can change the process, not only the log.
 * LogSelectedProvider adds the chosen record provider's name to the same report.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using pdComp.Config;
using pdComp.Data;
using Rage;

namespace pdComp.Integration
{
    internal static class DependencyDiagnostics
    {
        public static void LogStartup(PluginConfig config)
        {
            // A null config is treated as Auto. CDF is probed with loading unless the mode is Stp.
            // STP is loaded in Stp mode, or in Auto mode only when the CDF API was not found,
            // which is why CDF must be probed first. For example, Auto with the CDF API present
            // probes STP without loading, so unless STP is already loaded its summary reads "API
            // not checked".
            var mode = config?.IntegrationMode ?? ExternalIntegrationMode.Auto;
            var cdf = ProbeCdf(loadIfFound: mode != ExternalIntegrationMode.Stp);
            var stp = ProbeStp(loadIfFound: mode == ExternalIntegrationMode.Stp || (mode == ExternalIntegrationMode.Auto && !cdf.ApiAvailable));

            Game.LogTrivial("[pdComp] Dependency check:");
            Game.LogTrivial("[pdComp]   LSPDFR: " + LoadedStatus("LSPD First Response", "LSPD_First_Response"));
            Game.LogTrivial("[pdComp]   CDF: " + cdf.Summary);
            Game.LogTrivial("[pdComp]   Policing Redefined: " + LoadedStatus("PolicingRedefined"));
            Game.LogTrivial("[pdComp]   Stop The Ped: " + stp.Summary);
            Game.LogTrivial("[pdComp]   Callout Interface: " + CalloutInterfaceStatus());
            Game.LogTrivial(string.Format("[pdComp]   Configured integration: {0}", mode));
        }

        public static void LogSelectedProvider(IRecordProvider provider)
        {
            Game.LogTrivial("[pdComp]   Selected integration: " + ProviderName(provider));
        }

        /// <summary>
        /// Result of one probe: the log text, whether the file exists or the assembly is loaded,
        /// and whether the expected API surface was found.
        /// </summary>
        private struct DependencyProbe
        {
            public readonly string Summary;
            public readonly bool PresentOrLoaded;
            public readonly bool ApiAvailable;

            public DependencyProbe(string summary, bool presentOrLoaded, bool apiAvailable)
            {
                Summary = summary;
                PresentOrLoaded = presentOrLoaded;
                ApiAvailable = apiAvailable;
            }
        }

        /// <summary>
        /// Loads the DLL only when asked, when the file exists and when no assembly of that name is
        /// loaded; a load failure returns early with apiAvailable false. The API counts as
        /// available when CDFFunctions and a public static IsPluginReady both exist. In that case
        /// IsPluginReady is also invoked, even when loading was not requested but the assembly was
        /// already present.
        /// </summary>
        private static DependencyProbe ProbeCdf(bool loadIfFound)
        {
            var path = Path.Combine(PluginsDir, "CommonDataFramework.dll");
            var fileExists = File.Exists(path);
            var loaded = FindLoadedAssembly("CommonDataFramework");
            var apiState = loadIfFound ? "API unavailable" : "API not checked";
            var readyState = loadIfFound ? "readiness not checked" : "readiness not checked";

            if (loadIfFound && fileExists && loaded == null)
            {
                try
                {
                    loaded = Assembly.LoadFrom(path);
                }
                catch (Exception ex)
                {
                    return new DependencyProbe(FoundText(fileExists) + " / load failed: " + Short(ex.Message), fileExists, false);
                }
            }

            var apiAvailable = false;
            if (loaded != null)
            {
                var apiType = loaded.GetType("CommonDataFramework.API.CDFFunctions", false);
                var isReady = apiType?.GetMethod("IsPluginReady", BindingFlags.Public | BindingFlags.Static);
                apiAvailable = apiType != null && isReady != null;
                apiState = apiAvailable ? "API available" : "API unavailable";
                readyState = TryReadReady(isReady);
            }
            else if (fileExists && !loadIfFound)
            {
                readyState = "not loaded";
            }

            return new DependencyProbe(
                FoundText(fileExists) + " / " + LoadedText(loaded != null) + " / " + apiState + " / " + readyState,
                fileExists || loaded != null,
                apiAvailable);
        }

        /// <summary>
        /// Uses the same load rule as ProbeCdf, but the API check only requires both the Functions
        /// and Events types, and nothing is invoked.
        /// </summary>
        private static DependencyProbe ProbeStp(bool loadIfFound)
        {
            var path = Path.Combine(PluginsDir, "StopThePed.dll");
            var fileExists = File.Exists(path);
            var loaded = FindLoadedAssembly("StopThePed");
            var apiState = loadIfFound ? "API unavailable" : "API not checked";

            if (loadIfFound && fileExists && loaded == null)
            {
                try
                {
                    loaded = Assembly.LoadFrom(path);
                }
                catch (Exception ex)
                {
                    return new DependencyProbe(FoundText(fileExists) + " / load failed: " + Short(ex.Message), fileExists, false);
                }
            }

            var apiAvailable = false;
            if (loaded != null)
            {
                apiAvailable = loaded.GetType("StopThePed.API.Functions", false) != null
                    && loaded.GetType("StopThePed.API.Events", false) != null;
                apiState = apiAvailable ? "API available" : "API unavailable";
            }

            return new DependencyProbe(
                FoundText(fileExists) + " / " + LoadedText(loaded != null) + " / " + apiState,
                fileExists || loaded != null,
                apiAvailable);
        }

        /// <summary>
        /// The API DLL is searched in three locations and the plugin DLL in two; being loaded
        /// outranks being found on disk in the text.
        /// </summary>
        private static string CalloutInterfaceStatus()
        {
            var apiLoaded = FindLoadedAssembly("CalloutInterfaceAPI");
            var pluginLoaded = FindLoadedAssembly("CalloutInterface");
            var apiFiles = AnyFileExists(
                Path.Combine(GtaRoot, "CalloutInterfaceAPI.dll"),
                Path.Combine(PluginsDir, "CalloutInterfaceAPI.dll"),
                Path.Combine(PluginsDir, "pdComp", "CalloutInterfaceAPI.dll"));
            var pluginFiles = AnyFileExists(
                Path.Combine(GtaRoot, "CalloutInterface.dll"),
                Path.Combine(PluginsDir, "CalloutInterface.dll"));

            return "API " + FoundLoadedText(apiFiles, apiLoaded != null) + ", plugin " + FoundLoadedText(pluginFiles, pluginLoaded != null);
        }

        private static string LoadedStatus(params string[] names)
        {
            var loaded = FindLoadedAssembly(names);
            return loaded == null ? "not loaded" : "loaded " + loaded.GetName().Version;
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name equals any of the given names,
        /// ignoring case, or null.
        /// </summary>
        private static Assembly FindLoadedAssembly(params string[] names)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => names.Any(n => string.Equals(a.GetName().Name, n, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The method is static, so it is invoked with no target. A non-bool result reads as
        /// unknown, and a thrown exception reports the inner message, since reflection wraps the
        /// method's own exception.
        /// </summary>
        private static string TryReadReady(MethodInfo isReady)
        {
            if (isReady == null)
                return "readiness unavailable";

            try
            {
                var result = isReady.Invoke(null, null);
                if (!(result is bool))
                    return "readiness unknown";
                return (bool)result ? "ready" : "not ready";
            }
            catch (Exception ex)
            {
                return "readiness check failed: " + Short(ex.InnerException?.Message ?? ex.Message);
            }
        }

        private static string ProviderName(IRecordProvider provider)
        {
            if (provider == null) return "none";
            if (provider is CdfRecordProvider) return "CDF / Policing Redefined";
            if (provider is StpRecordProvider) return "Stop The Ped";
            return provider.GetType().Name;
        }

        private static bool AnyFileExists(params string[] paths)
        {
            return paths.Any(File.Exists);
        }

        private static string FoundText(bool found)
        {
            return found ? "found" : "not found";
        }

        private static string LoadedText(bool loaded)
        {
            return loaded ? "loaded" : "not loaded";
        }

        private static string FoundLoadedText(bool found, bool loaded)
        {
            return loaded ? "loaded" : found ? "found" : "not found";
        }

        /// <summary>
        /// Flattens newlines and caps the text at 120 characters: a 200-character message becomes
        /// its first 117 characters plus "...".
        /// </summary>
        private static string Short(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "unknown error";
            value = value.Trim().Replace(Environment.NewLine, " ");
            return value.Length <= 120 ? value : value.Substring(0, 117) + "...";
        }

        /// <summary>
        /// Both directories are resolved from the process's current directory each time they are
        /// read, so they follow any change to it.
        /// </summary>
        private static string GtaRoot => Directory.GetCurrentDirectory();
        private static string PluginsDir => Path.Combine(GtaRoot, "Plugins", "LSPDFR");
    }
}
