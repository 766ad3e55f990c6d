/*
 * Contract for operation record consumables on the base business service, with a search and a
 * price update.
 */
using ClinicModel.OperationRecordSection;
using HealthyPlusCore.Models;
using HealthyPlusModel.OperationRecordSection;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection
{
    public interface IOperationRecordConsumableService : IBaseBusinessService<OperationRecordConsumable, OperationRecordConsumableViewModel>
    {
        Task<SearchResponseViewModel> Search(OperationRecordConsumableSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Takes only the operation record id, with no clinic or user scope.
        /// </summary>
        Task<bool> UpdatePrices(int operationRecordId);
    }
}
