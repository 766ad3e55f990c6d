/*
 * Contract for listing states for a country id, scoped by clinic id and clinic user id, and
 * returned as StateViewModel items.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using ClinicModel.TuningSection;
using HealthyPlusCommonHelper;
using HealthyPlusModel.SupplierSection;
using HealthyPlusModel.TuningSection;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.TuningSection
{
    public interface IStateService : IBaseService
    {
        Task<List<StateViewModel>> GetAll(int countryId, int clinicId, string clinicUserId);
    }
}
