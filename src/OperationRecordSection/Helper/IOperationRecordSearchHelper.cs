using ClinicModel.OperationRecordSection;
using DraleTecModel.AccountSection;
using DraleTecModel.NationalIdDataSection;
using DraleTecModel.OperationRecordSection;
using DraleTecModel.Phone_Number_DataSection;
using DraleTecModel.BundleSection;
using DraleTecModel.Problem_DiagnosesSection;
using DraleTecModel.PackageSection;
using DraleTecModel.PatientSection;
using DraleTecModel.PatientSection.PatientBundleSection;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.Lookup;
using System.Threading.Tasks;
using System.Linq;

namespace ClinicService.OperationRecordSection.Helper
{
    /// <summary>
    /// Builds operation record queries from a search model; the results stay queryable so callers
    /// can page, sum or export.
    /// </summary>
    public interface IOperationRecordSearchHelper
    {
        Task<IQueryable<OperationRecord>> GenerateQurey(OperationRecordSearchModel model, int clinicId, string clinicUserId);
        Task<IQueryable<OperationRecord>> GenerateFilterQurey(OperationRecordSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Adds the related entities needed by callers; separate so filter queries can run without
        /// them.
        /// </summary>
        IQueryable<OperationRecord> ApplyIncludes(IQueryable<OperationRecord> query);
    }
}
