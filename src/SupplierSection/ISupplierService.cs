/*
 * Service contract for suppliers that adds search, term lookup, statistics and report export to
 * the base business service over Supplier and SupplierViewModel, each call scoped by clinic id and
 * clinic user id.
 */
using AutoMapper;
using ClinicModel.SupplierSection;
using ClinicService.SupplierSection.Helper;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Models;
using HealthyPlusModel.SupplierSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;

namespace ClinicService.SupplierSection
{
    public interface ISupplierService : IBaseBusinessService<Supplier, SupplierViewModel>
    {
        Task<SearchResponseViewModel> Search(SupplierSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Takes one free-text term instead of a search model, and returns an untyped result.
        /// </summary>
        Task<object> SearchByTrem(string term, int clinicId, string clinicUserId);
        Task<object> AllSuppliersStatistics(SupplierSummarySearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Has the same signature as the statistics helper's export except for the added clinic
        /// user id; the report comes back as a string.
        /// </summary>
        Task<string> ExportSuppliersStatisticsReport(SupplierSummarySearchModel model, int clinicId, string clinicUserId, string lang);
    }
}
