/*
 * Holds every plugin setting as a mutable property with a built-in default, and moves the settings
 * to and from one INI file under Plugins/LSPDFR/pdComp. Load starts from a fresh instance and
 * passes each property's current value as the default for its read, so an absent key keeps the
 * built-in value. Many keys are also checked under an older section or key name: the legacy value
 * is read first and becomes the default for the current name. Load clamps most numbers into a
 * range. Save rewrites the whole file in the current layout only, and the private helpers keep the
 * written text in a form Load reads back.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Rage;

namespace pdComp.Config
{
    /// <summary>
    /// The setters do no validation. Ranges are applied only while Load reads the file, so values
    /// assigned in code go to disk unchanged when Save runs.
    /// </summary>
    public class PluginConfig
    {
        /// <summary>
        /// With the default at 0.9 inside the 0.7–1.25 bounds below, a file without the key loads
        /// 0.9 unchanged.
        /// </summary>
        public const double DefaultCatalogFontScale = 0.9;
        /// <summary>
        /// Used only as Clamp bounds in Load. A file value of 1.5 loads as 1.25, and 0.5 loads as
        /// 0.7.
        /// </summary>
        public const double MinCatalogFontScale = 0.7;
        public const double MaxCatalogFontScale = 1.25;

        public Keys OpenKey { get; set; } = Keys.OemQuotes;
        /// <summary>
        /// Has no initializer, so it starts as Keys.None, the zero value of Keys.
        /// </summary>
        public Keys ModifierKey { get; set; }
        /// <summary>
        /// Stored as free text rather than an enum, so Load copies whatever string the file holds.
        /// Save writes "None" in place of null.
        /// </summary>
        public string ControllerOpenButton { get; set; } = "DPadLeft";
        public string ControllerOpenModifier { get; set; } = "None";
        public bool RequireStationaryVehicle { get; set; } = true;
        public bool RequirePoliceVehicle { get; set; } = true;
        public bool PauseGameWhileComputerOpen { get; set; } = true;
        public bool HideHudAndRadarWhileComputerOpen { get; set; } = true;
        public bool AutoPopulateIdFields { get; set; } = true;
        public bool AutoPopulateLicensePlates { get; set; } = true;
        public bool ReportReviewsEnabled { get; set; } = true;
        /// <summary>
        /// A percent on a 0–100 scale, unlike BoloRecoveryChance, which is kept as a 0–1 fraction.
        /// </summary>
        public double ReportReviewFeedbackChance { get; set; } = 65.0;
        /// <summary>
        /// In minutes. Load keeps the minimum within 0.1–1440 and the maximum between that loaded
        /// minimum and 1440.
        /// </summary>
        public double ReportReviewMinDelayMinutes { get; set; } = 0.75;
        public double ReportReviewMaxDelayMinutes { get; set; } = 2.0;
        /// <summary>
        /// Has no initializer, so it starts at the enum's zero value. RadarMetric and RadarMode
        /// below start the same way.
        /// </summary>
        public ExternalIntegrationMode IntegrationMode { get; set; }
        public WarrantReasonSource WarrantReasonSource { get; set; } = WarrantReasonSource.CatalogFallback;
        public bool LspdfrPoliceComputerLookupCompatibility { get; set; } = true;
        /// <summary>
        /// Empty by default. Save writes an empty value when the property is null.
        /// </summary>
        public string OfficerName { get; set; } = string.Empty;
        public string OfficerCallsign { get; set; } = "1-LINCOLN-18";
        public string DesktopWallpaper { get; set; } = "desktop-background.png";
        public string DesktopBezel { get; set; } = "bezel.png";
        public string DesktopIconFolder { get; set; } = "icons";
        public bool DesktopFullscreen { get; set; }
        public bool DarkMode { get; set; } = true;
        public bool HideTextBelowCursor { get; set; }
        public bool ClockUsesGameTime { get; set; }
        public double CatalogFontScale { get; set; } = DefaultCatalogFontScale;
        public bool EnableSounds { get; set; } = true;
        public bool EnableAlertSounds { get; set; } = true;
        public string SoundTheme { get; set; } = "Default";
        public bool BoloRecoveryEnabled { get; set; } = true;
        /// <summary>
        /// Kept as a 0–1 fraction, but the file holds a percent. Load divides the file value by 100
        /// and Save multiplies by 100, so the default 0.12 appears in the file as 12.
        /// </summary>
        public double BoloRecoveryChance { get; set; } = 0.12;
        public double BoloRecoveryCooldownMinutes { get; set; } = 15.0;
        /// <summary>
        /// Load copies this value from [Court] without applying any range to it.
        /// </summary>
        public double HearingDelayMinutes { get; set; } = 3.0;
        public bool TrafficAutoSuspendDuringPoliceActivity { get; set; } = true;
        public bool AlprEnabled { get; set; } = true;
        public bool AlprStartEnabled { get; set; }
        public Keys AlprModifierKey { get; set; }
        public Keys AlprToggleKey { get; set; } = Keys.F8;
        /// <summary>
        /// The probability and weight settings are percents, and each is clamped to 0–100 when
        /// loaded.
        /// </summary>
        public double AlprHitProbability { get; set; } = 3.0;
        public double AlprRegistrationIssueProbability { get; set; } = 60.0;
        public double AlprStolenVehicleProbability { get; set; } = 15.0;
        public double AlprOwnerWantedProbability { get; set; } = 25.0;
        public double AlprNoRegistrationWeight { get; set; } = 30.0;
        public double AlprExpiredRegistrationWeight { get; set; } = 70.0;
        /// <summary>
        /// In milliseconds. Load clamps the ALPR silence period and blip duration to 0–600000 and
        /// the scan interval to 150–10000.
        /// </summary>
        public int AlprSilencePeriodAfterHitMs { get; set; } = 30000;
        public int AlprScanIntervalMs { get; set; } = 600;
        /// <summary>
        /// Load clamps this value to 10–250. The radar scan range below is clamped to 20–400.
        /// </summary>
        public float AlprScanRange { get; set; } = 38f;
        public bool AlprEnableFrontLeftCamera { get; set; } = true;
        public bool AlprEnableFrontRightCamera { get; set; } = true;
        public bool AlprEnableRearLeftCamera { get; set; } = true;
        public bool AlprEnableRearRightCamera { get; set; } = true;
        public bool AlprBlipAlertedVehicle { get; set; } = true;
        public int AlprBlipDurationMs { get; set; } = 60000;
        public bool RadarEnabled { get; set; } = true;
        public bool RadarStartEnabled { get; set; } = false;
        public bool RadarDisplayEnabled { get; set; } = true;
        public string RadarDisplayAsset { get; set; } = "Lurker X2.png";
        /// <summary>
        /// Load clamps the X and Y ratios to 0–1 and the width ratio to 0.2–0.8. Save writes all
        /// three with up to three decimals.
        /// </summary>
        public double RadarDisplayXRatio { get; set; } = 0.68;
        public double RadarDisplayYRatio { get; set; } = 0.76;
        public double RadarDisplayWidthRatio { get; set; } = 0.30;
        public Keys RadarDisplayLayoutKey { get; set; } = Keys.End;
        public Keys RadarDisplayLayoutModifierKey { get; set; } = Keys.LControlKey;
        public Keys RadarToggleKey { get; set; } = Keys.I;
        public Keys RadarToggleModifierKey { get; set; } = Keys.LControlKey;
        public Keys RadarIncreaseThresholdKey { get; set; } = Keys.Prior;
        public Keys RadarDecreaseThresholdKey { get; set; } = Keys.Next;
        public Keys RadarThresholdModifierKey { get; set; } = Keys.LControlKey;
        public Keys RadarChangeModeKey { get; set; } = Keys.Home;
        public Keys RadarChangeModeModifierKey { get; set; } = Keys.LControlKey;
        public bool RadarBlipAlertedVehicle { get; set; } = true;
        public int RadarBlipDurationMs { get; set; } = 60000;
        public bool RadarNotifyAlertedVehicle { get; set; } = true;
        public TrafficSpeedMetric RadarMetric { get; set; }
        public TrafficRadarMode RadarMode { get; set; }
        /// <summary>
        /// Load clamps the threshold to 5–250 and the step to 1–50. Both are truncated to whole
        /// numbers after clamping.
        /// </summary>
        public int RadarSpeedThreshold { get; set; } = 70;
        public int RadarThresholdStep { get; set; } = 5;
        public int RadarScanIntervalMs { get; set; } = 350;
        public float RadarScanRange { get; set; } = 90f;
        public int RadarSilencePeriodAfterHitMs { get; set; } = 30000;

        /// <summary>
        /// Relative path. File.Exists, Directory.CreateDirectory and StreamWriter therefore resolve
        /// it against the process's current directory. Path.Combine inserts the platform's
        /// directory separator.
        /// </summary>
        public static string ConfigFilePath => Path.Combine(
            "Plugins", "LSPDFR", "pdComp", "config.ini");

        /// <summary>
        /// Returns an instance in every path shown. It returns pure defaults when the file is
        /// absent, a fully read config on success, and a partly read one if an exception is caught.
        /// No exception escapes, because the whole read sits inside a try that catches Exception.
        /// </summary>
        public static PluginConfig Load()
        {
            string path = ConfigFilePath;
            var cfg = new PluginConfig();

            try
            {
                // A missing file is not created here. The defaults are logged and returned, and
                // writing a file is left to Save.
                if (!File.Exists(path))
                {
                    Game.LogTrivial("[pdComp] No config at " + path + ", using defaults.");
                    LogLoaded(path, cfg, fromFile: false);
                    return cfg;
                }

                var ini = new InitializationFile(path);
                ini.Create();

                // Each read passes the property's current value, which is still its built-in
                // default, so a key that is absent keeps that default.
                cfg.OpenKey = ini.ReadEnum<Keys>("Controls", "OpenKey", cfg.OpenKey);
                cfg.ModifierKey = ini.ReadEnum<Keys>("Controls", "ModifierKey", cfg.ModifierKey);
                cfg.ControllerOpenButton = ini.ReadString("Controls", "ControllerOpenButton", cfg.ControllerOpenButton);
                cfg.ControllerOpenModifier = ini.ReadString("Controls", "ControllerOpenModifier", cfg.ControllerOpenModifier);

                cfg.RequireStationaryVehicle = ini.ReadBoolean("Behavior", "RequireStationaryVehicle", cfg.RequireStationaryVehicle);
                cfg.RequirePoliceVehicle = ini.ReadBoolean("Behavior", "RequirePoliceVehicle", cfg.RequirePoliceVehicle);
                cfg.PauseGameWhileComputerOpen = ini.ReadBoolean("Behavior", "PauseGameWhileComputerOpen", cfg.PauseGameWhileComputerOpen);
                cfg.HideHudAndRadarWhileComputerOpen = ini.ReadBoolean("Behavior", "HideHudAndRadarWhileComputerOpen", cfg.HideHudAndRadarWhileComputerOpen);
                cfg.AutoPopulateIdFields = ini.ReadBoolean("Behavior", "AutoPopulateIdFields", cfg.AutoPopulateIdFields);
                cfg.AutoPopulateLicensePlates = ini.ReadBoolean("Behavior", "AutoPopulateLicensePlates", cfg.AutoPopulateLicensePlates);
                // ReadBoolCompat accepts yes/no, on/off, 1/0 and y/n as well as true/false.
                // Unrecognised text keeps the default.
                cfg.ReportReviewsEnabled = ReadBoolCompat(ini, "Reports", "ReviewEnabled", cfg.ReportReviewsEnabled);
                // A file value of 120 loads as 100, and -5 loads as 0.
                cfg.ReportReviewFeedbackChance = Clamp(
                    ini.ReadDouble("Reports", "FeedbackChancePercent", cfg.ReportReviewFeedbackChance),
                    0d,
                    100d);
                cfg.ReportReviewMinDelayMinutes = Clamp(
                    ini.ReadDouble("Reports", "ReviewMinDelayMinutes", cfg.ReportReviewMinDelayMinutes),
                    0.1,
                    1440.0);
                // Must stay after the minimum is loaded, because the loaded minimum is the lower
                // bound here. For example, min 3 and max 2 in the file gives max 3. If this ran
                // first, it would clamp against the 0.75 default instead.
                cfg.ReportReviewMaxDelayMinutes = Clamp(
                    ini.ReadDouble("Reports", "ReviewMaxDelayMinutes", cfg.ReportReviewMaxDelayMinutes),
                    cfg.ReportReviewMinDelayMinutes,
                    1440.0);

                cfg.IntegrationMode = ini.ReadEnum<ExternalIntegrationMode>("Integration", "Mode", cfg.IntegrationMode);
                cfg.WarrantReasonSource = ini.ReadEnum<WarrantReasonSource>("Integration", "WarrantReasonSource", cfg.WarrantReasonSource);
                cfg.LspdfrPoliceComputerLookupCompatibility = ReadBoolCompat(
                    ini, "Integration", "PoliceComputerLookupCompatibility", cfg.LspdfrPoliceComputerLookupCompatibility);

                cfg.OfficerName = ini.ReadString("Officer", "Name", cfg.OfficerName);
                cfg.OfficerCallsign = ini.ReadString("Officer", "Callsign", cfg.OfficerCallsign);
                cfg.DesktopWallpaper = ini.ReadString("Desktop", "Wallpaper", cfg.DesktopWallpaper);
                cfg.DesktopBezel = ini.ReadString("Desktop", "Bezel", cfg.DesktopBezel);
                cfg.DesktopIconFolder = ini.ReadString("Desktop", "IconFolder", cfg.DesktopIconFolder);
                // The inner read of "FullScreen" becomes the default for "Fullscreen". When both
                // keys are present, "Fullscreen" wins. Save writes only "Fullscreen".
                cfg.DesktopFullscreen = ini.ReadBoolean(
                    "Desktop",
                    "Fullscreen",
                    ini.ReadBoolean("Desktop", "FullScreen", cfg.DesktopFullscreen));
                // An [Appearance] value wins over an older [Desktop] one. Save writes DarkMode
                // under [Appearance] only, so after a save the [Desktop] copy is gone.
                cfg.DarkMode = ini.ReadBoolean(
                    "Appearance",
                    "DarkMode",
                    ini.ReadBoolean("Desktop", "DarkMode", cfg.DarkMode));
                cfg.HideTextBelowCursor = ReadBoolCompat(ini, "Appearance", "HideTextBelowCursor", cfg.HideTextBelowCursor);
                // Same precedence as DarkMode, with both levels going through ReadBoolCompat. The
                // [Desktop] value, or else the default, is used only when [Appearance] has no
                // recognised value.
                cfg.ClockUsesGameTime = ReadBoolCompat(
                    ini,
                    "Appearance",
                    "ClockUsesGameTime",
                    ReadBoolCompat(ini, "Desktop", "ClockUsesGameTime", cfg.ClockUsesGameTime));
                // Checks [Appearance] first, then falls back to [Desktop], then to the default.
                // The chosen value is then bounded to the catalog font range.
                cfg.CatalogFontScale = Clamp(
                    ReadDoubleCompat(ini, "Appearance", "CatalogFontScale", "Desktop", "CatalogFontScale", cfg.CatalogFontScale),
                    MinCatalogFontScale,
                    MaxCatalogFontScale);
                cfg.EnableSounds = ini.ReadBoolean("Audio", "EnableSounds", cfg.EnableSounds);
                cfg.EnableAlertSounds = ini.ReadBoolean("Audio", "EnableAlertSounds", cfg.EnableAlertSounds);
                cfg.SoundTheme = ini.ReadString("Audio", "SoundTheme", cfg.SoundTheme);
                cfg.BoloRecoveryEnabled = ini.ReadBoolean("BOLO", "RecoveryEnabled", cfg.BoloRecoveryEnabled);
                // The file holds a percent, so the default is multiplied up before the read and
                // the result divided back. A file value of 25 loads as 0.25, and 150 becomes 1.5,
                // which clamps to 1.
                cfg.BoloRecoveryChance = Clamp(
                    ini.ReadDouble("BOLO", "RecoveryChancePercent", cfg.BoloRecoveryChance * 100.0) / 100.0,
                    0d,
                    1d);
                cfg.BoloRecoveryCooldownMinutes = Clamp(
                    ini.ReadDouble("BOLO", "RecoveryCooldownMinutes", cfg.BoloRecoveryCooldownMinutes),
                    0d,
                    1440d);

                // Unlike the other minute settings, this value is stored exactly as read.
                cfg.HearingDelayMinutes = ini.ReadDouble(
                    "Court", "HearingDelayMinutes", cfg.HearingDelayMinutes);
                cfg.TrafficAutoSuspendDuringPoliceActivity = ReadBoolCompat(
                    ini, "Traffic", "AutoSuspendDuringPoliceActivity", cfg.TrafficAutoSuspendDuringPoliceActivity);

                cfg.AlprEnabled = ReadBoolCompat(ini, "ALPR", "Enabled", cfg.AlprEnabled);
                cfg.AlprStartEnabled = ReadBoolCompat(ini, "ALPR", "StartEnabled", cfg.AlprStartEnabled);
                // The [ALPR] key wins. The older [Keys] section is used only when [ALPR] lacks the
                // key, and the modifier below follows the same order.
                cfg.AlprToggleKey = ini.ReadEnum<Keys>(
                    "ALPR",
                    "ToggleKey",
                    ini.ReadEnum<Keys>("Keys", "ToggleKey", cfg.AlprToggleKey));
                cfg.AlprModifierKey = ini.ReadEnum<Keys>(
                    "ALPR",
                    "ModifierKey",
                    ini.ReadEnum<Keys>("Keys", "ModifierKey", cfg.AlprModifierKey));
                // Each of these checks [ALPR] first and falls back to the older [Parameters]
                // section, where some key names differ, such as ALPRHitProbability. For example,
                // only Parameters ALPRHitProbability = 5 loads as 5, and if both keys are present
                // the [ALPR] value is used.
                cfg.AlprHitProbability = Clamp(ReadDoubleCompat(ini, "ALPR", "HitProbability", "Parameters", "ALPRHitProbability", cfg.AlprHitProbability), 0d, 100d);
                cfg.AlprRegistrationIssueProbability = Clamp(ReadDoubleCompat(ini, "ALPR", "RegistrationIssueProbability", "Parameters", "RegistrationIssueProbability", cfg.AlprRegistrationIssueProbability), 0d, 100d);
                cfg.AlprStolenVehicleProbability = Clamp(ReadDoubleCompat(ini, "ALPR", "StolenVehicleProbability", "Parameters", "StolenVehicleProbability", cfg.AlprStolenVehicleProbability), 0d, 100d);
                cfg.AlprOwnerWantedProbability = Clamp(ReadDoubleCompat(ini, "ALPR", "OwnerWantedProbability", "Parameters", "OwnerWantedProbability", cfg.AlprOwnerWantedProbability), 0d, 100d);
                cfg.AlprNoRegistrationWeight = Clamp(ReadDoubleCompat(ini, "ALPR", "NoRegistrationWeight", "Parameters", "NoRegistrationWeight", cfg.AlprNoRegistrationWeight), 0d, 100d);
                cfg.AlprExpiredRegistrationWeight = Clamp(ReadDoubleCompat(ini, "ALPR", "ExpiredRegistrationWeight", "Parameters", "ExpiredRegistrationWeight", cfg.AlprExpiredRegistrationWeight), 0d, 100d);
                // The cast runs after clamping and truncates toward zero, so 1500.9 loads as 1500.
                // The legacy key here is SilencePeriodAfterHit, without the Ms suffix.
                cfg.AlprSilencePeriodAfterHitMs = (int)Clamp(ReadDoubleCompat(ini, "ALPR", "SilencePeriodAfterHitMs", "Parameters", "SilencePeriodAfterHit", cfg.AlprSilencePeriodAfterHitMs), 0d, 600000d);
                // Read as a double so that fractional text is accepted, then bounded and
                // truncated. A file value of 50 loads as 150.
                cfg.AlprScanIntervalMs = (int)Clamp(
                    ini.ReadDouble("ALPR", "ScanIntervalMs", cfg.AlprScanIntervalMs),
                    150d,
                    10000d);
                // Clamped as a double, then narrowed to float for storage.
                cfg.AlprScanRange = (float)Clamp(
                    ini.ReadDouble("ALPR", "ScanRange", cfg.AlprScanRange),
                    10d,
                    250d);
                // Each camera flag tries [ALPR] first, then [Parameters], then the default. Each
                // level goes through ReadBoolCompat, so yes/no spellings work at both.
                cfg.AlprEnableFrontLeftCamera = ReadBoolCompat(ini, "ALPR", "EnableFrontLeftCamera", ReadBoolCompat(ini, "Parameters", "EnableFrontLeftCamera", cfg.AlprEnableFrontLeftCamera));
                cfg.AlprEnableFrontRightCamera = ReadBoolCompat(ini, "ALPR", "EnableFrontRightCamera", ReadBoolCompat(ini, "Parameters", "EnableFrontRightCamera", cfg.AlprEnableFrontRightCamera));
                cfg.AlprEnableRearLeftCamera = ReadBoolCompat(ini, "ALPR", "EnableRearLeftCamera", ReadBoolCompat(ini, "Parameters", "EnableRearLeftCamera", cfg.AlprEnableRearLeftCamera));
                cfg.AlprEnableRearRightCamera = ReadBoolCompat(ini, "ALPR", "EnableRearRightCamera", ReadBoolCompat(ini, "Parameters", "EnableRearRightCamera", cfg.AlprEnableRearRightCamera));
                cfg.AlprBlipAlertedVehicle = ReadBoolCompat(ini, "ALPR", "BlipAlertedVehicle", ReadBoolCompat(ini, "Parameters", "BlipAlertedVehicle", cfg.AlprBlipAlertedVehicle));
                // The legacy key name is BlipDuration. As with the silence period, the value is
                // bounded to 0–600000 and truncated.
                cfg.AlprBlipDurationMs = (int)Clamp(ReadDoubleCompat(ini, "ALPR", "BlipDurationMs", "Parameters", "BlipDuration", cfg.AlprBlipDurationMs), 0d, 600000d);
                // The radar keys have no legacy section. An absent key simply keeps its default.
                cfg.RadarEnabled = ReadBoolCompat(ini, "Radar", "Enabled", cfg.RadarEnabled);
                cfg.RadarStartEnabled = ReadBoolCompat(ini, "Radar", "StartEnabled", cfg.RadarStartEnabled);
                cfg.RadarDisplayEnabled = ReadBoolCompat(ini, "Radar", "DisplayEnabled", cfg.RadarDisplayEnabled);
                cfg.RadarDisplayAsset = ini.ReadString("Radar", "DisplayAsset", cfg.RadarDisplayAsset);
                cfg.RadarDisplayXRatio = Clamp(ini.ReadDouble("Radar", "DisplayXRatio", cfg.RadarDisplayXRatio), 0d, 1d);
                cfg.RadarDisplayYRatio = Clamp(ini.ReadDouble("Radar", "DisplayYRatio", cfg.RadarDisplayYRatio), 0d, 1d);
                // Keeps the display between a fifth and four fifths of the width ratio scale. A
                // file value of 0.1 loads as 0.2.
                cfg.RadarDisplayWidthRatio = Clamp(ini.ReadDouble("Radar", "DisplayWidthRatio", cfg.RadarDisplayWidthRatio), 0.2d, 0.8d);
                cfg.RadarDisplayLayoutKey = ini.ReadEnum<Keys>("Radar", "DisplayLayoutKey", cfg.RadarDisplayLayoutKey);
                cfg.RadarDisplayLayoutModifierKey = ini.ReadEnum<Keys>("Radar", "DisplayLayoutModifierKey", cfg.RadarDisplayLayoutModifierKey);
                cfg.RadarToggleKey = ini.ReadEnum<Keys>("Radar", "ToggleKey", cfg.RadarToggleKey);
                cfg.RadarToggleModifierKey = ini.ReadEnum<Keys>("Radar", "ToggleModifierKey", cfg.RadarToggleModifierKey);
                cfg.RadarIncreaseThresholdKey = ini.ReadEnum<Keys>("Radar", "IncreaseThresholdKey", cfg.RadarIncreaseThresholdKey);
                cfg.RadarDecreaseThresholdKey = ini.ReadEnum<Keys>("Radar", "DecreaseThresholdKey", cfg.RadarDecreaseThresholdKey);
                cfg.RadarThresholdModifierKey = ini.ReadEnum<Keys>("Radar", "ThresholdModifierKey", cfg.RadarThresholdModifierKey);
                cfg.RadarChangeModeKey = ini.ReadEnum<Keys>("Radar", "ChangeModeKey", cfg.RadarChangeModeKey);
                cfg.RadarChangeModeModifierKey = ini.ReadEnum<Keys>("Radar", "ChangeModeModifierKey", cfg.RadarChangeModeModifierKey);
                cfg.RadarBlipAlertedVehicle = ReadBoolCompat(ini, "Radar", "BlipAlertedVehicle", cfg.RadarBlipAlertedVehicle);
                cfg.RadarBlipDurationMs = (int)Clamp(ini.ReadDouble("Radar", "BlipDurationMs", cfg.RadarBlipDurationMs), 0d, 600000d);
                cfg.RadarNotifyAlertedVehicle = ReadBoolCompat(ini, "Radar", "NotifyAlertedVehicle", cfg.RadarNotifyAlertedVehicle);
                cfg.RadarMetric = ini.ReadEnum<TrafficSpeedMetric>("Radar", "Metric", cfg.RadarMetric);
                cfg.RadarMode = ini.ReadEnum<TrafficRadarMode>("Radar", "Mode", cfg.RadarMode);
                // Clamped, then truncated. A file value of 72.9 loads as 72, and 300 loads as 250.
                cfg.RadarSpeedThreshold = (int)Clamp(ini.ReadDouble("Radar", "SpeedThreshold", cfg.RadarSpeedThreshold), 5d, 250d);
                cfg.RadarThresholdStep = (int)Clamp(ini.ReadDouble("Radar", "ThresholdStep", cfg.RadarThresholdStep), 1d, 50d);
                cfg.RadarScanIntervalMs = (int)Clamp(ini.ReadDouble("Radar", "ScanIntervalMs", cfg.RadarScanIntervalMs), 100d, 10000d);
                cfg.RadarScanRange = (float)Clamp(ini.ReadDouble("Radar", "ScanRange", cfg.RadarScanRange), 20d, 400d);
                cfg.RadarSilencePeriodAfterHitMs = (int)Clamp(ini.ReadDouble("Radar", "SilencePeriodAfterHitMs", cfg.RadarSilencePeriodAfterHitMs), 0d, 600000d);

                // Reached only when every read succeeded. The catch path below logs only the
                // message, not the values.
                LogLoaded(path, cfg, fromFile: true);
            }
            catch (Exception ex)
            {
                // Properties assigned before the failing read keep their file values, and later
                // ones keep their defaults. This partly filled instance is still returned.
                Game.LogTrivial("[pdComp] Failed to load config: " + ex.Message);
            }

            return cfg;
        }

        /// <summary>
        /// Returns true with error set to null on success, and false with the exception message on
        /// failure. Nothing is clamped here, so values set in code are written as they are.
        /// </summary>
        public bool Save(out string error)
        {
            error = null;
            string path = ConfigFilePath;

            try
            {
                // For the relative path this yields the Plugins/LSPDFR/pdComp folder.
                // CreateDirectory also creates any missing parent folders.
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // append: false truncates the file. The whole file is rewritten, so legacy
                // sections, older key names and any lines added by hand are gone after a save.
                // Each key is written under the section and name that Load reads first.
                using (var writer = new StreamWriter(path, append: false))
                {
                    writer.WriteLine("[Controls]");
                    // Keys values are written by their enum names, such as F8, which is the form
                    // the ReadEnum calls in Load take back.
                    writer.WriteLine("OpenKey = " + OpenKey);
                    writer.WriteLine("ModifierKey = " + ModifierKey);
                    // A null controller setting is written as "None", which is also the default
                    // text for the modifier.
                    writer.WriteLine("ControllerOpenButton = " + (ControllerOpenButton ?? "None"));
                    writer.WriteLine("ControllerOpenModifier = " + (ControllerOpenModifier ?? "None"));
                    writer.WriteLine();

                    writer.WriteLine("[Behavior]");
                    writer.WriteLine("RequireStationaryVehicle = " + Bool(RequireStationaryVehicle));
                    writer.WriteLine("RequirePoliceVehicle = " + Bool(RequirePoliceVehicle));
                    // Lines starting with ";" are written into the file as INI comments for the
                    // user. They are not settings.
                    writer.WriteLine("; Safest option is to leave pause enabled. Plugin should work unpaused as well but might trigger some menus.");
                    writer.WriteLine("PauseGameWhileComputerOpen = " + Bool(PauseGameWhileComputerOpen));
                    writer.WriteLine("HideHudAndRadarWhileComputerOpen = " + Bool(HideHudAndRadarWhileComputerOpen));
                    writer.WriteLine("AutoPopulateIdFields = " + Bool(AutoPopulateIdFields));
                    writer.WriteLine("AutoPopulateLicensePlates = " + Bool(AutoPopulateLicensePlates));
                    writer.WriteLine();

                    writer.WriteLine("[Reports]");
                    writer.WriteLine("ReviewEnabled = " + Bool(ReportReviewsEnabled));
                    // The invariant culture always writes "." as the decimal separator, whatever
                    // the system locale. "0.##" keeps at most two decimals, so 0.333 is saved as
                    // 0.33, and a later load reads the rounded value.
                    writer.WriteLine("FeedbackChancePercent = " + ReportReviewFeedbackChance.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("ReviewMinDelayMinutes = " + ReportReviewMinDelayMinutes.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("ReviewMaxDelayMinutes = " + ReportReviewMaxDelayMinutes.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine();

                    writer.WriteLine("[Integration]");
                    writer.WriteLine("; Mode selects the external records provider. Options: Auto, Cdf (Policing Redefined), Stp (Stop The Ped).");
                    writer.WriteLine("Mode = " + IntegrationMode);
                    writer.WriteLine("WarrantReasonSource = " + WarrantReasonSource);
                    writer.WriteLine("PoliceComputerLookupCompatibility = " + Bool(LspdfrPoliceComputerLookupCompatibility));
                    writer.WriteLine();

                    writer.WriteLine("[Officer]");
                    writer.WriteLine("Name = " + (OfficerName ?? string.Empty));
                    writer.WriteLine("Callsign = " + (OfficerCallsign ?? string.Empty));
                    writer.WriteLine();

                    writer.WriteLine("[Desktop]");
                    writer.WriteLine("Wallpaper = " + (DesktopWallpaper ?? string.Empty));
                    writer.WriteLine("Bezel = " + (DesktopBezel ?? string.Empty));
                    writer.WriteLine("IconFolder = " + (DesktopIconFolder ?? string.Empty));
                    writer.WriteLine("Fullscreen = " + Bool(DesktopFullscreen));
                    writer.WriteLine();

                    writer.WriteLine("[Appearance]");
                    writer.WriteLine("DarkMode = " + Bool(DarkMode));
                    writer.WriteLine("; Hides the few characters directly under the pointer so it reads as on top of text. Off by default; the gap follows the cursor as it moves.");
                    writer.WriteLine("HideTextBelowCursor = " + Bool(HideTextBelowCursor));
                    writer.WriteLine("ClockUsesGameTime = " + Bool(ClockUsesGameTime));
                    writer.WriteLine("CatalogFontScale = " + CatalogFontScale.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine();

                    writer.WriteLine("[Audio]");
                    writer.WriteLine("EnableSounds = " + Bool(EnableSounds));
                    writer.WriteLine("EnableAlertSounds = " + Bool(EnableAlertSounds));
                    writer.WriteLine("SoundTheme = " + (SoundTheme ?? "Default"));
                    writer.WriteLine();

                    writer.WriteLine("[BOLO]");
                    writer.WriteLine("RecoveryEnabled = " + Bool(BoloRecoveryEnabled));
                    // Converts the stored fraction back to the percent that Load expects. 0.12 is
                    // written as 12.
                    writer.WriteLine("RecoveryChancePercent = " + (BoloRecoveryChance * 100.0).ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("RecoveryCooldownMinutes = " + BoloRecoveryCooldownMinutes.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine();

                    writer.WriteLine("[Traffic]");
                    writer.WriteLine("AutoSuspendDuringPoliceActivity = " + Bool(TrafficAutoSuspendDuringPoliceActivity));
                    writer.WriteLine();

                    writer.WriteLine("[ALPR]");
                    writer.WriteLine("Enabled = " + Bool(AlprEnabled));
                    writer.WriteLine("StartEnabled = " + Bool(AlprStartEnabled));
                    writer.WriteLine("ToggleKey = " + AlprToggleKey);
                    writer.WriteLine("ModifierKey = " + AlprModifierKey);
                    writer.WriteLine("HitProbability = " + AlprHitProbability.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("RegistrationIssueProbability = " + AlprRegistrationIssueProbability.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("StolenVehicleProbability = " + AlprStolenVehicleProbability.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("OwnerWantedProbability = " + AlprOwnerWantedProbability.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("NoRegistrationWeight = " + AlprNoRegistrationWeight.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("ExpiredRegistrationWeight = " + AlprExpiredRegistrationWeight.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    // Integer settings are written without a format string, because they have no
                    // decimals to round.
                    writer.WriteLine("SilencePeriodAfterHitMs = " + AlprSilencePeriodAfterHitMs);
                    writer.WriteLine("ScanIntervalMs = " + AlprScanIntervalMs);
                    writer.WriteLine("ScanRange = " + AlprScanRange.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("EnableFrontLeftCamera = " + Bool(AlprEnableFrontLeftCamera));
                    writer.WriteLine("EnableFrontRightCamera = " + Bool(AlprEnableFrontRightCamera));
                    writer.WriteLine("EnableRearLeftCamera = " + Bool(AlprEnableRearLeftCamera));
                    writer.WriteLine("EnableRearRightCamera = " + Bool(AlprEnableRearRightCamera));
                    writer.WriteLine("BlipAlertedVehicle = " + Bool(AlprBlipAlertedVehicle));
                    writer.WriteLine("BlipDurationMs = " + AlprBlipDurationMs);
                    writer.WriteLine();

                    writer.WriteLine("[Radar]");
                    writer.WriteLine("Enabled = " + Bool(RadarEnabled));
                    writer.WriteLine("StartEnabled = " + Bool(RadarStartEnabled));
                    writer.WriteLine("DisplayEnabled = " + Bool(RadarDisplayEnabled));
                    // A null asset name is replaced with the built-in default file name rather
                    // than written empty.
                    writer.WriteLine("DisplayAsset = " + (RadarDisplayAsset ?? "Lurker X2.png"));
                    // Uses three decimals rather than two, so a ratio such as 0.6666 is saved as
                    // 0.667.
                    writer.WriteLine("DisplayXRatio = " + RadarDisplayXRatio.ToString("0.###", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("DisplayYRatio = " + RadarDisplayYRatio.ToString("0.###", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("DisplayWidthRatio = " + RadarDisplayWidthRatio.ToString("0.###", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("DisplayLayoutKey = " + RadarDisplayLayoutKey);
                    writer.WriteLine("DisplayLayoutModifierKey = " + RadarDisplayLayoutModifierKey);
                    writer.WriteLine("ToggleKey = " + RadarToggleKey);
                    writer.WriteLine("ToggleModifierKey = " + RadarToggleModifierKey);
                    writer.WriteLine("IncreaseThresholdKey = " + RadarIncreaseThresholdKey);
                    writer.WriteLine("DecreaseThresholdKey = " + RadarDecreaseThresholdKey);
                    writer.WriteLine("ThresholdModifierKey = " + RadarThresholdModifierKey);
                    writer.WriteLine("ChangeModeKey = " + RadarChangeModeKey);
                    writer.WriteLine("ChangeModeModifierKey = " + RadarChangeModeModifierKey);
                    writer.WriteLine("BlipAlertedVehicle = " + Bool(RadarBlipAlertedVehicle));
                    writer.WriteLine("BlipDurationMs = " + RadarBlipDurationMs);
                    writer.WriteLine("NotifyAlertedVehicle = " + Bool(RadarNotifyAlertedVehicle));
                    writer.WriteLine("Metric = " + RadarMetric);
                    writer.WriteLine("Mode = " + RadarMode);
                    writer.WriteLine("SpeedThreshold = " + RadarSpeedThreshold);
                    writer.WriteLine("ThresholdStep = " + RadarThresholdStep);
                    writer.WriteLine("ScanIntervalMs = " + RadarScanIntervalMs);
                    writer.WriteLine("ScanRange = " + RadarScanRange.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteLine("SilencePeriodAfterHitMs = " + RadarSilencePeriodAfterHitMs);
                    writer.WriteLine();

                    // Written last, with no blank line after it, so the file ends on this key.
                    writer.WriteLine("[Court]");
                    writer.WriteLine("HearingDelayMinutes = "
                        + HearingDelayMinutes.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture));
                }

                // Logged only after the writer block has closed and flushed without an exception.
                Game.LogTrivial("[pdComp] Config saved to " + path + ".");
                return true;
            }
            catch (Exception ex)
            {
                // The message goes both to the caller, through the out parameter, and to the game
                // log.
                error = ex.Message;
                Game.LogTrivial("[pdComp] Failed to save config: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes one log line summarising the settings named in the string. The source is the
        /// path, or "defaults (no file)" when nothing was read. The ALPR and radar toggles are
        /// shown as modifier+key, which is "None+F8" for the ALPR defaults. The interpolated
        /// numbers use the current culture, unlike Save, which uses the invariant culture.
        /// </summary>
        private static void LogLoaded(string path, PluginConfig cfg, bool fromFile)
        {
            string source = fromFile ? path : "defaults (no file)";
            Game.LogTrivial($"[pdComp] Config from {source}: OpenKey={cfg.OpenKey}, ModifierKey={cfg.ModifierKey}, "
                + "ControllerOpenButton=" + cfg.ControllerOpenButton + ", ControllerOpenModifier=" + cfg.ControllerOpenModifier + ", "
                + $"RequireStationaryVehicle={cfg.RequireStationaryVehicle}, RequirePoliceVehicle={cfg.RequirePoliceVehicle}, "
                + $"PauseGameWhileComputerOpen={cfg.PauseGameWhileComputerOpen}, HideHudAndRadarWhileComputerOpen={cfg.HideHudAndRadarWhileComputerOpen}, AutoPopulateIdFields={cfg.AutoPopulateIdFields}, "
                + $"AutoPopulateLicensePlates={cfg.AutoPopulateLicensePlates}, ReportReviewsEnabled={cfg.ReportReviewsEnabled}, ReportReviewFeedbackChance={cfg.ReportReviewFeedbackChance:0.##}, IntegrationMode={cfg.IntegrationMode}, WarrantReasonSource={cfg.WarrantReasonSource}, LspdfrPoliceComputerLookupCompatibility={cfg.LspdfrPoliceComputerLookupCompatibility}, OfficerName={cfg.OfficerName}, OfficerCallsign={cfg.OfficerCallsign}, DesktopWallpaper={cfg.DesktopWallpaper}, "
                + $"DesktopBezel={cfg.DesktopBezel}, DesktopIconFolder={cfg.DesktopIconFolder}, DesktopFullscreen={cfg.DesktopFullscreen}, EnableSounds={cfg.EnableSounds}, "
                + $"DarkMode={cfg.DarkMode}, HideTextBelowCursor={cfg.HideTextBelowCursor}, ClockUsesGameTime={cfg.ClockUsesGameTime}, CatalogFontScale={cfg.CatalogFontScale:0.##}, EnableAlertSounds={cfg.EnableAlertSounds}, SoundTheme={cfg.SoundTheme}, "
                + $"BoloRecoveryEnabled={cfg.BoloRecoveryEnabled}, "
                + $"BoloRecoveryChance={cfg.BoloRecoveryChance:0.###}, BoloRecoveryCooldownMinutes={cfg.BoloRecoveryCooldownMinutes:0.##}, "
                + $"TrafficAutoSuspend={cfg.TrafficAutoSuspendDuringPoliceActivity}, AlprEnabled={cfg.AlprEnabled}, AlprStartEnabled={cfg.AlprStartEnabled}, "
                + $"AlprToggle={cfg.AlprModifierKey}+{cfg.AlprToggleKey}, AlprHitProbability={cfg.AlprHitProbability:0.##}, "
                + $"RadarEnabled={cfg.RadarEnabled}, RadarStartEnabled={cfg.RadarStartEnabled}, RadarToggle={cfg.RadarToggleModifierKey}+{cfg.RadarToggleKey}, "
                + $"RadarMetric={cfg.RadarMetric}, RadarMode={cfg.RadarMode}, RadarSpeedThreshold={cfg.RadarSpeedThreshold}, "
                + $"HearingDelayMinutes={cfg.HearingDelayMinutes}.");
        }

        /// <summary>
        /// Reads the value as text so that more spellings are accepted. Matching ignores case and
        /// surrounding spaces, so " Yes " gives true. Blank text, or anything outside the two lists
        /// such as "2", gives the fallback.
        /// </summary>
        private static bool ReadBoolCompat(InitializationFile ini, string section, string key, bool fallback)
        {
            // The fallback is passed as "true" or "false", so an absent key yields text that the
            // switch maps back to the same fallback.
            string raw = ini.ReadString(section, key, fallback ? "true" : "false");
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            switch (raw.Trim().ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "on":
                case "1":
                case "y":
                    return true;
                case "false":
                case "no":
                case "off":
                case "0":
                case "n":
                    return false;
                default:
                    return fallback;
            }
        }

        /// <summary>
        /// Gives priority in this order: the current section and key, then the legacy section and
        /// key, then the fallback. The legacy result is used as the default for the current read,
        /// so the current key overrides it whenever both are present.
        /// </summary>
        private static double ReadDoubleCompat(
            InitializationFile ini,
            string section,
            string key,
            string legacySection,
            string legacyKey,
            double fallback)
        {
            double legacyValue = ini.ReadDouble(legacySection, legacyKey, fallback);
            return ini.ReadDouble(section, key, legacyValue);
        }

        /// <summary>
        /// Expects min to be no greater than max. Every call here passes constant bounds, or the
        /// loaded review minimum, which is at most 1440. NaN fails both comparisons, so it is
        /// returned unchanged.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// bool.ToString gives "True" and "False". This writes lowercase words instead, matching
        /// the "true" and "false" entries in ReadBoolCompat's switch.
        /// </summary>
        private static string Bool(bool value)
        {
            return value ? "true" : "false";
        }
    }
}
