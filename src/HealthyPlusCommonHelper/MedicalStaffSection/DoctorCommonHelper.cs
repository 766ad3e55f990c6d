/*
 * Finds a clinic's doctors for a filtered, paged list and for pick lists. Both searches build on
 * one private base query, then add their own filters. That base query keeps the clinic's doctors,
 * only active ones when asked, and only the caller's own doctor when restricted. Queries run
 * without change tracking and return anonymous projections.
 */
using Chronicle.Services;
using ClinicModel.MedicalStaffSection;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.MedicalStaffSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace HealthyPlusCommonHelper.MedicalStaffSection
{
    public class DoctorCommonHelper : BaseCommonHelper, IDoctorCommonHelper
    {
        public DoctorCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public async Task<SearchResponseViewModel> Search(DoctorSearchModel model, int clinicId, bool activeOnly, bool withLoginOnly, int? restrictedDoctorId, bool showPatientNumber)
        {
            // Each filter applies only when its model value is set. A login counts only when the
            // linked user exists and is not deleted, so HasLogin false finds doctors with no user
            // or with a deleted one.
            var query = Doctors(clinicId, activeOnly, restrictedDoctorId)
                .Where(s => (string.IsNullOrEmpty(model.DoctorName) || s.Name.Contains(model.DoctorName))
                            && (string.IsNullOrEmpty(model.Mobile) || (s.Mobile != null && s.Mobile.Contains(model.Mobile)))
                            && (string.IsNullOrEmpty(model.Telephone) || (s.Telephone != null && s.Telephone.Contains(model.Telephone)))
                            && (string.IsNullOrEmpty(model.Email) || (s.Email != null && s.Email.Contains(model.Email)))
                            && (model.GenderId == null || s.GenderId == model.GenderId)
                            && (model.Code == null || s.Code == model.Code)
                            && (model.IsActive == null || s.IsActive == model.IsActive)
                            && (model.MedicalSpeciality == null || s.DoctorMedicalSpeciality.Any(m => m.MedicalSpeciality == model.MedicalSpeciality))
                            && (model.HasLogin == null || (s.DoctorUser != null && !s.DoctorUser.IsDeleted) == model.HasLogin)
                            && (!withLoginOnly || (s.DoctorUser != null && !s.DoctorUser.IsDeleted)))
                .OrderBy(s => s.Name);

            // Total counts all matches before Skip and Take. EnableDoctorToShowPatientNumber is
            // null unless showPatientNumber is set and the doctor has a linked user, because &&
            // binds before ?:.
            return new SearchResponseViewModel
            {
                Total = await query.CountAsync(),
                Data = await query.Skip(model.Skip).Take(model.Take).Select(s => new
                {
                    s.DoctorId,
                    s.Code,
                    s.Name,
                    s.Mobile,
                    s.Telephone,
                    s.Email,
                    s.GenderId,
                    s.IsActive,
                    HasLogin = s.DoctorUser != null && !s.DoctorUser.IsDeleted,
                    EnableDoctorToShowPatientNumber = showPatientNumber && s.DoctorUser != null ? s.DoctorUser.EnableDoctorToShowPatientNumber : (bool?)null
                }).ToListAsync()
            };
        }

        public async Task<object> SearchByTerm(string term, string includeIds, int clinicId, bool activeOnly, int? restrictedDoctorId)
        {
            // includeIds "5,9" gives [5, 9] and an empty string gives none; a part that is not an
            // integer makes int.Parse throw FormatException.
            var ids = string.IsNullOrEmpty(includeIds) ? new List<int>() : includeIds.Split(',').Select(int.Parse).ToList();
            var doctors = Doctors(clinicId, activeOnly, restrictedDoctorId);
            var include = await doctors.Where(s => ids.Contains(s.DoctorId)).ToListAsync();
            var found = await doctors
                .Where(s => string.IsNullOrEmpty(term) || s.Name.Contains(term) || s.Code.ToString().Contains(term) || (s.Mobile != null && s.Mobile.Contains(term)))
                .OrderBy(s => s.Name).Take(20).ToListAsync();
            // Included doctors come first and are left out of the term matches, so none shows
            // twice. The result can pass 20: 2 included doctors plus 20 matches that are neither
            // gives 22.
            return include.Concat(found.Where(s => !ids.Contains(s.DoctorId)))
                .Select(s => new { s.DoctorId, s.Code, s.Name, s.Mobile })
                .ToList();
        }

        /// <summary>
        /// restrictedDoctorId, when set, leaves only that doctor.
        /// </summary>
        private IQueryable<Doctor> Doctors(int clinicId, bool activeOnly, int? restrictedDoctorId)
        {
            return db.Doctors.AsNoTracking().Where(s => s.ClinicId == clinicId
                && (!activeOnly || s.IsActive)
                && (restrictedDoctorId == null || s.DoctorId == restrictedDoctorId));
        }
    }
}
