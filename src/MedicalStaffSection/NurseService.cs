/*
 * Provides clinic-scoped nurse lookups: a filtered, paged Search that maps entities to view
 * models, and a term search that also pulls in nurses requested by id. Both methods query without
 * change tracking and log failures through the base service, returning null instead of throwing.
 * GetAll is blocked, so listings go through one of these bounded queries.
 */
using AutoMapper;
using ClinicModel.MedicalStaffSection;
using Chronicle.Services;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.MedicalStaffSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ClinicModel;

namespace ClinicService.MedicalStaffSection;

public  class NurseService : BaseBusinessService<Nurse , NurseViewModel >, INurseService 
{    
    public NurseService(HealthyPlusContext db, Chronicle.Services.IExternalApiLoggingService externalLogService, IMapper mapper, Chronicle.Services.IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
        : base(db, externalLogService, mapper,errorLogger, httpContextAccessor) { }
    
    public override Task<List<ClinicModel.MedicalStaffSection.NurseViewModel>> GetAll(int clinicId,string clinicUserId)
    {
        // Throwing here means an unbounded nurse listing is never run.
        throw new Exception("you're not allowed to call this function");
    }

    public async Task<SearchResponseViewModel> Search(NurseSearchModel model, int clinicId,string clinicUserId)
    {
        try
        {
            // Each empty filter field is skipped. Telephone and Email are checked for null or
            // empty before matching, while Name and Mobile are matched directly. GenderId and Code
            // must match exactly, and the text fields match by substring.
            var qurey =  db.Nurses.Where(s => s.ClinicId == clinicId && (string.IsNullOrEmpty(model.NurseName) || s.Name.Contains(model.NurseName)) && (string.IsNullOrEmpty(model.Mobile) || s.Mobile.Contains(model.Mobile)) && (string.IsNullOrEmpty(model.Telephone) || (!string.IsNullOrEmpty(s.Telephone) && s.Telephone.Contains(model.Telephone))) && (string.IsNullOrEmpty(model.Email) || (!string.IsNullOrEmpty(s.Email) && s.Email.Contains(model.Email))) && (model.GenderId == null || s.GenderId == model.GenderId) && (model.Code == null || s.Code == model.Code)).AsNoTracking().OrderByDescending(s => s.Name);
            var result = new SearchResponseViewModel();
            result.Total = await qurey.CountAsync();
            // Only the requested page is loaded and then mapped, while Total counts every match.
            result.Data = Mapper.Map<List<ClinicModel.MedicalStaffSection.NurseViewModel>>(await qurey.Skip(model.Skip).Take(model.Take).ToListAsync());
            return result;
        }
        catch (Exception ex)
        {
            await base.LogError(ex, (object)model);
            return null;
        }
    }

    public async Task<object> SearchByTerm(string term, string includeIds, int clinicId, string clinicUserId)
    {
        try
        {
            int[] ids = null;
            if (!string.IsNullOrEmpty(includeIds))
            {
                // includeIds is a comma-separated id list such as "3,7". A non-numeric entry makes
                // int.Parse throw, and the catch turns that into a null result.
                ids = includeIds.Split(',').Select(int.Parse).ToArray();
            }
            // The term is lowercased before matching, but whether Contains then ignores case
            // depends on the database collation.
            term = term?.ToLower();
            
            List<Nurse> include = new List<Nurse>();
            // At most 20 name-ordered matches are taken, and an empty term returns the clinic's
            // first 20 nurses by name.
            List<Nurse> list = await db.Nurses.Where(s => s.ClinicId == clinicId && (string.IsNullOrEmpty(term) || s.Name.Contains(term) || s.Code.ToString().Contains(term) || s.Mobile.Contains(term) || (!string.IsNullOrEmpty(s.Telephone) && s.Telephone.Contains(term)))).OrderBy(s => s.Name).Take(20).AsNoTracking().ToListAsync();
            if (ids != null)
            {
                // Requested ids are still limited to this clinic, so ids that belong elsewhere are
                // dropped.
                include = await db.Nurses.Where(s => s.ClinicId ==clinicId && ids.Contains(s.NurseId)).AsNoTracking().ToListAsync();
            }
            // Requested nurses come first, and DistinctBy keeps the first copy of each id. For ids
            // 3,7 where nurse 7 also matched the term, 3 and 7 each appear once, ahead of the
            // other matches.
            return Mapper.Map<List<ClinicModel.MedicalStaffSection.NurseViewModel>>(include.Concat(list).DistinctBy(s => s.NurseId));
        }
        catch (Exception ex)
        {
            await base.LogError(ex, (object)term);
            return null;
        }
    }
}
