/*
 * Records an inter-branch balance entry for a receipt, but only when a positive amount moves
 * between two different branches and the clinic's general configuration turns on settlement
 * between branches. The entry is only added to the context here, so it is written to the database
 * on the next save.
 */
using AutoMapper;
using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.OperationRecordSection;
using Microsoft.AspNetCore.Http;

namespace ClinicService.ClinicSection.Helper;

public class BranchOperationBalanceHelper(
    HealthyPlusContext context,
    IExternalApiLoggingService externalLogService,
    IMapper mapper,
    IErrorLoggingService errorLogger,
    IHttpContextAccessor httpContextAccessor)
    : BaseService(context, externalLogService, mapper, errorLogger, httpContextAccessor),IBranchOperationBalanceHelper
{
    public async Task TryAddAsync(OperationRecordReceipt receipt, int fromClinicBranchId, int toClinicBranchId, float amount, int clinicId, string clinicUserId)
    {
        // Zero or negative amounts, and moves within the same branch, create no balance entry.
        if (amount <= 0 || fromClinicBranchId == toClinicBranchId) return;

        var config = await ClinicConfig<GeneralConfig>(clinicId, ClinicConfigTypeEnum.General);
        // A missing configuration counts the same as settlement being switched off.
        if (config is not { EnableSettlementBetweenBranches: true }) return;

        // The receipt is attached as a navigation, so it can be a receipt that has not been saved
        // yet.
        await db.ClinicBranchOperationBalances.AddAsync(new ClinicBranchOperationBalance
        {
            OperationRecordReceipt = receipt,
            FromClinicBranchId = fromClinicBranchId,
            ToClinicBranchId = toClinicBranchId,
            Amount = amount,
            CreatedDate = DateTime.UtcNow,
            CreatedId = clinicUserId,
            ClinicId = clinicId
        });
    }
}
