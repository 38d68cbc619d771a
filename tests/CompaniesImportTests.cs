/*
 * Checks the company import from a sheet of name, VAT and WantToDO columns. New companies are
 * persisted as active and accredited with DEFAULT as their marketplace configuration, and their
 * buyer and supplier flags follow WantToDO. Each data row is marked SUCCESS or ERROR in the first
 * column past the header, with the reason in the column after it. A failing row does not stop the
 * rows after it, and a rerun on the saved copy skips its SUCCESS rows.
 */
using System.IO;
using System.Linq;
using AlneDex.Entities.Community.Companies;
using ClosedXML.Excel;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading.Tests
{
    public class CompaniesImportTests
    {
        [Fact]
        public void EachNewCompanyIsPersistedWithItsMarketplaceAndMarkedSuccess()
        {
            TestPlatform platform = new TestPlatform();
            platform.Sheet("Companies", TestPlatform.CompaniesHeader,
                new object[] { "Alfa Lda", "500100200", "POSSOCOMPRAR" },
                new object[] { "Beta SA", "500100300", "POSSOFORNECER" },
                new object[] { "Gama Lda", "500100400", "POSSOCOMPRAREFORNECER" });

            ExtractCompaniesFromExcel.ExcelDataAccess(platform.Log, "Companies");

            Company alfa = Assert.Single(Company.Repository.GetCompanyByVAT("500100200"));
            Assert.Equal("Alfa Lda", alfa.CommercialName);
            Assert.True(alfa.IsActive && alfa.IsAccredited);
            Assert.Equal("DEFAULT", alfa.DefaultMarketplaceConfiguration);
            // Row by row, POSSOCOMPRAR makes a buyer only, POSSOFORNECER a supplier only and
            // POSSOCOMPRAREFORNECER both, so the buyer flags read true, false, true and the
            // supplier flags on the next line read false, true, true.
            Assert.Equal(new[] { true, false, true }, new[] { "500100200", "500100300", "500100400" }.Select(vat => Company.Repository.GetCompanyByVAT(vat)[0].IsBuyer));
            Assert.Equal(new[] { false, true, true }, new[] { "500100200", "500100300", "500100400" }.Select(vat => Company.Repository.GetCompanyByVAT(vat)[0].IsSupplier));
            CompanyMarketplaceConfigurations configuration = Assert.Single(CompanyMarketplaceConfigurations.Repository.CompanyGetMarketplaceConfigurationByCompanyCode(alfa.Code));
            Assert.Equal(new[] { "NEXT", "DEFAULT" }, new[] { configuration.Portal, configuration.MarketplaceConfiguration });

            IXLWorksheet copy = platform.Copy(platform.ExcelPath, "Companies");
            // Column 4 is the first past the three header cells, and rows 2 to 4 are the data rows
            // under the header in row 1.
            Assert.All(new[] { 2, 3, 4 }, row => Assert.Equal("SUCCESS", copy.Cell(row, 4).GetString()));
            Assert.Contains("- Finished!", platform.Log.ToString());
        }

        [Fact]
        public void AnExistingVatOrAMissingOrInvalidWantToDoIsMarkedErrorWhileTheOtherRowsGoOn()
        {
            TestPlatform platform = new TestPlatform();
            new Company() { VAT = "500100200", IsActive = true }.Persist();
            platform.Sheet("Companies", TestPlatform.CompaniesHeader,
                new object[] { "Alfa Lda", "500100200", "POSSOCOMPRAR" },
                new object[] { "Beta SA", "500100300" },
                new object[] { "Delta SA", "500100500", "COMPRAR" },
                new object[] { "Gama Lda", "500100400", "POSSOFORNECER" });

            ExtractCompaniesFromExcel.ExcelDataAccess(platform.Log, "Companies");

            IXLWorksheet copy = platform.Copy(platform.ExcelPath, "Companies");
            Assert.Equal(new[] { "ERROR", "ERROR", "ERROR", "SUCCESS" }, new[] { 2, 3, 4, 5 }.Select(row => copy.Cell(row, 4).GetString()));
            Assert.StartsWith("VAT [500100200] already exists on Next Platform at row 2;", copy.Cell(2, 5).GetString());
            // The row with no WantToDO cell is not skipped: it fails with the message for reading
            // an empty nullable value.
            Assert.StartsWith("Nullable object must have a value.", copy.Cell(3, 5).GetString());
            // COMPRAR is not a member of the enum, so FillFromExcelRow throws and records Invalid
            // value [COMPRAR] for [WantToDO]; sheet row 4 has the zero-based Index 3, which is
            // reported as 3 + 1 = 4.
            Assert.Contains("[WantToDO] at row 4", copy.Cell(4, 5).GetString());
            Assert.Contains("already exists on Next Platform", platform.Log.ToString());
            // The existing company stays single, and of the rows around the failures only the
            // valid last one is persisted.
            Assert.Single(Company.Repository.GetCompanyByVAT("500100200"));
            Assert.Empty(Company.Repository.GetCompanyByVAT("500100300"));
            Assert.Empty(Company.Repository.GetCompanyByVAT("500100500"));
            Assert.Single(Company.Repository.GetCompanyByVAT("500100400"));
        }

        [Fact]
        public void TheStatusGoesPastTheLastHeaderCellAlsoWhenACellBeforeItIsEmpty()
        {
            TestPlatform platform = new TestPlatform();
            // The fourth header cell is empty, so the status must still go after Notes in column 6
            // rather than fill the gap; the expected texts leave out the empty cell.
            platform.Sheet("Companies", new[] { "Commercial Name", "VAT", "Want To DO", null, "Notes" },
                new object[] { "Alfa Lda", "500100200", "POSSOCOMPRAR", null, "Key account" });

            ExtractCompaniesFromExcel.ExcelDataAccess(platform.Log, "Companies");

            Assert.Equal(new[] { "Alfa Lda", "500100200", "POSSOCOMPRAR", "Key account", "SUCCESS" }, TestPlatform.Texts(platform.Copy(platform.ExcelPath, "Companies"), 2));
        }

        [Fact]
        public void ARerunOnTheSavedCopySkipsTheSuccessRows()
        {
            TestPlatform platform = new TestPlatform();
            platform.Sheet("Companies", TestPlatform.CompaniesHeader,
                new object[] { "Alfa Lda", "500100200", "POSSOCOMPRAR" },
                new object[] { "Beta SA", "500100300" });
            ExtractCompaniesFromExcel.ExcelDataAccess(platform.Log, "Companies");
            string copyPath = Directory.GetFiles(platform.Folder, "Import.xlsx_*").Single();
            // Points the next run at the copy the first run saved, which holds SUCCESS for row 2
            // and ERROR for row 3.
            TestPlatform.Set("ExcelFilePath", copyPath);

            ExtractCompaniesFromExcel.ExcelDataAccess(platform.Log, "Companies");

            IXLWorksheet rerun = platform.Copy(copyPath, "Companies");
            Assert.Equal(new[] { "SUCCESS", "ERROR" }, new[] { 2, 3 }.Select(row => rerun.Cell(row, 4).GetString()));
            Assert.Equal(string.Empty, rerun.Cell(2, 5).GetString());
            // With no already-exists message in the log, the SUCCESS row was skipped rather than
            // imported again and refused, and its message cell stays empty.
            Assert.DoesNotContain("already exists", platform.Log.ToString());
            Assert.Single(Company.Repository.GetCompanyByVAT("500100200"));
        }
    }
}
