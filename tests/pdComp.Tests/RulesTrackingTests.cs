/*
 * Checks the vehicle BOLO registry, which keys BOLOs by plate and saves them to a JSON file in the
 * store directory. The tests cover how plates and reasons are trimmed and how plates are
 * upper-cased. They check that a repeated plate replaces its BOLO and that clearing a plate works
 * once. They also check that vehicle snapshots are saved only when the car's data changes, and how
 * a saved file with duplicates, blank entries or corrupt JSON loads. A new registry in the same
 * GameFolder reads the saved file.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using pdComp.Tracking;
using Xunit;

namespace pdComp.Tests
{
    /// <summary>Vehicle BOLOs: plate matching, replacement, removal, the look-alike snapshot and the file.</summary>
    public class RulesTrackingTests
    {
        [Fact]
        public void BolosAreKeyedByTheTrimmedUpperCasePlateReplacedWholeAndClearedOnce()
        {
            using (new GameFolder())
            {
                var bolos = new VehicleBoloRegistry();

                // Plate and reason are both trimmed and the plate is upper-cased; a blank reason
                // falls back to the default checked next.
                var first = bolos.Create(" ab12 cd ", "  ");
                Assert.Equal("AB12 CD", first.Plate);
                Assert.Equal("Fleeing and Evading", first.Reason);
                // A plate that trims to nothing creates no BOLO.
                Assert.Null(bolos.Create("   ", "Stolen"));
                Assert.True(bolos.IsActive("Ab12 Cd"));
                // Only the outer spaces and case are ignored; inner spaces stay part of the key,
                // so AB12CD does not match.
                Assert.False(bolos.IsActive("AB12CD"));

                bolos.MarkMaterialized("ab12 cd");
                Assert.Equal(1, bolos.Get("AB12 CD").MaterializedCount);
                // Creating a BOLO for an existing plate replaces the whole entry, so the
                // materialized count goes back from 1 to 0.
                var replaced = bolos.Create("AB12 CD", " Armed robbery ");
                bolos.Create("ZZ 9", "Stolen");
                Assert.Equal(0, bolos.Get("ab12 cd").MaterializedCount);
                Assert.Equal("Armed robbery", replaced.Reason);
                // All lists ZZ 9, which was created last, ahead of the replaced AB12 CD.
                Assert.Equal(new[] { "ZZ 9", "AB12 CD" }, bolos.All.Select(b => b.Plate));

                // Clearing succeeds once for the normalised plate; a repeat clear, or a null
                // plate, returns false.
                Assert.True(bolos.Clear(" zz 9"));
                Assert.False(bolos.Clear("ZZ 9"));
                Assert.False(bolos.Clear(null));

                var reloaded = new VehicleBoloRegistry();
                Assert.Equal(new[] { "AB12 CD" }, reloaded.All.Select(b => b.Plate));
                Assert.Equal("Armed robbery", reloaded.Get("ab12 cd").Reason);
            }
        }

        [Fact]
        public void TheLookAlikeSnapshotIsRewrittenOnlyWhenTheCarChanges()
        {
            using (new GameFolder())
            {
                Rage.Host.Reset();
                var bolos = new VehicleBoloRegistry();
                var car = Rage.Host.AddVehicle("LSPD 1", "buffalo", primary: Color.Black, secondary: Color.White);
                bolos.Create("lspd 1", "Stolen");

                // The first capture records the model and colours and returns true, and an
                // identical second capture returns false.
                Assert.True(bolos.CaptureVehicleSnapshot("LSPD 1", car));
                Assert.False(bolos.CaptureVehicleSnapshot("lspd 1", car));
                car.PrimaryColor = Color.Red;
                // Changing a colour makes the snapshot differ, so this capture returns true again.
                Assert.True(bolos.CaptureVehicleSnapshot("LSPD 1", car));
                // A plate with no BOLO captures nothing.
                Assert.False(bolos.CaptureVehicleSnapshot("OTHER", car));

                // A new registry reads the file, which shows that the red snapshot was saved with
                // its colours stored as ARGB integers.
                var bolo = new VehicleBoloRegistry().Get("LSPD 1");
                Assert.Equal("buffalo", bolo.ModelName);
                Assert.Equal(Color.Red.ToArgb(), bolo.PrimaryColorArgb);
                Assert.Equal(Color.White.ToArgb(), bolo.SecondaryColorArgb);

                car.Delete();
                // After the car is deleted, capture returns false.
                Assert.False(bolos.CaptureVehicleSnapshot("LSPD 1", car));
            }
        }

        [Theory]
        [InlineData("[ { \"Plate\": \"abc 1\" }, { \"Plate\": \" ABC 1 \", \"Reason\": \"later\" }, { \"Plate\": \" \" }, null ]", "ABC 1", "later")]
        [InlineData("[ { \"Plate\": ", null, null)]
        public void TheSavedFileLoadsWithPlatesNormalisedLaterEntriesWinningAndACorruptFileEmpty(string json, string plate, string reason)
        {
            using (var folder = new GameFolder())
            {
                // The test creates the store directory itself because no registry has saved into
                // this folder yet.
                Directory.CreateDirectory(Path.Combine(folder.DataDir, "store"));
                File.WriteAllText(Path.Combine(folder.DataDir, "store", "vehicle_bolos.json"), json);

                var bolos = new VehicleBoloRegistry();

                // In the first file, both plates normalise to ABC 1, the later entry's reason
                // wins, and the blank plate and the null entry are dropped; the truncated file
                // loads with no BOLOs.
                Assert.Equal(plate == null ? 0 : 1, bolos.Count);
                if (plate != null)
                    Assert.Equal(reason, bolos.Get(plate).Reason);
            }
        }
    }
}
