/*
 * Checks the financial import, whose rows hold fiscal year, revenue change, EBITDA and the company
 * VAT. Every year of a company is saved, and its profile selects the latest year. A missing or
 * invalid mandatory field, a company that already has financial data, or an unknown VAT leaves
 * none of the sheet's records saved.
 */
using System;
using System.Linq;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Directory;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading.Tests
{
    public class FinancialImportTests
    {
        private static readonly string[] Header = { "Fiscal Year", "Revenue", "EBITDA", "Company Fiscal Id" };

        [Fact]
        public void EveryYearIsSavedAndTheProfilePointsAtTheLatest()
        {
            TestPlatform platform = new TestPlatform();
            Company alfa = TestPlatform.NewCompany("500100200");
            Company beta = TestPlatform.NewCompany("500100300");
            // The first company's years come out of order (2022, 2024, 2023), so the selected year
            // must be the highest rather than the last row; the second company's EBITDA text 9E+4
            // is expected to read as 90000.
            platform.Sheet("Financial", Header,
                new object[] { 2022, "5%", 120000.5, "500100200" },
                new object[] { 2024, "9%", 160000, "500100200" },
                new object[] { 2023, "8%", 150000, "500100200" },
                new object[] { 2023, "3%", "9E+4", "500100300" });

            FinancialExctract.ExcelDataAccess(platform.Log, "Financial");

            Assert.Equal(new[] { 2022, 2023, 2024 }, Financial.Repository.ByCompanyFinancialRecords(alfa.Id, false).Select(f => f.FiscalYear).OrderBy(y => y));
            Assert.Equal(120000.5m, Financial.Repository.ByCompanyFinancialRecords(alfa.Id, false).Single(f => f.FiscalYear == 2022).EBITDA);
            Assert.Equal(2024, CompanyProfile.Repository.GetByOwner(alfa.Id).Single().SelectedFiscalYear.FiscalYear);
            Assert.Equal("3%", CompanyProfile.Repository.GetByOwner(beta.Id).Single().SelectedFiscalYear.RevenueChange);
            Assert.Equal(90000m, CompanyProfile.Repository.GetByOwner(beta.Id).Single().SelectedFiscalYear.EBITDA);
        }

        [Fact]
        public void AMissingOrInvalidMandatoryFieldSavesNothing()
        {
            TestPlatform platform = new TestPlatform();
            Company alfa = TestPlatform.NewCompany("500100200");
            // 20X3 is not a year and the third row has no revenue; both rows are reported, and
            // nothing from the sheet is saved, not even the valid first row.
            platform.Sheet("Financial", Header,
                new object[] { 2022, "5%", 120000, "500100200" },
                new object[] { "20X3", "8%", 150000, "500100200" },
                new object[] { 2024, null, 160000, "500100200" });

            FinancialExctract.ExcelDataAccess(platform.Log, "Financial");

            string log = platform.Log.ToString();
            // Row numbers in these messages count data rows from zero, so the second data row is
            // row 1 and the third is row 2.
            Assert.Contains("Invalid data in mandatory field Fiscal Year at row 1", log);
            Assert.Contains("Missing data in mandatory field at row 2", log);
            Assert.Contains("Please verify mandatory data", log);
            Assert.Empty(Financial.Repository.ByCompanyFinancialRecords(alfa.Id, false));
        }

        [Fact]
        public void ACompanyThatAlreadyHasFinancialDataSavesNothing()
        {
            TestPlatform platform = new TestPlatform();
            Company alfa = TestPlatform.NewCompany("500100200");
            Company beta = TestPlatform.NewCompany("500100300");
            // Gives the first company financial data before the run, so both its sheet row and the
            // second company's valid row must be refused.
            Financial.Repository.Save(new Financial() { FiscalYear = 2020, RevenueChange = "1%", CompanyFinancialRecords = alfa });
            platform.Sheet("Financial", Header,
                new object[] { 2022, "5%", 120000, "500100200" },
                new object[] { 2022, "3%", 90000, "500100300" });

            FinancialExctract.ExcelDataAccess(platform.Log, "Financial");

            Assert.Contains("The company with commercial name Company 500100200 already has financial data", platform.Log.ToString());
            Assert.Single(Financial.Repository.ByCompanyFinancialRecords(alfa.Id, false));
            Assert.Empty(Financial.Repository.ByCompanyFinancialRecords(beta.Id, false));
        }

        [Fact]
        public void AnUnknownVatAbortsTheRun()
        {
            TestPlatform platform = new TestPlatform();
            Company alfa = TestPlatform.NewCompany("500100200");
            platform.Sheet("Financial", Header,
                new object[] { 2022, "5%", 120000, "500100200" },
                new object[] { 2022, "3%", 90000, "999999999" });

            // The unknown VAT in the last row raises a plain Exception out of ExcelDataAccess
            // instead of a logged message, and the earlier valid row is not saved.
            Exception error = Assert.Throws<Exception>(() => FinancialExctract.ExcelDataAccess(platform.Log, "Financial"));

            Assert.Equal("Company with VAT 999999999 does not exist.", error.Message);
            Assert.Empty(Financial.Repository.ByCompanyFinancialRecords(alfa.Id, false));
        }
    }
}
