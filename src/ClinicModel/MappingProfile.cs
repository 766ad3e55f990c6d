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

            // MedicalRepSection
            CreateMap<MedicalRep, MedicalRepViewModel>().ReverseMap().ForMember(d => d.PromotionalCompany, o => o.Ignore());
            CreateMap<PromotionalCompany, PromotionalCompanyViewModel>().ReverseMap();
            CreateMap<DoctorRepVisitTime, DoctorRepVisitTimeViewModel>().ReverseMap().ForMember(d => d.Doctor, o => o.Ignore());
            CreateMap<MedicalRepVisitSettings, MedicalRepVisitSettingsViewModel>().ReverseMap();

            // DeviceSection
            CreateMap<Device, DeviceViewModel>().ReverseMap();
            CreateMap<DeviceDailyLog, DeviceDailyLogViewModel>().ReverseMap();

            // MedicalOperationSection
            CreateMap<MedicalOperation, MedicalOperationViewModel>().ReverseMap();
            CreateMap<MedicalOperationType, MedicalOperationTypeViewModel>();
            CreateMap<MP_Laser, MP_LaserPageModel>().ReverseMap();
            CreateMap<MP_CosmeticProcedureFollowup, MP_CosmeticProcedurePageModel>().ReverseMap();
        }
    }
}
