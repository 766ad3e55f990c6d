using AutoMapper;
using ClinicModel.ClinicUserSection;
using ClinicModel.TuningSection;
using HealthyPlusCore.Models.Security;
using HealthyPlusModel.ClinicUserSection;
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

            // ClinicUserSection
            CreateMap<ClinicUser, ClinicUserViewModel>();
            CreateMap<ClinicUserRefreshToken, RefreshTokenDto>();
        }
    }
}
