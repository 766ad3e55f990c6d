/*
 * Contract for listing towns for a state id, one level below IStateService's lookup, with the same
 * clinic id and clinic user id arguments.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using ClinicModel.TuningSection;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.TuningSection;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.TuningSection
{
    public interface ITownService : IBaseService
    {
        Task<List<TownViewModel>> GetAll(int stateId, int clinicId, string clinicUserId);
    }
}
