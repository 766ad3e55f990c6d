/*
 * Registers the AutoMapper maps between the database entities and the view models that the
 * services read and write. Each CreateMap pairs a source type with a destination type and copies
 * members with the same name. It also flattens nested names, so an entity's
 * PromotionalCompany.Name fills a view model's PromotionalCompanyName. A map without ReverseMap
 * only goes from entity to view model. ReverseMap adds the way back, and on that way AutoMapper
 * also unflattens names like DoctorName into a nested Doctor. The Ignore calls stop that, and they
 * keep navigations and child collections that the services handle outside the map from being
 * touched.
 */
using AutoMapper;
using ClinicModel.DeviceSection;
using ClinicModel.MedicalRepSection;
using ClinicModel.TuningSection;
using HealthyPlusCore.Models.DeviceSection;
using HealthyPlusCore.Models.MedicalOperationSection;
using HealthyPlusCore.Models.MedicalOperationSection.CosmeticSection;
using HealthyPlusModel.DeviceSection;
using HealthyPlusModel.MedicalOperationSection;
using HealthyPlusModel.MedicalOperationSection.CosmeticSection;
using HealthyPlusModel.MedicalRepSection;
using ClinicModel.BundleSection;
using ClinicModel.DrugSection;
using ClinicModel.MedicineSection;
using HealthyPlusCore.Models.OperationSection;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.DrugSection;
using HealthyPlusModel.MedicineSection;
using HealthyPlusModel.OperationSection;
using ClinicModel.ClinicUserSection;
using HealthyPlusCore.Models.Security;
using HealthyPlusModel.ClinicUserSection;
using ClinicModel.ClinicSection;
using HealthyPlusCore.Models.ClinicSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.TuningSection;
using ClinicModel.BookingSection;
using HealthyPlusCore.Models.BookingSection;
using HealthyPlusModel.BookingSection;
using ClinicModel.ExpenseSection;
using ClinicModel.LoyaltySection;
using ClinicModel.SupplierSection;
using HealthyPlusModel.ExpenseSection;
using HealthyPlusModel.LoyaltySection;
using HealthyPlusModel.SupplierSection;
using ClinicModel.MedicalStaffSection;
using HealthyPlusModel.MedicalStaffSection;
using ClinicModel.PatientSection;
using ClinicModel.PatientSection.Lookup;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.PatientSection.Lookup;
using ClinicModel.PatientSection.PatientPackageSection;
using HealthyPlusModel.PatientSection.PatientPackageSection;
using ClinicModel.StockTransactionSection;
using ClinicModel.StockTransactionSection.Invoice;
using HealthyPlusModel.StockTransactionSection;
using HealthyPlusModel.StockTransactionSection.Invoice;
using ClinicModel.StockTransactionSection.Sales;
using HealthyPlusModel.StockTransactionSection.Sales;
using ClinicModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.OperationRecordSection.Prescription;
using ClinicModel.PatientSection.PatientBundleSection;
using HealthyPlusModel.PatientSection.PatientBundleSection;

namespace ClinicModel
{
    /// <summary>
    /// Every entity/view-model pair that the services map.
    /// </summary>
    public class MappingProfile : Profile
    {
        /// <summary>
        /// A ForMember placed before ReverseMap shapes the entity-to-view-model way; one placed
        /// after it shapes the view-model-to-entity way. For SalesBill below, the first Ignore
        /// keeps SalesBillViewModel.Patient unfilled, and the second keeps SalesBill.Patient
        /// untouched on a write.
        /// </summary>
        public MappingProfile()
        {
            // Tuning
            CreateMap<Country, CountryViewModel>();
            // These lookup maps are one-way. No map is configured from StateViewModel,
            // TownViewModel and the others back to their entities, so AutoMapper throws if asked
            // for that direction.
            CreateMap<State, StateViewModel>();
            CreateMap<Town, TownViewModel>();
            CreateMap<Township, TownshipViewModel>();
            CreateMap<BloodType, BloodTypeViewModel>();
            CreateMap<MaritalStatus, MaritalStatusViewModel>();
            CreateMap<HeardAboutUs, HeardAboutUsViewModel>();

            // MedicalRepSection
            CreateMap<MedicalRep, MedicalRepViewModel>().ReverseMap().ForMember(d => d.PromotionalCompany, o => o.Ignore());
            // The MedicalRep map above ignores PromotionalCompany on the way back. Without that,
            // ReverseMap would unflatten the view model's PromotionalCompanyName into a new
            // PromotionalCompany object on every rep write. Reading a rep still fills
            // PromotionalCompanyName from the entity's company.
            CreateMap<PromotionalCompany, PromotionalCompanyViewModel>().ReverseMap();
            // Same guard as for the rep: DoctorRepVisitTimeViewModel carries DoctorName, which
            // ReverseMap would unflatten into Doctor.Name and so create a Doctor on each
            // visit-time write. Ignoring Doctor on the way back stops that.
            CreateMap<DoctorRepVisitTime, DoctorRepVisitTimeViewModel>().ReverseMap().ForMember(d => d.Doctor, o => o.Ignore());
            CreateMap<MedicalRepVisitSettings, MedicalRepVisitSettingsViewModel>().ReverseMap();

            // DeviceSection
            CreateMap<Device, DeviceViewModel>().ReverseMap();
            CreateMap<DeviceDailyLog, DeviceDailyLogViewModel>().ReverseMap();

            // MedicalOperationSection
            CreateMap<MedicalOperation, MedicalOperationViewModel>().ReverseMap();
            // One-way: operation types are read through this map and have no configured way back.
            CreateMap<MedicalOperationType, MedicalOperationTypeViewModel>();
            CreateMap<MP_Laser, MP_LaserPageModel>().ReverseMap();
            CreateMap<MP_CosmeticProcedureFollowup, MP_CosmeticProcedurePageModel>().ReverseMap();
            // DrugSection, MedicineSection
            CreateMap<Drug, DrugViewModel>().ReverseMap();
            CreateMap<DrugUnit, DrugUnitViewModel>().ReverseMap();
            CreateMap<DrugCategory, DrugCategoryViewModel>().ReverseMap();
            CreateMap<DrugCompany, DrugCompanyViewModel>().ReverseMap();
            CreateMap<Unit, UnitViewModel>().ReverseMap();
            CreateMap<MedicineDose, MedicineDoseViewModel>().ReverseMap();

            // OperationSection, BundleSection
            CreateMap<Operation, OperationViewModel>().ReverseMap();
            CreateMap<OperationDrug, OperationDrugViewModel>().ReverseMap();
            CreateMap<OperationCategory, OperationCategoryViewModel>().ReverseMap();
            CreateMap<Bundle, BundleViewModel>().ReverseMap();
            CreateMap<BundleItem, BundleItemViewModel>().ReverseMap();
            // ClinicUserSection
            CreateMap<ClinicUser, ClinicUserViewModel>();
            // Refresh tokens map only to the DTO; there is no map that builds a token entity from
            // it.
            CreateMap<ClinicUserRefreshToken, RefreshTokenDto>();
            // ClinicSection
            CreateMap<Clinic, ClinicViewModel>();
            CreateMap<ClinicBank, ClinicBankViewModel>().ReverseMap();
            CreateMap<ClinicMoneyTransaction, ClinicMoneyTransactionViewModel>().ReverseMap();
            // BookingSection (no ReverseMap: it would turn DoctorName back into a new Doctor)
            CreateMap<Booking, BookingViewModel>();
            // Declared as its own map rather than ReverseMap, so AutoMapper does no unflattening
            // here. Members with matching names are copied, and a flattened name such as
            // DoctorName does not build a nested Doctor on the booking.
            CreateMap<BookingViewModel, Booking>();
            // Booking statuses are read-only through this map.
            CreateMap<BookingStatus, BookingStatusViewModel>();
            // ExpenseSection, SupplierSection, LoyaltySection
            CreateMap<ExpenseCategory, ExpenseCategoryViewModel>().ReverseMap();
            CreateMap<Expense, ExpenseViewModel>().ReverseMap();
            CreateMap<SupplierCompany, SupplierCompanyViewModel>().ReverseMap();
            CreateMap<SupplierMoneyTransaction, SupplierMoneyTransactionViewModel>().ReverseMap();
            CreateMap<LoyaltyOperationCategoryRate, LoyaltyOperationCategoryRateViewModel>().ReverseMap();
            // MedicalStaffSection (a doctor's child rows are added and edited one by one, not through the map)
            CreateMap<Doctor, DoctorViewModel>().ReverseMap()
                .ForMember(d => d.DoctorOperationRatio, o => o.Ignore())
                .ForMember(d => d.DoctorOperationTime, o => o.Ignore())
                .ForMember(d => d.DoctorWorkingTime, o => o.Ignore())
                .ForMember(d => d.DoctorWorkingTimeException, o => o.Ignore());
            // The doctor's child rows have their own two-way maps, used when each row is added or
            // edited alone. The Doctor map ignores the four lists only after ReverseMap. So
            // reading a doctor still fills them, while writing a DoctorViewModel onto a Doctor
            // leaves the entity's child collections as they were.
            CreateMap<DoctorOperationRatio, DoctorOperationRatioViewModel>().ReverseMap();
            CreateMap<DoctorOperationTime, DoctorOperationTimeViewModel>().ReverseMap();
            CreateMap<DoctorWorkingTime, DoctorWorkingTimeViewModel>().ReverseMap();
            CreateMap<DoctorWorkingTimeException, DoctorWorkingTimeExceptionViewModel>().ReverseMap();
            CreateMap<DoctorMoneyTransaction, DoctorMoneyTransactionViewModel>().ReverseMap();
            // One-way: SV_DoctorMoneyTransaction rows map to their view model for reading and have
            // no way back.
            CreateMap<SV_DoctorMoneyTransaction, SV_DoctorMoneyTransactionViewModel>();
            CreateMap<Nurse, NurseViewModel>().ReverseMap();
            // PatientSection
            CreateMap<Patient, PatientViewModel>().ReverseMap();
            // Patient and reception notes map one-way, from entity to view model.
            CreateMap<PatientNote, PatientNoteViewModel>();
            CreateMap<ReceptionNote, ReceptionNoteViewModel>();
            CreateMap<PatientVisaType, PatientVisaTypeViewModel>().ReverseMap();
            CreateMap<Company, CompanyViewModel>().ReverseMap();
            CreateMap<CompanyMoneyTransaction, CompanyMoneyTransactionViewModel>().ReverseMap();
            CreateMap<Occupation, OccupationViewModel>().ReverseMap();
            CreateMap<Surname, SurnameViewModel>().ReverseMap();
            CreateMap<PatientClassification, PatientClassificationViewModel>().ReverseMap();
            // StockTransactionSection
            CreateMap<PurchaseInvoice, PurchaseInvoiceViewModel>().ReverseMap();
            CreateMap<PurchaseInvoiceItem, PurchaseInvoiceItemViewModel>().ReverseMap();
            CreateMap<ReturnedPurchaseInvoice, ReturnedPurchaseInvoiceViewModel>().ReverseMap();
            CreateMap<ReturnedPurchaseInvoiceItem, ReturnedPurchaseInvoiceItemViewModel>().ReverseMap();
            CreateMap<StockIncoming, StockIncomingViewModel>().ReverseMap();
            CreateMap<StockIncomingItem, StockIncomingItemViewModel>().ReverseMap();
            CreateMap<StockOutcoming, StockOutcomingViewModel>().ReverseMap();
            CreateMap<StockOutcomingItem, StockOutcomingItemViewModel>().ReverseMap();
            CreateMap<StockTransfer, StockTransferViewModel>().ReverseMap();
            CreateMap<StockTransferItem, StockTransferItemViewModel>().ReverseMap();
            CreateMap<OrderRequest, OrderRequestViewModel>().ReverseMap();
            CreateMap<OrderRequestItem, OrderRequestItemViewModel>().ReverseMap();
            CreateMap<StockDocumentClassification, StockDocumentClassificationViewModel>().ReverseMap();
            // PatientSection: payments, money packages and their refunds
            CreateMap<PatientMoneyTransaction, PatientMoneyTransactionViewModel>().ReverseMap();
            CreateMap<PatientMoneyPackage, PatientMoneyPackageViewModel>().ReverseMap();
            CreateMap<ReturnedPatientMoneyPackage, ReturnedPatientMoneyPackageViewModel>().ReverseMap();
            // StockTransactionSection sales (a bill's patient is shown by name and never written back)
            CreateMap<SalesBill, SalesBillViewModel>().ForMember(d => d.Patient, o => o.Ignore())
                .ReverseMap().ForMember(d => d.Patient, o => o.Ignore());
            // The SalesBill map above ignores Patient in both directions. Neither the view model's
            // Patient member nor the entity's Patient navigation is ever filled by mapping.
            CreateMap<SalesBillItem, SalesBillItemViewModel>().ReverseMap();
            CreateMap<SalesBillConsumable, SalesBillConsumableViewModel>().ReverseMap();
            CreateMap<ReturnedSalesBill, ReturnedSalesBillViewModel>().ReverseMap();
            CreateMap<ReturnedSalesBillItem, ReturnedSalesBillItemViewModel>().ReverseMap();
            // OperationRecordSection: consumables, discount reasons, prescription drugs
            CreateMap<OperationRecordConsumable, OperationRecordConsumableViewModel>().ReverseMap();
            CreateMap<OperationRecordDiscountReason, OperationRecordDiscountReasonViewModel>().ReverseMap();
            CreateMap<PrescriptionDrug, PrescriptionDrugViewModel>().ReverseMap();
            // PatientSection: patient bundles, their payments, session transfers and returns
            CreateMap<PatientBundle, PatientBundleViewModel>().ReverseMap();
            CreateMap<PatientBundlePayment, PatientBundlePaymentViewModel>().ReverseMap();
            CreateMap<PatientBundleItemTransfer, PatientBundleItemTransferViewModel>().ReverseMap();
            CreateMap<ReturnedPatientBundle, ReturnedPatientBundleViewModel>().ReverseMap();
            // OperationRecordSection
            CreateMap<OperationRecord, OperationRecordViewModel>()
                .ForMember(d => d.OperationRecordDrug, o => o.Ignore())
                .ForMember(d => d.PatientBundleConsuming, o => o.Ignore())
                .ForMember(d => d.PatientBundleItemTransferConsuming, o => o.Ignore())
                .ReverseMap()
                .ForMember(d => d.Patient, o => o.Ignore())
                .ForMember(d => d.BookingOperation, o => o.Ignore())
                .ForMember(d => d.OperationRecordDrug, o => o.Ignore())
                .ForMember(d => d.PatientBundleConsuming, o => o.Ignore())
                .ForMember(d => d.PatientBundleItemTransferConsuming, o => o.Ignore());
            // The OperationRecord map above ignores its drug, bundle-consuming and
            // transfer-consuming collections both ways, and ignores Patient and BookingOperation
            // on the way back. In the same way, a record drug ignores Drug in both directions, so
            // mapping never creates or replaces a Drug entity.
            CreateMap<OperationRecordDrug, OperationRecordDrugViewModel>().ForMember(d => d.Drug, o => o.Ignore())
                .ReverseMap().ForMember(d => d.Drug, o => o.Ignore());
            // One-way, and written with its full namespace so the destination is the ClinicModel
            // view model. The HealthyPlusModel namespace for the same section is imported too.
            CreateMap<PatientBundleConsuming, ClinicModel.PatientSection.PatientBundleSection.PatientBundleConsumingViewModel>();
            // Receipts of returned operation records map both ways with no ignored members.
            CreateMap<ReturnedOperationRecordReceipt, ReturnedOperationRecordReceiptViewModel>().ReverseMap();
        }
    }
}
