/*
 * Contract for listing townships for a town id, one level below ITownService's lookup, taking the
 * same clinic id and clinic user id as the state and town lookups.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using ClinicModel.TuningSection;
using HealthyPlusCommonHelper;
using HealthyPlusModel.PatientSection;
using HealthyPlusModel.TuningSection;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.TuningSection
{
    public interface ITownshipService : IBaseService
    {
        Task<List<TownshipViewModel>> GetAll(int townId, int clinicId, string clinicUserId);
    }
}
