/*
 * Maps the clinic database for Entity Framework Core: each DbSet exposes one table or query type,
 * grouped by section in comments, and OnModelCreating adds what the conventions can't infer. It
 * links four self-referencing trees through ParentId and seeds the booking status lookup. It ties
 * each doctor login one-to-one to a doctor under a unique normalised user name and maps one
 * keyless SQL query and one keyless stored-procedure result. It also links treatment records
 * one-to-one to bundle usage rows and makes the creating clinic user an optional link on six
 * entity types. EF builds this model once per context type and reuses it.
 */
using HealthyPlusModel.BookingSection;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.MarketingCampaignSection;
using HealthyPlusModel.MedicalOperationSection;
using HealthyPlusModel.MedicalOperationSection.CosmeticSection;
using HealthyPlusModel.MedicalRepSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.DrugSection;
using HealthyPlusModel.MedicineSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;
using HealthyPlusModel.PatientSection.Lookup;
using HealthyPlusModel.ExpenseSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection.Prescription;
using HealthyPlusModel.RealTimeSection;
using HealthyPlusModel.StockTransactionSection;
using HealthyPlusModel.StockTransactionSection.Invoice;
using HealthyPlusModel.StockTransactionSection.Sales;
using HealthyPlusModel.TuningSection;
using HealthyPlusModel.ManagementReportSection;
using HealthyPlusModel.UserSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.LoyaltySection;
using HealthyPlusModel.PatientSection.PatientPackageSection;
using HealthyPlusModel.SupplierSection;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusModel
{
    /// <summary>
    /// The clinic database. Keys follow EF's conventions (<c>&lt;TypeName&gt;Id</c>); only what the
    /// conventions can't infer is configured in OnModelCreating.
    /// </summary>
    public class HealthyPlusContext : DbContext
    {
        /// <summary>
        /// Takes only options and passes them to DbContext, so the database provider and connection
        /// come from the code that creates the context.
        /// </summary>
        public HealthyPlusContext(DbContextOptions<HealthyPlusContext> options) : base(options)
        {
        }

        // Clinic
        public DbSet<Clinic> Clinics { get; set; }
        /// <summary>
        /// ClinicBranch is the row that branch links, money transactions and expenses reach through
        /// their ClinicBranch navigation and ClinicBranchId.
        /// </summary>
        public DbSet<ClinicBranch> ClinicBranches { get; set; }
        /// <summary>
        /// ConfigId is an enum, which EF stores as its underlying number by default; the settings
        /// themselves stay as JSON text in ConfigJson.
        /// </summary>
        public DbSet<ClinicConfig> ClinicConfigs { get; set; }
        public DbSet<KashierConfig> KashierConfigs { get; set; }
        public DbSet<WarningRealTime> WarningRealTimes { get; set; }

        // Clinic users and their links
        public DbSet<ClinicUser> ClinicUsers { get; set; }
        /// <summary>
        /// EF takes the property name as the default table name, so this irregular plural is also
        /// the table's name; renaming the property renames the table in the next migration.
        /// </summary>
        public DbSet<ClinicUserClinicBranch> ClinicUserClinicBranchs { get; set; }
        public DbSet<ClinicUserClinicRoom> ClinicUserClinicRooms { get; set; }
        /// <summary>
        /// Locker and stock links carry IsDeleted like the branch and room links, and
        /// OnModelCreating sets up no query filter, so each query on these sets has to leave out
        /// deleted links itself.
        /// </summary>
        public DbSet<ClinicUserClinicLocker> ClinicUserClinicLockers { get; set; }
        public DbSet<ClinicUserClinicStock> ClinicUserClinicStocks { get; set; }
        public DbSet<ClinicUserRelatedClinic> ClinicUserRelatedClinics { get; set; }

        // Tuning lookups
        public DbSet<Country> Countries { get; set; }
        public DbSet<State> States { get; set; }
        public DbSet<Town> Towns { get; set; }
        public DbSet<Township> Townships { get; set; }
        public DbSet<BloodType> BloodTypes { get; set; }
        public DbSet<MaritalStatus> MaritalStatuses { get; set; }
        public DbSet<HeardAboutUs> HeardAboutUs { get; set; }

        // MarketingCampaignSection
        public DbSet<ClinicSmmSender> ClinicSmmSenders { get; set; }
        public DbSet<MarketingCampaign> MarketingCampaigns { get; set; }
        public DbSet<MarketingCampaignSender> MarketingCampaignSenders { get; set; }
        public DbSet<MarketingCampaignMessage> MarketingCampaignMessages { get; set; }
        public DbSet<MarketingCampaignLog> MarketingCampaignLogs { get; set; }
        public DbSet<PatientAppBanner> PatientAppBanners { get; set; }
        /// <summary>
        /// Declared in this group, but it is the context's only DbSet&lt;Patient&gt;, so all
        /// patient rows live in one table.
        /// </summary>
        public DbSet<Patient> Patients { get; set; }

        // MedicalRepSection (Doctors: MedicalStaffSection's doctors, for the rep-visit switch and lists)
        public DbSet<MedicalRep> MedicalReps { get; set; }
        public DbSet<PromotionalCompany> PromotionalCompanies { get; set; }
        public DbSet<DoctorRepVisitTime> DoctorRepVisitTimes { get; set; }
        public DbSet<MedicalRepVisitSettings> MedicalRepVisitSettings { get; set; }
        public DbSet<Doctor> Doctors { get; set; }

        // DeviceSection
        public DbSet<Device> Devices { get; set; }
        public DbSet<DeviceDailyLog> DeviceDailyLogs { get; set; }
        public DbSet<DeviceDailyLogAttachment> DeviceDailyLogAttachments { get; set; }
        public DbSet<DeviceLaser> DeviceLasers { get; set; }

        // MedicalOperationSection
        public DbSet<MedicalOperation> MedicalOperations { get; set; }
        public DbSet<MedicalOperationType> MedicalOperationTypes { get; set; }
        public DbSet<MP_Laser> MP_Lasers { get; set; }
        public DbSet<MP_CosmeticProcedureFollowup> MP_CosmeticProcedureFollowups { get; set; }
        // DrugSection, DrugPriceSection, MedicineSection
        public DbSet<Drug> Drugs { get; set; }
        /// <summary>
        /// EF pairs Drug.DrugUnit with DrugUnit.Drug by convention, with DrugId as the foreign key,
        /// so a drug's units load only through an Include or a separate query.
        /// </summary>
        public DbSet<DrugUnit> DrugUnits { get; set; }
        public DbSet<DrugCategory> DrugCategories { get; set; }
        public DbSet<DrugCompany> DrugCompanies { get; set; }
        public DbSet<Unit> Units { get; set; }
        public DbSet<Medicine> Medicines { get; set; }
        public DbSet<MedicineDose> MedicineDoses { get; set; }
        /// <summary>
        /// DoctorUser holds the DoctorId foreign key of its doctor and carries the unique
        /// NormalizedUserName index, both set in OnModelCreating.
        /// </summary>
        public DbSet<DoctorUser> DoctorUsers { get; set; }

        // OperationSection, BundleSection
        public DbSet<Operation> Operations { get; set; }
        public DbSet<OperationCategory> OperationCategories { get; set; }
        public DbSet<OperationDrug> OperationDrugs { get; set; }
        public DbSet<ClinicBranchOperation> ClinicBranchOperations { get; set; }
        public DbSet<Bundle> Bundles { get; set; }
        public DbSet<BundleItem> BundleItems { get; set; }
        public DbSet<PatientBundle> PatientBundles { get; set; }

        /// <summary>
        /// HasData seed rows are applied through migrations, not at run time, so changing a booking
        /// status row here takes effect only after a new migration is added and applied.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // DrugSection: a category's children point to it through ParentId.
            modelBuilder.Entity<DrugCategory>().HasMany(c => c.Children).WithOne().HasForeignKey(c => c.ParentId);
            // OperationSection, BundleSection: the same for operation categories and bundles.
            modelBuilder.Entity<OperationCategory>().HasMany(c => c.Children).WithOne().HasForeignKey(c => c.ParentId);
            // WithOne() names no inverse navigation in these four trees, so a child reaches its
            // parent only through ParentId, and a null ParentId marks a root.
            modelBuilder.Entity<Bundle>().HasMany(c => c.Children).WithOne().HasForeignKey(c => c.ParentId);
            // BookingSection: the fixed status list (BookingStatusEnum); ChangeBookingStatus goes by the names.
            modelBuilder.Entity<BookingStatus>().HasData(
                new BookingStatus { BookingStatusId = (int)BookingStatusEnum.Booked, Name = "Booked", NameEn = "Booked", NameAr = "محجوز" },
                new BookingStatus { BookingStatusId = (int)BookingStatusEnum.Confirmed, Name = "Confirmed", NameEn = "Confirmed", NameAr = "مؤكد" },
                new BookingStatus { BookingStatusId = (int)BookingStatusEnum.Done, Name = "Done", NameEn = "Done", NameAr = "تم" },
                new BookingStatus { BookingStatusId = (int)BookingStatusEnum.NoShow, Name = "No Show", NameEn = "No Show", NameAr = "لم يحضر" },
                new BookingStatus { BookingStatusId = (int)BookingStatusEnum.Canceled, Name = "Canceled", NameEn = "Canceled", NameAr = "ملغي" },
                new BookingStatus { BookingStatusId = (int)BookingStatusEnum.Delegated, Name = "Delegated", NameEn = "Delegated", NameAr = "مؤجل" });
            // ExpenseSection: the same for expense categories.
            modelBuilder.Entity<ExpenseCategory>().HasMany(c => c.Children).WithOne().HasForeignKey(c => c.ParentId);
            // MedicalStaffSection: a doctor has at most one login, and no two logins share a user name; the
            // transactions' view joins the treatment record's note.
            modelBuilder.Entity<Doctor>().HasOne(d => d.DoctorUser).WithOne().HasForeignKey<DoctorUser>(u => u.DoctorId);
            // Uniqueness is checked on NormalizedUserName, not UserName, so two names that
            // normalise to the same value collide on save.
            modelBuilder.Entity<DoctorUser>().HasIndex(u => u.NormalizedUserName).IsUnique();
            // HasNoKey makes the rows untracked, read-only results. ToSqlQuery makes EF run this
            // SELECT as a subquery, so LINQ filters compose on top of it. The LEFT JOIN keeps
            // transactions without an OperationRecordId, and those get a null OperationRecordNote.
            // EF reads columns by name, so each selected name and the OperationRecordNote alias
            // must match a property of SV_DoctorMoneyTransaction. The table names are the default
            // names of the DoctorMoneyTransactions and OperationRecords sets, so renaming either
            // set breaks this query.
            modelBuilder.Entity<SV_DoctorMoneyTransaction>().HasNoKey().ToSqlQuery(
                @"SELECT t.DoctorMoneyTransactionId, t.Code, t.ClinicId, t.DoctorId, t.ClinicBranchId, t.ClinicLockerId, t.TransactionDate,
                         t.[In], t.[Out], t.Notes, t.OperationRecordId, o.Notes AS OperationRecordNote
                  FROM DoctorMoneyTransactions t LEFT JOIN OperationRecords o ON o.OperationRecordId = t.OperationRecordId");
            // OperationRecordSection: the statistics come from stored procedures; a record has at most one use
            // of a bundle and of a transferred bundle item.
            modelBuilder.Entity<SP_OperationRecordStatistics>().HasNoKey().ToView(null);
            // With HasForeignKey<PatientBundleConsuming>, the consuming row is the dependent
            // holding OperationRecordId, and EF puts a unique index on that column. A record can
            // therefore have at most one such row, and a record without one loads with
            // PatientBundleConsuming null.
            modelBuilder.Entity<OperationRecord>().HasOne(o => o.PatientBundleConsuming).WithOne().HasForeignKey<PatientBundleConsuming>(c => c.OperationRecordId);
            // The same one-to-one shape: a second transfer-consuming row with the same
            // OperationRecordId is rejected by the unique index.
            modelBuilder.Entity<OperationRecord>().HasOne(o => o.PatientBundleItemTransferConsuming).WithOne().HasForeignKey<PatientBundleItemTransferConsuming>(c => c.OperationRecordId);
            // Rows may be created by others than clinic users (BaseMultiUserTable), so the creator is looked up, not required.
            modelBuilder.Entity<OperationRecord>().HasOne(o => o.Created).WithMany().HasForeignKey(o => o.CreatedId).IsRequired(false);
            // Being optional, an Include of Created uses a LEFT JOIN, so a row with a null
            // CreatedId still loads, with Created null.
            modelBuilder.Entity<OperationRecordReceipt>().HasOne(o => o.Created).WithMany().HasForeignKey(o => o.CreatedId).IsRequired(false);
            // Each entity type needs its own call; configuring the creator link on one type does
            // not carry over to the others.
            modelBuilder.Entity<PatientMoneyTransaction>().HasOne(o => o.Created).WithMany().HasForeignKey(o => o.CreatedId).IsRequired(false);
            // Same optional creator link for bundle payments.
            modelBuilder.Entity<PatientBundlePayment>().HasOne(o => o.Created).WithMany().HasForeignKey(o => o.CreatedId).IsRequired(false);
            // Same optional creator link for the rows linking bundles and packages.
            modelBuilder.Entity<PatientBundlePatientPackage>().HasOne(o => o.Created).WithMany().HasForeignKey(o => o.CreatedId).IsRequired(false);
            // Same optional creator link for bundle item transfers.
            modelBuilder.Entity<PatientBundleItemTransfer>().HasOne(o => o.Created).WithMany().HasForeignKey(o => o.CreatedId).IsRequired(false);
        }
        // ClinicUserSection
        public DbSet<ClinicUserRefreshToken> ClinicUserRefreshTokens { get; set; }
        /// <summary>
        /// Sets declared after OnModelCreating count like the rest: EF collects every DbSet
        /// property of the class, wherever it stands.
        /// </summary>
        public DbSet<ClinicUserPermission> ClinicUserPermissions { get; set; }
        public DbSet<ClinicUserEditPermission> ClinicUserEditPermissions { get; set; }
        public DbSet<Module> Modules { get; set; }
        public DbSet<ClinicUserModule> ClinicUserModules { get; set; }
        public DbSet<ClinicUserMedicalOperationType> ClinicUserMedicalOperationTypes { get; set; }
        // ClinicSection (with the other sections' sets its cash book and profit and loss report read)
        public DbSet<ClinicBank> ClinicBanks { get; set; }
        /// <summary>
        /// RelatedClinicMoneyTransactionId has no navigation and no configuration, so EF maps it as
        /// a plain nullable column with no foreign key, and the two sides of a transfer are matched
        /// only by code that reads it.
        /// </summary>
        public DbSet<ClinicMoneyTransaction> ClinicMoneyTransactions { get; set; }
        public DbSet<ClinicBranchOperationBalance> ClinicBranchOperationBalances { get; set; }
        public DbSet<ClinicExpenseCategory> ClinicExpenseCategories { get; set; }
        public DbSet<ClinicExpenseCategoryItem> ClinicExpenseCategoryItems { get; set; }
        public DbSet<ClinicMoneyTransactionClinicExpenseCategoryItem> ClinicMoneyTransactionClinicExpenseCategoryItems { get; set; }
        public DbSet<VisitType> VisitTypes { get; set; }
        public DbSet<ClinicCompanyVisitType> ClinicCompanyVisitTypes { get; set; }
        /// <summary>
        /// Expense.ClinicMoneyTransactionId likewise has no navigation, so EF creates no foreign
        /// key for it and the database does not check that the cash book row exists.
        /// </summary>
        public DbSet<Expense> Expenses { get; set; }
        public DbSet<OperationRecord> OperationRecords { get; set; }
        public DbSet<SalesBill> SalesBills { get; set; }
        // BookingSection, ManagementReportSection (ClinicRooms: only the room members bookings use)
        public DbSet<Booking> Bookings { get; set; }
        public DbSet<BookingOperation> BookingOperations { get; set; }
        /// <summary>
        /// Rows come from the HasData seed in OnModelCreating, with BookingStatusEnum values as
        /// ids, so a new status needs both an enum member and a seed row.
        /// </summary>
        public DbSet<BookingStatus> BookingStatuses { get; set; }
        public DbSet<BookingStatusLog> BookingStatusLogs { get; set; }
        public DbSet<BookingHistoryLog> BookingHistoryLogs { get; set; }
        public DbSet<ManagementReportLog> ManagementReportLogs { get; set; }
        public DbSet<PatientUser> PatientUsers { get; set; }
        public DbSet<ClinicRoom> ClinicRooms { get; set; }
        // ExpenseSection, SupplierSection, LoyaltySection
        public DbSet<ExpenseCategory> ExpenseCategories { get; set; }
        public DbSet<Supplier> Suppliers { get; set; }
        public DbSet<SupplierCompany> SupplierCompanies { get; set; }
        public DbSet<SupplierMoneyTransaction> SupplierMoneyTransactions { get; set; }
        public DbSet<SupplierBankCheck> SupplierBankChecks { get; set; }
        public DbSet<LoyaltyOperationCategoryRate> LoyaltyOperationCategoryRates { get; set; }
        public DbSet<PatientLoyaltyPointTransaction> PatientLoyaltyPointTransactions { get; set; }
        public DbSet<PatientMoneyPackage> PatientMoneyPackages { get; set; }
        public DbSet<OperationRecordReceipt> OperationRecordReceipts { get; set; }
        public DbSet<SalesBillReceipt> SalesBillReceipts { get; set; }
        // MedicalStaffSection (Doctors and DoctorUsers stand above)
        public DbSet<DoctorMoneyTransaction> DoctorMoneyTransactions { get; set; }
        /// <summary>
        /// Keyless and backed by the SELECT in OnModelCreating, so it can only be queried; EF does
        /// not insert, update or delete rows through it.
        /// </summary>
        public DbSet<SV_DoctorMoneyTransaction> SV_DoctorMoneyTransaction { get; set; }
        public DbSet<DoctorOperationRatio> DoctorOperationRatios { get; set; }
        public DbSet<DoctorOperationTime> DoctorOperationTimes { get; set; }
        public DbSet<DoctorWorkingTime> DoctorWorkingTimes { get; set; }
        public DbSet<DoctorWorkingTimeException> DoctorWorkingTimeExceptions { get; set; }
        public DbSet<DoctorMedicalSpeciality> DoctorMedicalSpecialities { get; set; }
        public DbSet<Nurse> Nurses { get; set; }
        // PatientSection (with the receipts and returns its company accounts read)
        public DbSet<PatientNote> PatientNotes { get; set; }
        public DbSet<ReceptionNote> ReceptionNotes { get; set; }
        public DbSet<PatientVisaType> PatientVisaTypes { get; set; }
        public DbSet<PatientMoneyTransaction> PatientMoneyTransactions { get; set; }
        public DbSet<Company> Companies { get; set; }
        public DbSet<CompanyMoneyTransaction> CompanyMoneyTransactions { get; set; }
        public DbSet<Occupation> Occupations { get; set; }
        public DbSet<Surname> Surnames { get; set; }
        public DbSet<PatientClassification> PatientClassifications { get; set; }
        public DbSet<ReturnedSalesBill> ReturnedSalesBills { get; set; }
        // StockTransactionSection (OperationRecordDrugs: the drugs used on treatment records, which leave the store)
        public DbSet<PurchaseInvoice> PurchaseInvoices { get; set; }
        public DbSet<PurchaseInvoiceItem> PurchaseInvoiceItems { get; set; }
        public DbSet<ReturnedPurchaseInvoice> ReturnedPurchaseInvoices { get; set; }
        public DbSet<ReturnedPurchaseInvoiceItem> ReturnedPurchaseInvoiceItems { get; set; }
        public DbSet<StockIncoming> StockIncomings { get; set; }
        public DbSet<StockIncomingItem> StockIncomingItems { get; set; }
        public DbSet<StockOutcoming> StockOutcomings { get; set; }
        public DbSet<StockOutcomingItem> StockOutcomingItems { get; set; }
        public DbSet<StockTransfer> StockTransfers { get; set; }
        public DbSet<StockTransferItem> StockTransferItems { get; set; }
        public DbSet<OrderRequest> OrderRequests { get; set; }
        public DbSet<OrderRequestItem> OrderRequestItems { get; set; }
        public DbSet<StockDocumentClassification> StockDocumentClassifications { get; set; }
        public DbSet<OperationRecordDrug> OperationRecordDrugs { get; set; }
        // PatientSection: money packages, their refunds, and the bundle payments a package pays
        public DbSet<ReturnedPatientMoneyPackage> ReturnedPatientMoneyPackages { get; set; }
        public DbSet<PatientBundlePayment> PatientBundlePayments { get; set; }
        public DbSet<PatientBundlePatientPackage> PatientBundlePatientPackages { get; set; }
        public DbSet<ReturnedPatientBundle> ReturnedPatientBundles { get; set; }
        // StockTransactionSection sales (with the package and contract rows the sales report and company check read)
        public DbSet<SalesBillItem> SalesBillItems { get; set; }
        public DbSet<SalesBillConsumable> SalesBillConsumables { get; set; }
        public DbSet<ReturnedSalesBillItem> ReturnedSalesBillItems { get; set; }
        /// <summary>
        /// These three sets use singular names, which are also their default table names.
        /// </summary>
        public DbSet<PatientMoneyPackageOperation> PatientMoneyPackageOperation { get; set; }
        public DbSet<PatientContract> PatientContract { get; set; }
        public DbSet<PatientContractDetail> PatientContractDetail { get; set; }
        // OperationRecordSection: consumables, discount reasons, prescriptions, follow-up messages
        public DbSet<OperationRecordConsumable> OperationRecordConsumables { get; set; }
        public DbSet<OperationRecordDiscountReason> OperationRecordDiscountReasons { get; set; }
        public DbSet<OperationFollowUpMessageTemplate> OperationFollowUpMessageTemplates { get; set; }
        public DbSet<OperationRecordScheduledMessage> OperationRecordScheduledMessages { get; set; }
        public DbSet<OperationRecordPrescription> OperationRecordPrescriptions { get; set; }
        public DbSet<OperationRecordPrescriptionItem> OperationRecordPrescriptionItems { get; set; }
        public DbSet<PrescriptionDrug> PrescriptionDrugs { get; set; }
        public DbSet<PrescriptionTemplate> PrescriptionTemplates { get; set; }
        public DbSet<PrescriptionTemplateItem> PrescriptionTemplateItems { get; set; }
        // PatientSection: patient bundles' sessions used and moved to other patients
        public DbSet<PatientBundleConsuming> PatientBundleConsumings { get; set; }
        public DbSet<PatientBundleItemTransfer> PatientBundleItemTransfers { get; set; }
        public DbSet<PatientBundleItemTransferConsuming> PatientBundleItemTransferConsumings { get; set; }
        // OperationRecordSection (with the bundle sessions and payments a treatment record uses)
        public DbSet<ReturnedOperationRecordReceipt> ReturnedOperationRecordReceipts { get; set; }
        /// <summary>
        /// Keyless and mapped to no table or view by ToView(null), so migrations create nothing for
        /// it, and it is filled only by raw SQL such as a stored-procedure call.
        /// </summary>
        public DbSet<SP_OperationRecordStatistics> SP_OperationRecordStatistics { get; set; }
    }
}
