/*
 * Saves the grouped Financial records and updates each company's profile within one business
 * transaction and one TransactionScope. For each company key, every record is saved, and the one
 * with the highest FiscalYear is tracked. That company's existing profile, or a new one, is then
 * pointed at this record. Complete is called only after all companies are processed, so leaving
 * the scope early, for example through an exception, ends it without committing.
 */
using AlneDex.Entities.Community.Companies;
using AlneDex.Entities.Community.Directory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Database.Marketplace.Migration.CompaniesFromExcel.Loading
{
    public class FinancialLoader
    {
        public static void SaveExtractedFinancialDataFromExcel(System.IO.TextWriter tw, Dictionary<string, EntityList<Financial>> financialList)
        {
            // The extract class's full name is used as the business transaction's name.
            string methodName = typeof(FinancialExctract).FullName;

            var appInfo = new ApplicationInfo()
            {
                ClientApplicationName = Fenlalio.CommonLibrary.Common.CommonSettings.ApplicationName,
                ClientApplicationDateTime = DateTime.Now
            };

            using (var bt = new BusinessTransaction(methodName, appInfo, new SessionInfo()
            {
                ResponsibleUser = "Fenlalio",
                LoggedCompanyCode = CommonSettings.SystemCompanyCode,
                CultureCode = System.Globalization.CultureInfo.CurrentCulture.Name
            }, new ProcessInfo(), false))
            {
                // Required joins an ambient transaction if one exists; otherwise a new one is
                // started.
                using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
                {
                    foreach (var vat in financialList.Keys)
                    {
                        // Reset for each company so the latest-year choice never carries over
                        // between companies.
                        Financial selectedFinancial = null;
                        foreach (var financial in financialList[vat])
                        {

                            Financial.Repository.Save(financial);

                            if (selectedFinancial == null)
                            {
                                selectedFinancial = financial;
                                continue;
                            }

                            // The comparison is strictly greater, so on equal years the earlier
                            // row stays: for years 2020, 2022, 2022, the first 2022 record is
                            // selected.
                            if (financial.FiscalYear > selectedFinancial.FiscalYear)
                            {
                                selectedFinancial = financial;
                                continue;
                            }

                        }

                        //We complete the Company Profile as well - regardless the company was created with profile or not. 
                        var companyProfile = CompanyProfile.Repository.GetByOwner(selectedFinancial.CompanyFinancialRecords.Id).FirstOrDefault() ?? new CompanyProfile();

                        // The owner is set even on an existing profile; for a newly created
                        // profile, this is where it gets its company.
                        companyProfile.Owner = selectedFinancial.CompanyFinancialRecords;
                        companyProfile.SelectedFiscalYear = selectedFinancial;
                        CompanyProfile.Repository.Save(companyProfile);

                    }

                    // Reached only after every company is processed; without this call the scope
                    // ends without committing the saves.
                    transactionScope.Complete();
                }

            }
        }
    }
}
