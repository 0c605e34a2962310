/*
 * Round-trips config.ini through PluginConfig inside a temporary GameFolder. Each test writes INI
 * text and calls PluginConfig.Load, then either checks properties or saves and reloads. The theory
 * covers legacy sections and keys, loose boolean and number text, clamping and percent conversion.
 * The facts show that saving rewrites values into the current sections, and that a failed write
 * comes back as an error string instead of an exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using pdComp.Config;
using Xunit;

namespace pdComp.Tests
{
    /// <summary>config.ini as the plug-in reads and writes it: legacy keys, lenient values, bounds, round trip.</summary>
    public class RulesConfigTests
    {
        /// <summary>
        /// Each | in the text becomes a line break, so a whole INI file fits in one InlineData
        /// string. The file goes to the config path under the folder root.
        /// </summary>
        private static void WriteConfig(GameFolder folder, string text)
        {
            File.WriteAllText(Path.Combine(folder.Root, PluginConfig.ConfigFilePath), text.Replace("|", Environment.NewLine));
        }

        /// <summary>
        /// Rows to note: 30000.9 is truncated to 30000, not rounded. 150 percent is held to 100. A
        /// max delay below the min is raised to the min. A recovery chance written as 30 percent is
        /// held as 0.3. stp matches the Stp value without regard to case. Where a current key and a
        /// legacy key both appear, the current one wins in both section orders tested.
        /// </summary>
        [Theory]
        [InlineData("[Desktop]|DarkMode = false", "DarkMode", "False")]                                   // legacy section still read
        [InlineData("[Appearance]|DarkMode = true|[Desktop]|DarkMode = false", "DarkMode", "True")]       // the new section wins
        [InlineData("[Desktop]|CatalogFontScale = 2.0", "CatalogFontScale", "1.25")]                     // legacy value, then clamped
        [InlineData("[Keys]|ToggleKey = F9", "AlprToggleKey", "F9")]
        [InlineData("[Parameters]|ALPRHitProbability = 5", "AlprHitProbability", "5")]
        [InlineData("[Parameters]|ALPRHitProbability = 5|[ALPR]|HitProbability = 7", "AlprHitProbability", "7")]
        [InlineData("[Parameters]|SilencePeriodAfterHit = 30000.9", "AlprSilencePeriodAfterHitMs", "30000")]
        [InlineData("[Parameters]|EnableRearLeftCamera = off", "AlprEnableRearLeftCamera", "False")]
        [InlineData("[Reports]|ReviewEnabled = No", "ReportReviewsEnabled", "False")]                    // yes/no forms
        [InlineData("[Reports]|ReviewEnabled = enabled", "ReportReviewsEnabled", "True")]                // unknown text keeps the default
        [InlineData("[Reports]|FeedbackChancePercent = 150", "ReportReviewFeedbackChance", "100")]
        [InlineData("[Reports]|ReviewMinDelayMinutes = 5|ReviewMaxDelayMinutes = 3", "ReportReviewMaxDelayMinutes", "5")]
        [InlineData("[BOLO]|RecoveryChancePercent = 30", "BoloRecoveryChance", "0.3")]                   // a percent in the file
        [InlineData("[Court]|HearingDelayMinutes = -2", "HearingDelayMinutes", "-2")]                    // no bounds
        [InlineData("[Integration]|Mode = stp", "IntegrationMode", "Stp")]
        [InlineData("[ALPR]|ToggleKey = NotAKey", "AlprToggleKey", "F8")]                  // unparsable: the default
        public void ASettingIsReadFromItsKeyOrLegacyKeyAndHeldWithinItsBounds(string ini, string property, string expected)
        {
            using (var folder = new GameFolder())
            {
                // File.WriteAllText does not create folders, so the config file's directory is
                // made first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder.Root, PluginConfig.ConfigFilePath)));
                WriteConfig(folder, ini);

                var config = PluginConfig.Load();

                // The property is fetched by name and rendered with the invariant culture, so
                // booleans compare as True or False and doubles use a dot on any machine.
                var value = typeof(PluginConfig).GetProperty(property).GetValue(config);
                Assert.Equal(expected, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The starting file holds two legacy sections and a comment line. After Save the
        /// [Parameters] section is gone, and the BOLO chance of 0.3 is written as the percent 30.
        /// </summary>
        [Fact]
        public void ASavedConfigReadsBackTheSameAndDropsTheLegacySections()
        {
            using (var folder = new GameFolder())
            {
                var path = Path.Combine(folder.Root, PluginConfig.ConfigFilePath);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                WriteConfig(folder, "[Desktop]|DarkMode = false|[Parameters]|ALPRHitProbability = 5|; a note");
                var config = PluginConfig.Load();
                config.DarkMode = true;
                config.OpenKey = Keys.F6;
                config.ModifierKey = Keys.LControlKey;
                // A null controller button reads back as the text None.
                config.ControllerOpenButton = null;
                config.BoloRecoveryChance = 0.3;
                config.CatalogFontScale = 1.1;
                config.RadarDisplayXRatio = 0.685;
                config.IntegrationMode = ExternalIntegrationMode.Cdf;
                config.WarrantReasonSource = WarrantReasonSource.Catalog;
                // An empty officer name must survive the round trip as empty rather than turning
                // into a default.
                config.OfficerName = "";
                config.HearingDelayMinutes = 0.5;
                config.RadarMetric = TrafficSpeedMetric.KPH;

                // Save reports success through its return value and leaves the error null.
                Assert.True(config.Save(out var error));
                Assert.Null(error);

                var text = File.ReadAllText(path);
                Assert.DoesNotContain("[Parameters]", text);
                Assert.Contains("RecoveryChancePercent = 30", text);
                var again = PluginConfig.Load();
                Assert.True(again.DarkMode);
                Assert.Equal(Keys.F6, again.OpenKey);
                Assert.Equal(Keys.LControlKey, again.ModifierKey);
                Assert.Equal("None", again.ControllerOpenButton);
                Assert.Equal(0.3, again.BoloRecoveryChance, 6);
                Assert.Equal(1.1, again.CatalogFontScale, 6);
                Assert.Equal(0.685, again.RadarDisplayXRatio, 6);
                Assert.Equal(ExternalIntegrationMode.Cdf, again.IntegrationMode);
                Assert.Equal(WarrantReasonSource.Catalog, again.WarrantReasonSource);
                Assert.Equal("", again.OfficerName);
                Assert.Equal(0.5, again.HearingDelayMinutes, 6);
                Assert.Equal(TrafficSpeedMetric.KPH, again.RadarMetric);
                Assert.Equal(5.0, again.AlprHitProbability, 6); // the legacy value now stands under [ALPR]
            }
        }

        /// <summary>
        /// With no config.ini the defaults apply: OpenKey is OemQuotes and the BOLO recovery chance
        /// is 0.12.
        /// </summary>
        [Fact]
        public void WithoutAFileTheDefaultsHoldAndAnUnwritablePathIsReportedNotThrown()
        {
            using (var folder = new GameFolder())
            {
                var config = PluginConfig.Load();
                Assert.Equal(Keys.OemQuotes, config.OpenKey);
                Assert.Equal(0.12, config.BoloRecoveryChance, 6);

                // A directory at the file's own path cannot be opened as a file, so the save
                // fails. Save returns false with a message instead of throwing.
                Directory.CreateDirectory(Path.Combine(folder.Root, PluginConfig.ConfigFilePath));

                Assert.False(config.Save(out var error));
                Assert.False(string.IsNullOrEmpty(error));
            }
        }
    }
}
