/*
 * Changes the doctor on a clinic's booking. It reads the booking's current doctor id first, then
 * lets Save apply the update, and afterwards writes a history entry that names the old and new
 * doctors. Any exception is logged together with the doctor and booking ids, and the method
 * returns false.
 */
using AutoMapper;
using ClinicModel.BookingSection;
using HealthyPlusCore.Enums;
using HealthyPlusModel;
using HealthyPlusModel.BookingSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.BookingSection
{
    public partial class BookingService : BaseBusinessService<Booking, BookingViewModel>, IBookingService
    {
        public async Task<bool> UpdateBookingDoctor(int clinicId, BookingViewModel model)
        {
            try
            {
                // Stays 0 for a new booking (BookingId not positive) or when no booking in this
                // clinic matches.
                int oldDoctorId = 0;
                if (model.BookingId > 0)
                {
                    // This runs before Save so that it captures the doctor id as it was before the
                    // update.
                    var booking = await db.Bookings.FirstOrDefaultAsync(b => b.BookingId == model.BookingId && b.ClinicId == clinicId);
                    if (booking != null) oldDoctorId = booking.DoctorId;
                }

                var result = await Save(clinicId, model);
                // History is written only when Save succeeds and the new doctor exists in this
                // clinic.
                if (result)
                {
                    var doctor = await db.Doctors.FirstOrDefaultAsync(d => d.DoctorId == model.DoctorId && d.ClinicId == clinicId);
                    if (doctor != null)
                    {
                        var newDoctor = new { doctor.DoctorId, doctor.NameAr, doctor.NameEn };
                        
                        var oldDoctorData = oldDoctorId > 0 
                            ? await db.Doctors.Where(d => d.DoctorId == oldDoctorId).Select(d => new { d.DoctorId, d.NameAr, d.NameEn }).FirstOrDefaultAsync()
                            : null;

                        // When no old doctor row is found, the message shows the numeric id
                        // instead of a name; for example, oldDoctorId 0 appears as "[0]".
                        await AddBookingHistoryLog(model.BookingId, clinicId, model.CreatedId, UserTypeEnum.Doctor, "DoctorChanged",
                            $"تم تغيير الطبيب [{oldDoctorData?.NameAr ?? oldDoctorId.ToString()}] ـــــــــــ [{newDoctor?.NameAr}]",
                            $"Doctor changed from [{oldDoctorData?.NameEn ?? oldDoctorId.ToString()}] to [{newDoctor?.NameEn}]");
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from the lookups, Save or the history log all end here, so callers
                // see only false.
                await LogError(ex, new { DoctorId = model.DoctorId, model.BookingId });
                return false;
            }
        }
    }
}
