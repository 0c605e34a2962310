/*
 * Acts as the plugin entry point and the place where the plugin's services are built, wired
 * together and torn down. Initialize only subscribes to the duty-state event. Going on duty loads
 * config, localization and catalogs, then creates the record provider, trackers, integration
 * bridges, court system, both overlays and finally the input controller, passing shared tracker
 * instances into each consumer. The static properties hold those instances so other code can reach
 * them through Main. Going off duty stops and clears them, and Finally runs the same stop sequence
 * when the plugin unloads.
 */
using LSPD_First_Response.Mod.API;
using Rage;
using System;
using System.Collections.Generic;
using pdComp.Config;
using pdComp.UI;
using pdComp.UI.Overlay;
using pdComp.UI.Overlay.Pages;

namespace pdComp
{
    public class Main : Plugin
    {
        /// <summary>
        /// Shared by both overlays so they show the same logo.
        /// </summary>
        private const string LogoPath = "Plugins/LSPDFR/pdComp/assets/pdcomp-logo.png";
        /// <summary>
        /// Replaced with a fresh PluginConfig.Load() result each time the player goes on duty.
        /// </summary>
        internal static PluginConfig Config { get; private set; }
        /// <summary>
        /// Set only when provider creation succeeds; if it throws, on-duty setup stops and none of
        /// the services after it are built.
        /// </summary>
        internal static Data.IRecordProvider Records { get; private set; }
        internal static Tracking.KnownPedRegistry Peds { get; private set; }
        internal static Tracking.KnownVehicleRegistry Vehicles { get; private set; }
        internal static Tracking.ActiveSubject Active { get; private set; }
        internal static Storage.RecordStore Store { get; private set; }
        internal static Tracking.EvidenceRegistry Evidence { get; private set; }
        internal static Tracking.CallDataResetter CallData { get; private set; }
        internal static Tracking.VehicleTagBridge VehicleTags { get; private set; }
        internal static Tracking.VehicleBoloRegistry VehicleBolos { get; private set; }
        internal static Tracking.IVehicleBoloSync VehicleBoloSync { get; private set; }
        internal static Tracking.VehicleBoloScanner VehicleBoloScanner { get; private set; }
        internal static Tracking.TrafficEnforcementController TrafficEnforcement { get; private set; }
        internal static Integration.LspdfrCalloutBridge Callouts { get; private set; }
        internal static Integration.CalloutInterfaceBridge CalloutInterface { get; private set; }
        internal static Tracking.CallContext CurrentCall { get; private set; }
        internal static Integration.PrIdentificationBridge PrBridge { get; private set; }
        internal static Integration.PrVehicleCheckBridge PrVehicleChecks { get; private set; }
        internal static Integration.StpCompatibilityBridge StpBridge { get; private set; }
        internal static Tracking.PedMugshotRegistry Mugshots { get; private set; }
        internal static UI.Overlay.MugshotSlots MugshotSlotsState { get; private set; }
        internal static Integration.MugshotRenderer MugshotRenderer { get; private set; }
        internal static Court.CourtSystem Court { get; private set; }
        internal static UI.Overlay.ComputerOverlay Overlay { get; private set; }
        internal static TabletOverlay Tablet { get; private set; }
        internal static ComputerController Controller { get; private set; }
        internal static Tracking.ReportReviewController ReportReviews { get; private set; }

        /// <summary>
        /// Builds nothing itself; all setup waits for the duty-state event, so services exist only
        /// while the player is on duty.
        /// </summary>
        public override void Initialize()
        {
            Game.LogTrivial("[pdComp] Initialize");
            Functions.OnOnDutyStateChanged += OnDutyStateChanged;
        }

        /// <summary>
        /// Uses null-conditional calls because services may never have been built, for example when
        /// setup stopped at the provider or the player never went on duty. The controller is
        /// stopped first so its hotkey loop cannot reopen an overlay during teardown, and the input
        /// lock is force-released after the overlays close.
        /// </summary>
        public override void Finally()
        {
            Game.LogTrivial("[pdComp] Finally");
            Controller?.Stop();
            Overlay?.Shutdown();
            Tablet?.Shutdown();
            UI.Input.InputLock.ForceRelease();
            ReportReviews?.Stop();
            VehicleTags?.Stop();
            VehicleBoloScanner?.Stop();
            TrafficEnforcement?.Stop();
            Callouts?.Stop();
            CalloutInterface?.Stop();
            PrBridge?.Stop();
            PrVehicleChecks?.Stop();
            StpBridge?.Stop();
            // Called statically with no null check, so it runs even when no STP provider was
            // chosen.
            Integration.StpCitationBridge.Stop();
            MugshotRenderer?.Stop();
            Mugshots?.Stop();
            Mugshots?.Clear();
            Court?.Stop();
            Peds?.Dispose();
        }

        private static void OnDutyStateChanged(bool onDuty)
        {
            if (!onDuty)
            {
                // Player is no longer on duty - tear down everything
                Controller?.Stop();
                Overlay?.Shutdown();
                Tablet?.Shutdown();
                UI.Input.InputLock.ForceRelease();
                ReportReviews?.Stop();
                VehicleTags?.Stop();
                VehicleBoloScanner?.Stop();
                TrafficEnforcement?.Stop();
                Callouts?.Stop();
                CalloutInterface?.Stop();
                PrBridge?.Stop();
                PrVehicleChecks?.Stop();
                StpBridge?.Stop();
                Integration.StpCitationBridge.Stop();
                MugshotRenderer?.Stop();
                Mugshots?.Stop();
                Mugshots?.Clear();
                Court?.Stop();
                Peds?.Dispose();
                // Dropping the references lets the next on-duty call build fresh instances;
                // Config, Records, Peds, Vehicles, Active and Store keep their last values until
                // that setup replaces them.
                Controller = null;
                Overlay = null;
                Tablet = null;
                ReportReviews = null;
                VehicleTags = null;
                VehicleBolos = null;
                VehicleBoloSync = null;
                VehicleBoloScanner = null;
                TrafficEnforcement = null;
                Callouts = null;
                CalloutInterface = null;
                CurrentCall = null;
                PrBridge = null;
                PrVehicleChecks = null;
                StpBridge = null;
                MugshotRenderer = null;
                Mugshots = null;
                MugshotSlotsState = null;
                Evidence = null;
                CallData = null;
                Court = null;
                return;
            }

            // Player just went on duty - set everything up
            Config = PluginConfig.Load();
            Localization.LocalizationService.Load();
            UI.Audio.SoundService.Configure(Config);
            Integration.DependencyDiagnostics.LogStartup(Config);

            // Load catalogs
            var citations = Storage.CatalogLoader.LoadCitations();
            var charges = Storage.CatalogLoader.LoadCharges();
            // The charge catalog goes to the warrant reason resolver, together with the configured
            // source, before any provider exists; the same citation and charge lists are later
            // handed to the lookup, citation and arrest pages.
            Data.WarrantReasonResolver.ConfigureCatalog(charges, Config.WarrantReasonSource);

            // Create record provider
            try
            {
                // Provider creation is the one step whose failure ends setup: the catch logs,
                // notifies and returns before any tracker, bridge, overlay or controller is built,
                // so the hotkey does nothing until the next switch to on duty.
                Records = Data.RecordProviderFactory.Create(Config);
                Integration.DependencyDiagnostics.LogSelectedProvider(Records);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] Required integration unavailable: " + ex.Message);
                Game.DisplayNotification(
                    "char_lossantos", "char_lossantos",
                    "pdComp", "~r~Integration Required",
                    "Install Policing Redefined/Common Data Framework or Stop The Ped, then reload pdComp.");
                return;
            }

            // Create trackers
            Peds = new Tracking.KnownPedRegistry();
            Vehicles = new Tracking.KnownVehicleRegistry();
            VehicleBolos = new Tracking.VehicleBoloRegistry();
            // May be null when the provider is not CdfRecordProvider or sync construction failed;
            // traffic enforcement and the vehicle lookup page receive it as is.
            VehicleBoloSync = CreateVehicleBoloSync(Records);
            // CallContext must exist before both callout bridges, which take it in their
            // constructors; the same instance is later shared with traffic enforcement, the
            // identification bridges and the report pages.
            CurrentCall = new Tracking.CallContext();
            Callouts = new Integration.LspdfrCalloutBridge(CurrentCall);
            Active = new Tracking.ActiveSubject();
            Store = new Storage.RecordStore();
            Evidence = new Tracking.EvidenceRegistry();
            Mugshots = new Tracking.PedMugshotRegistry();
            CalloutInterface = new Integration.CalloutInterfaceBridge(
                Peds,
                Mugshots,
                Vehicles,
                VehicleBolos,
                CurrentCall);
            CallData = new Tracking.CallDataResetter(Peds, Vehicles, Active, Mugshots, Evidence, CurrentCall);
            ReportReviews = new Tracking.ReportReviewController(Config, Store);

            // Create mugshot slot state
            MugshotSlotsState = new UI.Overlay.MugshotSlots();

            // Start trackers
            Mugshots.Start();
            VehicleTags = new Tracking.VehicleTagBridge(Vehicles);
            VehicleTags.Start();
            CalloutInterface.Start();
            // Callout history comes from one source only: when the Callout Interface bridge
            // reports it provides history, the context is told so and the LSPDFR callout bridge is
            // constructed but not started; otherwise that bridge is started.
            var calloutInterfaceCallouts = CalloutInterface.ProvidesCalloutHistory;
            CurrentCall.UseCalloutInterfaceCallouts(calloutInterfaceCallouts);
            if (calloutInterfaceCallouts)
            {
                Game.LogTrivial("[pdComp] Callout Interface detected - LSPDFR callout history bridge suppressed.");
            }
            else
            {
                Callouts.Start();
            }
            TrafficEnforcement = new Tracking.TrafficEnforcementController(
                Config,
                Records,
                Vehicles,
                CurrentCall,
                VehicleBolos,
                VehicleBoloSync);
            TrafficEnforcement.Start();
            // An STP provider gets the compatibility bridge; any other provider gets the PR
            // identification and vehicle-check bridges. The bridges not chosen stay null, which
            // the null-conditional stops allow.
            if (Data.RecordProviderFactory.IsStpProvider(Records))
            {
                StpBridge = new Integration.StpCompatibilityBridge(Peds, Vehicles, Mugshots, Evidence, Records, CurrentCall, false);
                StpBridge.Start();
            }
            else
            {
                // Register with PR for person identification integration (REDEFINED only)
                PrBridge = new Integration.PrIdentificationBridge(Peds, Mugshots, Evidence, Records, CurrentCall);
                PrBridge.Start();
                PrVehicleChecks = new Integration.PrVehicleCheckBridge(Vehicles, Records, CurrentCall);
                PrVehicleChecks.Start();
            }

            // Initialize mugshot renderer for real mugshot support
            MugshotRenderer = new Integration.MugshotRenderer(Mugshots, MugshotSlotsState);

            // Load court personnel and create court system
            Storage.CatalogLoader.LoadCourtPersonnel();
            // Court personnel are loaded before the court system is created, and the court and
            // report reviews both work on the shared RecordStore.
            Court = new pdComp.Court.CourtSystem(Config, Store);
            Court.Start();
            ReportReviews.Start();

            // Create overlays
            Overlay = new ComputerOverlay(
                new List<IOverlayPage>
            {
                new HomePage(Store, Peds, Vehicles, Active, Evidence, CallData, Config),
                new PedLookupPage(Peds, Active, Mugshots, MugshotSlotsState, Store, Config, Records, citations, charges),
                new VehicleLookupPage(Records, Vehicles, Peds, VehicleBolos, VehicleBoloSync),
                new NewCitationPage(Peds, Vehicles, Store, Active, citations, CallData, Config),
                new NewArrestPage(Peds, Vehicles, Store, Active, charges, Evidence, CallData, Config),
                new CourtDocketPage(Store, Config),
                new ReportCenterPage(Store, CurrentCall, Active, Vehicles, Config),
                new CalloutInterfacePage(CurrentCall, Config),
                new TrafficControlPage(Config, TrafficEnforcement),
                new HistoryPage(Store),
                new SettingsPage(Config),
            },
                LogoPath,
                MugshotSlotsState,
                Config);
            // The desk computer above has eleven pages; the tablet gets its own instances of the
            // ped lookup, vehicle lookup and citation pages, wired to the same trackers, store and
            // mugshot slots, so both views share state.
            Tablet = new TabletOverlay(new List<IOverlayPage>
            {
                new PedLookupPage(Peds, Active, Mugshots, MugshotSlotsState, Store, Config, Records, citations, charges),
                new VehicleLookupPage(Records, Vehicles, Peds, VehicleBolos, VehicleBoloSync),
                new NewCitationPage(Peds, Vehicles, Store, Active, citations, CallData, Config),
            },
                LogoPath,
                MugshotSlotsState,
                Config);

            // Start mugshot renderer (now that overlays exist for rendering)
            MugshotRenderer.Start();

            // Start up the input controller
            Controller = new ComputerController(Config, Overlay, Tablet);
            // Started last, so the hotkey cannot open an overlay before every page and bridge
            // exists.
            Controller.Start();

            string version = GetVersion();
            // The raw enum name goes to the log and the mapped character to the notification; for
            // example Oem7 is shown as ' and logged as ' (Oem7).
            string openKeyRaw = Config.OpenKey.ToString();
            string openKeyDisplay = KeyDisplay(openKeyRaw);
            // Adds the controller button to the notification unless it is configured as None in
            // any casing; a button named RB yields " or ~y~RB~s~", where ~y~ and ~s~ are in-game
            // text colour codes.
            string padSuffix = string.Equals(
                Config.ControllerOpenButton,
                "None",
                StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : " or ~y~" + Config.ControllerOpenButton + "~s~";
            Game.LogTrivial(
                "[pdComp] Ready. v" + version + ", hotkey=" + openKeyDisplay + " (" + openKeyRaw + "), pad=" + Config.ControllerOpenButton + ", provider=" + Records.GetType().Name);
            Game.DisplayNotification(
                "char_lossantos", "char_lossantos",
                "pdComp", "~b~Mobile Dispatch Terminal v" + version,
                "Loaded. Press ~y~" + openKeyDisplay + "~s~" + padSuffix + " in a stationary patrol vehicle, or while stationary on foot for the field tablet.");
        }

        private static string GetVersion()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var v = asm.GetName().Version;
                if (v == null) return "?";
                return v.Major + "." + v.Minor + "." + v.Build;
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Sync is created only for a provider whose runtime type name is exactly
        /// CdfRecordProvider; a null provider gives a null name and so no sync. A constructor
        /// failure is logged and returns null, leaving BOLO sync off rather than stopping setup.
        /// </summary>
        private static Tracking.IVehicleBoloSync CreateVehicleBoloSync(Data.IRecordProvider records)
        {
            if (!string.Equals(records?.GetType().Name, "CdfRecordProvider", StringComparison.Ordinal))
                return null;

            try
            {
                return new Integration.CdfVehicleBoloSync();
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[pdComp] CDF BOLO sync unavailable: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Turns the configured key's enum name into the character printed on that key. The
        /// numbered Oem names and their named aliases map to the same character, and any other
        /// name, such as F7, is returned unchanged.
        /// </summary>
        private static string KeyDisplay(string key)
        {
            switch (key)
            {
                case "OemQuotes":
                case "Oem7":
                    return "'";
                case "Oem1":
                case "OemSemicolon":
                    return ";";
                case "Oem2":
                case "OemQuestion":
                    return "/";
                case "Oem3":
                case "OemTilde":
                    return "`";
                case "Oem4":
                case "OemOpenBrackets":
                    return "[";
                case "Oem5":
                case "OemPipe":
                    return "\\";
                case "Oem6":
                case "OemCloseBrackets":
                    return "]";
                case "OemComma":
                    return ",";
                case "OemPeriod":
                    return ".";
                case "OemMinus":
                    return "-";
                case "OemPlus":
                    return "+";
                default:
                    return key;
            }
        }
    }
}
