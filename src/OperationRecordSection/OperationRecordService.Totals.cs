/*
 * Computes money totals over the operation records that match a search, limited to the clinic
 * user's branches. SearchTotal passes straight to GetAllTotal, which settles the branch list,
 * builds the filtered query through _searchHelper, loads per-record amounts, derives figures in
 * memory and sums them into one anonymous object; any exception is logged and yields null.
 */
using ClinicModel;
using ClinicModel.OperationRecordSection;
using HealthyPlusCommonHelper;
using HealthyPlusModel.OperationRecordSection;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;


namespace ClinicService.OperationRecordSection
{
    public partial class OperationRecordService : BaseBusinessService<OperationRecord, OperationRecordViewModel>, IOperationRecordService
    {
        public Task<dynamic> SearchTotal(OperationRecordSearchModel model, int clinicId, string clinicUserId)
        {
            // GetAllTotal takes clinicUserId before clinicId, the reverse of this method's
            // parameters.
            return GetAllTotal(model, clinicUserId, clinicId);
        }

        public async Task<object> GetAllTotal(OperationRecordSearchModel model, string clinicUserId, int clinicId)
        {
            try
            {
                // With no branches given, the user's own branches are filled in; otherwise the
                // given list is passed to CheckClinicUserClinicBranch with the user id.
                if (model.ClinicBranchList == null || model.ClinicBranchList.Count == 0)
                {
                    model.ClinicBranchList = await GetClinicUserBranches(clinicUserId);
                }
                else
                {
                    await CheckClinicUserClinicBranch(model.ClinicBranchList, clinicUserId);
                }

                var query = await _searchHelper.GenerateFilterQurey(model, clinicId, clinicUserId);
                // Consumable and receipt sums run in the database query; the projection after
                // ToListAsync runs in memory. For an open time-related record, days count
                // inclusively: Cost 10, started two days ago, Discount 5 gives 10*3-5 = 25.
                var total = (await query.Select(y => new { y.Discount, y.FinalTotal, y.Cost, y.DoctorCost, y.OperationDate, y.EndDate, y.Operation.RelatedToTime, ConsumbaleTotal = y.OperationRecordConsumable.Sum(c => c.Price), CreditTotal = y.OperationRecordReceipt.Sum(r => r.Paid) }).ToListAsync()

                   ).Select(y => new
                   {
                       FinalTotal = y.FinalTotal,
                       RemainTotalResult = y.RelatedToTime && y.EndDate == null ?
                     ((y.Cost * ((System.DateTime.Today - y.OperationDate).Days + 1)) - y.Discount) :
                       0,
                       ConsumableTotal = y.ConsumbaleTotal,
                       DoctorTotal = y.DoctorCost,
                       ClinicTotal = y.FinalTotal - y.DoctorCost - y.ConsumbaleTotal,
                       RemainTotal = -y.CreditTotal + y.FinalTotal,
                       CreditTotal = y.CreditTotal
                   }
                   );
                // RemainTotal sums the time-based figure, while RemainAmount sums FinalTotal minus
                // receipts, e.g. 100 - 40 = 60.
                return new
                {
                    FinalTotal = total.Sum(y => y.FinalTotal),
                    RemainTotal = total.Sum(y => y.RemainTotalResult),
                    ConsumableTotal = total.Sum(y => y.ConsumableTotal),
                    DoctorTotal = total.Sum(y => y.DoctorTotal),
                    ClinicTotal = total.Sum(y => y.ClinicTotal),
                    RemainAmount = total.Sum(y => y.RemainTotal),
                    CreditTotal = total.Sum(y => y.CreditTotal)
                };
            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                // Callers receive null on any failure and must check for it.
                return null;
            }
        }
    }
}
