using ClinicModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection;

namespace ClinicService.OperationRecordSection
{
    /// <summary>
    /// The clinic's discount reasons for treatment records: list, add, edit and delete through the
    /// base service.
    /// </summary>
    public interface IOperationRecordDiscountReasonService : IBaseBusinessService<OperationRecordDiscountReason, OperationRecordDiscountReasonViewModel>
    {
    }
}
