/*
 * Declares a helper that keeps company money transactions in step with sales bills, returned sales
 * bills and operation records. Each source type has a sync method and a remove method. A separate
 * per-patient method syncs all open bills at once. The remove methods take only an id and a
 * clinic, with no user id.
 */
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.StockTransactionSection.Sales;

namespace ClinicService.PatientSection.Lookup;

public interface ICompanyMoneyTransactionSyncHelper
{
    Task SyncFromSalesBillAsync(SalesBill bill, int clinicId, string clinicUserId);
    Task SyncFromReturnedSalesBillAsync(ReturnedSalesBill returnedBill, int clinicId, string clinicUserId);
    Task RemoveForSalesBillAsync(int salesBillId, int clinicId);
    Task RemoveForReturnedSalesBillAsync(int returnedSalesBillId, int clinicId);
    /// <summary>
    /// Works per patient rather than per bill, so it can cover several bills in one call.
    /// </summary>
    Task SyncAllOpenBillsForPatientAsync(int patientId, int clinicId, string clinicUserId);
    Task SyncFromOperationRecordAsync(OperationRecord operationRecord, int clinicId, string clinicUserId);
    Task RemoveForOperationRecordAsync(int operationRecordId, int clinicId);
}
