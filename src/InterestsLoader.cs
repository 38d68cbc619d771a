/*
 * Imports interests from one sheet of an Excel workbook, creating one interest for each run of
 * consecutive rows that share a company fiscal id, and writes a status back onto every row.
 * Process first finds the header columns with LoadIndexes, then walks the rows. For each run,
 * GetGroupRows collects the rows, IsDataToImportValid checks the first row and its company, and
 * LoadCategories gathers a category from every row before the interest is saved inside a
 * TransactionScope. Column positions and two category caches are static fields shared across
 * calls, so LoadIndexes must run before any row is read.
 */
using System;
using System.Configuration;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using AlneDex.Entities.Community.Interests;
using Aspose.Cells;
using System.Transactions;
using System.Text;
using Fenlalio.CommonLibrary.BusinessTransactions;
using AlneDex.Entities.Community.Users;
using Fenlalio.ReferenceData.Entities.Core;
using AlneDex.Entities.Community.Companies;
using Fenlalio.CommonLibrary.Common;
using System.Globalization;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Collections;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading
{
    /// <summary>
    /// Has only static members; Process is the entry point and the other methods are its steps.
    /// </summary>
    public class InterestsLoader
    {
        /// <summary>
        /// Index of the last column copied into each row buffer. After LoadIndexes it equals
        /// IDX_ERROR_MESSAGE, so the buffer also carries the two status columns.
        /// </summary>
        private static int highestColumn = 0;
        /// <summary>
        /// Zero-based column positions set by LoadIndexes and -1 until then. IDX_IMPORTED and
        /// IDX_ERROR_MESSAGE are not headers but the two columns right after the rightmost header.
        /// </summary>
        private static int IDX_REFERENCE = -1;
        private static int IDX_TITLE = -1;
        private static int IDX_CATEGORY_CODE = -1;
        private static int IDX_SCOPE = -1;
        private static int IDX_COMPANY_VAT = -1;
        private static int IDX_IMPORTED = -1;
        private static int IDX_ERROR_MESSAGE = -1;

        /// <summary>
        /// Header texts searched for by LoadIndexes and quoted in row error messages.
        /// </summary>
        private const String REFERENCE = "Reference" ;
        private const String TITLE = "Title" ;
        private const String CATEGORY_CODE = "Category Code" ;
        private const String SCOPE = "Scope";
        private const String COMPANY_VAT = "Company Fiscal Id";

        /// <summary>
        /// Caches keyed by the raw category cell text. Being static and never cleared, they persist
        /// across Process calls, so each code is looked up at most once, whether it turns out valid
        /// or invalid.
        /// </summary>
        private static Dictionary<string, InterestCategoryRefData> listOfCategories = new Dictionary<string, InterestCategoryRefData>();
        private static List<string> listOfInvalidCategories = new List<string>();

        /// <summary>
        /// Runs the whole import for the named sheet and writes progress and errors to tw. A
        /// failure in one group is recorded on its rows and the loop moves on. The finally block
        /// saves the workbook even if the loop aborts, but a missing header thrown by LoadIndexes
        /// escapes before the try, so no output file is written then.
        /// </summary>
        public static void Process(TextWriter tw, string sheetName)
        {
            DateTime dtI = DateTime.Now;

            tw.WriteLine("#Processing Interests...");

            // The workbook path comes from the ExcelFilePath app setting. The file is only read;
            // results are saved to a copy in the finally block.
            string excelPath = ConfigurationManager.AppSettings["ExcelFilePath"];
            Workbook excel = new Workbook(excelPath);

            Worksheet workSheet = excel.Worksheets[sheetName];


            /*
             * Create Indexes
             */
            LoadIndexes(workSheet);


            Cell currentCell;
            string cellValue;
            List<int> groupRows = new List<int>();

            try
            {
                // Starts at row 1, treating row 0 as the header row. The body also moves row to
                // the end of each group, so the next iteration begins on the first row after that
                // group.
                for (int row = 1; row < workSheet.Cells.MaxRow + 1; row++)
                {
                    try
                    {
                        // The buffer holds columns 0 through highestColumn. Headers in columns 0
                        // to 4, for example, give IMPORTED 5, ERROR 6 and a seven-cell buffer.
                        string[] rowData = new string[highestColumn + 1];
                        bool rowEmpty = true;
                        // Reset for every row so the catch below marks only this iteration's
                        // group. If the failure comes before GetGroupRows, nothing is marked and
                        // the error is only logged.
                        groupRows = new List<int>();

                        for (int column = 0; column < rowData.Length; column++)
                        {
                            currentCell = workSheet.Cells[row, column];
                            cellValue = currentCell.Value != null ? currentCell.Value.ToString() : null;

                            if (!string.IsNullOrEmpty(cellValue))
                            {
                                rowEmpty = false;
                            }

                            rowData[column] = cellValue;
                        }


                        // A row whose buffered cells are all empty is skipped and gets no status.
                        if (rowEmpty)
                            continue;


                        // Rows already marked SUCCESS are skipped, so a sheet that already carries
                        // statuses can be processed again without re-importing them. Since a whole
                        // group is marked together, each of its rows is skipped in turn.
                        if (!string.IsNullOrEmpty(rowData[IDX_IMPORTED]) && rowData[IDX_IMPORTED] == "SUCCESS")
                        {
                            continue;
                        }


                        // The group is this row plus the following rows with the same fiscal id
                        // text. Moving row to its last index consumes the whole group.
                        groupRows = GetGroupRows(workSheet, row, rowData[IDX_COMPANY_VAT]);
                        row = groupRows.Last();


                        /*Validate Data*/

                        InterestScopeEnum scope;
                        Company Company;
                        string message;
                        // Only the first row's values are validated; the other rows of the group
                        // contribute just their category codes. Row numbers in messages are
                        // 1-based.
                        if (!IsDataToImportValid(rowData, groupRows.First(), out scope, out Company, out message))
                        {
                            WriteErrorExcel(tw, workSheet, groupRows, message);
                            continue;
                        }


                       
                        string errorMessageCategory;
                        List<InterestCategoryRefData> categories;
                        // Every row of the group must carry a valid category code, and duplicate
                        // categories are collapsed.
                        if (!LoadCategories(groupRows, workSheet, out categories, out errorMessageCategory))
                        {
                            WriteErrorExcel(tw, workSheet, groupRows, errorMessageCategory);
                            continue;
                        }

                        
                        Interest interest = new Interest();
                        interest.OwnerId = Company.Id;
                        interest.Reference = rowData[IDX_REFERENCE];
                        interest.Title = rowData[IDX_TITLE];
                        interest.Scope = scope;
                        interest.ManuallyIntroducedCategories = new EntityList<InterestCategoryRefData>();
                        foreach (var item in categories)
                            interest.ManuallyIntroducedCategories.Add(item);

                        // The creator is the company's primary contact, or the system user when
                        // there is none.
                        if (Company.PrimaryContact != null)
                        {
                            interest.CreatedById = Company.PrimaryContact.Id;
                        }
                        else
                        {
                            using (var trxSystem = BeginSystemTransaction())
                            {

                                var idUser = User.Repository.GetUserIdByCode(CommonSettings.SystemUserCode);
                                interest.CreatedById = idUser.Id;
                            }
                        }


                        // Every imported interest is active and visible to all users, with all the
                        // By* filter flags off.
                        interest.ActivationState = Fenlalio.CommonLibrary.Entities.Common.BaseStateEnum.Active;
                        interest.ByValue = false;
                        interest.ByMarket = false;
                        interest.ByBusinessProcess = false;
                        interest.ByArea = false;
                        interest.ByBuyer = false;
                        interest.AccessedByAllUsers = true;

                        // The save and the SUCCESS marks happen inside one ambient
                        // TransactionScope. If anything throws before Complete, the scope is
                        // disposed without completing, and the catch below overwrites the marks
                        // with ERROR.
                        using (TransactionScope scope2 = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
                        {
                            using (var trxSystem = BeginSystemTransaction())
                            {
                                Interest.Repository.Save(interest);
                            }

                            WriteSuccessExcel(workSheet, groupRows, null);

                            scope2.Complete();
                        }

                    }
                    catch (Exception ex)
                    {
                        // Marks the current group, which may be empty, with every exception
                        // message and the stack trace.
                        WriteErrorExcel(tw, workSheet, groupRows, ex.GetAllMessagesAndStackTrace());
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-row try, such as reading the sheet's
                // row count.
                tw.WriteLine(ex.GetAllMessagesAndStackTrace());
            }
            finally
            {
                // Saved under a new name: the configured path, an underscore, the local time and
                // .xlsx, so book.xlsx becomes book.xlsx_yyyy-MM-dd HH.mm.ss.xlsx with the real
                // time filled in. The source file is left unchanged.
                excel.Save(excelPath + "_" + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ".xlsx");
            }

            // Logs the elapsed time as a TimeSpan.
            tw.WriteLine(string.Format("- Finished! ({0})", DateTime.Now.Subtract(dtI)));
        }


        /// <summary>
        /// Builds a business transaction named after this class that acts as the configured system
        /// user and company in the current culture. Callers wrap each repository call in a using
        /// block so the transaction is disposed right after. PersistLog is a static setting and is
        /// set again on every call.
        /// </summary>
        private static BusinessTransaction BeginSystemTransaction()
        {
            BusinessTransaction.PersistLog = false;
            string transactionName = typeof(InterestsLoader).FullName;
            ApplicationInfo applicationInfo = new ApplicationInfo
            {
                ClientApplicationName = CommonSettings.ApplicationName,
                ClientApplicationDateTime = DateTime.UtcNow
            };
            SessionInfo sessionInfo = new SessionInfo
            {
                ResponsibleUser = CommonSettings.SystemUserCode,
                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                CultureCode = CultureInfo.CurrentCulture.Name
            };

            return new BusinessTransaction(transactionName, applicationInfo, sessionInfo, new ProcessInfo(), false);
        }


        /// <summary>
        /// Each header is located by the first cell holding its text anywhere in the used area. A
        /// missing header throws before any row is read. highestColumn starts again from 0 on
        /// each call.
        /// </summary>
        private static void LoadIndexes(Worksheet workSheet)
        {
            // Reset so that a previous sheet's wider layout does not carry over.
            highestColumn = 0;

            CellArea excelArea = new CellArea();
            excelArea.StartRow = 0;
            excelArea.StartColumn = 0;
            // The search area reaches one row and one column past the last data cell, and a found
            // header must still lie above EndRow.
            excelArea.EndRow = workSheet.Cells.MaxDataRow + 1;
            excelArea.EndColumn = workSheet.Cells.MaxDataColumn + 1;

            Cell header;


            // Every header follows the same pattern: record its column, raise highestColumn if it
            // lies further right, or throw ArgumentException naming the header.
            header = workSheet.Cells.FindString(REFERENCE, null, excelArea, false);
            if (header != null && header.Row < excelArea.EndRow)
            {
                IDX_REFERENCE = header.Column;

                if (IDX_REFERENCE > highestColumn)
                {
                    highestColumn = IDX_REFERENCE;
                }
            }
            else
            {
                throw new ArgumentException(string.Format("Column Not Found {0}", REFERENCE));
            }

            header = workSheet.Cells.FindString(TITLE, null, excelArea, false);
            if (header != null && header.Row < excelArea.EndRow)
            {
                IDX_TITLE = header.Column;
                if (IDX_TITLE > highestColumn)
                {
                    highestColumn = IDX_TITLE;
                }
            }
            else
            {
                throw new ArgumentException(string.Format("Column Not Found {0}", TITLE));
            }


            header = workSheet.Cells.FindString(CATEGORY_CODE, null, excelArea, false);
            if (header != null && header.Row < excelArea.EndRow)
            {
                IDX_CATEGORY_CODE = header.Column;
                if (IDX_CATEGORY_CODE > highestColumn)
                {
                    highestColumn = IDX_CATEGORY_CODE;
                }
            }
            else
            {
                throw new ArgumentException(string.Format("Column Not Found {0}", CATEGORY_CODE));
            }


            header = workSheet.Cells.FindString(SCOPE, null, excelArea, false);
            if (header != null && header.Row < excelArea.EndRow)
            {
                IDX_SCOPE = header.Column;
                if (IDX_SCOPE > highestColumn)
                {
                    highestColumn = IDX_SCOPE;
                }
            }
            else
            {
                throw new ArgumentException(string.Format("Column Not Found {0}", SCOPE));
            }


            header = workSheet.Cells.FindString(COMPANY_VAT, null, excelArea, false);
            if (header != null && header.Row < excelArea.EndRow)
            {
                IDX_COMPANY_VAT = header.Column;
                if (IDX_COMPANY_VAT > highestColumn)
                {
                    highestColumn = IDX_COMPANY_VAT;
                }
            }
            else
            {
                throw new ArgumentException(string.Format("Column Not Found {0}", COMPANY_VAT));
            }

            // The two status columns go right after the rightmost header. A rightmost header at 4
            // gives IMPORTED 5 and ERROR_MESSAGE 6, and highestColumn ends at 6. Anything already
            // in those columns is read as a status.
            highestColumn++;

            IDX_IMPORTED = highestColumn;
            highestColumn++;
            IDX_ERROR_MESSAGE = highestColumn;
        }


        /// <summary>
        /// Returns row followed by each next row whose fiscal id cell text equals companyVat by
        /// ordinal string comparison, stopping at the first different value. Ids X, X, X, Y
        /// starting at row 3 give [3, 4, 5]. The list is never empty. A blank id groups with the
        /// blank ids that follow it, since null equals null.
        /// </summary>
        private static List<int> GetGroupRows(Worksheet workSheet, int row, string companyVat)
        {
            List<int> rows = new List<int>();
            rows.Add(row);

            int rowI = row;
            bool hasDifferent;
            do
            {
                rowI++;
                Cell currentCell = workSheet.Cells[rowI, IDX_COMPANY_VAT];
                var value = currentCell.Value != null ? currentCell.Value.ToString() : null;
                

                // The MaxDataRow test ends the loop at the end of the sheet, even when companyVat
                // is null and the cells beyond it are empty too.
                hasDifferent = value != companyVat || rowI > workSheet.Cells.MaxDataRow;

                if (!hasDifferent)
                {
                    rows.Add(rowI);
                }
            }
            while (!hasDifferent);


            return rows;


        }


        /// <summary>
        /// Checks every mandatory field and collects all problems rather than stopping at the
        /// first; row is used only in messages. On success it returns the parsed scope and the
        /// single matching company, and errorMessage stays null.
        /// </summary>
        private static bool IsDataToImportValid(string[] data, int row, out InterestScopeEnum scope, out Company company, out string errorMessage)
        {
            bool isValid = true;
            StringBuilder text = new StringBuilder();
            errorMessage = null;
            company = null;
            scope = default(InterestScopeEnum);

            /*Reference*/
            if (string.IsNullOrEmpty(data[IDX_REFERENCE]))
            {
                isValid = false;
                text.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", REFERENCE, row + 1));
            }


            /*Title*/
            if (string.IsNullOrEmpty(data[IDX_TITLE]))
            {
                isValid = false;
                text.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", TITLE, row + 1));
            }


            /*Category Code*/
            if (string.IsNullOrEmpty(data[IDX_CATEGORY_CODE]))
            {
                isValid = false;
                text.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", CATEGORY_CODE, row + 1));
            }


            /*Scope*/
            if (string.IsNullOrEmpty(data[IDX_SCOPE]))
            {
                isValid = false;
                text.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", SCOPE, row + 1));
            }
            else if (!Enum.TryParse<InterestScopeEnum>(data[IDX_SCOPE], out scope))
            {
                isValid = false;
                text.AppendLine(string.Format("Invalid {0} [{1}] at row {2}; ", SCOPE, data[IDX_SCOPE], row + 1));
            }



            /*Fiscal id*/
            if (string.IsNullOrEmpty(data[IDX_COMPANY_VAT]))
            {
                isValid = false;
                text.AppendLine(string.Format("Mandatory [{0}] missing at row {1}; ", COMPANY_VAT, row + 1));
            }
            else
            {
                EntityList<Company> Companies = null;

                using (var trx = BeginSystemTransaction())
                {
                    // Looks up the exact fiscal id. Zero matches and more than one match both
                    // reject the group.
                    Companies = Company.Repository.GetCompaniesByVATList(new StringListDataRecord { data[IDX_COMPANY_VAT] });
                }


                if (Companies == null || Companies.Count == 0)
                {
                    isValid = false;
                    text.AppendLine(string.Format("The Company with {0} [{1}] does not exist or its not active at row {2}; ",
                        COMPANY_VAT, data[IDX_COMPANY_VAT], row + 1));
                }
                else if (Companies.Count > 1)
                {
                    isValid = false;
                    text.AppendLine(string.Format("{0} [{1}] has more than one company at row {2}; ",
                        COMPANY_VAT, data[IDX_COMPANY_VAT], row + 1));
                }
                else
                {
                    company = Companies.First();

                    EntityList<Interest> interests = null;

                    using (var trx = BeginSystemTransaction())
                    {
                        // A company that already owns any interest is rejected, so the import
                        // creates at most one interest per company and a repeated run adds no
                        // second one.
                        interests = Interest.Repository.GetByOwner(company.Id);
                    }

                    if (interests != null && interests.Count > 0)
                    {
                        isValid = false;
                        text.AppendLine(string.Format("Company with VAT [{0}] already has one or more interests at row {1}; ",
                        data[IDX_COMPANY_VAT], row + 1));
                    }
                    
                }

            }

            


            if (!isValid)
            {
                errorMessage = text.ToString();
            }

            return isValid;
        }

        /// <summary>
        /// Reads the category cell of each group row straight from the sheet and resolves it
        /// through LoadCategory. The first failing row aborts with only that row's message.
        /// Otherwise the list holds each distinct code, norm and version combination once, in
        /// first-seen order.
        /// </summary>
        private static bool LoadCategories(List<int> rows, Worksheet workSheet, out List<InterestCategoryRefData> categories, out string categoryErrorMessage)
        {
            InterestCategoryRefData category;
            categories = new List<InterestCategoryRefData>();
            categoryErrorMessage = null;
            string errorMessage = null;
            Cell currentCell;
            string cellValue;

            foreach (int rowIndex in rows)
            {
                currentCell = workSheet.Cells[rowIndex, IDX_CATEGORY_CODE];
                cellValue = currentCell.Value != null ? currentCell.Value.ToString() : null;

                if (!LoadCategory(cellValue, rowIndex, out category, out errorMessage))
                {
                    categoryErrorMessage = errorMessage;
                    return false;
                }

                if (!categories.Exists(c => c.InterestCategoryCode == category.InterestCategoryCode
                        && c.InterestCategoryNorm == category.InterestCategoryNorm
                            && c.InterestCategoryVersion == category.InterestCategoryVersion))
                {
                    categories.Add(category);
                }


            }

            return true;
        }


        /// <summary>
        /// Resolves a category code through the static caches, falling back to
        /// MasterCompaniesFromExcelToNext.GetByCategoryCode on a miss. A cache hit returns a new
        /// object with four fields copied. A resolved miss returns the same object it stores in the
        /// cache. A code that fails to resolve is remembered and is rejected later without a second
        /// lookup.
        /// </summary>
        private static bool LoadCategory(string categoryCode, int row, out InterestCategoryRefData category, out string errorMessage)
        {
            category = null;
            errorMessage = null;

            if (string.IsNullOrEmpty(categoryCode))
            {
                errorMessage = string.Format("Mandatory [{0}] missing at row {1}; ", CATEGORY_CODE, row + 1);
                return false;
            }

            if (listOfCategories.ContainsKey(categoryCode))
            {
                var cachedCategory = listOfCategories[categoryCode];

                category = new InterestCategoryRefData();
                category.InterestCategoryCode = cachedCategory.InterestCategoryCode;
                category.InterestCategoryVersion = cachedCategory.InterestCategoryVersion;
                category.InterestCategoryNorm = cachedCategory.InterestCategoryNorm;
                category.InterestCategoryTypeCode = cachedCategory.InterestCategoryTypeCode;
            }
            else
            {
                if (listOfInvalidCategories.Contains(categoryCode))
                {
                    errorMessage = string.Format("Invalid category [{0}] at row {1}; ", categoryCode, row + 1);
                    return false;
                }


                CategoryRefData categoryInfo = MasterCompaniesFromExcelToNext.GetByCategoryCode(categoryCode);

                if (categoryInfo == null)
                {
                    errorMessage = string.Format("Invalid category [{0}] at row {1}; ", categoryCode, row + 1);
                    listOfInvalidCategories.Add(categoryCode);

                    return false;
                }
                else
                {
                    category = new InterestCategoryRefData();
                    category.InterestCategoryCode = categoryInfo.Code;
                    category.InterestCategoryVersion = categoryInfo.Version;
                    category.InterestCategoryNorm = categoryInfo.Norm;
                    category.InterestCategoryTypeCode = categoryInfo.Norm;

                    listOfCategories.Add(categoryCode, category);
                }
            }

            return true;
        }

        /// <summary>
        /// Logs the message and marks every row of the group ERROR with the same text. With an
        /// empty row list it only logs.
        /// </summary>
        private static void WriteErrorExcel(TextWriter tw, Worksheet workSheet, List<int> rowsIndex, string errorMessage)
        {
            tw.WriteLine(errorMessage);

            foreach (var rowIndex in rowsIndex)
            {
                workSheet.Cells[rowIndex, IDX_IMPORTED].Value = "ERROR";
                workSheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = errorMessage;
            }
        }

        /// <summary>
        /// Marks every row of the group SUCCESS. Process passes null, which replaces any error text
        /// left from an earlier run.
        /// </summary>
        private static void WriteSuccessExcel(Worksheet workSheet, List<int> rowsIndex, string message)
        {
            foreach (var rowIndex in rowsIndex)
            {
                workSheet.Cells[rowIndex, IDX_IMPORTED].Value = "SUCCESS";
                workSheet.Cells[rowIndex, IDX_ERROR_MESSAGE].Value = message;
            }
        }

    }
}
