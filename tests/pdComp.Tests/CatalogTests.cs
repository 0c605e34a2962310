/*
 * Loads charges from a charges.json placed in a fresh game folder. Rows with a code under either
 * Code or Statute are kept as they are. A row with only a description is given a generated code,
 * and an empty object or a null is dropped.
 */
using System.Linq;
using pdComp.Data.Models;
using pdComp.Storage;
using Xunit;

namespace pdComp.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void ChargeRowsWithoutCodeOrSeverityAreRepairedAndEmptyRowsSkipped()
        {
            using (var folder = new GameFolder())
            {
                folder.WriteData("charges.json", @"[
                    { ""Code"": ""PC 459"", ""Description"": ""Burglary"", ""Severity"": ""Felony"" },
                    { ""Statute"": ""PC 484"", ""Description"": ""Petty theft"", ""LegalClass"": ""Misdemeanor"" },
                    { ""Description"": ""Loitering with intent"" },
                    { },
                    null
                ]");

                var charges = CatalogLoader.LoadCharges();

                // The fourth and fifth entries give no charge, so exactly three remain, in file
                // order.
                Assert.Equal(new[] { "PC 459", "PC 484", "CUSTOM.CHARGE.003" }, charges.Select(c => c.ChargeCode));
                Assert.Equal(ChargeSeverity.Felony, charges[0].Severity);
                // LegalClass fills the severity just as Severity does.
                Assert.Equal(ChargeSeverity.Misdemeanor, charges[1].Severity);
                Assert.Equal("Loitering with intent", charges[2].Description);
            }
        }
    }
}
