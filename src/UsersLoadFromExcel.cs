/*
 * Imports users from the "Users" worksheet of the configured workbook. LoadFromExcel finds each
 * required header by its text, records its column in instance fields, and reads every data row as
 * an array of strings indexed by those columns. ValidateUsers then checks every row against
 * existing user names, existing companies and a non-empty password, and logs each problem it
 * finds. Only when all rows pass does LoadUsers create the users inside one TransactionScope. Each
 * new user gets a hashed password, active edit access, country reference data and a culture
 * derived from the country. When a fiscal id is given, the user also gets a membership in the
 * matching company and becomes that company's primary contact if it has none. The index fields are
 * valid only after LoadFromExcel has run.
 */
using Aspose.Cells;
using AlneDex.Entities.Community.Common;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Users;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.CommonLibrary.Helpers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Transactions;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading
{
    public class UsersLoadFromExcel
    {
        #region Column Names

        /// <summary>
        /// Each IDX field starts at -1 and is set by LoadFromExcel to the zero-based column of its
        /// header. The same number indexes the row arrays that LoadFromExcel returns.
        /// </summary>
        int IDX_DISPLAY_NAME = -1;
        const string DISPLAY_NAME = "Display Name";

        int IDX_USER_NAME = -1;
        const string USER_NAME = "User Name";

        int IDX_PASSWORD = -1;
        const string PASSWORD = "Password";

        int IDX_OFFICE_PHONE = -1;
        const string OFFICE_PHONE = "Office Phone";

        int IDX_CONTACT_EMAIL = -1;
        const string CONTACT_EMAIL = "Contact Email";

        int IDX_ADDRESS = -1;
        const string ADDRESS = "Address";

        int IDX_COUNTRY = -1;
        const string COUNTRY = "Country";

        int IDX_STATE = -1;
        const string STATE = "State";

        int IDX_PROVINCE = -1;
        const string PROVINCE = "Province";

        int IDX_ZIP_CODE = -1;
        const string ZIP_CODE = "ZIP-Code";

        int IDX_COMPANY_FISCAL_ID = -1;
        const string COMPANY_FISCAL_ID = "Company Fiscal Id";
        #endregion

        /// <summary>
        /// Loads the users.
        /// </summary>
        /// <param name="tw">The tw.</param>
        public void LoadUsers(TextWriter tw)
        {
            //Load users data from excel
            List<object[]> usersToLoad = LoadFromExcel(ConfigurationManager.AppSettings["ExcelFilePath"]);
            // LoadFromExcel either throws or returns a list, so Count is safe here. By this point
            // the column index fields are filled.
            tw.WriteLine(String.Format("Users To Load -> {0}", usersToLoad.Count));

            // Every row is validated before anything is written, so a single invalid row means no
            // user is created.
            if (ValidateUsers(usersToLoad, tw))
            {

                // Every imported user gets this same Windows time zone id.
                string timezone = "GMT Standard Time";

                // With zero rows, validation passes, but this check skips the transaction and no
                // "Users Loaded" line is written.
                if (usersToLoad != null && usersToLoad.Count > 0)
                {
                    //TRANSACTION START
                    using (var scope = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
                    {
                        // All rows share one scope, and scope.Complete runs only after the loop.
                        // Any exception inside the loop, such as an invalid country or a missing
                        // company, rolls back every user persisted earlier in the same run.
                        User _User = null;
                        UserAccess _UserAccess = null;
                        int totalUsersLoaded = 0;
                        foreach (object[] userRow in usersToLoad)
                        {
                            _User = new User();
                            _User.DefaultMarketplaceConfiguration = ConfigurationManager.AppSettings["DefaultMarketplaceConfiguration"];
                            _User.UsersAccess = new EntityList<UserAccess>();
                            // Language and culture both come from the country cell. For example,
                            // "AD" gives "es-ES", while a blank or unlisted code gives "pt-PT".
                            _User.LanguageCode = _User.CultureCode = parseCountryToCulture((string)userRow[IDX_COUNTRY]);
                            _User.DisplayName = (string)userRow[IDX_DISPLAY_NAME];
                            // Each row opens its own system BusinessTransaction for the cache
                            // lookup. A null result aborts the whole import.
                            Fenlalio.ReferenceData.Entities.Core.LocationRefData locationRefData = MasterCompaniesFromExcelToNext.GetByCountryCode((string)userRow[IDX_COUNTRY]);
                            if (locationRefData == null)
                            {
                                throw new Exception(String.Format("Invalid country for user with name {0}", _User.DisplayName));
                            }
                            _User.CountryCode = locationRefData.Code;
                            _User.CountryVersion = locationRefData.Version;
                            _User.CountryNorm = locationRefData.Norm;
                            _User.TimeZoneRefDataCode = timezone;

                            _UserAccess = new UserAccess();
                            // Convert.ToString turns a null cell into an empty string instead of
                            // throwing.
                            _UserAccess.UserName = Convert.ToString(userRow[IDX_USER_NAME]);
                            // Only the SignatureHelper hash of the sheet password is assigned to
                            // the access record.
                            _UserAccess.Password = SignatureHelper.PasswordHash(Convert.ToString(userRow[IDX_PASSWORD]));
                            _UserAccess.IsConfirmed = true;
                            _UserAccess.ActivationState = BaseStateEnum.Active;
                            _UserAccess.AccessType = AccessTypesEnum.Edit;

                            _User.UsersAccess.Add(_UserAccess);
                            _User.ActivationState = BaseStateEnum.Active;

                            Contact _Contact = new Contact();
                            // Empty cells were stored as null by LoadFromExcel, so the optional
                            // contact fields are set only for filled cells and otherwise keep
                            // Contact's defaults.
                            if (userRow[IDX_OFFICE_PHONE] != null)
                            {
                                _Contact.PhoneNumber = ((string)userRow[IDX_OFFICE_PHONE]);
                            }
                            if (userRow[IDX_CONTACT_EMAIL] != null)
                            {
                                _Contact.EmailAddress = ((string)userRow[IDX_CONTACT_EMAIL]);
                            }
                            if (userRow[IDX_ADDRESS] != null)
                            {
                                _Contact.StreetAddress = ((string)userRow[IDX_ADDRESS]);
                            }
                            if (userRow[IDX_ZIP_CODE] != null)
                            {
                                _Contact.ZipCode = ((string)userRow[IDX_ZIP_CODE]);
                            }
                            if (userRow[IDX_STATE] != null)
                            {
                                _Contact.State = ((string)userRow[IDX_STATE]);
                            }
                            if (userRow[IDX_PROVINCE] != null)
                            {
                                _Contact.Province = ((string)userRow[IDX_PROVINCE]);
                            }
                            _User.Contact = _Contact;

                            // The security SMS number, question and answer are set to empty
                            // strings for every imported user.
                            _User.Contact.SecuritySMSNumber = "";
                            _User.SecurityAnswer = "";
                            _User.SecurityQuestion = "";

                            var _debuggingUserContext = typeof(UsersLoadFromExcel).FullName;


                            ApplicationInfo _ApplicationInfo = new ApplicationInfo()
                            {
                                ClientApplicationName = CommonSettings.ApplicationName,
                                ClientApplicationDateTime = DateTime.UtcNow
                            };
                            // This per-user BusinessTransaction sits inside the outer
                            // TransactionScope. The persists below therefore commit or roll back
                            // with the whole run.
                            using (var businessTransaction = new BusinessTransaction(_debuggingUserContext, _ApplicationInfo, new SessionInfo()
                            {
                                ResponsibleUser = CommonSettings.SystemUserCode,
                                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                                CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name
                            }, new ProcessInfo(), false))
                            {
                                // The name is checked again at write time because validation only
                                // compared against the database. If two rows share a name, both
                                // pass validation, the first is persisted and the second is logged
                                // and skipped here.
                                EntityList<UserAccess> userAccess = AlneDex.Entities.Community.Users.UserAccess.Repository.GetUserAccessByUserName(_UserAccess.UserName);
                                if (userAccess == null || userAccess.Count <= 0)
                                {
                                    // The counter includes only users actually persisted, not rows
                                    // skipped as duplicates.
                                    _User.Persist();
                                    totalUsersLoaded += 1;
                                    //hook user with fiscalId
                                    if (!String.IsNullOrEmpty((string)userRow[IDX_COMPANY_FISCAL_ID]))
                                    {
                                        // Looks the company up by VAT with a null second argument.
                                        // When several companies match, the first one is used.
                                        EntityList<Company> company = AlneDex.Entities.Community.Companies.Company.Repository.GetCompanyByVAT((string)userRow[IDX_COMPANY_FISCAL_ID], null);
                                        if (company != null && company.Count > 0)
                                        {
                                            // Runs after _User.Persist and takes UserId from the
                                            // persisted user object.
                                            var membership = new Membership()
                                            {
                                                CompanyId = company[0].Id,
                                                UserId = _User.Id,
                                                State = MembershipStateEnum.Active
                                            };

                                            membership.Persist();

                                            //PrimaryUser
                                            if (company[0].PrimaryContact == null)
                                            {
                                                // A company that already has a primary contact keeps
                                                // it. Only companies without one get this user.
                                                company[0].PrimaryContact = _User;
                                                company[0].Persist();
                                            }

                                        }
                                        else
                                        {
                                            // Throwing here leaves the scope without Complete,
                                            // which undoes every user created in this run.
                                            throw new Exception(String.Format("Company Doesn't Exist {0}", (string)userRow[IDX_COMPANY_FISCAL_ID]));
                                        }
                                    }
                                }
                                else
                                {
                                    tw.WriteLine("UserName Already Exists {0}", _UserAccess.UserName);
                                }
                            }
                        }

                        // Complete only marks the scope for commit. The commit itself happens when
                        // the using block disposes the scope.
                        tw.WriteLine("Users Loaded {0}", totalUsersLoaded);
                        scope.Complete();

                    }
                    //TRANSACTION END
                }
            }
            else
            {
                // The specific problems were already logged row by row by ValidateUsers.
                tw.WriteLine("Some error where detected with the users data to import");
            }
        }

        /// <summary>
        /// Checks every row rather than stopping at the first failure, so one run lists all
        /// problems. A null or empty list counts as valid.
        /// </summary>
        private bool ValidateUsers(List<object[]> usersToLoad, TextWriter tw)
        {
            bool isValid = true;
            if (usersToLoad != null && usersToLoad.Count > 0)
            {
                //validations
                foreach (object[] userRow in usersToLoad)
                {
                    string userName = Convert.ToString(userRow[IDX_USER_NAME]);
                    // A direct cast, unlike the Convert.ToString used for the user name. A null
                    // cell gives a null fiscal id, and the company check is skipped.
                    string fiscalId = (string)userRow[IDX_COMPANY_FISCAL_ID];
                    // A null or empty password cell becomes string.Empty, which the password check
                    // below reports.
                    string password = !String.IsNullOrEmpty((string)userRow[IDX_PASSWORD]) ? (string)userRow[IDX_PASSWORD] : string.Empty;

                    #region userName
                    // One repository query runs per row, outside any transaction, and compares
                    // only against users already stored.
                    EntityList<UserAccess> userAccess = AlneDex.Entities.Community.Users.UserAccess.Repository.GetUserAccessByUserName(userName);
                    if (userAccess != null && userAccess.Count > 0)
                    {
                        tw.WriteLine("UserName Already Exists {0}", userName);
                        isValid = false;
                    }
                    #endregion

                    #region fiscalId
                    if (!String.IsNullOrEmpty(fiscalId))
                    {
                        EntityList<Company> company = AlneDex.Entities.Community.Companies.Company.Repository.GetCompanyByVAT(fiscalId, null);
                        if (company == null || company.Count == 0)
                        {
                            tw.WriteLine("Company Doesn't Exist {0}", fiscalId);
                            isValid = false;
                        }
                    }
                    #endregion

                    #region password
                    // A password is mandatory for every row, while the fiscal id is optional.
                    if (String.IsNullOrEmpty(password))
                    {
                        tw.WriteLine("Mandatory Field Password is not filled {0}", userName);
                        isValid = false;
                    }
                    #endregion
                }
            }
            return isValid;
        }

        /// <summary>
        /// Matching is case-sensitive. "US" and "EN" give "en-US", and "ES" and "AD" give "es-ES".
        /// "pt", blank text and any other code all give "pt-PT".
        /// </summary>
        private static string parseCountryToCulture(string countryStr)
        {
            if (String.IsNullOrWhiteSpace(countryStr))
            {
                return "pt-PT";
            }
            switch (countryStr)
            {
                case "US":
                case "EN":
                    return "en-US";
                case "ES":
                case "AD":
                    return "es-ES";
                case "PT":
                    return "pt-PT";
                default:
                    return "pt-PT";
            }
        }
        /// <summary>
        /// Opens the workbook at the given path and reads only the worksheet named "Users",
        /// whatever sheet name the caller chose. It throws ArgumentException as soon as any
        /// required header is not found.
        /// </summary>
        private List<object[]> LoadFromExcel(string filePath)
        {
            Workbook wb = new Workbook(filePath);
            List<object[]> retValue = new List<object[]>();

            Worksheet ws = wb.Worksheets["Users"];

            // The search area reaches one row and one column past the last data cell, so the whole
            // used range of the sheet is searched for headers.
            CellArea specifications = new CellArea
            {
                StartRow = 0,
                StartColumn = 0,
                EndRow = ws.Cells.MaxDataRow + 1,
                EndColumn = ws.Cells.MaxDataColumn + 1
            };

            //find columns
            Cell cell;
            // Tracks the highest header column found, which sets the width of every row array. For
            // example, headers spread over columns 0 to 10 give arrays of 11 values.
            int maxIDX = 0;

            //Display Name
            cell = ws.Cells.FindString(DISPLAY_NAME, null, specifications, false);
            // The header search does not match case, and the first cell holding the text wins;
            // every column is required.
            if (cell != null && cell.Row < specifications.EndRow)
            {
                IDX_DISPLAY_NAME = cell.Column;
                if (IDX_DISPLAY_NAME > maxIDX)
                    maxIDX = IDX_DISPLAY_NAME;
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", DISPLAY_NAME));

            //User Name
            cell = ws.Cells.FindString(USER_NAME, null, specifications, false);
            if (cell != null && cell.Row < specifications.EndRow)
            {
                IDX_USER_NAME = cell.Column;
                if (IDX_USER_NAME > maxIDX)
                    maxIDX = IDX_USER_NAME;
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", USER_NAME));

            //Password
            cell = ws.Cells.FindString(PASSWORD, null, specifications, false);
            if (cell != null && cell.Row < specifications.EndRow)
            {
                IDX_PASSWORD = cell.Column;
                if (IDX_PASSWORD > maxIDX)
                    maxIDX = IDX_PASSWORD;
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", PASSWORD));

            //Office Phone
            cell = ws.Cells.FindString(OFFICE_PHONE, null, specifications, false);
            if (cell != null && cell.Row < specifications.EndRow)
            {
                IDX_OFFICE_PHONE = cell.Column;
                if (IDX_OFFICE_PHONE > maxIDX)
                    maxIDX = IDX_OFFICE_PHONE;
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", OFFICE_PHONE));

            //Contact Email
            cell = ws.Cells.FindString(CONTACT_EMAIL, null, specifications, false);
            if (cell != null && cell.Row < specifications.EndRow)
            {
                IDX_CONTACT_EMAIL = cell.Column;
                if (IDX_CONTACT_EMAIL > maxIDX)
                    maxIDX = IDX_CONTACT_EMAIL;
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", CONTACT_EMAIL));

            //Address
            cell = ws.Cells.FindString(ADDRESS, null, specifications, false);
            if (cell != null && cell.Row < specifications.EndRow)
            {
                IDX_ADDRESS = cell.Column;
                if (IDX_ADDRESS > maxIDX)
                    maxIDX = IDX_ADDRESS;
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", ADDRESS));

            //Country
            cell = ws.Cells.FindString(COUNTRY, null, specifications, false);
            if (cell != null && cell.Row < specifications.EndRow)
            {
                IDX_COUNTRY = cell.Column;
                if (IDX_COUNTRY > maxIDX)
                    maxIDX = IDX_COUNTRY;
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", COUNTRY));

            //State
            cell = ws.Cells.FindString(STATE, null, specifications, false);
            if (cell != null && cell.Row < specifications.EndRow)
            {
                IDX_STATE = cell.Column;
                if (IDX_STATE > maxIDX)
                    maxIDX = IDX_STATE;
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", STATE));

            //Province
            cell = ws.Cells.FindString(PROVINCE, null, specifications, false);
            if (cell != null && cell.Row < specifications.EndRow)
            {
                IDX_PROVINCE = cell.Column;
                if (IDX_PROVINCE > maxIDX)
                    maxIDX = IDX_PROVINCE;
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", PROVINCE));

            //Zip Code
            cell = ws.Cells.FindString(ZIP_CODE, null, specifications, false);
            if (cell != null && cell.Row < specifications.EndRow)
            {
                IDX_ZIP_CODE = cell.Column;
                if (IDX_ZIP_CODE > maxIDX)
                    maxIDX = IDX_ZIP_CODE;
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", ZIP_CODE));

            //Company Fiscal Id
            cell = ws.Cells.FindString(COMPANY_FISCAL_ID, null, specifications, false);
            // The last required header. After it, maxIDX covers all eleven mapped columns.
            if (cell != null && cell.Row < specifications.EndRow)
            {
                IDX_COMPANY_FISCAL_ID = cell.Column;
                if (IDX_COMPANY_FISCAL_ID > maxIDX)
                    maxIDX = IDX_COMPANY_FISCAL_ID;
            }
            else throw new ArgumentException(String.Format("Column Not Found {0}", COMPANY_FISCAL_ID));
            //
            // Load Data
            //
            int curRow = 1;

            // Data is read from row 1 onward, whichever row the headers were found in, so the
            // header row is expected to be row 0.
            Cell c = null;
            object[] rowValues;
            bool isEmptyRow = true;
            do
            {
                // Each row gets a fresh array covering columns 0 to maxIDX, including any unmapped
                // columns between the headers.
                rowValues = new object[maxIDX + 1];

                for (int i = 0; i < rowValues.Length; i++)
                {
                    isEmptyRow = false;
                    c = ws.Cells[curRow, i];

                    // Every non-empty value is stored as its ToString text, which is why later
                    // code can cast cells to string. Numeric cells such as a phone number also
                    // arrive as text.
                    object value = c.Value != null ? c.Value.ToString() : null;

                    // Only column 0 decides whether a row is empty. A row with a blank first cell
                    // is dropped even if later cells are filled, while blank later cells are
                    // stored as null.
                    if (value == null && i == 0)
                    {
                        isEmptyRow = true;
                        break;
                    }
                    rowValues[i] = value;
                }

                // Skipped rows do not end the loop, so blank rows between data rows are passed
                // over rather than ending the import.
                if (!isEmptyRow)
                {
                    retValue.Add(rowValues);
                }

                // A do-while loop reads row 1 at least once even when the sheet has only headers.
                // In that case the row is empty and nothing is added.
                curRow++;

            } while (curRow <= ws.Cells.MaxRow);

            // Rows come back in sheet order, and each array holds strings or nulls at the header
            // columns.
            return retValue;
        }
    }
}
