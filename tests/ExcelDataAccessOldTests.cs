/*
 * Checks the older import path, which logs the identifiers of the workbook and configuration
 * files, the transaction result and the persisted count.
 */
using AlneDex.Entities.Community.Companies;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading.Tests
{
    public class ExcelDataAccessOldTests
    {
        [Fact]
        public void TheArchivedWorkbookIsImportedAndTheResultLogged()
        {
            TestPlatform platform = new TestPlatform();
            platform.Sheet("Companies", TestPlatform.CompaniesHeader,
                new object[] { "Alfa Lda", "500100200", "POSSOCOMPRAR" },
                new object[] { "Beta SA", "500100300", "COMPRAR" },
                new object[] { "Gama Lda", "500100400", "POSSOFORNECER" });

            ExtractCompaniesFromExcel.ExcelDataAccessOld(platform.Log, "Companies");

            string log = platform.Log.ToString();
            // Each identifier is expected as 32 lowercase hex digits.
            Assert.Matches("Excel File ID: [0-9a-f]{32}", log);
            Assert.Matches("Configuration File ID: [0-9a-f]{32}", log);
            // The result is False because row 3 fails, yet the two valid rows are still persisted,
            // as the count and the repository checks below expect.
            Assert.Contains("Transaction Result: False", log);
            Assert.Contains("Persisted Entities: 2", log);
            // Sheet row 3 is reported as its Row.Index 2 plus 1.
            Assert.Contains("Invalid value [COMPRAR] for [WantToDO] at row 3; ", log);
            Assert.Equal("DEFAULT", Assert.Single(Company.Repository.GetCompanyByVAT("500100200")).DefaultMarketplaceConfiguration);
            Assert.Single(Company.Repository.GetCompanyByVAT("500100400"));
            Assert.Empty(Company.Repository.GetCompanyByVAT("500100300"));
        }
    }
}
