/*
 * Sets the default marketplace configuration on companies already on the platform, finding each by
 * the VAT in a row of an Excel sheet and writing a status back into that row. The workbook path,
 * the import configuration path, the marketplace and the portal come from appSettings. Rows above
 * the configuration's BeginDataLine go to ExtractCompaniesFromExcel.LoadIndexes, and the status
 * column that it shares through IDX_IMPORTED is then read on each data row. Each company's update
 * and its marketplace link are persisted in one TransactionScope per row. The marked workbook is
 * saved to a new timestamped copy even when the loop stops on an error.
 */
using System;
using System.Configuration;
using System.IO;
using System.Transactions;
using AlneDex.Entities.Community.Companies;
using Aspose.Cells;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.ImportConfiguration.MetaModels;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading
{
    /// <summary>
    /// Fixes the marketplace of companies that are already on the platform. The sheet is laid out
    /// like Companies, and the rows are marked with ExtractCompaniesFromExcel's status columns.
    /// </summary>
    public class ExtractCompaniesFixMktFromExcel
    {
        public static void ExcelDataAccess(TextWriter tw, string sheetName)
        {
            var start = DateTime.Now;
            tw.WriteLine("#Processing Companies Marketplace...");

            // Both paths are checked before the try, so a missing file throws out of the method
            // and no copy is saved.
            var excelFilePath = ConfigurationManager.AppSettings["ExcelFilePath"];
            if (!File.Exists(excelFilePath))
                throw new FileNotFoundException("ExcelFilePath not found.");

            var excel = new Workbook(excelFilePath);
            var worsheetProvider = excel.Worksheets[sheetName];

            var configurationFilePath = ConfigurationManager.AppSettings["ConfigurationFilePath"];
            if (!File.Exists(configurationFilePath))
                throw new FileNotFoundException("ConfigurationFilePath not found.");
            var configuration = ImportConfiguration.Deserialize(File.ReadAllBytes(configurationFilePath));
            // The ExcelColumn letter of this FieldMap entry gives the column that holds the VAT on
            // each row.
            var vatElement = configuration.FieldMap.Find(e => e.Path == "VAT");
            // It is reset before the loop, so only this sheet's header rows decide which status
            // column the data rows are checked against.
            ExtractCompaniesFromExcel.IDX_IMPORTED = -1;

            try
            {
                foreach (Row rowToProcess in worsheetProvider.Cells.Rows)
                {
                    if (rowToProcess.Index < configuration.BeginDataLine)
                    {
                        ExtractCompaniesFromExcel.LoadIndexes(rowToProcess);
                        continue;
                    }
                    else if (worsheetProvider.Cells[rowToProcess.Index, ExtractCompaniesFromExcel.IDX_IMPORTED].StringValue == "SUCCESS")
                    {
                        continue;
                    }

                    // The letter becomes a zero-based index, for example "C" gives 2.
                    string vat = rowToProcess[CellsHelper.ColumnNameToIndex(vatElement.ExcelColumn)].StringValue;
                    EntityList<Company> companies;
                    BusinessTransaction.PersistLog = false;
                    // The lookup has its own BusinessTransaction, disposed right after the query
                    // and outside any TransactionScope.
                    using (var transaction = new BusinessTransaction(typeof(ExtractCompaniesFixMktFromExcel).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                        companies = Company.Repository.GetCompanyByVAT(vat);

                    if (companies == null || companies.Count == 0)
                    {
                        // The reported row is one-based, so Index 4 is written as row 5.
                        ExtractCompaniesFromExcel.WriteErrorExcel(tw, worsheetProvider, rowToProcess.Index, string.Format("VAT [{0}] does not exist on Next Platform at row {1}; ", vat, rowToProcess.Index + 1));
                        continue;
                    }

                    // An error here marks only this row and the loop goes on; the outer catch
                    // instead stops the loop.
                    try
                    {
                        // The company and its marketplace configuration are kept together, or
                        // neither is.
                        using (TransactionScope persistScope = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
                        {
                            using (var transaction = new BusinessTransaction(typeof(ExtractCompaniesFixMktFromExcel).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                            {
                                // When several companies share the VAT, only the first one
                                // returned is changed.
                                Company comp = companies[0];
                                comp.DefaultMarketplaceConfiguration = ConfigurationManager.AppSettings["DefaultMarketplaceConfiguration"];
                                comp.Persist();

                                // A link is added only when the company has none; existing links
                                // are left as they are, whatever marketplace they name.
                                var configurations = CompanyMarketplaceConfigurations.Repository.CompanyGetMarketplaceConfigurationByCompanyCode(comp.Code);
                                if (configurations == null || configurations.Count == 0)
                                {
                                    CompanyMarketplaceConfigurations compMarketplaceConfiguration = new CompanyMarketplaceConfigurations();
                                    compMarketplaceConfiguration.Company = comp.Code;
                                    compMarketplaceConfiguration.Portal = ConfigurationManager.AppSettings["PortalCode"];
                                    compMarketplaceConfiguration.MarketplaceConfiguration = ConfigurationManager.AppSettings["DefaultMarketplaceConfiguration"];
                                    compMarketplaceConfiguration.Persist();
                                }

                                // The mark is written before Complete, so if marking throws, the
                                // scope is disposed uncompleted, rolls back, and the catch marks
                                // the row as an error.
                                ExtractCompaniesFromExcel.WriteSuccessExcel(worsheetProvider, rowToProcess.Index);
                                persistScope.Complete();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ExtractCompaniesFromExcel.WriteErrorExcel(tw, worsheetProvider, rowToProcess.Index, e.GetAllMessagesAndStackTrace());
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows after the failing one are not processed, but the finally block still saves
                // the marks made so far.
                tw.WriteLine(ex.GetAllMessagesAndStackTrace());
            }
            finally
            {
                // Like the Companies import, the marks go to a new timestamped copy.
                excel.Save(excelFilePath + "_" + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ".xlsx");
            }

            // The elapsed time is the difference from start, printed as a TimeSpan.
            tw.WriteLine(string.Format("- Finished! ({0})", DateTime.Now.Subtract(start)));
        }
    }
}
