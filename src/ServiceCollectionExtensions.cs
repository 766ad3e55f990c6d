/*
 * Wires the whole clinic library into a host's dependency injection container in one call. It adds
 * the EF Core context with the provider the caller chooses, AutoMapper with the mapping profile,
 * the HTTP helpers, and the scoped business services of every section, each under its interface.
 * Three background workers are added as hosted services. Each worker is a singleton that gets the
 * scope factory, a name, an interval and a delegate, and the delegate resolves the scoped service
 * it drives from the provider it is handed. Every registration uses Add rather than TryAdd, so a
 * second registration of the same interface would win at resolution, and each interface appears
 * once here.
 */
using Chronicle.Services;
using ClinicModel;
using ClinicalNoteAi;
using ClinicService.DeviceSection;
using ClinicService.MarketingCampaignSection;
using ClinicService.MedicalOperationSection;
using ClinicService.MedicalOperationSection.CosmeticSection;
using ClinicService.MedicalRepSection;
using ClinicService.Setup;
using ClinicService.ClinicUserSection;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models.Security;
using ClinicService.ClinicSection;
using ClinicService.ClinicSection.Helper;
using ClinicService.TuningSection;
using ClinicService.ExpenseSection;
using ClinicService.LoyaltySection;
using ClinicService.SupplierSection;
using ClinicService.SupplierSection.Helper;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Enums;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusCommonHelper.MedicalOperationSection;
using HealthyPlusCommonHelper.MedicalOperationSection.CosmeticSection;
using HealthyPlusCore.Interface;
using ClinicService.BookingSection;
using ClinicService.BookingSection.Helper;
using ClinicService.ManagementReportSection;
using HealthyPlusCommonHelper.BookingSection;
using HealthyPlusCommonHelper.MedicalStaffSection;
using ClinicService.BundleSection;
using ClinicService.DrugPriceSection;
using ClinicService.DrugSection;
using ClinicService.DrugSection.Helper;
using ClinicService.MedicineSection;
using ClinicService.OperationSection;
using HealthyPlusCommonHelper.BundleSection;
using HealthyPlusCommonHelper.OperationSection;
using HealthyPlusModel;
using HealthyPlusPost.SMMControl;
using ClinicService.MedicalStaffSection;
using ClinicService.PatientSection;
using ClinicService.PatientSection.Lookup;
using ClinicService.PatientSection.PatientBundleSection.Helper;
using ClinicService.PatientSection.PatientBundleSection;
using HealthyPlusCommonHelper.PatientSection;
using ClinicService.PatientSection.PatientPackageSection;
using ClinicService.StockTransactionSection;
using ClinicService.StockTransactionSection.Helper;
using ClinicService.StockTransactionSection.Invoice;
using ClinicService.StockTransactionSection.Sales;
using HealthyPlusCommonHelper.StockConsumptionSection;
using ClinicService.OperationRecordSection;
using ClinicService.OperationRecordSection.Prescription;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using ClinicService.OperationRecordSection.Helper;

namespace ClinicService
{
    /// <summary>
    /// The library's start: puts the database and every service of ClinicService into the host's
    /// dependency injection container.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <param name="services">The host's container.</param>
        /// <param name="configureDatabase">Chooses the database provider and connection, e.g. <c>o => o.UseSqlite(...)</c>.</param>
        public static IServiceCollection AddClinicServices(this IServiceCollection services, Action<DbContextOptionsBuilder> configureDatabase)
        {
            // AddDbContext registers the context as scoped by default, so the scoped services
            // resolved in one scope share one context and one unit of work. The caller's delegate
            // is the only place where the provider and connection are chosen.
            services.AddDbContext<HealthyPlusContext>(configureDatabase);
            // The empty configuration action is there only to reach the overload that takes marker
            // types; AutoMapper scans the assembly holding MappingProfile for its profiles.
            services.AddAutoMapper(_ => { }, typeof(MappingProfile));
            // BaseService takes IHttpContextAccessor in its constructor, as StockTransactionHelper
            // shows; outside a request the accessor's HttpContext is null.
            services.AddHttpContextAccessor();
            // Registers IHttpClientFactory; the named SMMControl client below adds its own
            // configuration on top of it.
            services.AddHttpClient();
            services.AddLogging();
            // The error and external-API logging services are constructor parameters of
            // BaseService, so no section service can be built without them. Their place in this
            // list does not matter, because resolution only happens later.
            services.AddScoped<IErrorLoggingService, ErrorLoggingService>();
            services.AddScoped<IExternalApiLoggingService, ExternalApiLoggingService>();
            // Makes IOptions<FileSettings> resolvable. No configuration section is bound in this
            // method, so its values come from whatever the host configures for FileSettings, or
            // else from the type's defaults.
            services.AddOptions<FileSettings>();
            services.AddScoped<IFileHelper, FileHelper>();

            // TuningSection
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateService, StateService>();
            services.AddScoped<ITownService, TownService>();
            services.AddScoped<ITownshipService, TownshipService>();
            services.AddScoped<IBloodTypeService, BloodTypeService>();
            services.AddScoped<IMaritalStatusService, MaritalStatusService>();
            services.AddScoped<IHeardAboutUsService, HeardAboutUsService>();

            // MarketingCampaignSection
            services.AddOptions<SMMControlSettings>();
            // The client's name is the enum member's text, so any code asking the factory for this
            // client must pass HttpClientRequestLogTypeEnum.SMMControl.ToString(). Any other name
            // gets an unconfigured client with no base address.
            services.AddHttpClient(HttpClientRequestLogTypeEnum.SMMControl.ToString(), (sp, http) =>
            {
                // Read inside the delegate, which the factory runs each time it builds this
                // client, so the base URL comes from the options as they stand then and not at
                // registration.
                var baseUrl = sp.GetRequiredService<IOptions<SMMControlSettings>>().Value.BaseUrl;
                // A blank BaseUrl leaves BaseAddress unset, and requests with relative paths would
                // then fail. Otherwise trailing slashes are trimmed and exactly one is added back.
                // System.Uri resolves a relative path under the base's last segment only when the
                // base ends in '/', so both "api" and "api///" become "api/".
                if (!string.IsNullOrWhiteSpace(baseUrl))
                    http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
            });
            services.AddScoped<IMessageHelper, MessageHelper>();
            services.AddScoped<IClinicSmmSenderService, ClinicSmmSenderService>();
            services.AddScoped<IMarketingCampaignService, MarketingCampaignService>();
            services.AddScoped<IPatientAppBannerService, PatientAppBannerService>();
            // With a 5 second interval, the delegate resolves IMarketingCampaignService from the
            // provider passed to that run and processes the due messages under the worker's
            // cancellation token.
            AddScheduledWorker(services, "MarketingCampaignMessages", TimeSpan.FromSeconds(5),
                (sp, ct) => sp.GetRequiredService<IMarketingCampaignService>().ProcessDueMessagesAsync(ct));

            // MedicalRepSection
            services.AddScoped<IMedicalRepService, MedicalRepService>();
            services.AddScoped<IPromotionalCompanyService, PromotionalCompanyService>();
            services.AddScoped<IMedicalRepVisitSettingsService, MedicalRepVisitSettingsService>();
            services.AddScoped<IDoctorRepVisitTimeService, DoctorRepVisitTimeService>();

            // DeviceSection
            services.AddScoped<IDeviceService, DeviceService>();
            services.AddScoped<IDeviceDailyLogService, DeviceDailyLogService>();

            // MedicalOperationSection
            services.AddScoped<IMedicalOperationCommonHelper, MedicalOperationCommonHelper>();
            services.AddScoped<IMP_LaserCommonHelper, MP_LaserCommonHelper>();
            services.AddScoped<IMP_CosmeticProcedureCommonHelper, MP_CosmeticProcedureCommonHelper>();
            services.AddScoped<IClinicalNoteAiParser, ClinicalNoteAiParser>();
            services.AddScoped<IMedicalOperationService, MedicalOperationService>();
            services.AddScoped<IMedicalOperationTypeService, MedicalOperationTypeService>();
            services.AddScoped<IMP_LaserService, MP_LaserService>();
            services.AddScoped<IMP_CosmeticProcedureService, MP_CosmeticProcedureService>();
            // DrugSection, DrugPriceSection, MedicineSection
            services.AddScoped<IDrugHelper, DrugHelper>();
            services.AddScoped<IDrugService, DrugService>();
            services.AddScoped<IDrugCategoryService, DrugCategoryService>();
            services.AddScoped<IDrugCompanyService, DrugCompanyService>();
            services.AddScoped<IUnitService, UnitService>();
            services.AddScoped<IDrugPriceService, DrugPriceService>();
            services.AddScoped<IMedicineService, MedicineService>();
            services.AddScoped<IMedicineDoseService, MedicineDoseService>();

            // OperationSection, BundleSection
            services.AddScoped<IOperationCommonHelper, OperationCommonHelper>();
            services.AddScoped<IOperationService, OperationService>();
            services.AddScoped<IOperationCategoryService, OperationCategoryService>();
            services.AddScoped<IBundleCommonHelper, BundleCommonHelper>();
            services.AddScoped<IBundleService, BundleService>();
            // ClinicUserSection
            services.AddScoped<IClinicUserService, ClinicUserService>();
            // IOptions<TokenManagement> is made resolvable next to the authentication service; as
            // with the other AddOptions calls, no section is bound in this method.
            services.AddOptions<TokenManagement>();
            services.AddScoped<IAuthenticateService, AuthenticateService>();
            services.AddScoped<IUserInterfaceService, UserInterfaceService>();
            // ClinicSection
            services.AddScoped<IClinicService, ClinicSection.ClinicService>();
            services.AddScoped<IClinicBranchService, ClinicBranchService>();
            services.AddScoped<IClinicRoomService, ClinicRoomService>();
            services.AddScoped<IClinicLockerService, ClinicLockerService>();
            services.AddScoped<IClinicStockService, ClinicStockService>();
            services.AddScoped<IClinicBankService, ClinicBankService>();
            services.AddScoped<IClinicMoneyTransactionService, ClinicMoneyTransactionService>();
            services.AddScoped<IClinicMoneyTransferService, ClinicMoneyTransferService>();
            services.AddScoped<IMoneyTransactionHelper, MoneyTransactionHelper>();
            services.AddScoped<IBranchOperationBalanceHelper, BranchOperationBalanceHelper>();
            services.AddScoped<IProfitLossReportService, ProfitLossReportService>();
            // BookingSection, ManagementReportSection
            services.AddScoped<IBookingCommonHelper, BookingCommonHelper>();
            services.AddScoped<IDoctorWorkingTimeCommonHelper, DoctorWorkingTimeCommonHelper>();
            services.AddScoped<IBookingHelper, BookingHelper>();
            services.AddScoped<IBookingService, BookingService>();
            services.AddScoped<IBookingStatusService, BookingStatusService>();
            services.AddScoped<IManagementReportService, ManagementReportService>();
            // One worker runs both jobs every minute, one after the other through the same
            // provider. If the confirmation messages throw, the management reports are not reached
            // in that run.
            AddScheduledWorker(services, "BookingMessages", TimeSpan.FromMinutes(1), async (sp, ct) =>
            {
                await sp.GetRequiredService<IBookingService>().ProcessDueConfirmMessagesAsync(ct);
                await sp.GetRequiredService<IManagementReportService>().ProcessDueReportsAsync(ct);
            });
            // ExpenseSection, SupplierSection, LoyaltySection
            services.AddScoped<IExpenseCategoryService, ExpenseCategoryService>();
            services.AddScoped<IExpenseService, ExpenseService>();
            services.AddScoped<ISupplierCompanyService, SupplierCompanyService>();
            services.AddScoped<ISupplierMoneyTransactionService, SupplierMoneyTransactionService>();
            services.AddScoped<ISupplierHelper, SupplierHelper>();
            services.AddScoped<ISuppliersStatisticsHelper, SuppliersStatisticsHelper>();
            services.AddScoped<ILoyaltyService, LoyaltyService>();
            // MedicalStaffSection
            services.AddScoped<IDoctorCommonHelper, DoctorCommonHelper>();
            services.AddScoped<IDoctorOperationTimeCommonHelper, DoctorOperationTimeCommonHelper>();
            services.AddScoped<IPatientCommonHelper, PatientCommonHelper>();
            services.AddScoped<IDoctorService, DoctorService>();
            services.AddScoped<IDoctorMoneyTransactionService, DoctorMoneyTransactionService>();
            services.AddScoped<IDoctorOperationRatioService, DoctorOperationRatioService>();
            services.AddScoped<IDoctorOperationTimeService, DoctorOperationTimeService>();
            services.AddScoped<IDoctorWorkingTimeService, DoctorWorkingTimeService>();
            services.AddScoped<INurseService, NurseService>();
            // PatientSection
            services.AddScoped<IPatientService, PatientService>();
            services.AddScoped<IPatientNoteService, PatientNoteService>();
            services.AddScoped<IReceptionNoteService, ReceptionNoteService>();
            services.AddScoped<IPatientVisaTypeService, PatientVisaTypeService>();
            services.AddScoped<ICompanyService, CompanyService>();
            services.AddScoped<ICompanyMoneyTransactionService, CompanyMoneyTransactionService>();
            services.AddScoped<ICompaniesStatisticsHelper, CompaniesStatisticsHelper>();
            services.AddScoped<ICompanyMoneyTransactionSyncHelper, CompanyMoneyTransactionSyncHelper>();
            services.AddScoped<IOccupationService, OccupationService>();
            services.AddScoped<ISurnameService, SurnameService>();
            services.AddScoped<IPatientClassificationService, PatientClassificationService>();
            services.AddScoped<IPatientBundleHelper, PatientBundleHelper>();
            // StockTransactionSection
            services.AddScoped<IPurchaseInvoiceHelper, PurchaseInvoiceHelper>();
            services.AddScoped<IStockTransactionHelper, StockTransactionHelper>();
            services.AddScoped<IStockConsumptionCommonHelper, StockConsumptionCommonHelper>();
            services.AddScoped<IPurchaseInvoiceService, PurchaseInvoiceService>();
            services.AddScoped<IReturnedPurchaseInvoiceService, ReturnedPurchaseInvoiceService>();
            services.AddScoped<IStockIncomingService, StockIncomingService>();
            services.AddScoped<IStockOutcomingService, StockOutcomingService>();
            services.AddScoped<IStockTransferService, StockTransferService>();
            services.AddScoped<IOrderRequestService, OrderRequestService>();
            services.AddScoped<IStockDocumentClassificationService, StockDocumentClassificationService>();
            services.AddScoped<IStockTransactionReportService, StockTransactionReportService>();
            services.AddScoped<IStockConsumptionService, StockConsumptionService>();
            // PatientSection: payments, money packages and their refunds
            services.AddScoped<IPatientMoneyTransactionCommonHelper, PatientMoneyTransactionCommonHelper>();
            services.AddScoped<IPatientMoneyTransactionService, PatientMoneyTransactionService>();
            services.AddScoped<IPatientMoneyPackageCommonHelper, PatientMoneyPackageCommonHelper>();
            services.AddScoped<IPatientMoneyPackageService, PatientMoneyPackageService>();
            services.AddScoped<IReturnedPatientMoneyPackageService, ReturnedPatientMoneyPackageService>();
            // StockTransactionSection sales
            services.AddScoped<ISalesBillHelper, SalesBillHelper>();
            services.AddScoped<ISalesBillService, SalesBillService>();
            services.AddScoped<ISalesBillConsumableService, SalesBillConsumableService>();
            services.AddScoped<IReturnedSalesBillService, ReturnedSalesBillService>();
            // OperationRecordSection: consumables, discount reasons, prescriptions, follow-up messages
            services.AddScoped<IOperationRecordConsumableService, OperationRecordConsumableService>();
            services.AddScoped<IOperationRecordDiscountReasonService, OperationRecordDiscountReasonService>();
            services.AddScoped<IOperationRecordPrescriptionService, OperationRecordPrescriptionService>();
            services.AddScoped<IPrescriptionDrugService, PrescriptionDrugService>();
            services.AddScoped<IPrescriptionTemplateService, PrescriptionTemplateService>();
            services.AddScoped<IOperationFollowUpMessageTemplateService, OperationFollowUpMessageTemplateService>();
            services.AddScoped<IOperationRecordScheduledMessageService, OperationRecordScheduledMessageService>();
            // Every minute the worker resolves IOperationRecordScheduledMessageService from the
            // provider it is given and processes the messages that are due.
            AddScheduledWorker(services, "OperationRecordScheduledMessages", TimeSpan.FromMinutes(1),
                (sp, ct) => sp.GetRequiredService<IOperationRecordScheduledMessageService>().ProcessDueMessagesAsync(ct));
            // PatientSection: patient bundles
            services.AddScoped<IPatientBundleCommonHelper, PatientBundleCommonHelper>();
            services.AddScoped<IPatientBundleService, PatientBundleService>();
            services.AddScoped<IPatientBundlePaymentService, PatientBundlePaymentService>();
            services.AddScoped<IPatientBundleItemTransferService, PatientBundleItemTransferService>();
            services.AddScoped<IReturnedPatientBundleService, ReturnedPatientBundleService>();
            // OperationRecordSection
            services.AddScoped<IOperationRecordInsertHelper, OperationRecordInsertHelper>();
            services.AddScoped<IOperationRecordEditHelper, OperationRecordEditHelper>();
            services.AddScoped<IOperationRecordSearchHelper, OperationRecordSearchHelper>();
            services.AddScoped<IOperationRecordService, OperationRecordService>();
            services.AddScoped<IReturnedOperationRecordReceiptService, ReturnedOperationRecordReceiptService>();
            services.AddScoped<IOperationRecordStatisticsService, OperationRecordStatisticsService>();

            // Returned so the call can be chained with further registrations on the same
            // collection.
            return services;
        }

        /// <summary>A background job the host runs at an interval (see <see cref="ScheduledWorker"/>).</summary>
        private static void AddScheduledWorker(IServiceCollection services, string name, TimeSpan interval, Func<IServiceProvider, CancellationToken, Task> run)
        {
            // A singleton hosted service cannot take scoped services in its constructor, so the
            // worker gets IServiceScopeFactory and the delegate instead. Each AddSingleton call
            // with a factory adds a new descriptor, so all three workers are registered and
            // started by the host, and none replaces another.
            services.AddSingleton<IHostedService>(sp => new ScheduledWorker(sp.GetRequiredService<IServiceScopeFactory>(), name, interval, run));
        }
    }
}
