/*
 * Reads one named worksheet from the workbook at the "ExcelFilePath" app setting into a string
 * table, drops blank rows, and turns each remaining row into a Financial record linked to an
 * existing company by its fiscal id. ExcelDataAccess loads the sheet and passes the table to
 * CreateCompaniesFinancialWithExtractedData. That method resolves the companies first, throwing on
 * an unknown fiscal id, then checks the mandatory columns, then refuses the whole sheet if any
 * matched company already has financial records. Only when both checks pass are rows grouped by
 * company and handed to FinancialLoader; otherwise nothing is saved. Progress and problems go to
 * the TextWriter passed in.
 */
using Aspose.Cells;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Directory;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Transactions;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.BusinessTransactions;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading
{
    public class FinancialExctract
    {
        #region Constants - Company Fields
        /// <summary>
        /// Column headers expected in the sheet's first row; the DataRow indexers used below throw
        /// if a sheet lacks any of these columns.
        /// </summary>
        private const string FISCAL_YEAR = "Fiscal Year";
        private const string REVENUE = "Revenue";
        private const string EBITDA = "EBITDA";
        private const string COMPANY_VAT = "Company Fiscal Id";
        #endregion

        /// <summary>
        /// Read all values on the excel file
        /// </summary>
        /// <param name="tw"></param>
        public static void ExcelDataAccess(TextWriter tw, string sheetName)
        {
            tw.WriteLine(string.Format("Loading the data from {0}", sheetName));
            // The sheet name only selects the worksheet; the workbook path itself is read from
            // configuration inside LoadFromExcelFile.
            DataTable dtb = LoadFromExcelFile(tw, sheetName);
            tw.WriteLine(string.Format("Creating Financial Objects ", sheetName));
            CreateCompaniesFinancialWithExtractedData(dtb, tw);
        }

        /// <summary>
        /// Loads all data from excelfile
        /// </summary>
        /// <param name="tw"></param>
        /// <returns></returns>
        private static DataTable LoadFromExcelFile(TextWriter tw, string sheetName)
        {
            // No existence check is made on the configured path before it is opened.
            string path = ConfigurationManager.AppSettings["ExcelFilePath"];
            tw.WriteLine(string.Format("Loading the data from {0}", path));
            //Open the workbook
            Workbook workbook = new Workbook(path);

            //Get the worksheet by name
            Worksheet workSheet = workbook.Worksheets[sheetName];

            //Export the content of the Excel file into a DataTable
            DataTable dataTable = workSheet.Cells.ExportDataTableAsString(
            0, 0, workSheet.Cells.MaxRow + 1, workSheet.Cells.MaxColumn + 1, true);
            // The export starts at the first cell and takes MaxRow + 1 rows and MaxColumn + 1
            // columns, because both are zero-based indices. With its last argument true, the first
            // row becomes the column names, so every cell value arrives as a string. AcceptChanges
            // then marks the exported rows as unchanged.
            dataTable.AcceptChanges();

            return dataTable;
        }

        /// <summary>
        /// Creates financial Records only if the company exists
        /// </summary>
        /// <param name="dtExtracted"></param>
        /// <param name="tw"></param>
        private static void CreateCompaniesFinancialWithExtractedData(DataTable dtExtracted, TextWriter tw)
        {
            // Blank rows are dropped first so trailing empty sheet rows do not fail the mandatory
            // checks; row indexes written later are zero-based positions in this cleaned table, so
            // index 0 is the first non-blank data row.
            dtExtracted = RemoveEmptyData(dtExtracted);
            tw.WriteLine("Get Companies information to add financial information ");
            // An unknown fiscal id throws here, so it stops the run before mandatory fields are
            // even checked.
            EntityList<Company> companyList = GetCompaniesInfo(dtExtracted, tw);

            // Keyed by company fiscal id; each list holds one Financial per sheet row for that
            // company.
            Dictionary<string, EntityList<Financial>> financialList = new Dictionary<string, EntityList<Financial>>();
            // A true result means at least one row is missing or has invalid data, so the whole
            // sheet is rejected.
            if (VerifyMandatoryFields(dtExtracted, tw))
            {
                tw.WriteLine("Please verify mandatory data");
            }
            else if (VerifyIfCompanyHasFinancialRecords(companyList, tw))
            {
                // A single company with existing records blocks every row in the sheet, not just
                // that company's rows.
                tw.WriteLine("Companies found with financial data inserted");
            }
            else
            {
                Financial newFinancial;
                foreach (DataRow dr in dtExtracted.Rows)
                {
                    newFinancial = new Financial();
                    //FiscalYear
                    if (dr[FISCAL_YEAR] != DBNull.Value && !string.IsNullOrEmpty(dr[FISCAL_YEAR].ToString().Trim()))
                    {
                        // Safe to convert here only because VerifyMandatoryFields has already
                        // required an int-parsable fiscal year on every row.
                        newFinancial.FiscalYear = Convert.ToInt32(dr[FISCAL_YEAR]);
                    }

                    //RevenueChange
                    if (dr[REVENUE] != DBNull.Value && !string.IsNullOrEmpty(dr[REVENUE].ToString().Trim()))
                    {
                        // Revenue is stored as trimmed text and is never parsed as a number.
                        newFinancial.RevenueChange = dr[REVENUE].ToString().Trim();
                    }

                    //EBITDA
                    if (dr[EBITDA] != DBNull.Value && !string.IsNullOrEmpty(dr[EBITDA].ToString().Trim()))
                    {
                        // The result depends on the machine's current culture: "1.234" reads as
                        // 1.234 under en-US but as 1234 under de-DE, where the dot is a group
                        // separator.
                        newFinancial.EBITDA = decimal.Parse(dr[EBITDA].ToString().Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture);
                    }

                    //CompanyFinancialRecords
                    if (dr[COMPANY_VAT] != DBNull.Value && !string.IsNullOrEmpty(dr[COMPANY_VAT].ToString().Trim()))
                    {
                        string companyVAT = dr[COMPANY_VAT].ToString().Trim();
                        // Exact, case-sensitive match against the fiscal ids the repository
                        // returned; no match leaves the company null, which causes the row to be
                        // skipped below.
                        newFinancial.CompanyFinancialRecords = companyList.AsParallel().WithExecutionMode(ParallelExecutionMode.ForceParallelism).FirstOrDefault(c => c.VAT.Equals(companyVAT));
                    }

                    // Only revenue and a matched company decide whether a row is kept; fiscal year
                    // and EBITDA were already required by validation.
                    if (!string.IsNullOrEmpty(newFinancial.RevenueChange) && newFinancial.CompanyFinancialRecords != null)
                    {
                        // Rows for the same company, in any order in the sheet, end up in one list
                        // under that company's fiscal id.
                        if (financialList.ContainsKey(newFinancial.CompanyFinancialRecords.VAT))
                        {
                            financialList[newFinancial.CompanyFinancialRecords.VAT].Add(newFinancial);
                        }
                        else
                        {
                            financialList.Add(newFinancial.CompanyFinancialRecords.VAT, new EntityList<Financial>());
                            financialList[newFinancial.CompanyFinancialRecords.VAT].Add(newFinancial);
                        }
                    }
                    else
                    {
                        // The reported number is the row's zero-based index in the cleaned table,
                        // not the sheet row number.
                        tw.WriteLine(string.Format("The Financial Data Present in Row  N? ({0}) will not be saved", dtExtracted.Rows.IndexOf(dr).ToString()));
                    }

                }
            }

            // An empty dictionary covers both a failed check and a sheet where every row was
            // skipped; either way nothing is saved.
            if (financialList.Count > 0)
            {
                FinancialLoader.SaveExtractedFinancialDataFromExcel(tw, financialList);
            }
            else
            {
                tw.WriteLine("Inconsistent data found while trying to save financial data" + Environment.NewLine);
            }

        }

        /// <summary>
        /// Verify if all the mandatory fields are filled
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        private static bool VerifyMandatoryFields(DataTable dt, TextWriter tw)
        {
            tw.WriteLine("Verifying Mandatory Fields in Financial Sheet");

            bool isMissingFiscalYear = false;
            bool isMissingRevenue = false;
            bool isMissingEBITDA = false;
            bool isMissingCompanyRegistrationNumber = false;
            int outParse = 0;
            decimal outDecimalParse;

            // Every row and all four columns are checked without stopping at the first problem, so
            // one run logs every issue.
            foreach (DataRow dr in dt.Rows)
            {
                if (dr[COMPANY_VAT] == DBNull.Value || string.IsNullOrEmpty(dr[COMPANY_VAT].ToString().Trim()))
                {
                    isMissingCompanyRegistrationNumber = true;
                    // The message does not name which column is missing; only the invalid-format
                    // messages do.
                    tw.WriteLine("Missing data in mandatory field at row {0}", dt.Rows.IndexOf(dr).ToString());
                }

                if (dr[FISCAL_YEAR] == DBNull.Value || string.IsNullOrEmpty(dr[FISCAL_YEAR].ToString().Trim()))
                {
                    isMissingFiscalYear = true;
                    tw.WriteLine("Missing data in mandatory field at row {0}", dt.Rows.IndexOf(dr).ToString());
                }
                else if (dr[FISCAL_YEAR] != DBNull.Value && !int.TryParse(dr[FISCAL_YEAR].ToString().Trim(), out outParse))
                {
                    // int.TryParse accepts "2021" but rejects "2021.0" or "FY2021", and each of
                    // these counts as a fiscal year problem.
                    isMissingFiscalYear = true;
                    tw.WriteLine(string.Format("Invalid data in mandatory field {0} at row {1}", FISCAL_YEAR, dt.Rows.IndexOf(dr).ToString()));
                }

                // Revenue is checked only for presence, not for numeric format.
                if (dr[REVENUE] == DBNull.Value || string.IsNullOrEmpty(dr[REVENUE].ToString().Trim()))
                {
                    isMissingRevenue = true;
                    tw.WriteLine("Missing data in mandatory field at row {0}", dt.Rows.IndexOf(dr).ToString());
                }

                // EBITDA is checked with the same number styles as the later decimal.Parse, so a
                // value in scientific notation passes and one outside the decimal range does not.
                if (dr[EBITDA] == DBNull.Value || string.IsNullOrEmpty(dr[EBITDA].ToString().Trim()))
                {
                    isMissingEBITDA = true;
                    tw.WriteLine("Missing data in mandatory field at row {0}", dt.Rows.IndexOf(dr).ToString());
                }
                else if (dr[EBITDA] != DBNull.Value && !decimal.TryParse(dr[EBITDA].ToString().Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out outDecimalParse))
                {
                    isMissingEBITDA = true;
                    tw.WriteLine(string.Format("Invalid data in mandatory field {0} at row {1}", EBITDA, dt.Rows.IndexOf(dr).ToString()));
                }
            }

            // Any single flag set on any row makes the method report failure.
            if (isMissingCompanyRegistrationNumber ||
                isMissingFiscalYear ||
                isMissingRevenue ||
                isMissingEBITDA)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Just to verify if there is some duplicated data in the excel feed
        /// </summary>
        /// <param name="dtExtracted"></param>
        /// <param name="tw"></param>
        /// <returns></returns>
        private static bool VerifyDuplicateData(DataTable dtExtracted, TextWriter tw)
        {
            // Field<string> works because the export produced string columns; empty ids are
            // filtered out before counting.
            List<string> vats = dtExtracted.AsEnumerable().Select(dr => dr.Field<string>(COMPANY_VAT)).ToList();

            vats = vats.Where(x => x != null && x != string.Empty).ToList();

            // Repeated ids shrink the distinct count: ["A", "A", "B"] gives 3 against 2, so true
            // is returned. Ids are compared untrimmed and case-sensitively.
            if (vats.Count != vats.Distinct().Count())
            {
                tw.WriteLine("Exists duplicated data in the Excel File");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Verifies if the object has any value within REvenue or EBITDA objects
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static bool IsNullDouble(double? value)
        {
            // Returns true when the value is present and false for null.
            if (value.HasValue) return true;

            return false;
        }

        /// <summary>
        /// Same presence test as IsNullDouble, for a nullable int.
        /// </summary>
        private static bool IsNullInt(int? value)
        {
            if (value.HasValue) return true;

            return false;
        }

        /// <summary>
        ///  This will load companies with VAT in a company Object
        /// </summary>
        /// <param name="dtExtracted"></param>
        /// <param name="tw"></param>
        /// <returns></returns>
        private static EntityList<Company> GetCompaniesInfo(DataTable dtExtracted, TextWriter tw)
        {
            tw.WriteLine("Loading companies to add financial data ");
            // Collects every non-empty trimmed fiscal id in row order; an id repeated across rows
            // is added once per row.
            StringListDataRecord infoDataRecord = new StringListDataRecord();
            foreach (DataRow dr in dtExtracted.Rows)
            {
                if (dr[COMPANY_VAT] != DBNull.Value && !string.IsNullOrEmpty(dr[COMPANY_VAT].ToString().Trim()))
                {
                    infoDataRecord.Add(dr[COMPANY_VAT].ToString().Trim());
                }
            }

            // One repository query fetches all listed companies at once.
            EntityList<Company> result = Company.Repository.GetCompaniesByVATList(infoDataRecord);

            foreach (string vat in infoDataRecord)
            {
                // Every collected id must match a returned company exactly; the first unmatched id
                // throws and aborts the whole load.
                Company company = result.AsParallel().WithExecutionMode(ParallelExecutionMode.ForceParallelism).FirstOrDefault(x => x.VAT.Equals(vat));
                if (company == null)
                {
                    throw new Exception(string.Format("Company with VAT {0} does not exist.", vat));
                }
            }


            // The repository is queried again with the same list, and this second result is what
            // the caller matches rows against.
            return Company.Repository.GetCompaniesByVATList(infoDataRecord);
        }

        /// <summary>
        /// Verifies if any company being passed is already with financial data
        /// </summary>
        /// <param name="companyList"></param>
        /// <param name="tw"></param>
        private static bool VerifyIfCompanyHasFinancialRecords(EntityList<Company> companyList, TextWriter tw)
        {
            bool isCompanyWithFinancialData = false;
            EntityList<Financial> resultFinancial;

            foreach (var item in companyList)
            {
                // One repository call per company, all made before returning so every company that
                // already has data is logged.
                resultFinancial = Financial.Repository.ByCompanyFinancialRecords(item.Id, false);
                if (resultFinancial.Count > 0)
                {
                    isCompanyWithFinancialData = true;
                    tw.WriteLine(string.Format("The company with commercial name {0} already has financial data", item.CommercialName));
                }
            }

            return isCompanyWithFinancialData;
        }

        /// <summary>
        /// This will remove blank rows from the excel data
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        static DataTable RemoveEmptyData(DataTable dt)
        {
            // An empty table is returned unchanged.
            if (dt.Rows.Count == 0)
                return dt;
            DataTable dtWithData;
            // A row is dropped only when every field is DBNull or a string that is empty after
            // trimming.
            EnumerableRowCollection<DataRow> query =
                from row in dt.AsEnumerable()
                where !row.ItemArray.All(field => field is System.DBNull || string.Compare((field as string).Trim(), string.Empty) == 0)
                select row;
            // CopyToDataTable throws on a sequence with no rows, so when every row was blank,
            // Clone supplies an empty table with the same columns.
            if (query.Count() > 0)
                dtWithData = query.CopyToDataTable();
            else
                dtWithData = dt.Clone();

            return dtWithData;
        }
    }
}
