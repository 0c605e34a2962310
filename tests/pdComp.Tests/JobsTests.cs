using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using CommonDataFramework.Modules.VehicleDatabase;
using LSPD_First_Response.Mod.API;
using pdComp.Config;
using pdComp.Data.Models;
using pdComp.Localization;
using pdComp.Tracking;
using pdComp.UI.Overlay.Pages;
using PolicingRedefined.API;
using Xunit;
using RageHost = Rage.Host;

namespace pdComp.Tests
{
    /// <summary>The program's jobs, each driven as Main joins it, on the stand-ins.</summary>
    public class JobsTests
    {
        [Fact]
        public void GoingOnDutyBuildsTheServicesAndOffDutyTearsThemDown()
        {
            using (new OnDuty())
            {
                // The notification naming the terminal is what going on duty with the data
                // framework present is expected to show.
                Assert.Contains(OnDuty.Notifications, n => n.Contains("Mobile Dispatch Terminal"));
                Assert.NotNull(Main.Records);
                Assert.NotNull(Main.Overlay);
                Assert.NotNull(Main.Court);

                LspdfrHost.SetOnDuty(false);

                Assert.Null(Main.Overlay);
                Assert.Null(Main.Controller);
                Assert.Null(Main.Court);
            }
        }

        [Fact]
        public void WithNeitherIntegrationGoingOnDutyAsksForOne()
        {
            // With cdf false and stp left false, neither add-on dll is copied into the game
            // folder, so no record source is available.
            using (new OnDuty(cdf: false))
            {
                Assert.Contains(OnDuty.Notifications, n => n.Contains("Integration Required"));
                // The terminal's notification must be absent: asking for an integration replaces
                // building the services, so Overlay stays null.
                Assert.DoesNotContain(OnDuty.Notifications, n => n.Contains("Mobile Dispatch Terminal"));
                Assert.Null(Main.Overlay);
            }
        }

        [Fact]
        public void TheHotkeyOpensTheCarTerminalInAStoppedPoliceCarOnlyAndClosesIt()
        {
            using (new OnDuty())
            {
                // The car starts moving at speed 12 so the first press can show that a moving car
                // keeps the terminal shut.
                var car = RageHost.AddVehicle("PD 01", "police", police: true, speed: 12f);
                RageHost.PutIntoVehicle(Rage.Game.LocalPlayer.Character, car);
                OnDuty.PressHotkey();
                Assert.False(Main.Overlay.IsOpen);

                car.Speed = 0f;
                // Only the speed changed, so opening now rests on the car being stopped.
                OnDuty.PressHotkey();
                Assert.True(Main.Overlay.IsOpen);

                // The same hotkey toggles: a press while open closes it.
                OnDuty.PressHotkey();
                Assert.False(Main.Overlay.IsOpen);
            }
        }

        [Fact]
        public void TheHotkeyOnFootOpensTheTabletAfterItsIntro()
        {
            using (new OnDuty())
            {
                OnDuty.PressHotkey();
                // RunUntil is used because the tablet opens only after its intro. The wait polls
                // frames for up to the default 5 seconds, since some waits are timed by the clock.
                Assert.True(OnDuty.RunUntil(() => Main.Tablet.IsOpen));
                // On foot the hotkey opens the tablet, not the car terminal.
                Assert.False(Main.Overlay.IsOpen);

                OnDuty.PressHotkey();
                Assert.False(Main.Tablet.IsOpen);
            }
        }
    
        /// <summary>A ped in front of the officer whose ID was handed over through Policing Redefined.</summary>
        private static Rage.Ped IdentifiedPed(string forename, string surname, bool wanted = false)
        {
            var ped = RageHost.AddPed(forename, surname);
            // The persona is what the lookups later show; wanted flows through to IsWanted on the
            // collected record.
            LspdfrHost.SetPersonaForPed(ped, LspdfrHost.CreatePersona(forename, surname, wanted: wanted));
            PrHost.GiveIdentification(ped);
            // Two frames let the plug-in's per-frame work take in the handed-over ID before the
            // caller reads the collected peds.
            RageHost.RunFrames(2);
            return ped;
        }

        [Fact]
        public void TheHomePageClearsTheCallDataAfterConfirming()
        {
            using (new OnDuty())
            {
                IdentifiedPed("Ann", "Lee");
                Assert.Equal(1, Main.Peds.Count);
                var home = OnDuty.Page<HomePage>();

                // The button's rectangle is read afresh from its _hit field because each ClickAt
                // redraws the page.
                OnDuty.ClickAt(home, (RectangleF)OnDuty.Field(OnDuty.Field(home, "_clearCallDataButton"), "_hit"));
                // One click is not enough: the count stays 1, so the first click only asks for
                // confirmation.
                Assert.Equal(1, Main.Peds.Count);
                OnDuty.ClickAt(home, (RectangleF)OnDuty.Field(OnDuty.Field(home, "_clearCallDataButton"), "_hit"));

                Assert.Equal(0, Main.Peds.Count);
                Assert.Contains(OnDuty.Notifications, n => n.Contains("cleared call data"));
            }
        }

        [Fact]
        public void APedIdentifiedThroughPolicingRedefinedIsFoundByNameWithItsWarrant()
        {
            using (new OnDuty())
            {
                IdentifiedPed("John", "Doe", wanted: true);
                var lookup = OnDuty.Page<PedLookupPage>();

                // The text is queued before the Find click, which reads it as the search term;
                // matching here ignores case, since "john doe" finds John Doe.
                RageHost.QueueKeyboardText("john doe");
                OnDuty.ClickToolbar(lookup, "Find");

                Assert.Equal("John Doe", Main.Active.FullName);
                // IsWanted comes from the persona built with wanted true in IdentifiedPed.
                Assert.True(Main.Peds.FindRecordByExactName("John Doe").IsWanted);

                // The selected subject stays selected when a name that sorts before it is collected.
                OnDuty.ClickAt(lookup, ((List<RectangleF>)OnDuty.Field(lookup, "_listRowHits")).Single());
                // A second identified ped makes two list rows, so the earlier Single row lookup
                // would no longer work after this point.
                IdentifiedPed("Ann", "Able");
                OnDuty.ClickToolbar(lookup, "Refresh");
                Assert.Equal("John Doe", Main.Active.FullName);
            }
        }

        [Fact]
        public void AVehicleLookupShowsItsOwnerAndABoloIsAddedAndRemovedInTheDataFramework()
        {
            using (new OnDuty())
            {
                var car = RageHost.AddVehicle("BOL0 42", "sultan", make: "Karin");
                LspdfrHost.SetVehicleOwner(car, LspdfrHost.CreatePersona("Owen", "Carr"));
                // A vehicle reaches the plug-in's records only once run through dispatch; before
                // that the lookup page has no row for it.
                PrHost.RunVehicleThroughDispatch(car);
                var lookup = OnDuty.Page<VehicleLookupPage>();

                OnDuty.ClickAt(lookup, ((List<RectangleF>)OnDuty.Field(lookup, "_listRowHits")).Single());
                // Opening the vehicle's detail is expected to collect its owner as a ped record as
                // well.
                Assert.NotNull(Main.Peds.FindRecordByExactName("Owen Carr"));
                Assert.Equal("Karin", ((VehicleRecord)OnDuty.Field(lookup, "_detailRecord")).Make);

                OnDuty.ClickToolbar(lookup, "BOLO");
                Assert.True(Main.VehicleBolos.IsActive("BOL0 42"));
                // The BOLO is checked on both sides: the plug-in's list and the data framework's
                // record of the same vehicle.
                Assert.Single(VehicleDataController.GetVehicleData(car).GetAllBOLOs());

                // A second press of the same button removes the BOLO from both places.
                OnDuty.ClickToolbar(lookup, "BOLO");
                Assert.False(Main.VehicleBolos.IsActive("BOL0 42"));
                Assert.Empty(VehicleDataController.GetVehicleData(car).GetAllBOLOs());

                // The selected plate stays selected when a plate that sorts before it is tagged.
                PrHost.RunVehicleThroughDispatch(RageHost.AddVehicle("AAA 1", "blista"));
                // Refresh rebuilds the list with the new plate first; the detail must still show
                // the plate selected before.
                OnDuty.ClickToolbar(lookup, "Refresh");
                Assert.Equal("BOL0 42", OnDuty.Field(lookup, "_detailPlate"));
            }
        }

        [Fact]
        public void ACitationForTheIdentifiedPedIsStoredAndHandedToPolicingRedefined()
        {
            using (new OnDuty())
            {
                var ped = IdentifiedPed("Rita", "Fast");
                var form = OnDuty.Page<NewCitationPage>();

                // Add Charge opens the charge search. The queued text is then taken when the
                // search area is clicked, and the first row not marked as a header is picked as
                // the charge.
                OnDuty.ClickToolbar(form, "Add Charge");
                RageHost.QueueKeyboardText("Unsafe Speed");
                OnDuty.Click(form, "_hitSearch");
                OnDuty.ClickItem(form, "_rowHits", row => !(bool)OnDuty.Field(row, "IsHeader"));
                OnDuty.ClickToolbar(form, "Save");

                var citation = Assert.Single(Main.Store.Citations);
                Assert.Equal("Rita Fast", citation.SubjectFullName);
                Assert.Equal("VC.22350", Assert.Single(citation.Lines).ChargeCode);
                // The path is relative because the working directory is the game folder root set
                // up by GameFolder.
                Assert.True(File.Exists(Path.Combine("Plugins", "LSPDFR", "pdComp", "data", "store", "citations.json")));
                Assert.Single(PrHost.GetCitations(ped));
            }
        }

        [Fact]
        public void AnArrestReportIsStoredAndOpensACourtCase()
        {
            using (new OnDuty())
            {
                IdentifiedPed("Max", "Bolt");
                var form = OnDuty.Page<NewArrestPage>();

                OnDuty.ClickToolbar(form, "Add Charge");
                RageHost.QueueKeyboardText("Resisting");
                OnDuty.Click(form, "_hitSearch");
                OnDuty.ClickItem(form, "_rowHits", row => !(bool)OnDuty.Field(row, "IsHeader"));
                OnDuty.ClickToolbar(form, "Save");

                var arrest = Assert.Single(Main.Store.Arrests);
                Assert.Equal("Max Bolt", arrest.SubjectFullName);
                Assert.Equal("PC.148(a)(1)", Assert.Single(arrest.Charges).ChargeCode);
                // Saving an arrest is expected to file exactly one court case, linked back by the
                // arrest's Id.
                Assert.Equal(arrest.Id, Assert.Single(Main.Store.Cases).ArrestReportId);
            }
        }

        [Fact]
        public void TheCourtSchedulesAndThenDecidesAFiledCase()
        {
            // Not going on duty yet lets the store files be written before the plug-in reads them
            // when duty starts.
            using (var game = new OnDuty(goOnDuty: false))
            {
                string store = Path.Combine(game.PluginDir, "data", "store");
                Directory.CreateDirectory(store);
                // One citation with one charge, and a case that points at it by CitationId, filed
                // well in the past so it is due at once.
                File.WriteAllText(Path.Combine(store, "citations.json"),
                    @"[{ ""Id"": ""11111111-1111-1111-1111-111111111111"", ""SubjectFullName"": ""Sam Poe"",
                         ""Lines"": [{ ""ChargeCode"": ""VC.22350"", ""Description"": ""Unsafe Speed for Conditions"", ""Fine"": 238 }] }]");
                File.WriteAllText(Path.Combine(store, "cases.json"),
                    @"[{ ""CitationId"": ""11111111-1111-1111-1111-111111111111"", ""SubjectFullName"": ""Sam Poe"", ""FiledAt"": ""2020-01-01T00:00:00Z"" }]");
                OnDuty.GoOnDuty();

                // RunFor advances the host's time; after the first span the case must be
                // Scheduled, and after a second equal span Closed with dispositions.
                RageHost.RunFor(5100);
                Assert.Equal(CaseStatus.Scheduled, Main.Store.Cases[0].Status);
                RageHost.RunFor(5100);

                var decided = Main.Store.Cases[0];
                Assert.Equal(CaseStatus.Closed, decided.Status);
                Assert.NotEmpty(decided.ChargeDispositions);
            }
        }

        [Fact]
        public void AGeneralReportCarriesTheAcceptedCalloutAndIsReviewedLater()
        {
            // Chance 100 makes a review certain. Min and max delay both 0.1 minutes fix the delay
            // at 6 seconds, well inside the 15-second RunUntil below.
            using (new OnDuty("[Reports]\nReviewEnabled = true\nFeedbackChancePercent = 100\nReviewMinDelayMinutes = 0.1\nReviewMaxDelayMinutes = 0.1\n"))
            {
                LspdfrHost.AcceptCallout(LspdfrHost.OfferCallout("Shots Fired"));
                var reports = OnDuty.Page<ReportCenterPage>();

                // Clicking the incident area attaches the accepted callout, which Save then stores
                // as CalloutTitle.
                OnDuty.Click(reports, "_incidentHit");
                OnDuty.ClickToolbar(reports, "Save");

                var report = Assert.Single(Main.Store.Reports);
                Assert.Equal("Shots Fired", report.CalloutTitle);
                Assert.Equal(GeneralReportReviewStatus.Pending, report.ReviewStatus);
                // The report object is polled directly, so the review must update the stored
                // instance rather than replace it.
                Assert.True(OnDuty.RunUntil(() => report.ReviewStatus != GeneralReportReviewStatus.Pending, 15));
                Assert.Contains(OnDuty.Notifications, n => n.Contains("Report Review"));
            }
        }

        [Fact]
        public void TheCalloutPageListsOfferedAcceptedAndFinishedCallouts()
        {
            using (new OnDuty())
            {
                var shots = LspdfrHost.OfferCallout("Shots Fired");
                LspdfrHost.AcceptCallout(shots);
                LspdfrHost.FinishCallout(shots);
                // One callout goes offered, accepted and finished; the other offered and declined,
                // so both end states are listed.
                LspdfrHost.DeclineCallout(LspdfrHost.OfferCallout("Noise Complaint"));
                var page = OnDuty.Page<CalloutInterfacePage>();

                var listed = ((IEnumerable)OnDuty.Field(page, "_callouts")).Cast<CalloutLogEntry>().ToList();
                // Titles are sorted before comparing so the page's own order is not asserted.
                Assert.Equal(new[] { "Noise Complaint", "Shots Fired" }, listed.Select(c => c.Title).OrderBy(t => t));
                Assert.NotNull(listed.Single(c => c.Title == "Shots Fired").FinishedAtUtc);
                // A declined callout never gets an accepted time.
                Assert.Null(listed.Single(c => c.Title == "Noise Complaint").AcceptedAtUtc);
            }
        }

        [Fact]
        public void TrafficControlTogglesAlprAndRadarAndTheAlprFlagsAStolenCar()
        {
            // With hit and stolen chances at 100 and the others at 0, every ALPR hit is a stolen
            // car and nothing else.
            using (new OnDuty("[ALPR]\nHitProbability = 100\nStolenVehicleProbability = 100\nRegistrationIssueProbability = 0\nOwnerWantedProbability = 0\n"))
            {
                var patrol = RageHost.AddVehicle("PD 02", "police", police: true);
                RageHost.PutIntoVehicle(Rage.Game.LocalPlayer.Character, patrol);
                var page = OnDuty.Page<TrafficControlPage>();

                OnDuty.Click(page, "_alprHit");
                OnDuty.Click(page, "_radarHit");
                Assert.True(Main.TrafficEnforcement.AlprActive);
                Assert.True(Main.TrafficEnforcement.RadarActive);

                // The plate car is placed at offset 12 along the patrol car's own Y axis, close
                // enough for the running ALPR to read it.
                RageHost.AddVehicle("HOT 123", "sultan", position: patrol.GetOffsetPosition(new Rage.Vector3(0f, 12f, 0f)), make: "Karin");
                // The alert must name make, model and plate together.
                Assert.True(OnDuty.RunUntil(() => OnDuty.Notifications.Any(n => n.Contains("Karin sultan") && n.Contains("HOT 123"))));
                Assert.True(Main.Vehicles.FindRecordByPlate("HOT 123").IsStolen);

                // Clicking the radar area again turns it off; the same hit area toggles.
                OnDuty.Click(page, "_radarHit");
                Assert.False(Main.TrafficEnforcement.RadarActive);
            }
        }

        [Fact]
        public void TheHistoryPageListsStoredCitationsAndArrests()
        {
            using (var game = new OnDuty(goOnDuty: false))
            {
                string store = Path.Combine(game.PluginDir, "data", "store");
                Directory.CreateDirectory(store);
                // Minimal records with empty charge lists are enough for the history page to list
                // them.
                File.WriteAllText(Path.Combine(store, "citations.json"), @"[{ ""SubjectFullName"": ""Cy Tee"", ""Lines"": [] }]");
                File.WriteAllText(Path.Combine(store, "arrests.json"), @"[{ ""SubjectFullName"": ""Al Rest"", ""Charges"": [] }]");
                OnDuty.GoOnDuty();

                var history = OnDuty.Page<HistoryPage>();

                var entries = ((IEnumerable)OnDuty.Field(history, "_entries")).Cast<object>().ToList();
                Assert.Equal(new[] { "Al Rest", "Cy Tee" }, entries.Select(e => (string)OnDuty.Field(e, "Subject")).OrderBy(n => n));
                // One drawn row per stored entry: one citation and one arrest make two.
                Assert.Equal(2, ((IList)OnDuty.Field(history, "_listRowHits")).Count);
            }
        }

        [Fact]
        public void ASettingChangedOnTheSettingsPageIsSavedToConfigIni()
        {
            using (var game = new OnDuty())
            {
                var settings = OnDuty.Page<SettingsPage>();

                OnDuty.ClickAt(settings, ((List<RectangleF>)OnDuty.Field(settings, "_tabHits"))[1]); // Behavior
                // One click on the row is expected to leave the setting false. The asserts check
                // the live config, a fresh Load from disk and the ini text, ignoring case in the
                // written value.
                OnDuty.ClickItem(settings, "_rowHits", row => (string)OnDuty.Field(OnDuty.Field(row, "Row"), "Label") == "Require stationary vehicle");

                Assert.False(Main.Config.RequireStationaryVehicle);
                Assert.False(PluginConfig.Load().RequireStationaryVehicle);
                Assert.Contains("RequireStationaryVehicle = False", File.ReadAllText(game.PluginConfigPath), StringComparison.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void TextsComeFromTheLocalizationCatalogOnceOnDuty()
        {
            using (var game = new OnDuty(goOnDuty: false))
            {
                // The catalog is written before going on duty so the plug-in loads it when duty
                // starts.
                File.WriteAllText(Path.Combine(game.PluginDir, "data", "localization.json"),
                    @"{ ""strings"": { ""vehicle"": { ""no_live_record_for_plate"": ""Kein Eintrag zu '{0}'."" } },
                        ""source"": { ""Pending review"": ""In Pruefung"" } }");
                OnDuty.GoOnDuty();

                // A keyed text found in the catalog replaces the fallback, and its {0} is filled
                // with the argument.
                Assert.Equal("Kein Eintrag zu 'XY 1'.", L.Format("vehicle.no_live_record_for_plate", "No live record found for plate '{0}'.", "XY 1"));
                Assert.Equal("In Pruefung", L.Source("Pending review"));
                // A source text with no entry comes back unchanged.
                Assert.Equal("Untouched", L.Source("Untouched"));
            }
        }
    }
}
