/*
 * Tests the user import that reads a "Users" sheet through UsersLoadFromExcel.LoadUsers. Each test
 * builds its own TestPlatform, seeds companies or users, writes the sheet and runs the load. It
 * then checks the log text, the repositories and the lists saved in the platform's data file. The
 * three cases are a clean load with memberships and a primary contact, row errors that are all
 * logged and stop the load, and an unknown country that throws and leaves none of the run's users.
 */
using System;
using System.Linq;
using System.Text.Json;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Users;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Helpers;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading.Tests
{
    public class UsersImportTests
    {
        /// <summary>
        /// Eleven columns in the order UserRow fills them; the last, the fiscal id, is matched
        /// against a company's VAT.
        /// </summary>
        private static readonly string[] Header = { "Display Name", "User Name", "Password", "Office Phone", "Contact Email", "Address", "Country", "State", "Province", "ZIP-Code", "Company Fiscal Id" };

        private static object[] UserRow(string name, string password, string country, string fiscalId)
        {
            return new object[] { name, name + ".login", password, "+351210000001", name + "@alfa.pt", "Rua Augusta 1", country, "Lisboa", "Lisboa", "1100-048", fiscalId };
        }

        [Fact]
        public void EachUserIsCreatedAndTheFirstMemberOfACompanyBecomesItsPrimaryContact()
        {
            TestPlatform platform = new TestPlatform();
            // The company is persisted first so that fiscal id 500100200 resolves.
            Company company = new Company() { VAT = "500100200", IsActive = true };
            company.Persist();
            platform.Sheet("Users", Header,
                UserRow("ana", "Secret-1", "ES", "500100200"),
                UserRow("rui", "Secret-2", "PT", "500100200"),
                UserRow("tom", "Secret-3", "US", string.Empty));

            new UsersLoadFromExcel().LoadUsers(platform.Log);

            Assert.Contains("Users Loaded 3", platform.Log.ToString());
            User ana = Company.Repository.GetCompanyByVAT("500100200")[0].PrimaryContact;
            // Country ES yields es-ES for both language and culture, and DEFAULT comes from the
            // DefaultMarketplaceConfiguration setting.
            Assert.Equal(new[] { "ana", "es-ES", "es-ES", "ES", "DEFAULT", "ana@alfa.pt", "1100-048" },
                new[] { ana.DisplayName, ana.LanguageCode, ana.CultureCode, ana.CountryCode, ana.DefaultMarketplaceConfiguration, ana.Contact.EmailAddress, ana.Contact.ZipCode });
            UserAccess access = Assert.Single(UserAccess.Repository.GetUserAccessByUserName("ana.login"));
            Assert.Equal(SignatureHelper.PasswordHash("Secret-1"), access.Password);
            Assert.True(access.IsConfirmed);
            Assert.Equal(AccessTypesEnum.Edit, access.AccessType);
            Assert.Single(UserAccess.Repository.GetUserAccessByUserName("tom.login"));
            // Rui is not the primary contact, so his id is read from the saved data file instead.
            long rui = UserAccessOwner(platform, "rui.login");
            // Memberships follow sheet order, and ana, the company's first member, is its primary
            // contact.
            Assert.Equal(new[] { ana.Id, rui }, platform.Saved("Memberships").Select(m => m.GetProperty("UserId").GetInt64()));
            Assert.All(platform.Saved("Memberships"), m => Assert.Equal(company.Id, m.GetProperty("CompanyId").GetInt64()));
        }

        /// <summary>
        /// Picks the one saved user whose first access has that user name, skipping users without
        /// accesses; Single fails on zero or several matches.
        /// </summary>
        private static long UserAccessOwner(TestPlatform platform, string userName)
        {
            return platform.Saved("Users").Single(u => u.GetProperty("UsersAccess").ValueKind != JsonValueKind.Null
                && u.GetProperty("UsersAccess").GetProperty("$values")[0].GetProperty("UserName").GetString() == userName).GetProperty("Id").GetInt64();
        }

        [Fact]
        public void AnExistingUserNameAnUnknownFiscalIdOrAMissingPasswordStopTheWholeLoad()
        {
            TestPlatform platform = new TestPlatform();
            new Company() { VAT = "500100200", IsActive = true }.Persist();
            // An existing access named ana.login makes ana's row a duplicate.
            User existing = new User() { UsersAccess = new EntityList<UserAccess>() };
            existing.UsersAccess.Add(new UserAccess() { UserName = "ana.login" });
            existing.Persist();
            platform.Sheet("Users", Header,
                UserRow("ana", "Secret-1", "PT", "500100200"),
                UserRow("rui", "Secret-2", "PT", "999999999"),
                UserRow("tom", null, "PT", "500100200"),
                UserRow("eva", "Secret-4", "PT", "500100200"));

            new UsersLoadFromExcel().LoadUsers(platform.Log);

            string log = platform.Log.ToString();
            Assert.Contains("UserName Already Exists ana.login", log);
            Assert.Contains("Company Doesn't Exist 999999999", log);
            Assert.Contains("Mandatory Field Password is not filled tom.login", log);
            Assert.Contains("Some error where detected with the users data to import", log);
            // Eva, though valid, gets no user or access, because any faulty row stops the whole
            // load.
            Assert.Equal(2, platform.Saved("Users").Length);
            Assert.Empty(UserAccess.Repository.GetUserAccessByUserName("eva.login"));
        }

        [Fact]
        public void AnUnknownCountryAbortsTheRunAndRollsBackEveryUserOfIt()
        {
            TestPlatform platform = new TestPlatform();
            new Company() { VAT = "500100200", IsActive = true }.Persist();
            platform.Sheet("Users", Header,
                UserRow("ana", "Secret-1", "PT", "500100200"),
                UserRow("rui", "Secret-2", "XX", string.Empty));

            // The unknown country throws an exception that names the user, instead of being
            // logged.
            Exception error = Assert.Throws<Exception>(() => new UsersLoadFromExcel().LoadUsers(platform.Log));

            Assert.Equal("Invalid country for user with name rui", error.Message);
            // Ana was read before rui, yet she keeps no access, membership or primary-contact
            // link.
            Assert.Empty(UserAccess.Repository.GetUserAccessByUserName("ana.login"));
            Assert.Single(platform.Saved("Users"));
            Assert.Empty(platform.Saved("Memberships"));
            Assert.Null(Company.Repository.GetCompanyByVAT("500100200")[0].PrimaryContact);
        }
    }
}
