// Stand-in for Fenlalio.CommonLibrary, the platform's common library, which is not served here:
// the business transaction and its infos, the settings, the base entity and lists, the password
// hash. Only the members that the import calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;
using System.Transactions;

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    /// <summary>
    /// The platform's context for one piece of work. The stand-in keeps no state: the data file
    /// follows the ambient TransactionScope, not this context.
    /// </summary>
    public class BusinessTransaction : IDisposable
    {
        public BusinessTransaction(string name, ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo, bool flag)
        {
        }

        /// <summary>
        /// Whether the platform logs its business transactions; the stand-in logs none.
        /// </summary>
        public static bool PersistLog { get; set; }

        public void Dispose()
        {
        }
    }

    public class ApplicationInfo
    {
        public string ClientApplicationName { get; set; }
        public DateTime ClientApplicationDateTime { get; set; }
    }

    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }
        public string LoggedCompanyCode { get; set; }
        public string CultureCode { get; set; }
        public string LanguageCode { get; set; }
    }

    public class ProcessInfo
    {
    }
}

namespace Fenlalio.CommonLibrary.Common
{
    /// <summary>
    /// The platform settings, read from the application's appSettings.
    /// </summary>
    public static class CommonSettings
    {
        public static string ApplicationName
        {
            get { return ConfigurationManager.AppSettings["ApplicationName"]; }
        }

        public static string SystemUserCode
        {
            get { return ConfigurationManager.AppSettings["SystemUserCode"]; }
        }

        public static string SystemCompanyCode
        {
            get { return ConfigurationManager.AppSettings["SystemCompanyCode"]; }
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// The messages of the exception and of its inner ones, a line each, then its stack trace.
        /// </summary>
        public static string GetAllMessagesAndStackTrace(this Exception exception)
        {
            StringBuilder text = new StringBuilder();
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                text.AppendLine(current.Message);
            }
            text.Append(exception.StackTrace);
            return text.ToString();
        }
    }
}

namespace Fenlalio.CommonLibrary.Entities
{
    /// <summary>
    /// An entity of the platform, kept in the data file (PlatformDataFilePath).
    /// </summary>
    public abstract class BaseEntity
    {
        /// <summary>
        /// The options of the scopes that persist entities.
        /// </summary>
        public static TransactionOptions DefaultTransactionOptions
        {
            get { return new TransactionOptions() { IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TransactionManager.DefaultTimeout }; }
        }

        /// <summary>
        /// Given on the first Persist.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Adds or replaces the entity in the data file, within the ambient TransactionScope.
        /// </summary>
        public virtual void Persist()
        {
            PlatformStore.Save(this);
        }
    }

    /// <summary>
    /// Saves the entities of one type.
    /// </summary>
    public class EntityRepository<T> where T : BaseEntity
    {
        public void Save(T entity)
        {
            entity.Persist();
        }
    }

    public class EntityList<T> : List<T>
    {
    }
}

namespace Fenlalio.CommonLibrary.Entities.Common
{
    public enum BaseStateEnum
    {
        Active
    }
}

namespace Fenlalio.CommonLibrary.Collections
{
    public class CustomList<T> : List<T>
    {
    }

    public class StringListDataRecord : List<string>
    {
    }
}

namespace Fenlalio.CommonLibrary.Helpers
{
    public static class SignatureHelper
    {
        /// <summary>
        /// A one-way hash of the password: the SHA-256 of its UTF-8 text, in hexadecimal.
        /// </summary>
        public static string PasswordHash(string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        }
    }
}
