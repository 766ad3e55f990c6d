using AutoMapper;
using ClinicModel.BundleSection;
using ClinicModel.DrugSection;
using ClinicModel.MedicineSection;
using ClinicModel.TuningSection;
using HealthyPlusCore.Models.OperationSection;
using HealthyPlusModel.BundleSection;
using HealthyPlusModel.DrugSection;
using HealthyPlusModel.MedicineSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.TuningSection;

namespace ClinicModel
{
    /// <summary>
    /// Every entity/view-model pair that the services map.
    /// </summary>
    public class MappingProfile : Profile
    {
        public MappingProfile()
        {
            // Tuning
            CreateMap<Country, CountryViewModel>();
            CreateMap<State, StateViewModel>();
            CreateMap<Town, TownViewModel>();
            CreateMap<Township, TownshipViewModel>();
            CreateMap<BloodType, BloodTypeViewModel>();
            CreateMap<MaritalStatus, MaritalStatusViewModel>();
            CreateMap<HeardAboutUs, HeardAboutUsViewModel>();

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
        }
    }
}
