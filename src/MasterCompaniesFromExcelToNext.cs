/*
 * Console entry point for loading one worksheet of a configured Excel workbook into the system. It
 * asks for a sheet number and maps it to a sheet name. It then checks that name against the fixed
 * sheet constants, makes sure the logs folder and the workbook file exist, and hands the shared
 * writer to the loader for that sheet. Everything written goes through a CustomTextWriter built
 * over the console and a timestamped log file. The two static lookup helpers wrap reference-data
 * cache reads in a system-user BusinessTransaction, and the users loader calls GetByCountryCode
 * for every row it imports. Any exception stops the run and is reported through the same writer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Configuration;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.BusinessTransactions;
using AlneDex.ReferenceData.Entities.Client.Helpers;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading
{
    class MasterCompaniesFromExcelToNext
    {
        /// <summary>
        /// Member names match the sheet constants letter for letter, so getSheetValue's ToString
        /// output passes validateArgs. For example, input "1" gives Companies, which becomes
        /// "Companies" and matches SHEETCOMPANIES.
        /// </summary>
        public enum sheetvalues
        {
            Companies,
            Users,
            Financial,
            Interests,
            CompaniesFixMkt
        }
        /// <summary>
        /// These exact strings serve as switch labels in validateArgs and Main and are passed to
        /// the loaders as worksheet names. Matching is case-sensitive.
        /// </summary>
        public const string SHEETCOMPANIES = "Companies";
        private const string SHEETUSERS = "Users";
        private const string SHEETFINANCIAL = "Financial";
        private const string SHEETINTERESTS = "Interests";
        private const string SHEETCOMPANIESFIXMKT = "CompaniesFixMkt";

        /// <summary>
        /// Returns whatever the location cache holds for the code, or null when the cache returns
        /// null. The users loader treats a null result as an invalid country and throws.
        /// </summary>
        public static Fenlalio.ReferenceData.Entities.Core.LocationRefData GetByCountryCode(string countryCode)
        {
            Fenlalio.ReferenceData.Entities.Core.LocationRefData retValue = null;
            string _debuggingUserContext = typeof(MasterCompaniesFromExcelToNext).FullName;
            ApplicationInfo _ApplicationInfo = new ApplicationInfo()
            {
                ClientApplicationName = CommonSettings.ApplicationName,
                ClientApplicationDateTime = DateTime.UtcNow
            };
            // The lookup runs inside a transaction carrying the system user, the system company
            // and the current thread culture. The transaction is disposed before returning, and
            // the block itself persists nothing.
            using (BusinessTransaction businessTransaction = new BusinessTransaction(_debuggingUserContext, _ApplicationInfo, new SessionInfo()
            {
                ResponsibleUser = CommonSettings.SystemUserCode,
                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name
            }, new ProcessInfo(), false))
            {
                retValue = LocationRefDataCache.Instance.GetByCountryCode(countryCode);
            }
            return retValue;
        }

        /// <summary>
        /// Uses the same session setup as GetByCountryCode. It asks the category cache for the
        /// current catalog version of the code, always within the "VORCAT" catalog.
        /// </summary>
        public static Fenlalio.ReferenceData.Entities.Core.CategoryRefData GetByCategoryCode(string categoryCode)
        {
            Fenlalio.ReferenceData.Entities.Core.CategoryRefData retValue = null;
            string _debuggingUserContext = typeof(MasterCompaniesFromExcelToNext).FullName;
            ApplicationInfo _ApplicationInfo = new ApplicationInfo()
            {
                ClientApplicationName = CommonSettings.ApplicationName,
                ClientApplicationDateTime = DateTime.UtcNow
            };
            using (BusinessTransaction businessTransaction = new BusinessTransaction(_debuggingUserContext, _ApplicationInfo, new SessionInfo()
            {
                ResponsibleUser = CommonSettings.SystemUserCode,
                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name
            }, new ProcessInfo(), false))
            {
                retValue = CategoryRefDataCache.Instance.GetCurrentCatalogVersion(categoryCode, "VORCAT");
            }
            return retValue;
        }

        /// <summary>
        /// Loads the data of the chosen sheet from the Excel file.
        /// </summary>
        static void Main()
        {
            // When true, a caught exception also prints its stack trace. It is only switched on by
            // a second argument that starts with "debug".
            bool debug = false;

            // The file name carries a UTC timestamp with dots instead of colons, because colons
            // are not allowed in Windows file names. CreateWriterInWorkingDirectory also creates
            // the logs folder if it is missing, so logging works before CreateDirectories runs.
            TextWriter tw = new CustomTextWriter(Console.Out, CreateWriterInWorkingDirectory(string.Format("Companies Extract Log {0}", DateTime.UtcNow.ToString("yyyy-MM-dd HH.mm.ss"))));
            tw.WriteLine("Sheets:");
            tw.WriteLine("1 = Companies");
            tw.WriteLine("2 = Users");
            tw.WriteLine("3 = Financial");
            tw.WriteLine("4 = Interests");
            tw.WriteLine("5 = CompaniesFixMkt");
            tw.WriteLine("insert sheet number");
            string input = Console.ReadLine();

            // Only "1" to "5" map to sheet names. Any other input, including blank text, yields
            // "Error", which validateArgs rejects.
            string sheetinput = getSheetValue(input.ToString());

            // Wraps the choice in the command-line form "sheet=<name>", so the interactive path
            // goes through the same validation as an argument.
            string[] args = new string[1]; args[0] = "sheet=" + sheetinput;

            string sheetParameter;
            // On a rejected choice, the usage text is written, the log is closed and the method
            // returns. No workbook check or loading is attempted.
            if (!validateArgs(args, tw, out sheetParameter))
            {
                showHowToCall(tw);
                tw.Close();
                Console.ReadKey();
                return;
            }

            // Stripping the prefix again gives the same value that validateArgs already put in
            // sheetParameter.
            sheetParameter = args[0].Substring("sheet=".Length);

            if (args.Length > 1 && args[1].ToLower().StartsWith("debug"))
                debug = true;

            try
            {
                // Local start time. The closing message subtracts it from the current time to
                // report the elapsed duration.
                var currentTime = DateTime.Now;
                tw.WriteLine(String.Format("Started To Find Data To Extract from XLSX file - {0} \n", Convert.ToString(DateTime.Now)));
                //Creates the logs directory
                CreateDirectories();

                // CheckFiles throws if the configured workbook path does not exist, which lands in
                // the catch below before any loader runs.
                tw.WriteLine(String.Format("Verifying if the file exists on Directory - {0} \n", Convert.ToString(DateTime.Now)));
                //Checks if the Excel file exists
                CheckFiles();

                // validateArgs has already limited the value to the five constants, so the default
                // branch does nothing reachable from this entry point.
                switch (sheetParameter)
                {
                    case SHEETCOMPANIES:
                        tw.WriteLine(String.Format("#### Begining to Extract Company Data - {0} \n", Convert.ToString(DateTime.Now)));
                        ExtractCompaniesFromExcel.ExcelDataAccess(tw, SHEETCOMPANIES);//sheet is "Companies"
                        break;
                    case SHEETFINANCIAL:
                        tw.WriteLine(String.Format("#### Begining to Extract Financial Data - {0} \n", Convert.ToString(DateTime.Now)));
                        FinancialExctract.ExcelDataAccess(tw, SHEETFINANCIAL);
                        break;
                    case SHEETINTERESTS:
                        tw.WriteLine(String.Format("#### Begining to Extract Interests Data - {0} \n", Convert.ToString(DateTime.Now)));
                        InterestsLoader.Process(tw, SHEETINTERESTS);
                        tw.WriteLine(String.Format("Finish to extract interests - {0} \n", Convert.ToString(DateTime.Now)));
                        break;
                    case SHEETUSERS:
                        tw.WriteLine(String.Format("#### Begining to Extract Users Data - {0} \n", Convert.ToString(DateTime.Now)));
                        // The users loader is the only one used through an instance, because it
                        // keeps its column positions in instance fields.
                        UsersLoadFromExcel userLoadFromExcel = new UsersLoadFromExcel();
                        userLoadFromExcel.LoadUsers(tw);
                        break;
                    case SHEETCOMPANIESFIXMKT:
                        tw.WriteLine(String.Format("#### Begining to Extract Companies Marketplace Data - {0} \n", Convert.ToString(DateTime.Now)));
                        ExtractCompaniesFixMktFromExcel.ExcelDataAccess(tw, SHEETCOMPANIESFIXMKT);
                        break;
                    default:
                        break;
                }

                // Subtracting DateTime values yields a TimeSpan, so the line shows a duration such
                // as 00:02:15.3 rather than a clock time.
                tw.WriteLine(String.Format("\nFinished data import - {0}", DateTime.Now.Subtract(currentTime)));
                tw.WriteLine("Press any key to continue ...");
            }
            catch(Exception ex)
            {
                // The import stops here. For the users sheet, the TransactionScope is disposed
                // without Complete, so users persisted earlier in the run are rolled back.
                tw.WriteLine("Data import process aborted!");
                tw.WriteLine("");
                tw.WriteLine("#### ERROR ####\n\n");
                tw.WriteLine(ex.Message);

                if (debug)
                {
                    tw.WriteLine("\n***** STACK TRACE *****");
                    tw.WriteLine(ex.StackTrace);
                }
                tw.WriteLine("###############");
            }
            finally
            {
                // Closing flushes and releases the log file on both success and failure. The
                // ReadKey after it keeps the console open.
                if (tw != null)
                    tw.Close();
            }

            Console.ReadKey();
        }

        /// <summary>
        /// Maps the menu number typed by the user to a sheet name. Numbers are matched as exact
        /// strings, so " 1" or "01" fall to "Error".
        /// </summary>
        static string getSheetValue(string sheetNumber)
        {
            switch (sheetNumber)
            {
                case "1":
                    return sheetvalues.Companies.ToString();
                case "3":
                    return sheetvalues.Financial.ToString();
                case "2":
                    return sheetvalues.Users.ToString();
                case "4":
                    return sheetvalues.Interests.ToString();
                case "5":
                    return sheetvalues.CompaniesFixMkt.ToString();
                default:
                    return "Error";
            }
        }
        /// <summary>
        /// Accepts only a first argument that starts with "sheet=" and whose remainder exactly
        /// matches one of the five constants. For example, "sheet=Users" succeeds while
        /// "sheet=users" fails. On success the canonical constant is returned through sheet.
        /// </summary>
        static bool validateArgs(string[] args, TextWriter tw, out string sheet)
        {
            bool retValue = false;

            if (args.Length == 0 || !args[0].StartsWith("sheet="))
            {
                sheet = null;
                return false;
            }

            var arg = args[0].Substring("sheet=".Length);

            switch (arg)
            {
                case SHEETCOMPANIES:
                    sheet = SHEETCOMPANIES;
                    retValue = true;
                    break;
                case SHEETFINANCIAL:
                    sheet = SHEETFINANCIAL;
                    retValue = true;
                    break;
                case SHEETINTERESTS:
                    sheet = SHEETINTERESTS;
                    retValue = true;
                    break;
                case SHEETUSERS:
                    sheet = SHEETUSERS;
                    retValue = true;
                    break;
                case SHEETCOMPANIESFIXMKT:
                    sheet = SHEETCOMPANIESFIXMKT;
                    retValue = true;
                    break;
                default:
                    sheet = null;
                    retValue = false;
                    break;
            }

            return retValue;
        }

        /// <summary>
        /// Writes usage help. The example invocation uses the file name of the running assembly,
        /// taken from its location.
        /// </summary>
        static void showHowToCall(TextWriter tw)
        {
            tw.WriteLine("Invalid call. Ex. {0} sheet=<sheet>", Path.GetFileName(Assembly.GetExecutingAssembly().Location));
            tw.WriteLine("Available sheets:");
            tw.WriteLine("\tCompanies");
            tw.WriteLine("\tUsers");
            tw.WriteLine("\tFinancial");
            tw.WriteLine("\tInterests");
            tw.WriteLine("");
            tw.WriteLine("Press any key to continue ...");
        }

        #region FILE MANAGEMENT
        /// <summary>
        /// The path comes from the ExcelFilePath setting. File.Exists returns false for a null
        /// path, so a missing setting also raises this exception.
        /// </summary>
        static void CheckFiles()
        {
            var path = ConfigurationManager.AppSettings["ExcelFilePath"];
            if (!File.Exists(path))
            {
                throw new Exception(string.Format("File 'FinalImportTemplate.xlsx' does not exist in the Resources folder"));
            }
        }

        /// <summary>
        /// Creates the needed directories.
        /// </summary>
        static void CreateDirectories()
        {
            // Normally already present, because the log writer created it at startup. The check
            // keeps the call harmless on repeated runs.
            if (!Directory.Exists(ConfigurationManager.AppSettings["LogsDirectory"]))
            {
                Directory.CreateDirectory(ConfigurationManager.AppSettings["LogsDirectory"]);
            }
        }

        /// <summary>
        /// Creates a simple text writer for reports in the working directory.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// A TextWriter instance for rport generation.
        /// </returns>
        private static TextWriter CreateWriterInWorkingDirectory(string fileName)
        {
            // The file goes into the LogsDirectory folder, which is created if it is absent.
            string _LogsFolder = ConfigurationManager.AppSettings["LogsDirectory"];

            if (!Directory.Exists(_LogsFolder))
            {
                Directory.CreateDirectory(_LogsFolder);
            }

            string logFilePath = Path.Combine(_LogsFolder, String.Format("{0}.txt", fileName));

            // Both branches open the file for writing from empty. A second run within the same
            // second gets the same name and overwrites the earlier log.
            return File.Exists(logFilePath) ? new StreamWriter(logFilePath, false) : File.CreateText(logFilePath);
        }

        #endregion
    }
}
