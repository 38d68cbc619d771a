// Stand-in for the platform's database: every entity of the stand-ins is kept in one JSON data
// file (PlatformDataFilePath), created on first use with the system user. A write inside a
// TransactionScope is kept only when the scope completes; outside a scope it is written at once.
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Transactions;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Directory;
using AlneDex.Entities.Community.Interests;
using AlneDex.Entities.Community.Users;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Common;

namespace Fenlalio.CommonLibrary.Entities
{
    /// <summary>
    /// The content of the data file, one list for each kind of entity.
    /// </summary>
    internal class PlatformData
    {
        public long LastId { get; set; }
        public List<User> Users { get; set; } = new List<User>();
        public List<Company> Companies { get; set; } = new List<Company>();
        public List<CompanyMarketplaceConfigurations> MarketplaceConfigurations { get; set; } = new List<CompanyMarketplaceConfigurations>();
        public List<CompanyProfile> CompanyProfiles { get; set; } = new List<CompanyProfile>();
        public List<Membership> Memberships { get; set; } = new List<Membership>();
        public List<Financial> Financials { get; set; } = new List<Financial>();
        public List<Interest> Interests { get; set; } = new List<Interest>();

        internal IList ListOf(System.Type entityType)
        {
            return (IList)GetType().GetProperties().Single(p => p.PropertyType == typeof(List<>).MakeGenericType(entityType)).GetValue(this);
        }
    }

    /// <summary>
    /// Reads and writes the data file, enlisting in the ambient transaction: the file is written
    /// when the transaction commits, and a rollback restores what was there before it.
    /// </summary>
    internal sealed class PlatformStore : IEnlistmentNotification
    {
        private static readonly PlatformStore Instance = new PlatformStore();
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions() { ReferenceHandler = ReferenceHandler.Preserve, WriteIndented = true };

        private string path;
        private PlatformData data;
        private Transaction enlistedTransaction;
        private string snapshot;

        /// <summary>
        /// The entities of that type that match; reads inside a scope see its writes.
        /// </summary>
        internal static EntityList<T> Find<T>(System.Func<T, bool> predicate) where T : BaseEntity
        {
            EntityList<T> result = new EntityList<T>();
            result.AddRange(Instance.Load().ListOf(typeof(T)).Cast<T>().Where(predicate));
            return result;
        }

        internal static void Save(BaseEntity entity)
        {
            Instance.Load();
            Transaction transaction = Transaction.Current;
            if (transaction != null && transaction != Instance.enlistedTransaction)
            {
                Instance.snapshot = JsonSerializer.Serialize(Instance.data, Options);
                Instance.enlistedTransaction = transaction;
                transaction.EnlistVolatile(Instance, EnlistmentOptions.None);
            }

            Instance.Put(entity);

            if (transaction == null)
            {
                Instance.Flush();
            }
        }

        /// <summary>
        /// Reads the data file named by the settings, again whenever the setting changes; a
        /// missing file is created with the system user.
        /// </summary>
        private PlatformData Load()
        {
            string currentPath = Path.GetFullPath(ConfigurationManager.AppSettings["PlatformDataFilePath"]);
            if (data == null || path != currentPath)
            {
                path = currentPath;
                enlistedTransaction = null;
                if (File.Exists(path))
                {
                    data = JsonSerializer.Deserialize<PlatformData>(File.ReadAllText(path), Options);
                }
                else
                {
                    data = new PlatformData();
                    Put(new User() { Code = CommonSettings.SystemUserCode, DisplayName = CommonSettings.SystemUserCode, ActivationState = BaseStateEnum.Active });
                    Flush();
                }
            }
            return data;
        }

        /// <summary>
        /// Gives a new entity its Id and adds it, or replaces the entity of the same Id.
        /// </summary>
        private void Put(BaseEntity entity)
        {
            IList entities = data.ListOf(entity.GetType());
            if (entity.Id == 0)
            {
                entity.Id = ++data.LastId;
            }

            int index = entities.Cast<BaseEntity>().ToList().FindIndex(e => e.Id == entity.Id);
            if (index < 0)
                entities.Add(entity);
            else
                entities[index] = entity;
        }

        private void Flush()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(data, Options));
        }

        public void Prepare(PreparingEnlistment preparingEnlistment)
        {
            Flush();
            preparingEnlistment.Prepared();
        }

        public void Commit(Enlistment enlistment)
        {
            enlistedTransaction = null;
            enlistment.Done();
        }

        public void Rollback(Enlistment enlistment)
        {
            data = JsonSerializer.Deserialize<PlatformData>(snapshot, Options);
            Flush();
            enlistedTransaction = null;
            enlistment.Done();
        }

        public void InDoubt(Enlistment enlistment)
        {
            enlistment.Done();
        }
    }
}
