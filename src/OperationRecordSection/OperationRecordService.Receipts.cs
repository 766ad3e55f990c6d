/*
 * Builds the receipt view for one operation record: its receipts are read from the database and
 * flattened into anonymous objects holding the money transaction, money package, bundle payments,
 * bundle packages and bundle item transfers tied to each receipt. A permission check on the
 * calling clinic user runs first, and its result decides whether created and modified details
 * appear in every nested block. Receipts whose linked records belong to another clinic are
 * filtered out in the query. Any exception is logged against the operation record id and turned
 * into a null result.
 */
using ClinicModel.OperationRecordSection;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query.Internal;
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ClinicService.OperationRecordSection
{
    public partial class OperationRecordService : BaseBusinessService<OperationRecord, OperationRecordViewModel>, IOperationRecordService
    {
        /// <summary>
        /// Returns the projected receipts as a List of anonymous objects typed as object, so
        /// callers can only serialize it or reflect over it. An operation record with no matching
        /// receipts gives an empty list, not null, since null comes only from the catch path.
        /// clinicUserId is used only for the permission check, while clinicId serves both that
        /// check and the clinic filter.
        /// </summary>
        public async Task<object?> GetOperationRecordReceipt(int clinicId, int operationRecordId, string clinicUserId)
        {
            // The permission check and the query share one try block, so a failure in either,
            // including a database error during ToListAsync, ends in the same logged null result
            // instead of an exception reaching the caller.
            try
            {
                // The access result is taken once before the query and used inside the projection
                // as a fixed value, so it applies to all receipts alike. When it is false, each
                // User object in the transaction, package, bundle payment, bundle package and
                // transfer blocks comes back null, while amounts, codes, dates and branch names
                // are still returned; a false result does not stop the query.
                var check = await _clinicUserService.CheckPermission(clinicUserId, clinicId, PartTypeEnum.OperationRecord, PermissionTypeEnum.Access);

                // Each clinic condition passes when its linked record is absent, so a receipt is
                // dropped only if a record it links to belongs to another clinic: for clinicId 5,
                // a receipt whose money transaction has ClinicId 7 is dropped, and one linked only
                // to a clinic 5 bundle is kept. The money package block reads Paid, Code and dates
                // from the receipt row and only the branch name from the package. BundleTransfer
                // separately looks up every transfer matching the receipt's bundle id or its own
                // transfer id. AsNoTracking leaves the results detached from the context.
                return await db.OperationRecordReceipts
                    .Where(r => r.OperationRecordId == operationRecordId
                        && (r.PatientMoneyTransaction == null || r.PatientMoneyTransaction.ClinicId == clinicId)
                        && (r.PatientMoneyPackage == null || r.PatientMoneyPackage.ClinicId == clinicId)
                        && (r.PatientBundle == null || r.PatientBundle.ClinicId == clinicId)
                        && (r.PatientBundleItemTransfer == null || r.PatientBundleItemTransfer.ClinicId == clinicId))
                    .Include(r => r.PatientMoneyTransaction).ThenInclude(p => p.CashLocker)
                    .Include(r => r.PatientMoneyTransaction).ThenInclude(p => p.VisaLocker)
                    .Include(r => r.PatientMoneyTransaction).ThenInclude(p => p.ClinicBranch)
                    .Include(r => r.PatientMoneyTransaction).ThenInclude(p => p.Created)
                    .Include(r => r.PatientMoneyTransaction).ThenInclude(p => p.Modified)
                    .Include(r => r.PatientBundle).ThenInclude(p => p.PatientBundlePayment).ThenInclude(p => p.ClinicBranch)
                    .Include(r => r.PatientBundle).ThenInclude(p => p.PatientBundlePayment).ThenInclude(p => p.VisaLocker)
                    .Include(r => r.PatientBundle).ThenInclude(p => p.PatientBundlePayment).ThenInclude(p => p.CashLocker)
                    .Include(r => r.PatientBundle).ThenInclude(p => p.PatientBundlePayment).ThenInclude(p => p.Created)
                    .Include(r => r.PatientBundle).ThenInclude(p => p.PatientBundlePayment).ThenInclude(p => p.Modified)
                    .Include(r => r.PatientBundle).ThenInclude(p => p.PatientBundlePatientPackage).ThenInclude(p => p.Created)
                    .Include(r => r.PatientBundle).ThenInclude(p => p.PatientBundlePatientPackage).ThenInclude(p => p.Modified)
                    .Include(r => r.PatientBundle).ThenInclude(p => p.PatientBundleItemTransfer).ThenInclude(p => p.BundleItem)
                    .Include(r => r.PatientBundle).ThenInclude(p => p.PatientBundleItemTransfer).ThenInclude(p => p.Created)
                    .Include(r => r.PatientBundle).ThenInclude(p => p.PatientBundleItemTransfer).ThenInclude(p => p.Modified)
                    .Select(r => new
                {
                    OperationRecordId = r.OperationRecordId,
                    MoneyTransaction = r.PatientMoneyTransaction == null ? null :
                    new
                    {
                        PatientMoneyTransactionId = r.PatientMoneyTransaction.PatientMoneyTransactionId,
                        PayCash = r.PatientMoneyTransaction.PayCash,
                        PayVisa = r.PatientMoneyTransaction.PayVisa,
                        TransactionDate = r.PatientMoneyTransaction.TransactionDate,
                        Notes = r.PatientMoneyTransaction.Notes,
                        Code = r.PatientMoneyTransaction.Code,
                        ClinicBranchId = r.PatientMoneyTransaction.ClinicBranchId,
                        ClinicBranch = r.PatientMoneyTransaction.ClinicBranch.Name,
                        VisaLocker = r.PatientMoneyTransaction.VisaLocker == null ? null : r.PatientMoneyTransaction.VisaLocker.Name,
                        CashLocker = r.PatientMoneyTransaction.CashLocker == null ? null : r.PatientMoneyTransaction.CashLocker.Name,
                        User = check ? new
                        {
                            CreatedDate = r.PatientMoneyTransaction.CreatedDate,
                            CreatedName = r.PatientMoneyTransaction.Created.Name,
                            ModifiedDate = r.PatientMoneyTransaction.ModifiedDate,
                            ModifiedName = r.PatientMoneyTransaction.Modified == null ? null : r.PatientMoneyTransaction.Modified.Name
                        } : null
                    },
                    MoneyPackage = r.PatientMoneyPackage == null ? null :
                    new
                    {
                        PatientMoneyPackageId = r.PatientMoneyPackageId,
                        Paid = r.Paid,
                        Code = r.Code,
                        CreatedDate = r.CreatedDate,
                        User = check ? new
                        {
                            CreatedDate = r.CreatedDate,
                            CreatedName = r.Created.Name,
                            ModifiedDate = r.ModifiedDate,
                            ModifiedName = r.Modified == null ? null : r.Modified.Name
                        } : null,
                        ClinicBranch = r.PatientMoneyPackage.ClinicBranch.Name

                    },
                    BundlePayments = r.PatientBundle != null ? r.PatientBundle.PatientBundlePayment.Select(s => new
                    {
                        PatientBundlePaymentId = s.PatientBundlePaymentId,
                        PatientBundleId = r.PatientBundleId,
                        PatientVisaTypeId = s.PatientVisaTypeId,
                        PayCash = s.PayCash,
                        PayVisa = s.PayVisa,
                        Notes = s.Notes,
                        TransactionDate = s.TransactionDate,
                        Code = s.Code,
                        ClinicBranchId = s.ClinicBranchId,
                        ClinicBranch = s.ClinicBranch.Name,
                        VisaLocker = s.VisaLocker != null ? s.VisaLocker.Name : null,
                        CashLocker = s.CashLocker != null ? s.CashLocker.Name : null,
                        VisaClinicMoneyTransactionId = s.VisaClinicMoneyTransactionId,
                        CashClinicMoneyTransactionId = s.CashClinicMoneyTransactionId,
                        CashLockerId = s.CashLockerId,
                        VisaLockerId = s.VisaLockerId,
                        User = check ? new
                        {
                            CreatedDate = s.CreatedDate,
                            CreatedName = s.Created.Name,
                            ModifiedDate = s.ModifiedDate,
                            ModifiedName = s.Modified != null ? s.Modified.Name : null
                        } : null
                    }).ToList() : null,
                    BundlePackage = r.PatientBundle != null ? r.PatientBundle.PatientBundlePatientPackage.Select(s => new
                    {
                        PatientBundleId = s.PatientBundleId,
                        Notes = s.Notes,
                        CreatedDate = s.CreatedDate,
                        Code = s.Code,
                        Paid = s.Paid,
                        User = check ? new
                        {
                            CreatedDate = s.CreatedDate,
                            CreatedName = s.Created.Name,
                            ModifiedDate = s.ModifiedDate,
                            ModifiedName = s.Modified != null ? s.Modified.Name : null
                        } : null,
                        ClinicBranch = s.PatientMoneyPackage.ClinicBranch.Name
                    }).ToList() : null,
                    BundleTransfer = r.PatientBundle != null || r.PatientBundleItemTransfer != null ? db.PatientBundleItemTransfers.Where(t => t.PatientBundleId == r.PatientBundleId || t.PatientBundleItemTransferId == r.PatientBundleItemTransferId).Select(s => new
                    {
                        PatientBundleItemTransferId = s.PatientBundleItemTransferId,
                        PatientBundleId = s.PatientBundleId,
                        PatientId = s.PatientId,
                        BundleItemId = s.BundleItemId,
                        TransferValue = s.TransferValue,
                        TransferDate = s.TransferDate,
                        Notes = s.Notes,
                        IsConsumed = s.IsConsumed,
                        IsLock = s.IsLock,
                        User = check ? new
                        {
                            CreatedDate = s.CreatedDate,
                            CreatedName = s.Created.Name,
                            ModifiedDate = s.ModifiedDate,
                            ModifiedName = s.Modified != null ? s.Modified.Name : null
                        } : null
                    }).ToList() : null
                }).AsNoTracking().ToListAsync();
            }
            catch (Exception ex)
            {
                // The only request detail passed to the logger is the operation record id, so the
                // clinic and the user behind a failed call are not part of this log entry.
                await LogError(ex, operationRecordId);
                // Null is the only failure signal here, so callers must tell it apart from an
                // empty list, which means the record has no receipts visible for this clinic.
                return null;
            }
        }
    }
}
