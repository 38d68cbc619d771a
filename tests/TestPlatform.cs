using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.Json;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Users;
using ClosedXML.Excel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading.Tests
{
    /// <summary>
    /// A folder of a test's own: its workbook, data file, archive and logs, pointed at by the
    /// settings, and the log that the import writes.
    /// </summary>
    internal sealed class TestPlatform
    {
        internal static readonly string[] CompaniesHeader = { "Commercial Name", "VAT", "Want To DO" };

        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "CompaniesFromExcel.Tests", Guid.NewGuid().ToString("N"));
        internal readonly StringWriter Log = new StringWriter();
        private readonly XLWorkbook workbook = new XLWorkbook();

        internal TestPlatform()
        {
            Directory.CreateDirectory(Folder);
            Set("ExcelFilePath", ExcelPath);
            Set("ExcelFileName", "Import.xlsx");
            Set("ConfigurationFilePath", Path.Combine(AppContext.BaseDirectory, "Resources", "CompaniesImportConfiguration.xml"));
            Set("ConfigurationFileName", "CompaniesImportConfiguration.xml");
            Set("DefaultMarketplaceConfiguration", "DEFAULT");
            Set("PortalCode", "NEXT");
            Set("LogsDirectory", Path.Combine(Folder, "Logs"));
            Set("ApplicationName", "CompaniesFromExcel.Tests");
            Set("SystemUserCode", "SYSTEM");
            Set("SystemCompanyCode", "SYSTEM");
            Set("PlatformDataFilePath", Path.Combine(Folder, "Data", "Platform.json"));
            Set("ArchiveDirectory", Path.Combine(Folder, "Archive"));
        }

        internal string ExcelPath
        {
            get { return Path.Combine(Folder, "Import.xlsx"); }
        }

        internal static void Set(string key, string value)
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings.Remove(key);
            configuration.AppSettings.Settings.Add(key, value);
            configuration.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Persists an active company with that VAT, named after it.
        /// </summary>
        internal static Company NewCompany(string vat, User primaryContact = null)
        {
            Company company = new Company() { VAT = vat, CommercialName = "Company " + vat, IsActive = true, PrimaryContact = primaryContact };
            company.Persist();
            return company;
        }

        /// <summary>
        /// Adds a sheet with a header row and data rows, and saves the workbook.
        /// </summary>
        internal void Sheet(string name, string[] header, params object[][] rows)
        {
            IXLWorksheet sheet = workbook.AddWorksheet(name);
            for (int column = 0; column < header.Length; column++)
            {
                sheet.Cell(1, column + 1).Value = header[column];
            }
            for (int row = 0; row < rows.Length; row++)
            {
                for (int column = 0; column < rows[row].Length; column++)
                {
                    sheet.Cell(row + 2, column + 1).Value = XLCellValue.FromObject(rows[row][column]);
                }
            }
            workbook.SaveAs(ExcelPath);
        }

        /// <summary>
        /// The sheet of the copy that the import saved of the workbook at that path.
        /// </summary>
        internal IXLWorksheet Copy(string excelPath, string sheet)
        {
            return new XLWorkbook(Directory.GetFiles(Folder, Path.GetFileName(excelPath) + "_*").Single()).Worksheet(sheet);
        }

        /// <summary>
        /// The entities of one list of the platform's data file, as saved.
        /// </summary>
        internal JsonElement[] Saved(string list)
        {
            using (JsonDocument data = JsonDocument.Parse(File.ReadAllText(Path.Combine(Folder, "Data", "Platform.json"))))
            {
                return data.RootElement.GetProperty(list).GetProperty("$values").EnumerateArray().Select(e => e.Clone()).ToArray();
            }
        }

        /// <summary>
        /// The texts of a row of a saved sheet (one-based, as in Excel).
        /// </summary>
        internal static string[] Texts(IXLWorksheet sheet, int row)
        {
            return sheet.Row(row).CellsUsed().Select(c => c.GetFormattedString()).ToArray();
        }
    }
}
