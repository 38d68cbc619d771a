/*
 * Imports companies from one worksheet of a workbook into the platform and writes each row's
 * outcome back into the sheet. ExcelDataAccess reads the workbook and import configuration paths
 * from app settings. Header rows set two status columns through LoadIndexes, and data rows already
 * marked SUCCESS are skipped. Every other row is checked for a duplicate VAT, mapped into a
 * Company, and persisted with its marketplace configuration inside a transaction scope. The row is
 * then marked by WriteSuccessExcel or WriteErrorExcel, and the workbook is saved as a timestamped
 * copy. ExcelDataAccessOld instead uploads both files to the archive and runs
 * CompanyImportFromExcelBusinessTransaction on them.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using AlneDex.Entities.Community.Companies.BusinessTransactions;
using System.IO;
using AlneDex.Archive.Client;
using Aspose.Cells;
using AlneDex.Entities.Community.Companies;
using Fenlalio.CommonLibrary.ImportConfiguration.MetaModels;
using System.Configuration;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Collections;
using System.Text;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading
{
    /// <summary>
    /// The status and error column indexes live in static fields, so the write helpers only work
    /// after LoadIndexes has run for the current sheet.
    /// </summary>
    public class ExtractCompaniesFromExcel
    {
        /// <summary>
        /// Both column indexes start at -1 and are only set by LoadIndexes from the header rows.
        /// They are static, so each import sets IDX_IMPORTED back to -1 before it reads its sheet.
        /// </summary>
        internal static int IDX_IMPORTED = -1;
        private static int IDX_ERROR_MESSAGE = -1;

        /// <summary>
        /// Rows are processed one at a time, and each row's failure is recorded in its own status
        /// cells while the loop continues. An exception that escapes the row handling is written to
        /// tw and ends the loop, but the workbook is still saved with the statuses written so far.
        /// </summary>
        public static void ExcelDataAccess(TextWriter tw, string sheetName)
        {
            var start = DateTime.Now;
            tw.WriteLine("#Processing Companies...");

            var excelFilePath = ConfigurationManager.AppSettings["ExcelFilePath"];
            // A missing workbook or configuration file throws before the try block, so nothing is
            // processed or saved.
            if (!File.Exists(excelFilePath))
                throw new FileNotFoundException("ExcelFilePath not found.");

            var excel = new Workbook(excelFilePath);
            var worsheetProvider = excel.Worksheets[sheetName];

            var configurationFilePath = ConfigurationManager.AppSettings["ConfigurationFilePath"];
            if (!File.Exists(configurationFilePath))
                throw new FileNotFoundException("ConfigurationFilePath not found.");
            var fileBytes = File.ReadAllBytes(configurationFilePath);
            var configuration = ImportConfiguration.Deserialize(fileBytes);
            // LoadIndexes only computes when IDX_IMPORTED is at most 0, so a value left by an
            // earlier call would otherwise be reused for this sheet.
            IDX_IMPORTED = -1;

            try
            {                
                foreach (Row rowToProcess in worsheetProvider.Cells.Rows)
                {
                    // Rows before BeginDataLine count as headers. Only the first header row that
                    // yields a positive index sets the status columns.
                    if (rowToProcess.Index < configuration.BeginDataLine)
                    {
                        LoadIndexes(rowToProcess);
                        continue;
                    }

                    else if (worsheetProvider.Cells[rowToProcess.Index, IDX_IMPORTED] != null && worsheetProvider.Cells[rowToProcess.Index, IDX_IMPORTED].StringValue == "SUCCESS")
                    {
                        // Rows already marked SUCCESS by an earlier run are not imported again.
                        // Rows marked ERROR are retried.
                        continue;
                    }

                    string errorMessage;
                    // The duplicate VAT check runs before the transaction scope opens, so a
                    // rejected row opens no scope.
                    if (!IsDataToImportValid(rowToProcess, configuration.FieldMap, out errorMessage))
                    {
                        WriteErrorExcel(tw, worsheetProvider, rowToProcess.Index, errorMessage);
                    }
                    else
                    {
                        // FillFromExcelRow adds mapping problems to this list instead of throwing.
                        var errorMessages = new CustomList<string>();

                        try
                        {
                            // Complete is called only after both records persist and the row is
                            // marked. Leaving early, through the continue below or an exception,
                            // disposes the scope without completing it.
                            using (TransactionScope persistScope = new TransactionScope(
                                TransactionScopeOption.Required,
                                BaseEntity.DefaultTransactionOptions))
                            {
                                // The static flag is set again before each transaction, because
                                // IsDataToImportValid sets it too.
                                BusinessTransaction.PersistLog = false;
                                using (var transaction = new BusinessTransaction(typeof(ExtractCompaniesFromExcel).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                                {
                                    Company comp = new Company();
                                    comp.FillFromExcelRow(rowToProcess, configuration.FieldMap, errorMessages);

                                    if (errorMessages.Count > 0)
                                    {
                                        WriteErrorExcel(tw, worsheetProvider, rowToProcess.Index, errorMessages);
                                        continue;
                                    }

                                    comp.IsActive = true;
                                    comp.IsAccredited = true;

                                    comp.IndependentWorker = false;
                                    comp.AllowFenlalioConnect = false;
                                    comp.TeamsLimitedUsersAccess = false;
                                    // WantToDO maps to the two role flags. POSSOCOMPRAREFORNECER
                                    // sets both, POSSOCOMPRAR sets only IsBuyer, POSSOFORNECER
                                    // sets only IsSupplier, and any other value sets neither.
                                    comp.IsBuyer = (comp.WantToDO.Value == WantToDOEnum.POSSOCOMPRAREFORNECER || (comp.WantToDO.Value == WantToDOEnum.POSSOCOMPRAR) ? true : false);
                                    comp.IsSupplier = (comp.WantToDO.Value == WantToDOEnum.POSSOCOMPRAREFORNECER || (comp.WantToDO.Value == WantToDOEnum.POSSOFORNECER) ? true : false);
                                    // The same app setting is stored on the company and on its
                                    // marketplace configuration record below.
                                    comp.DefaultMarketplaceConfiguration = ConfigurationManager.AppSettings["DefaultMarketplaceConfiguration"];
                                    comp.Persist();

                                    // A configuration record is created only when none exists yet
                                    // for the persisted company's Code.
                                    var configurations = CompanyMarketplaceConfigurations.Repository.CompanyGetMarketplaceConfigurationByCompanyCode(comp.Code);
                                    if (configurations == null || configurations.Count == 0)
                                    {
                                        CompanyMarketplaceConfigurations compMarketplaceConfiguration = new CompanyMarketplaceConfigurations();
                                        compMarketplaceConfiguration.Company = comp.Code;
                                        compMarketplaceConfiguration.Portal = ConfigurationManager.AppSettings["PortalCode"];
                                        compMarketplaceConfiguration.MarketplaceConfiguration = (ConfigurationManager.AppSettings["DefaultMarketplaceConfiguration"]);
                                        compMarketplaceConfiguration.Persist();
                                    }

                                    // The row is marked SUCCESS before Complete. If Complete
                                    // throws, the catch below overwrites the mark with ERROR.
                                    WriteSuccessExcel(worsheetProvider, rowToProcess.Index);
                                    persistScope.Complete();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // The full message and stack trace go both to tw and into the row's
                            // error cell.
                            WriteErrorExcel(tw, worsheetProvider, rowToProcess.Index, e.GetAllMessagesAndStackTrace());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This handler catches exceptions from header handling or cell reads that occur
                // outside the per-row try.
                tw.WriteLine(ex.GetAllMessagesAndStackTrace());
            }
            finally
            {
                // The copy's name is the original path plus an underscore, the local time as
                // year-month-day hour.minute.second, and ".xlsx", so the source file is left
                // unchanged.
                excel.Save((excelFilePath + "_" + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ".xlsx"));
            }

            // The elapsed TimeSpan since the start of the run is printed.
            tw.WriteLine(string.Format("- Finished! ({0})",DateTime.Now.Subtract(start)));
        }

        /// <summary>
        /// The status column is placed right after the row's last cell, and the error column after
        /// that. For example, if the last cell is in column index 4, IDX_IMPORTED becomes 5 and
        /// IDX_ERROR_MESSAGE becomes 6.
        /// </summary>
        internal static void LoadIndexes(Row rowToProcess)
        {
            // A row with no cells leaves IDX_IMPORTED at 0, so the next header row is still
            // allowed to set the indexes.
            if (IDX_IMPORTED <= 0)
            {
                int currIdx = 0;
                foreach (Cell currCell in rowToProcess)
                {
                    // Only the last cell enumerated counts, since each iteration overwrites
                    // currIdx.
                    currIdx = currCell.Column + 1;
                }

                // The post-increment gives IDX_IMPORTED the current value and the error column the
                // next one.
                IDX_IMPORTED = currIdx++;
                IDX_ERROR_MESSAGE = currIdx;
            }
        }

        /// <summary>
        /// Only field map entries whose Path is "VAT" are checked; all other entries pass. The
        /// method returns true with a null message when nothing fails.
        /// </summary>
        private static bool IsDataToImportValid(Row rowToProcess, List<FieldMapElement> config, out string errorMessage)
        {
            bool result = true;
            var sbMessage = new StringBuilder();
            errorMessage = null;

            foreach (FieldMapElement currentElement in config)
            {
                switch (currentElement.Path)
                {
                    case "VAT":
                        // An empty VAT cell skips the lookup, and the row is accepted here.
                        if (rowToProcess[CellsHelper.ColumnNameToIndex(currentElement.ExcelColumn)].Value != null)
                        {
                            EntityList<Company> companies = null;
                            string vat = rowToProcess[CellsHelper.ColumnNameToIndex(currentElement.ExcelColumn)].StringValue;

                            BusinessTransaction.PersistLog = false;
                            // The lookup runs inside its own BusinessTransaction, which is
                            // disposed right after the query.
                            using (var transaction = new BusinessTransaction(typeof(ExtractCompaniesFromExcel).FullName, new ApplicationInfo() { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo() { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode, CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name }, new ProcessInfo(), false))
                                companies = Company.Repository.GetCompanyByVAT(vat);

                            // Any existing company with the same VAT rejects the row.
                            if (companies != null && companies.Count > 0)
                            {
                                result = false;
                                // The reported row number is 1-based. For example, Index 9 is
                                // reported as row 10.
                                sbMessage.AppendLine(string.Format("VAT [{0}] already exists on Next Platform at row {1}; ", vat, rowToProcess.Index + 1));
                            }
                        }
                        break;
                }
            }

            // The message is set only on failure, so callers see null on success.
            if (!result)
                errorMessage = sbMessage.ToString();

            return result;
        }

        /// <summary>
        /// Joins the messages one per line and passes them to the string overload.
        /// </summary>
        private static void WriteErrorExcel(TextWriter tw, Worksheet workSheet, int rowIndex, IEnumerable<string> errorMessages)
        {
            StringBuilder errorMessage = new StringBuilder();
            foreach (var message in errorMessages)
            {
                errorMessage.AppendLine(message);
            }

            WriteErrorExcel(tw, workSheet, rowIndex, errorMessage.ToString());
        }

        /// <summary>
        /// The row's status column gets ERROR and the column after it gets the message text.
        /// </summary>
        internal static void WriteErrorExcel(TextWriter tw, Worksheet workSheet, int rowIndex, string errorMessage)
        {
            tw.WriteLine(errorMessage);

            workSheet.Cells[rowIndex, IDX_IMPORTED].Value = "ERROR";
            workSheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = errorMessage;
        }

        /// <summary>
        /// Passing a null message clears error text left in that cell by an earlier failed run of
        /// the same row.
        /// </summary>
        internal static void WriteSuccessExcel(Worksheet workSheet, int rowIndex, string message = null)
        {
            workSheet.Cells[rowIndex, IDX_IMPORTED].Value = "SUCCESS";
            workSheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = message;
        }

        /// <summary>
        /// Uploads the workbook and configuration file to the archive as temporary files, then runs
        /// the server-side import transaction with their IDs. It prints the transaction's success
        /// flag, persisted entity count and error messages. The session culture and language are
        /// fixed to "pt".
        /// </summary>
        public static void ExcelDataAccessOld(TextWriter tw, string sheetName)
        {

            tw.WriteLine("Store Excel File in Archive... ");

            string fileId = StoreFileInArchive(ConfigurationManager.AppSettings["ExcelFilePath"],
                                               ConfigurationManager.AppSettings["ExcelFileName"],
                                               CommonSettings.SystemUserCode,
                                               CommonSettings.SystemCompanyCode);

            tw.WriteLine("Excel File ID: {0}", fileId);

            tw.WriteLine("Store Confuraiton File in Archive... ");

            string configurationFileId = StoreFileInArchive(ConfigurationManager.AppSettings["ConfigurationFilePath"],
                                                            ConfigurationManager.AppSettings["ConfigurationFileName"],
                                                            CommonSettings.SystemUserCode,
                                                            CommonSettings.SystemCompanyCode);

            tw.WriteLine("Configuration File ID: {0}", configurationFileId);

            // The output is given an initial value before the branch and is replaced by the
            // transaction's Output when the import runs.
            var output = new CompanyImportFromExcelBusinessTransactionOuput();

            // The import runs only when both uploads returned a non-empty ID.
            if (!string.IsNullOrEmpty(fileId) && !string.IsNullOrEmpty(configurationFileId))          
            {


                using (CompanyImportFromExcelBusinessTransaction transaction = new CompanyImportFromExcelBusinessTransaction(
                                                                                            new ApplicationInfo()
                                                                                            {
                                                                                                ClientApplicationName = CommonSettings.ApplicationName,
                                                                                                ClientApplicationDateTime = DateTime.UtcNow
                                                                                            },
                                                                                            new SessionInfo()
                                                                                            {
                                                                                                ResponsibleUser = CommonSettings.SystemUserCode,
                                                                                                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                                                                                CultureCode = "pt",
                                                                                                LanguageCode = "pt"
                                                                                            },
                                                                                            new ProcessInfo()))
                {
                    tw.WriteLine("Initialize Input Transaction");
                    // initialize input
                    transaction.Input = new CompanyImportFromExcelBusinessTransactionInput();
                    transaction.Input.ConfigurationFileId = configurationFileId;
                    transaction.Input.ExcelFileId = fileId;
                    transaction.Input.SheetName = sheetName;
                    transaction.Input.Marketplace = ConfigurationManager.AppSettings["DefaultMarketplaceConfiguration"];

                    tw.WriteLine("Execute Transaction");

                    // execute
                    transaction.Execute();

                    tw.WriteLine("getting Output from Transaction");

                    // access output
                    output = transaction.Output;
                }

                // Output is read after the transaction's using block has ended.
                tw.WriteLine("Transaction Result: " + output.Success);
                tw.WriteLine("Persisted Entities: " + output.PersistedEntities);

                if (output.ErrorMessages.Count > 0)
                {
                    tw.WriteLine("Error Message Log:");

                    foreach (string errorMessage in output.ErrorMessages)
                    {
                        tw.WriteLine(errorMessage);
                    }
                }

                tw.WriteLine("Import Companies: Finished");
            }
            else
            {
                tw.WriteLine("Files aren't in Archive.");
            }

        }

        /// <summary>
        /// Reads the whole file into memory and returns the ID that StoreTempFileFromByteArr gives
        /// for the stored bytes.
        /// </summary>
        private static string StoreFileInArchive(string filePath, string fileName, string userCode, string companyCode) 
        {
            string result;
            ClientArchive archive = new ClientArchive();

            var fileBytes = File.ReadAllBytes(filePath);

            result = archive.StoreTempFileFromByteArr(fileName, fileBytes, userCode, companyCode);

            return result;
        }
    }
}
