/*
 * Keeps company ledger rows (CompanyMoneyTransactions) in step with sales bills, returned sales
 * bills and operation records that are charged to a company. Each sync method loads the patient,
 * resolves the company through ResolveEffectiveCompanyId, works out the amount, and then either
 * removes the ledger row or inserts or updates the row it finds by clinic and document id. Bills
 * and operation records post their amount to In, and returns post theirs to Out. The removal
 * methods refuse to delete a bill or operation row while receipts point to a company transaction.
 * All methods share one context, and each public method saves its own changes.
 */
using Microsoft.EntityFrameworkCore;
using HealthyPlusModel;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.Lookup;
using HealthyPlusModel.StockTransactionSection.Sales;

namespace ClinicService.PatientSection.Lookup
{
    /// <summary>
    /// Post/remove company balance rows for sales bills, returns and operation records charged to a company.
    /// </summary>
    public class CompanyMoneyTransactionSyncHelper : ICompanyMoneyTransactionSyncHelper
    {
        /// <summary>
        /// Shared by every method here; each public method calls SaveChangesAsync itself, so work
        /// done through one helper call is persisted before the call returns.
        /// </summary>
        private readonly HealthyPlusContext _db;

        public CompanyMoneyTransactionSyncHelper(HealthyPlusContext db)
        {
            _db = db;
        }

        /// <summary>Company ID used for the ledger: patient contract, else bill snapshot.</summary>
        public static int? ResolveEffectiveCompanyId(Patient? patient, SalesBill bill)
        {
            // The patient's contract company wins over the bill's own CompanyId, and the bill's
            // value is used only when the patient was not found or has no company. For example,
            // patient 5 and bill 7 resolve to 5, while no patient and bill 7 resolve to 7.
            return patient?.CompanyId ?? bill.CompanyId;
        }

        public static int? ResolveEffectiveCompanyId(Patient? patient, OperationRecord operationRecord)
        {
            return patient?.CompanyId ?? operationRecord.CompanyId;
        }

        public async Task SyncFromSalesBillAsync(SalesBill bill, int clinicId, string clinicUserId)
        {
            // The patient is read only to resolve the company, so it is loaded untracked and must
            // belong to the same clinic.
            var patient = await _db.Patients
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.PatientId == bill.PatientId && p.ClinicId == clinicId);

            var companyId = ResolveEffectiveCompanyId(patient, bill);
            // With no company to charge, any existing charge for the bill is removed instead,
            // which throws if company receipts already reference the bill.
            if (companyId == null)
            {
                await RemoveForSalesBillAsync(bill.SalesBillId, clinicId);
                return;
            }

            // For example, Total 100 and Discount 30 post In = 70, while Total 50 and Discount 50
            // give 0, so the charge is removed rather than kept at zero.
            var netTotal = bill.Total - bill.Discount;
            if (netTotal <= 0)
            {
                await RemoveForSalesBillAsync(bill.SalesBillId, clinicId);
                return;
            }

            // This chooses only between the two note texts. It is false when the company comes
            // from the bill's snapshot rather than the patient's contract.
            var isContractPatient = patient?.CompanyId != null;
            var row = await _db.CompanyMoneyTransactions
                .FirstOrDefaultAsync(t => t.ClinicId == clinicId && t.SalesBillId == bill.SalesBillId);

            var notes = isContractPatient
                ? $"فاتورة مبيعات #{bill.Code} — ملف تعاقد"
                : $"فاتورة مبيعات #{bill.Code} — على حساب الشركة";

            if (row == null)
            {
                // A new row takes its Code from NextCode. CreatedDate is copied from the bill
                // rather than set to now, and the ledger date is the bill's ReleaseDate.
                row = new CompanyMoneyTransaction
                {
                    CompanyId = companyId.Value,
                    PatientId = bill.PatientId,
                    SalesBillId = bill.SalesBillId,
                    In = netTotal,
                    Out = 0f,
                    Code = await NextCode(clinicId),
                    ClinicId = clinicId,
                    CreatedDate = bill.CreatedDate,
                    CreatedId = clinicUserId,
                    TransactionDate = bill.ReleaseDate,
                    ClinicBranchId = bill.ClinicBranchId,
                    Notes = notes
                };
                await _db.CompanyMoneyTransactions.AddAsync(row);
            }
            else
            {
                // An update overwrites amount, company, patient, date, branch and notes, but keeps
                // the original Code, CreatedDate and CreatedId.
                row.In = netTotal;
                row.CompanyId = companyId.Value;
                row.PatientId = bill.PatientId;
                row.TransactionDate = bill.ReleaseDate;
                row.ClinicBranchId = bill.ClinicBranchId;
                row.Notes = notes;
                row.ModifiedDate = DateTime.UtcNow;
                row.ModifiedId = clinicUserId;
            }

            await _db.SaveChangesAsync();
        }

        public async Task SyncFromReturnedSalesBillAsync(
            ReturnedSalesBill returnedBill,
            int clinicId,
            string clinicUserId)
        {
            // A return is posted against the company of its original sales bill, so a return whose
            // bill is not in this clinic posts nothing.
            var salesBill = await _db.SalesBills
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.SalesBillId == returnedBill.SalesBillId && s.ClinicId == clinicId);

            if (salesBill == null)
                return;

            var patient = await _db.Patients
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.PatientId == salesBill.PatientId && p.ClinicId == clinicId);

            var companyId = ResolveEffectiveCompanyId(patient, salesBill);
            // Unlike the sales-bill sync, having no company or a non-positive total simply returns
            // and leaves any existing return row untouched.
            if (companyId == null)
                return;

            if (returnedBill.Total <= 0)
                return;

            // A second sync for the same returned bill updates its row in place, as the
            // sales-bill sync does, so a later edit to the return total is reflected here.
            var existing = await _db.CompanyMoneyTransactions
                .FirstOrDefaultAsync(t => t.ClinicId == clinicId && t.ReturnedSalesBillId == returnedBill.ReturnedSalesBillId);

            if (existing != null)
            {
                // Only the amount, date and modification stamp change. CompanyId, patient, branch
                // and notes stay as they were first posted.
                existing.Out = returnedBill.Total;
                existing.TransactionDate = returnedBill.ReleaseDate;
                existing.ModifiedDate = DateTime.UtcNow;
                existing.ModifiedId = clinicUserId;
                await _db.SaveChangesAsync();
                return;
            }

            // The row references both the return and the original sales bill. The refund is
            // recorded as Out, with In set to 0.
            var row = new CompanyMoneyTransaction
            {
                CompanyId = companyId.Value,
                PatientId = salesBill.PatientId,
                ReturnedSalesBillId = returnedBill.ReturnedSalesBillId,
                SalesBillId = salesBill.SalesBillId,
                In = 0f,
                Out = returnedBill.Total,
                Code = await NextCode(clinicId),
                ClinicId = clinicId,
                CreatedDate = returnedBill.CreatedDate,
                CreatedId = clinicUserId,
                TransactionDate = returnedBill.ReleaseDate,
                ClinicBranchId = salesBill.ClinicBranchId,
                Notes = $"مرتجع فاتورة مبيعات #{returnedBill.Code}"
            };

            await _db.CompanyMoneyTransactions.AddAsync(row);
            await _db.SaveChangesAsync();
        }

        public async Task SyncAllOpenBillsForPatientAsync(int patientId, int clinicId, string clinicUserId)
        {
            var patient = await _db.Patients
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.PatientId == patientId && p.ClinicId == clinicId);

            // A patient who is not in this clinic leaves every bill unchanged.
            if (patient == null)
                return;

            // Only the patient's open (unpaid) bills in this clinic move; settled bills keep their charge.
            var bills = await _db.SalesBills
                .Where(b => b.ClinicId == clinicId && b.PatientId == patientId && !b.IsPaid)
                .ToListAsync();

            // Each bill is synced and saved separately. If a removal throws because of company
            // receipts, the loop stops, and bills processed before it stay saved.
            foreach (var bill in bills)
            {
                await SyncFromSalesBillAsync(bill, clinicId, clinicUserId);
            }
        }

        public async Task RemoveForSalesBillAsync(int salesBillId, int clinicId)
        {
            var transaction = await _db.CompanyMoneyTransactions
                .FirstOrDefaultAsync(t => t.ClinicId == clinicId && t.SalesBillId == salesBillId);

            if (transaction == null)
                return;

            // Any receipt on this bill that references some company transaction blocks removal,
            // whether or not it references this particular row.
            var hasCompanyReceipts = await _db.SalesBillReceipts.AnyAsync(r =>
                r.ClinicId == clinicId && r.SalesBillId == salesBillId && r.CompanyMoneyTransactionId != null);

            // The exception also propagates out of the sync methods that call this removal.
            if (hasCompanyReceipts)
                throw new Exception("Cannot remove company charge: sales bill has company payment allocations.");

            _db.CompanyMoneyTransactions.Remove(transaction);

            await _db.SaveChangesAsync();
        }

        public async Task RemoveForReturnedSalesBillAsync(int returnedSalesBillId, int clinicId)
        {
            var transaction = await _db.CompanyMoneyTransactions
                .FirstOrDefaultAsync(t => t.ClinicId == clinicId && t.ReturnedSalesBillId == returnedSalesBillId);

            // Nothing to remove is not an error.
            if (transaction == null)
                return;

            // Return rows are removed without any receipt check.
            _db.CompanyMoneyTransactions.Remove(transaction);
            await _db.SaveChangesAsync();
        }

        public async Task SyncFromOperationRecordAsync(
            OperationRecord operationRecord,
            int clinicId,
            string clinicUserId)
        {
            var patient = await _db.Patients
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.PatientId == operationRecord.PatientId && p.ClinicId == clinicId);

            // Same resolution order as for bills: the patient's contract company first, else the
            // operation record's own CompanyId.
            var companyId = ResolveEffectiveCompanyId(patient, operationRecord);
            if (companyId == null)
            {
                await RemoveForOperationRecordAsync(operationRecord.OperationRecordId, clinicId);
                return;
            }

            // FinalTotal is used as-is, with no discount subtracted here. A zero or negative total
            // removes the charge, as for bills.
            var netTotal = operationRecord.FinalTotal;
            if (netTotal <= 0)
            {
                await RemoveForOperationRecordAsync(operationRecord.OperationRecordId, clinicId);
                return;
            }

            var isContractPatient = patient?.CompanyId != null;
            var row = await _db.CompanyMoneyTransactions
                .FirstOrDefaultAsync(t =>
                    t.ClinicId == clinicId && t.OperationRecordId == operationRecord.OperationRecordId);

            var notes = isContractPatient
                ? $"إجراء #{operationRecord.Code} — ملف تعاقد"
                : $"إجراء #{operationRecord.Code} — على حساب الشركة";

            if (row == null)
            {
                // The ledger date for an operation is its OperationDate, and CreatedDate is copied
                // from the record.
                row = new CompanyMoneyTransaction
                {
                    CompanyId = companyId.Value,
                    PatientId = operationRecord.PatientId,
                    OperationRecordId = operationRecord.OperationRecordId,
                    In = netTotal,
                    Out = 0f,
                    Code = await NextCode(clinicId),
                    ClinicId = clinicId,
                    CreatedDate = operationRecord.CreatedDate,
                    CreatedId = clinicUserId,
                    TransactionDate = operationRecord.OperationDate,
                    ClinicBranchId = operationRecord.ClinicBranchId,
                    Notes = notes
                };
                await _db.CompanyMoneyTransactions.AddAsync(row);
            }
            else
            {
                // As with bills, an update keeps the row's original Code, CreatedDate and
                // CreatedId.
                row.In = netTotal;
                row.CompanyId = companyId.Value;
                row.PatientId = operationRecord.PatientId;
                row.TransactionDate = operationRecord.OperationDate;
                row.ClinicBranchId = operationRecord.ClinicBranchId;
                row.Notes = notes;
                row.ModifiedDate = DateTime.UtcNow;
                row.ModifiedId = clinicUserId;
            }

            await _db.SaveChangesAsync();
        }

        public async Task RemoveForOperationRecordAsync(int operationRecordId, int clinicId)
        {
            var transaction = await _db.CompanyMoneyTransactions
                .FirstOrDefaultAsync(t => t.ClinicId == clinicId && t.OperationRecordId == operationRecordId);

            if (transaction == null)
                return;

            // Operation-record removal is blocked by its own receipt table, using the same rule as
            // sales bills.
            var hasCompanyReceipts = await _db.OperationRecordReceipts.AnyAsync(r =>
                r.ClinicId == clinicId && r.OperationRecordId == operationRecordId && r.CompanyMoneyTransactionId != null);

            if (hasCompanyReceipts)
                throw new Exception("Cannot remove company charge: operation record has company payment allocations.");

            _db.CompanyMoneyTransactions.Remove(transaction);
            await _db.SaveChangesAsync();
        }

        private async Task<int> NextCode(int clinicId)
        {
            // The code is the highest saved Code in the clinic plus one. Casting to int? makes an
            // empty table give null, which becomes 0, so the first code is 1. If the maximum is
            // 41, the next code is 42. Rows that have been added but not yet saved are not
            // counted.
            var maxCode = await _db.CompanyMoneyTransactions
                .Where(t => t.ClinicId == clinicId)
                .MaxAsync(t => (int?)t.Code) ?? 0;

            return maxCode + 1;
        }
    }
}
