/*
 * Checks the interest import. Consecutive rows with the same reference and company become one
 * interest, holding the distinct category codes at their current catalog versions and the scope
 * parsed from its text. The creator is the company's contact or, without one, the system user. A
 * failing check marks every row of its group ERROR with one message, while the other groups are
 * still saved and marked SUCCESS.
 */
using System.Linq;
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Interests;
using AlneDex.Entities.Community.Users;
using ClosedXML.Excel;
using Xunit;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading.Tests
{
    /// <summary>
    /// InterestsLoader's column indexes are static and grow on each call, so each test calls
    /// Process once and finds the marks anywhere in the row.
    /// </summary>
    public class InterestsImportTests
    {
        private static readonly string[] Header = { "Reference", "Title", "Category Code", "Scope", "Company Fiscal Id" };

        [Fact]
        public void EachRunOfRowsOfACompanyBecomesOneInterestWithItsCurrentCategories()
        {
            TestPlatform platform = new TestPlatform();
            User contact = new User() { DisplayName = "ana" };
            contact.Persist();
            Company alfa = TestPlatform.NewCompany("500100200", contact);
            Company beta = TestPlatform.NewCompany("500100300", null);
            // The three INT-1 rows form one group; code 1010 appears twice but is kept once, so
            // the interest holds 1010 and 2020 in first-seen order.
            platform.Sheet("Interests", Header,
                new object[] { "INT-1", "Construction works", "1010", "Public", "500100200" },
                new object[] { "INT-1", "Construction works", "2020", "Public", "500100200" },
                new object[] { "INT-1", "Construction works", "1010", "Public", "500100200" },
                new object[] { "INT-2", "Software services", "3030", "Private", "500100300" });

            InterestsLoader.Process(platform.Log, "Interests");

            Interest first = Assert.Single(Interest.Repository.GetByOwner(alfa.Id));
            Assert.Equal(new[] { "INT-1", "Construction works" }, new[] { first.Reference, first.Title });
            Assert.Equal(InterestScopeEnum.Public, first.Scope);
            // Each code is paired with the highest version the reference data lists for it under
            // the norm asked, which is expected to be 2 for 1010 and 1 for 2020.
            Assert.Equal(new[] { "1010:2", "2020:1" }, first.ManuallyIntroducedCategories.Select(c => c.InterestCategoryCode + ":" + c.InterestCategoryVersion));
            Assert.Equal(contact.Id, first.CreatedById);
            Interest second = Assert.Single(Interest.Repository.GetByOwner(beta.Id));
            Assert.Equal(InterestScopeEnum.Private, second.Scope);
            // The second company has no contact, so its interest is created by the system user the
            // data file is seeded with when first created.
            Assert.Equal(User.Repository.GetUserIdByCode("SYSTEM").Id, second.CreatedById);

            IXLWorksheet copy = platform.Copy(platform.ExcelPath, "Interests");
            Assert.All(new[] { 2, 3, 4, 5 }, row => Assert.Contains("SUCCESS", TestPlatform.Texts(copy, row)));
        }

        [Fact]
        public void AnInvalidScopeOrCategoryAnUnknownCompanyOrOneWithInterestsMarksItsGroupError()
        {
            TestPlatform platform = new TestPlatform();
            TestPlatform.NewCompany("500100200", null);
            TestPlatform.NewCompany("500100300", null);
            Company withInterest = TestPlatform.NewCompany("500100400", null);
            Interest.Repository.Save(new Interest() { OwnerId = withInterest.Id, Reference = "OLD" });
            Company valid = TestPlatform.NewCompany("500100500", null);
            // Row 2 has a scope that is not an enum member, rows 3 and 4 form a group whose second
            // row has an unknown category, row 5 has an unknown VAT, row 6 has a company that
            // already owns an interest, and row 7 is the only valid group.
            platform.Sheet("Interests", Header,
                new object[] { "INT-1", "Works", "1010", "Everyone", "500100200" },
                new object[] { "INT-2", "Works", "1010", "Public", "500100300" },
                new object[] { "INT-2", "Works", "9999", "Public", "500100300" },
                new object[] { "INT-3", "Works", "1010", "Public", "999999999" },
                new object[] { "INT-4", "Works", "1010", "Public", "500100400" },
                new object[] { "INT-5", "Works", "2020", "Public", "500100500" });

            InterestsLoader.Process(platform.Log, "Interests");

            IXLWorksheet copy = platform.Copy(platform.ExcelPath, "Interests");
            Assert.Contains("Invalid Scope [Everyone] at row 2; ", TestPlatform.Texts(copy, 2).Last());
            // An error in one row of a group is written to every row of that group, naming the row
            // where it was found.
            Assert.All(new[] { 3, 4 }, row => Assert.Equal("Invalid category [9999] at row 4; ", TestPlatform.Texts(copy, row).Last()));
            Assert.Contains("The Company with Company Fiscal Id [999999999] does not exist", TestPlatform.Texts(copy, 5).Last());
            Assert.Contains("Company with VAT [500100400] already has one or more interests at row 6;", TestPlatform.Texts(copy, 6).Last());
            Assert.All(new[] { 2, 3, 4, 5, 6 }, row => Assert.Contains("ERROR", TestPlatform.Texts(copy, row)));
            Assert.Contains("SUCCESS", TestPlatform.Texts(copy, 7));
            // The stored interests are the pre-existing OLD one and INT-5 only, so none of the
            // failed groups left a record.
            Assert.Equal(new[] { "OLD", "INT-5" }, platform.Saved("Interests").Select(i => i.GetProperty("Reference").GetString()));
            Assert.Single(Interest.Repository.GetByOwner(valid.Id));
        }
    }
}
