/*
 * Runs ExtractCompaniesFixMktFromExcel over a one-row sheet and checks the company, its
 * marketplace configuration records, and the status and message columns written beside the data. A
 * known VAT gets DEFAULT as its default configuration and exactly one configuration record, even
 * after a second run. An unknown VAT is marked ERROR and no company is created for it.
 */
using System.IO;
using System.Linq;
using AlneDex.Entities.Community.Companies;
using ClosedXML.Excel;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading.Tests
{
    public class CompaniesFixMktTests
    {
        [Fact]
        public void AKnownCompanyGetsItsMarketplaceConfigurationOnceAlsoOnARerun()
        {
            TestPlatform platform = new TestPlatform();
            // The VAT matches the sheet row and the default starts as OLD, so a later DEFAULT
            // shows this company was updated rather than a new one added.
            Company alfa = new Company() { VAT = "500100200", IsActive = true, DefaultMarketplaceConfiguration = "OLD" };
            alfa.Persist();
            platform.Sheet("CompaniesFixMkt", TestPlatform.CompaniesHeader, new object[] { "Alfa Lda", "500100200", "POSSOCOMPRAR" });

            ExtractCompaniesFixMktFromExcel.ExcelDataAccess(platform.Log, "CompaniesFixMkt");
            IXLWorksheet copy = platform.Copy(platform.ExcelPath, "CompaniesFixMkt");
            // Removes the saved copy the first run wrote into the folder before running again;
            // Single also checks that exactly one such copy was written.
            File.Delete(Directory.GetFiles(platform.Folder, "Import.xlsx_*").Single());
            ExtractCompaniesFixMktFromExcel.ExcelDataAccess(platform.Log, "CompaniesFixMkt");

            Assert.Equal("SUCCESS", copy.Cell(2, 4).GetString());
            Assert.Equal("DEFAULT", Company.Repository.GetCompanyByVAT("500100200").Single().DefaultMarketplaceConfiguration);
            // Single after two runs: the rerun must not add a second configuration record for the
            // same company.
            CompanyMarketplaceConfigurations configuration = Assert.Single(CompanyMarketplaceConfigurations.Repository.CompanyGetMarketplaceConfigurationByCompanyCode(alfa.Code));
            Assert.Equal(new[] { "NEXT", "DEFAULT" }, new[] { configuration.Portal, configuration.MarketplaceConfiguration });
            Assert.Contains("- Finished!", platform.Log.ToString());
        }

        [Fact]
        public void AnUnknownVatIsMarkedError()
        {
            TestPlatform platform = new TestPlatform();
            platform.Sheet("CompaniesFixMkt", TestPlatform.CompaniesHeader, new object[] { "Beta SA", "500100300", "POSSOFORNECER" });

            ExtractCompaniesFixMktFromExcel.ExcelDataAccess(platform.Log, "CompaniesFixMkt");

            IXLWorksheet copy = platform.Copy(platform.ExcelPath, "CompaniesFixMkt");
            Assert.Equal("ERROR", copy.Cell(2, 4).GetString());
            Assert.Equal("VAT [500100300] does not exist on Next Platform at row 2; ", copy.Cell(2, 5).GetString());
            Assert.Empty(Company.Repository.GetCompanyByVAT("500100300"));
        }
    }
}
