/*
 * Builds two plain-text summaries of a created booking, one in Arabic and one in English, from a
 * booking view model. It looks up the doctor, room, status and operation names by the model's ids,
 * using the raw id or "-" when a lookup or value is missing. It then formats the date and either a
 * time range or a reservation number into both texts.
 */
using AutoMapper;
using ClinicModel.BookingSection;
using HealthyPlusCore.Helpers;
using HealthyPlusModel;
using HealthyPlusModel.PatientSection;
using Microsoft.EntityFrameworkCore;
using System;
using System.Reflection.PortableExecutable;
using System.Linq;
using System.Threading.Tasks;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationSection;
using HealthyPlusModel.BookingSection;
using System.Globalization;

namespace ClinicService.BookingSection
{
    public partial class BookingService : BaseBusinessService<Booking, BookingViewModel>, IBookingService
    {
        /// <summary>
        /// The queries run one after another, and the result tuple pairs the Arabic text with the
        /// English text.
        /// </summary>
        public async Task<(string ar, string en)> GetBookingMetaForEventAsync(BookingViewModel model)
        {
            var doctorName = await db.Doctors
                .Where(d => d.DoctorId == model.DoctorId)
                .Select(d => d.Name)
                .FirstOrDefaultAsync();

            // When no doctor row matches, the id's text is shown instead, so the doctor line is
            // never blank.
            doctorName ??= model.DoctorId.ToString();

            string? roomName = null;
            if (model.ClinicRoomId != null)
            {
                roomName = await db.ClinicRooms
                    .Where(r => r.ClinicRoomId == model.ClinicRoomId)
                    .Select(r => r.Name)
                    .FirstOrDefaultAsync();

                roomName ??= model.ClinicRoomId.ToString();
            }
            else
            {
                // A booking with no room shows "-" rather than an id.
                roomName = "-";
            }

            // When no status row matches, status stays null and both texts fall back to the
            // numeric status id.
            var status = await db.BookingStatuses
                .Where(s => s.BookingStatusId == model.BookingStatusId)
                .Select(s => new
                {
                    NameAr = s.NameAr,
                    NameEn = s.NameEn
                })
                .FirstOrDefaultAsync();


            var operationNames = await db.Operations
                .Where(o => model.OperationList.Contains(o.OperationId))
                .Select(o => o.Name)
                .ToListAsync();

            // Arabic names are joined with the Arabic comma, and an empty list gives "-".
            var procedures = operationNames.Count > 0
                ? string.Join("، ", operationNames)
                : "-";

            // The invariant culture keeps the digits and "/" separators fixed whatever the thread
            // culture; day 5 of month 3 gives "05/03/…".
            var dateStr = model.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

            // A null IsTime counts as time-based, so only an explicit false shows the number;
            // number 7 gives "#7", and a start of 09:00 with no end gives "09:00 - -".
            var numberOrTime = model.IsTime != false
                ? $"{model.StartTime ?? "-"} - {model.EndTime ?? "-"}"
                : (model.ReservationNumber == null ? "-" : $"#{model.ReservationNumber}");

            var details_ar =
                $"إنشاء حجز\n" +
                $"التاريخ: {dateStr}\n" +
                $"الموعد/الرقم: {numberOrTime}\n" +
                $"الدكتور: {doctorName}\n" +
                $"الغرفة: {roomName}\n" +
                $"الإجراء: {procedures}\n" +
                $"الحالة: {status?.NameAr ?? model.BookingStatusId.ToString()}\n" +
                $"المريض: {model.PatientName ?? "-"}";

            var details_en =
                $"Booking created\n" +
                $"Date: {dateStr}\n" +
                $"Time/Number: {numberOrTime}\n" +
                $"Doctor: {doctorName}\n" +
                $"Room: {roomName}\n" +
                $"Procedures: {string.Join(", ", operationNames)}\n" +
                $"Status: {status?.NameEn ?? model.BookingStatusId.ToString()}\n" +
                $"Patient: {model.PatientName ?? "-"}";

            return (details_ar, details_en);
        }

    }
}
