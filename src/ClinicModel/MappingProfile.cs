using AutoMapper;
using ClinicModel.ClinicSection;
using ClinicModel.TuningSection;
using HealthyPlusCore.Models.ClinicSection;
using HealthyPlusModel.ClinicSection;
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

            // ClinicSection
            CreateMap<Clinic, ClinicViewModel>();
            CreateMap<ClinicBank, ClinicBankViewModel>().ReverseMap();
            CreateMap<ClinicMoneyTransaction, ClinicMoneyTransactionViewModel>().ReverseMap();
        }
    }
}
