/*
 * Searches the Medicines table by a free-text term, with no clinic filter, and merges in medicines
 * requested by id. The result is an anonymous projection returned as object. Any exception,
 * including a badly formed id list, is logged and turned into null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Chronicle.Services;
using HealthyPlusModel;
using HealthyPlusModel.MedicineSection;

namespace ClinicService.MedicineSection;

public class MedicineService(
    HealthyPlusContext db,
    IExternalApiLoggingService externalLogService,
    IMapper mapper,
    IErrorLoggingService errorLogger,
    IHttpContextAccessor httpContextAccessor)
    : BaseService(db, externalLogService, mapper, errorLogger, httpContextAccessor), IMedicineService
{
    public async Task<object> SearchByTerm(string term, string includeIds, int clinicId, string clinicUserId)
    {
        try
        {
            int[] ids = null;

            if (!string.IsNullOrEmpty(includeIds))
            {
                // Each comma-separated piece must parse as an int. For example, "3,7" gives [3,
                // 7], while "3,,7" or "3,x" throws FormatException, which the catch turns into
                // null.
                ids = includeIds.Split(',').Select(int.Parse).ToArray();
            }

            term = term?.ToLower();

            var include = new List<Medicine>();

            // A null or empty term makes the condition always true, so this returns the first 20
            // medicines by Title. Otherwise the lowercased term must occur in the trade name,
            // title or scientific name.
            var list = await db.Medicines.Where(s => string.IsNullOrEmpty(term) || s.TradeName.ToLower().Contains(term) || s.Title.ToLower().Contains(term) || s.ScientificName.ToLower().Contains(term))
                .OrderBy(s => s.Title).Take(20).AsNoTracking().ToListAsync();

            if (ids != null)
            {
                include = await db.Medicines.Where(s => ids.Contains(s.MedicineId)).AsNoTracking().ToListAsync();
            }

            // Requested ids come first. Distinct compares the anonymous objects by all their
            // values, so a medicine found both ways appears once, at its include position. The
            // total can exceed 20.
            return include.Concat(list).Select(s => new { s.MedicineId, s.Key, s.TradeName, s.ScientificName, s.Price, s.Image, s.Description, s.Title })
                .Distinct();
        }
        catch (Exception ex)
        {
            await LogError(ex, term);

            return null;
        }
    }
}
