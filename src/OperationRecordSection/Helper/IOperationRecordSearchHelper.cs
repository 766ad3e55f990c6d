/*
 * Query-building contract for operation record search. Two methods build an IQueryable from the
 * search model, and ApplyIncludes adds includes to any OperationRecord query.
 */
using ClinicModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using HealthyPlusModel.MedicalStaffSection;
using System.Threading.Tasks;
using System.Linq;

namespace ClinicService.OperationRecordSection.Helper
{
    public interface IOperationRecordSearchHelper
    {
        Task<IQueryable<OperationRecord>> GenerateQurey(OperationRecordSearchModel model, int clinicId, string clinicUserId);
        Task<IQueryable<OperationRecord>> GenerateFilterQurey(OperationRecordSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Synchronous and takes no clinic ids, so it can wrap a query from either builder.
        /// </summary>
        IQueryable<OperationRecord> ApplyIncludes(IQueryable<OperationRecord> query);
    }
}
