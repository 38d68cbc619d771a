// Stand-in for the platform's entities (AlneDex.Entities.Community), which are not served here:
// the companies, users, memberships, financial figures and interests that the import writes, with
// the repository queries that it calls, all kept in the data file of PlatformStore.
using System.Linq;
using AlneDex.Entities.Community.Common;
using AlneDex.Entities.Community.Users;
using AlneDex.Entities.Community.Directory;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Common;

namespace AlneDex.Entities.Community.Companies
{
    public enum WantToDOEnum
    {
        POSSOCOMPRAR,
        POSSOFORNECER,
        POSSOCOMPRAREFORNECER
    }

    public class Company : BaseEntity
    {
        public static readonly CompanyRepository Repository = new CompanyRepository();

        /// <summary>
        /// Given on the first Persist.
        /// </summary>
        public string Code { get; set; }
        public string VAT { get; set; }
        public string CommercialName { get; set; }
        public User PrimaryContact { get; set; }
        public bool IsActive { get; set; }
        public bool IsAccredited { get; set; }
        public bool IndependentWorker { get; set; }
        public bool AllowFenlalioConnect { get; set; }
        public bool TeamsLimitedUsersAccess { get; set; }
        public bool IsBuyer { get; set; }
        public bool IsSupplier { get; set; }
        public WantToDOEnum? WantToDO { get; set; }
        public string DefaultMarketplaceConfiguration { get; set; }

        public override void Persist()
        {
            base.Persist();
            if (Code == null)
            {
                Code = string.Format("C{0:D6}", Id);
                base.Persist();
            }
        }
    }

    public class CompanyRepository
    {
        /// <summary>
        /// The companies with that VAT, active or not unless isActive says which.
        /// </summary>
        public EntityList<Company> GetCompanyByVAT(string vat, bool? isActive = null)
        {
            return PlatformStore.Find<Company>(c => c.VAT == vat && (isActive == null || c.IsActive == isActive.Value));
        }

        /// <summary>
        /// The active companies with those VATs.
        /// </summary>
        public EntityList<Company> GetCompaniesByVATList(StringListDataRecord vats)
        {
            return PlatformStore.Find<Company>(c => c.IsActive && vats.Contains(c.VAT));
        }
    }

    /// <summary>
    /// Links a company, by its code, to the marketplace configuration of a portal.
    /// </summary>
    public class CompanyMarketplaceConfigurations : BaseEntity
    {
        public static readonly CompanyMarketplaceConfigurationsRepository Repository = new CompanyMarketplaceConfigurationsRepository();

        public string Company { get; set; }
        public string Portal { get; set; }
        public string MarketplaceConfiguration { get; set; }
    }

    public class CompanyMarketplaceConfigurationsRepository
    {
        public EntityList<CompanyMarketplaceConfigurations> CompanyGetMarketplaceConfigurationByCompanyCode(string companyCode)
        {
            return PlatformStore.Find<CompanyMarketplaceConfigurations>(c => c.Company == companyCode);
        }
    }

    public class CompanyProfile : BaseEntity
    {
        public static readonly CompanyProfileRepository Repository = new CompanyProfileRepository();

        public Company Owner { get; set; }
        public Financial SelectedFiscalYear { get; set; }
    }

    public class CompanyProfileRepository : EntityRepository<CompanyProfile>
    {
        public EntityList<CompanyProfile> GetByOwner(long companyId)
        {
            return PlatformStore.Find<CompanyProfile>(p => p.Owner != null && p.Owner.Id == companyId);
        }
    }
}

namespace AlneDex.Entities.Community.Directory
{
    using AlneDex.Entities.Community.Companies;

    /// <summary>
    /// The figures of one fiscal year of a company.
    /// </summary>
    public class Financial : BaseEntity
    {
        public static readonly FinancialRepository Repository = new FinancialRepository();

        public int FiscalYear { get; set; }
        public string RevenueChange { get; set; }
        public decimal EBITDA { get; set; }
        public Company CompanyFinancialRecords { get; set; }
    }

    public class FinancialRepository : EntityRepository<Financial>
    {
        /// <summary>
        /// The financial records of the company; the flag is the caller's and changes nothing here.
        /// </summary>
        public EntityList<Financial> ByCompanyFinancialRecords(long companyId, bool flag)
        {
            return PlatformStore.Find<Financial>(f => f.CompanyFinancialRecords != null && f.CompanyFinancialRecords.Id == companyId);
        }
    }
}

namespace AlneDex.Entities.Community.Users
{
    public enum AccessTypesEnum
    {
        Edit
    }

    public enum MembershipStateEnum
    {
        Active
    }

    public class User : BaseEntity
    {
        public static readonly UserRepository Repository = new UserRepository();

        public string Code { get; set; }
        public string DisplayName { get; set; }
        public string LanguageCode { get; set; }
        public string CultureCode { get; set; }
        public string CountryCode { get; set; }
        public int CountryVersion { get; set; }
        public string CountryNorm { get; set; }
        public string TimeZoneRefDataCode { get; set; }
        public string DefaultMarketplaceConfiguration { get; set; }
        public BaseStateEnum ActivationState { get; set; }
        public Contact Contact { get; set; }
        public EntityList<UserAccess> UsersAccess { get; set; }
        public string SecurityQuestion { get; set; }
        public string SecurityAnswer { get; set; }
    }

    public class UserRepository
    {
        /// <summary>
        /// The user with that code, or null.
        /// </summary>
        public User GetUserIdByCode(string code)
        {
            return PlatformStore.Find<User>(u => u.Code == code).FirstOrDefault();
        }
    }

    /// <summary>
    /// A user's login, kept inside its user.
    /// </summary>
    public class UserAccess
    {
        public static readonly UserAccessRepository Repository = new UserAccessRepository();

        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsConfirmed { get; set; }
        public BaseStateEnum ActivationState { get; set; }
        public AccessTypesEnum AccessType { get; set; }
    }

    public class UserAccessRepository
    {
        public EntityList<UserAccess> GetUserAccessByUserName(string userName)
        {
            EntityList<UserAccess> result = new EntityList<UserAccess>();
            result.AddRange(PlatformStore.Find<User>(u => u.UsersAccess != null).SelectMany(u => u.UsersAccess).Where(a => a.UserName == userName));
            return result;
        }
    }

    /// <summary>
    /// A user's membership of a company.
    /// </summary>
    public class Membership : BaseEntity
    {
        public long CompanyId { get; set; }
        public long UserId { get; set; }
        public MembershipStateEnum State { get; set; }
    }
}

namespace AlneDex.Entities.Community.Common
{
    public class Contact
    {
        public string PhoneNumber { get; set; }
        public string EmailAddress { get; set; }
        public string StreetAddress { get; set; }
        public string ZipCode { get; set; }
        public string State { get; set; }
        public string Province { get; set; }
        public string SecuritySMSNumber { get; set; }
    }
}

namespace AlneDex.Entities.Community.Interests
{
    public enum InterestScopeEnum
    {
        Public,
        Private
    }

    /// <summary>
    /// What a company looks for, by the categories of a catalog.
    /// </summary>
    public class Interest : BaseEntity
    {
        public static readonly InterestRepository Repository = new InterestRepository();

        public long OwnerId { get; set; }
        public string Reference { get; set; }
        public string Title { get; set; }
        public InterestScopeEnum Scope { get; set; }
        public EntityList<InterestCategoryRefData> ManuallyIntroducedCategories { get; set; }
        public long CreatedById { get; set; }
        public BaseStateEnum ActivationState { get; set; }
        public bool ByValue { get; set; }
        public bool ByMarket { get; set; }
        public bool ByBusinessProcess { get; set; }
        public bool ByArea { get; set; }
        public bool ByBuyer { get; set; }
        public bool AccessedByAllUsers { get; set; }
    }

    public class InterestRepository : EntityRepository<Interest>
    {
        public EntityList<Interest> GetByOwner(long ownerId)
        {
            return PlatformStore.Find<Interest>(i => i.OwnerId == ownerId);
        }
    }

    public class InterestCategoryRefData
    {
        public string InterestCategoryCode { get; set; }
        public int InterestCategoryVersion { get; set; }
        public string InterestCategoryNorm { get; set; }
        public string InterestCategoryTypeCode { get; set; }
    }
}
