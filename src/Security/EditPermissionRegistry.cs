/*
 * Works out which permission category and which business date apply when a clinic user edits a
 * stored entity, then asks the clinic user service whether that edit is allowed. A fixed table
 * ties exact entity types to a PartTypeEnum value and to a delegate that reads the date from the
 * entity. Types outside the table are matched by class name against the enum and dated by their
 * creation date. CanEditEntityAsync resolves the runtime type of the entity through TryGetConfig,
 * then passes user, clinic, category and date to CanEditAsync.
 */
namespace ClinicService.Security
{
    /// <summary>
    /// Central registry that maps each editable entity type to the PartType
    /// and the business date used to evaluate EditPermission.
    /// </summary>
    public static class EditPermissionRegistry
    {
        // Types listed in Map use their own business date.
        // Other types fall back to a PartType parsed from the class name and their CreatedDate.
        // TryGetConfig handles both paths.

        private static readonly Dictionary<Type, (HealthyPlusCore.Enums.Table.PartTypeEnum PartType, Func<object, DateTime> GetDate)> Map =
            new()
            {
                // Medical Staff
                [typeof(HealthyPlusModel.OperationRecordSection.OperationRecord)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.OperationRecord,
                    e => ((HealthyPlusModel.OperationRecordSection.OperationRecord)e).OperationDate),
                [typeof(HealthyPlusModel.BookingSection.Booking)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.Booking,
                    e => ((HealthyPlusModel.BookingSection.Booking)e).Date),
                [typeof(HealthyPlusModel.ExpenseSection.Expense)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.Expense,
                    e => ((HealthyPlusModel.ExpenseSection.Expense)e).TransactionDate),

                // Stock Transactions
                [typeof(HealthyPlusModel.StockTransactionSection.Sales.SalesBill)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.SalesBill,
                    e => ((HealthyPlusModel.StockTransactionSection.Sales.SalesBill)e).ReleaseDate),
                [typeof(HealthyPlusModel.StockTransactionSection.Sales.ReturnedSalesBill)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.ReturnedSalesBill,
                    e => ((HealthyPlusModel.StockTransactionSection.Sales.ReturnedSalesBill)e).ReleaseDate),
                [typeof(HealthyPlusModel.StockTransactionSection.Invoice.PurchaseInvoice)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.PurchaseInvoice,
                    e => ((HealthyPlusModel.StockTransactionSection.Invoice.PurchaseInvoice)e).ReleaseDate),
                [typeof(HealthyPlusModel.StockTransactionSection.Invoice.ReturnedPurchaseInvoice)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.ReturnedPurchaseInvoice,
                    e => ((HealthyPlusModel.StockTransactionSection.Invoice.ReturnedPurchaseInvoice)e).ReleaseDate),
                [typeof(HealthyPlusModel.StockTransactionSection.StockTransfer)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.StockTransfer,
                    e => ((HealthyPlusModel.StockTransactionSection.StockTransfer)e).TransferDate),
                [typeof(HealthyPlusModel.StockTransactionSection.StockIncoming)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.StockIncoming,
                    e => ((HealthyPlusModel.StockTransactionSection.StockIncoming)e).IncomingDate),
                [typeof(HealthyPlusModel.StockTransactionSection.StockOutcoming)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.StockOutcoming,
                    e => ((HealthyPlusModel.StockTransactionSection.StockOutcoming)e).OutcomingDate),

                // Bundle / Package
                [typeof(HealthyPlusModel.PatientSection.PatientBundleSection.PatientBundle)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.PatientBundle,
                    e => ((HealthyPlusModel.PatientSection.PatientBundleSection.PatientBundle)e).PurchaseDate),

                // Financials
                [typeof(HealthyPlusModel.PatientSection.PatientMoneyTransaction)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.PatientMoneyTransaction,
                    e => ((HealthyPlusModel.PatientSection.PatientMoneyTransaction)e).TransactionDate),
                [typeof(HealthyPlusModel.ClinicSection.ClinicMoneyTransaction)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.ClinicMoneyTransaction,
                    e => ((HealthyPlusModel.ClinicSection.ClinicMoneyTransaction)e).TransactionDate),
                [typeof(HealthyPlusModel.MedicalStaffSection.DoctorMoneyTransaction)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.DoctorMoneyTransaction,
                    e => ((HealthyPlusModel.MedicalStaffSection.DoctorMoneyTransaction)e).TransactionDate),
                [typeof(HealthyPlusModel.SupplierSection.SupplierMoneyTransaction)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.SupplierMoneyTransaction,
                    e => ((HealthyPlusModel.SupplierSection.SupplierMoneyTransaction)e).TransactionDate),

                // Payment / Return / Transfer
                [typeof(HealthyPlusModel.PatientSection.PatientBundleSection.PatientBundlePayment)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.BundlePayment,
                    e => ((HealthyPlusModel.PatientSection.PatientBundleSection.PatientBundlePayment)e).TransactionDate),
                [typeof(HealthyPlusModel.PatientSection.PatientBundleSection.ReturnedPatientBundle)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.ReturnedPatientBundle,
                    e => ((HealthyPlusModel.PatientSection.PatientBundleSection.ReturnedPatientBundle)e).TransactionDate),
                [typeof(HealthyPlusModel.PatientSection.PatientPackageSection.ReturnedPatientMoneyPackage)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.ReturnedMoneyPackage,
                    e => ((HealthyPlusModel.PatientSection.PatientPackageSection.ReturnedPatientMoneyPackage)e).TransactionDate),
                [typeof(HealthyPlusModel.OperationRecordSection.ReturnedOperationRecordReceipt)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.ReturnedOperationRecordReceipt,
                    e => ((HealthyPlusModel.OperationRecordSection.ReturnedOperationRecordReceipt)e).TransactionDate),
                [typeof(HealthyPlusModel.PatientSection.PatientBundleSection.PatientBundleItemTransfer)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.BundleItemTransfer,
                    e => ((HealthyPlusModel.PatientSection.PatientBundleSection.PatientBundleItemTransfer)e).TransferDate),

                // Order Request (ReleaseDate optional — fallback to CreatedDate)
                [typeof(HealthyPlusModel.StockTransactionSection.OrderRequest)] = (HealthyPlusCore.Enums.Table.PartTypeEnum.OrderRequest,
                    e => ((HealthyPlusModel.StockTransactionSection.OrderRequest)e).ReleaseDate ?? ((HealthyPlusModel.BasicClinicUserTable)e).CreatedDate),
            };

        /// <summary>
        /// Map is looked up by exact runtime type, so a subclass of a mapped entity is not found
        /// there and moves on to the name check. Each date delegate casts its object argument to
        /// its own mapped type, so it must be called only with an entity of that type. The
        /// OrderRequest entry returns ReleaseDate when it is set and otherwise returns CreatedDate,
        /// read through BasicClinicUserTable.
        /// </summary>
        public static bool TryGetConfig(Type entityType, out HealthyPlusCore.Enums.Table.PartTypeEnum partType, out Func<object, DateTime> getDate)
        {
            // Try explicit type mapping
            if (Map.TryGetValue(entityType, out var config))
            {
                partType = config.PartType;
                getDate = config.GetDate;
                return true;
            }

            // Fall back to parsing the PartType from the class name
            if (Enum.TryParse<HealthyPlusCore.Enums.Table.PartTypeEnum>(entityType.Name, out partType))
            {
                // Enum.TryParse here is case-sensitive and compares only the simple class name,
                // without the namespace. A type named Booking in a namespace other than the mapped
                // one would therefore resolve to PartTypeEnum.Booking but be dated by CreatedDate.
                // The delegate requires the entity to implement IUserCreatedInterface, or the cast
                // throws when it is invoked.
                getDate = e => ((HealthyPlusModel.Interface.IUserCreatedInterface)e).CreatedDate;
                return true;
            }

            // On failure both out values are reset and getDate is null, so callers must check the
            // return value before calling the delegate.
            getDate = null;
            partType = default;
            return false;
        }

        public static async Task<bool> CanEditEntityAsync(
            ClinicService.ClinicUserSection.IClinicUserService clinicUserService,
            string clinicUserId, int clinicId, object entity)
        {
            // GetType returns the runtime type and needs a non-null entity; a null entity throws
            // before any permission check is made.
            var type = entity.GetType();
            if (!TryGetConfig(type, out var partType, out var getDate))
            {
                // Unknown entity type — allow by default
                return true;
            }

            // The date is read from the entity synchronously. The service then decides from the
            // user, the clinic, the resolved category and that date, and its answer is returned
            // unchanged.
            var date = getDate(entity);
            return await clinicUserService.CanEditAsync(clinicUserId, clinicId, partType, date);
        }
    }
}
