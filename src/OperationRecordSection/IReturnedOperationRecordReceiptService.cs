/*
 * Contract for returned operation record receipts on the base business service, adding a lookup of
 * the largest returnable amount for one receipt as a float.
 */
using ClinicModel.OperationRecordSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.OperationRecordSection;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection
{
    public interface IReturnedOperationRecordReceiptService : IBaseBusinessService<ReturnedOperationRecordReceipt, ReturnedOperationRecordReceiptViewModel>
    {
        Task<float> GetMaxReturnableAmountByReceipt(int operationRecordReceiptId, int clinicId);
    }
}
