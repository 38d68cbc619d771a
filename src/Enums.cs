/*
 * Two int-backed enumerations: category catalog kinds (CPV through CPVSUP, values 0 to 3) and
 * migration countries (CZ = 0, PT = 1), numbered in declaration order.
 */
using Aspose.Cells;
using Fenlalio.ReferenceData.Entities.Core;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.BusinessTransactions;
using AlneDex.ReferenceData.Entities.Client.Helpers;


namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading
{
    public enum CategoryType : int
    {
        CPV,
        VORCAT,
        NIPEZ,
        CPVSUP
    }

    public enum MigrationCoutnry : int
    {
        CZ,
        PT
    }
}
