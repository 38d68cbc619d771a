// Stand-in for the platform's server-side company import, which is not served here: it reads the
// workbook and the import configuration back from the archive and persists a company a data row.
using System;
using System.IO;
using System.Linq;
using AlneDex.Archive.Client;
using Aspose.Cells;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.ImportConfiguration.MetaModels;

namespace AlneDex.Entities.Community.Companies.BusinessTransactions
{
    public class CompanyImportFromExcelBusinessTransactionInput
    {
        public string ConfigurationFileId { get; set; }
        public string ExcelFileId { get; set; }
        public string SheetName { get; set; }
        public string Marketplace { get; set; }
    }

    public class CompanyImportFromExcelBusinessTransactionOuput
    {
        /// <summary>
        /// True when no row failed.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The number of companies persisted.
        /// </summary>
        public int PersistedEntities { get; set; }

        public CustomList<string> ErrorMessages { get; set; } = new CustomList<string>();
    }

    public class CompanyImportFromExcelBusinessTransaction : IDisposable
    {
        public CompanyImportFromExcelBusinessTransaction(ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
        {
        }

        public CompanyImportFromExcelBusinessTransactionInput Input { get; set; }

        public CompanyImportFromExcelBusinessTransactionOuput Output { get; private set; }

        /// <summary>
        /// Fills a new company from each data row of the sheet, from BeginDataLine on, and
        /// persists it with the Input's marketplace; a row's errors go to the Output instead.
        /// </summary>
        public void Execute()
        {
            Output = new CompanyImportFromExcelBusinessTransactionOuput();
            ImportConfiguration configuration = ImportConfiguration.Deserialize(File.ReadAllBytes(ClientArchive.PathOf(Input.ConfigurationFileId)));
            Worksheet sheet = new Workbook(ClientArchive.PathOf(Input.ExcelFileId)).Worksheets[Input.SheetName];

            foreach (Row row in sheet.Cells.Rows.Where(r => r.Index >= configuration.BeginDataLine))
            {
                Company company = new Company();
                CustomList<string> rowErrors = new CustomList<string>();
                company.FillFromExcelRow(row, configuration.FieldMap, rowErrors);
                if (rowErrors.Count > 0)
                {
                    Output.ErrorMessages.AddRange(rowErrors);
                    continue;
                }

                company.DefaultMarketplaceConfiguration = Input.Marketplace;
                company.Persist();
                Output.PersistedEntities++;
            }

            Output.Success = Output.ErrorMessages.Count == 0;
        }

        public void Dispose()
        {
        }
    }
}
