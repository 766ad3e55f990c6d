/*
 * Contract for supplier statistics scoped to one clinic id: one call returns untyped statistics,
 * and the other returns an exported report as a string.
 */
using ClinicModel.SupplierSection;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;

namespace ClinicService.SupplierSection.Helper
{
    public interface ISuppliersStatisticsHelper
    {
        Task<object> AllSuppliersStatistics(SupplierSummarySearchModel model, int clinicId);
        Task<string> ExportSuppliersStatisticsReport(SupplierSummarySearchModel model, int clinicId, string clinicUserId, string lang);
    }
}
