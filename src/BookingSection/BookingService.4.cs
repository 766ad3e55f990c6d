using AutoMapper;
using ClinicContracts.BookingSection;
using ClinicContracts.GeneralSection;
using ClinicModel.AccountSection;
using ClinicModel.BookingSection;
using ClinicModel.GeneralSvcSection;
using ClinicModel.SettingSection;
using ClinicService.BookingSection.ReportHelper;
using HealthyPlusCommonHelper.ApplicationCommonHelper;
using HealthyPlusCommonHelper.BaseDateTime;
using HealthyPlusCommonHelper.BaseReturnedData;
using HealthyPlusCommonHelper.ReportHelper;
using HealthyPlusCore.Context;
using HealthyPlusCore.DynamicLinq;
using HealthyPlusCore.Enums;
using HealthyPlusModel;
using HealthyPlusModel.BookingSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;

namespace ClinicService.BookingSection
{
    public partial class BookingService : BaseBusinessService<Booking, BookingViewModel>, IBookingService
    {
        public async Task<BookingViewModel?> ChangeBookingStatus(int bookingId, int clinicId, int bookingStatusId, string? clinicUserId)
        {
            try
            {
                // Scoping by both id and clinic means a booking from another clinic is treated as
                // not found, so one clinic cannot change another's bookings.
                var booking = await db.Bookings.FirstOrDefaultAsync(b => b.BookingId == bookingId && b.ClinicId == clinicId);
                // Setting the same status again returns null, so no log or history entry is
                // written for a change that did not happen.
                if (booking == null || booking.BookingStatusId == bookingStatusId)
                    return null;

                // Captured before the overwrite below, since the history note needs the previous
                // status.
                int oldStatusId = booking.BookingStatusId;
                booking.BookingStatusId = bookingStatusId;

                var log = new BookingStatusLog
                {
                    Code = await NextCode<BookingStatusLog>(clinicId),
                    BookingId = booking.BookingId,
                    BookingStatusId = booking.BookingStatusId,
                    CreatedDate = DateTime.UtcNow,
                    CreatedId = clinicUserId,
                    ClinicId = clinicId,
                    Booking = booking
                };
                await db.BookingStatusLogs.AddAsync(log);

                // Both names come back in one query; the fallbacks below print the raw id when a
                // status row is missing, so a missing row never stops the change.
                var statuses = await db.BookingStatuses.Where(s => s.BookingStatusId == oldStatusId || s.BookingStatusId == bookingStatusId)
                    .Select(s => new { s.BookingStatusId, s.NameAr, s.NameEn }).ToListAsync();
                var oldStatus = statuses.FirstOrDefault(s => s.BookingStatusId == oldStatusId);
                var newStatus = statuses.FirstOrDefault(s => s.BookingStatusId == bookingStatusId);

                await AddBookingHistoryLog(booking.BookingId, clinicId, clinicUserId, UserTypeEnum.Doctor, "StatusChanged",
                    $"تغيير الحالة من [{oldStatus?.NameAr ?? oldStatusId.ToString()}] إلى [{newStatus?.NameAr ?? bookingStatusId.ToString()}]",
                    $"Status changed from [{oldStatus?.NameEn ?? oldStatusId.ToString()}] to [{newStatus?.NameEn ?? bookingStatusId.ToString()}]");
                    
                // One save commits the status, the status log and the history note together, so a
                // failure before here leaves none of them stored.
                await db.SaveChangesAsync();

                // Re-read after saving so the caller gets the refreshed booking rather than the
                // tracked entity.
                return await GetById(bookingId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await LogError(ex, new { BookingStatusId = bookingStatusId, BookingId = bookingId });
                return null;
            }
        }

        public async Task<bool> UpdateBookingDoctor(int clinicId, BookingViewModel model)
        {
            try
            {
                // Stays 0 for a new booking or one not found in this clinic; the history note then
                // shows "0" as the old doctor.
                int oldDoctorId = 0;
                if (model.BookingId > 0)
                {
                    var booking = await db.Bookings.FirstOrDefaultAsync(b => b.BookingId == model.BookingId && b.ClinicId == clinicId);
                    // Read before Save, because Save overwrites DoctorId.
                    if (booking != null) oldDoctorId = booking.DoctorId;
                }

                var result = await Save(clinicId, model);
                if (result)
                {
                    // History is written only after a successful save and only when the new doctor
                    // belongs to this clinic; otherwise the result is returned with no note.
                    var doctor = await db.Doctors.FirstOrDefaultAsync(d => d.DoctorId == model.DoctorId && d.ClinicId == clinicId);
                    if (doctor != null)
                    {
                        var newDoctor = new { doctor.DoctorId, doctor.NameAr, doctor.NameEn };
                        
                        // The old doctor is looked up without a clinic filter, unlike the new one.
                        var oldDoctorData = oldDoctorId > 0 
                            ? await db.Doctors.Where(d => d.DoctorId == oldDoctorId).Select(d => new { d.DoctorId, d.NameAr, d.NameEn }).FirstOrDefaultAsync()
                            : null;

                        await AddBookingHistoryLog(model.BookingId, clinicId, model.CreatedId, UserTypeEnum.Doctor, "DoctorChanged",
                            $"تم تغيير الطبيب [{oldDoctorData?.NameAr ?? oldDoctorId.ToString()}] ـــــــــــ [{newDoctor?.NameAr}]",
                            $"Doctor changed from [{oldDoctorData?.NameEn ?? oldDoctorId.ToString()}] to [{newDoctor?.NameEn}]");
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                await LogError(ex, new { DoctorId = model.DoctorId, model.BookingId });
                return false;
            }
        }
    }
}
