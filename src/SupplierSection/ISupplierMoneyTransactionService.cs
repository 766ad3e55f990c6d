/*
 * Service contract for supplier money transactions: it extends the shared base business service
 * over the entity and its view model with search and statistics calls scoped by clinic id and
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
using Microsoft.Extensions.Options;
using System.Threading.Tasks;

namespace ClinicService.SupplierSection
{
    public interface ISupplierMoneyTransactionService : IBaseBusinessService<SupplierMoneyTransaction, SupplierMoneyTransactionViewModel>
    {
        Task<SearchResponseViewModel> Search(SupplierMoneyTransactionsSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Takes the same search model as Search but returns an untyped result instead of a
        /// SearchResponseViewModel.
        /// </summary>
        Task<object> Statistics(SupplierMoneyTransactionsSearchModel model, int clinicId, string clinicUserId);
    }
}
