/*
 * Compares a stored booking with the incoming view model, field by field, and builds two matching
 * change logs: one in Arabic and one in English. The date, doctor, room, status, reservation
 * number, appointment time, procedures, patient data and notes are checked in a fixed order. Each
 * difference adds one line to both logs. Doctor, room, status and procedure names are read from
 * `db` only when their ids differ, and the raw id is shown when no row is found. The method
 * returns null when nothing changed, and otherwise a tuple of the Arabic and English texts.
 */
using AutoMapper;
using ClinicModel.BookingSection;
using HealthyPlusCommonHelper;
using HealthyPlusModel.BookingSection;
using HealthyPlusModel.ClinicSection;
using HealthyPlusModel.MedicalStaffSection;
using HealthyPlusModel.OperationSection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Data;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.Http;
using SixLabors.ImageSharp.Formats.Bmp;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ClinicService.BookingSection
{
    public partial class BookingService : BaseBusinessService<Booking, BookingViewModel>, IBookingService
    {
        private async Task<(string, string)?> BuildBookingUpdateChangesAsync(
            Booking oldBooking,
            BookingViewModel model,
            List<int> oldOperationIds)
        {
            // Both lists are appended together in every branch, so entry i in each describes the
            // same change and the two texts always have the same number of lines.
            var changes = new List<string>();
            var changesEn = new List<string>();

            #region تغيير التاريخ
            // Only the calendar day is compared, so a change in time of day alone is not reported
            // here; the appointment block further down covers times.
            if (oldBooking.Date.Date != model.Date.Date)
            {
                var oldDate = oldBooking.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                var newDate = model.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                changes.Add($"نقل التاريخ من {oldDate} إلى {newDate}");
                changesEn.Add($"Date moved from {oldDate} to {newDate}");
            }
            #endregion

            #region تغيير الطبيب
            if (oldBooking.DoctorId != model.DoctorId)
            {
                // Both doctors come from one query. If a doctor row is missing, its name falls
                // back to the id number.
                var doctors = await db.Doctors
                    .Where(d => d.DoctorId == oldBooking.DoctorId || d.DoctorId == model.DoctorId)
                    .Select(d => new { d.DoctorId, d.Name })
                    .ToListAsync();

                var oldDoctor = doctors.FirstOrDefault(d => d.DoctorId == oldBooking.DoctorId)?.Name ?? oldBooking.DoctorId.ToString();
                var newDoctor = doctors.FirstOrDefault(d => d.DoctorId == model.DoctorId)?.Name ?? model.DoctorId.ToString();

                changes.Add($"تغيير الدكتور من [{oldDoctor}] إلى [{newDoctor}]");
                changesEn.Add($"Doctor changed from [{oldDoctor}] to [{newDoctor}]");
            }
            #endregion

            #region تغيير الغرفة
            if (oldBooking.ClinicRoomId != model.ClinicRoomId)
            {
                // Nullable room ids are filtered out before the `Contains` query, so a booking
                // with no room never sends a null id to the database.
                var roomIds = new[] { oldBooking.ClinicRoomId, model.ClinicRoomId }
                    .Where(roomId => roomId.HasValue)
                    .Select(roomId => roomId!.Value)
                    .Distinct()
                    .ToList();

                var rooms = await db.ClinicRooms
                    .Where(r => roomIds.Contains(r.ClinicRoomId))
                    .Select(r => new { r.ClinicRoomId, r.Name })
                    .ToListAsync();

                // A missing room is shown as "-". For example, old room null and new room 5 with
                // no matching row gives "[-] to [5]".
                var oldRoom = oldBooking.ClinicRoomId.HasValue
                    ? rooms.FirstOrDefault(r => r.ClinicRoomId == oldBooking.ClinicRoomId.Value)?.Name ?? oldBooking.ClinicRoomId.Value.ToString()
                    : "-";
                var newRoom = model.ClinicRoomId.HasValue
                    ? rooms.FirstOrDefault(r => r.ClinicRoomId == model.ClinicRoomId.Value)?.Name ?? model.ClinicRoomId.Value.ToString()
                    : "-";

                changes.Add($"تغيير الغرفة من [{oldRoom}] إلى [{newRoom}]");
                changesEn.Add($"Room changed from [{oldRoom}] to [{newRoom}]");
            }
            #endregion

            #region تغيير حالة الحجز
            if (oldBooking.BookingStatusId != model.BookingStatusId)
            {
                // The Arabic line uses `NameAr` and the English line uses `NameEn`. Either one
                // falls back to the numeric status id when the status row is absent.
                var statuses = await db.BookingStatuses
                    .Where(s => s.BookingStatusId == oldBooking.BookingStatusId || s.BookingStatusId == model.BookingStatusId)
                    .Select(s => new { s.BookingStatusId, s.NameAr, s.NameEn })
                    .ToListAsync();

                var oldStatus = statuses.FirstOrDefault(s => s.BookingStatusId == oldBooking.BookingStatusId);
                var newStatus = statuses.FirstOrDefault(s => s.BookingStatusId == model.BookingStatusId);

                changes.Add($"تغيير الحالة من [{oldStatus?.NameAr ?? oldBooking.BookingStatusId.ToString()}] إلى [{newStatus?.NameAr ?? model.BookingStatusId.ToString()}]");
                changesEn.Add($"Status changed from [{oldStatus?.NameEn ?? oldBooking.BookingStatusId.ToString()}] to [{newStatus?.NameEn ?? model.BookingStatusId.ToString()}]");
            }
            #endregion

            #region تغيير رقم الحجز
            if (oldBooking.ReservationNumber != model.ReservationNumber)
            {
                changes.Add($"تغيير رقم الحجز من [{oldBooking.ReservationNumber?.ToString() ?? "-"}] إلى [{model.ReservationNumber?.ToString() ?? "-"}]");
                changesEn.Add($"Reservation number changed from [{oldBooking.ReservationNumber?.ToString() ?? "-"}] to [{model.ReservationNumber?.ToString() ?? "-"}]");
            }
            #endregion

            #region تغيير الميعاد
            // A time booking is shown as "start - end", and a number booking as "#" plus the
            // reservation number. A null `model.IsTime` counts as a time booking. For example,
            // `StartTime` "10:00" with `EndTime` null gives "10:00 - -".
            var oldTime = oldBooking.IsTime ? $"{oldBooking.StartTime ?? "-"} - {oldBooking.EndTime ?? "-"}" : $"#{oldBooking.ReservationNumber?.ToString() ?? "-"}";
            var newTime = model.IsTime ?? true ? $"{model.StartTime ?? "-"} - {model.EndTime ?? "-"}" : $"#{model.ReservationNumber?.ToString() ?? "-"}";

            // Null and empty times count as equal, so "" becoming null is not logged. A change
            // only in reservation number is not logged here unless `IsTime` or the times also
            // change; the block above already records it.
            if ((oldBooking.StartTime ?? "") != (model.StartTime ?? "")
                || (oldBooking.EndTime ?? "") != (model.EndTime ?? "")
                || oldBooking.IsTime != (model.IsTime ?? true))
            {
                changes.Add($"تغيير الموعد من [{oldTime}] إلى [{newTime}]");
                changesEn.Add($"Appointment time changed from [{oldTime}] to [{newTime}]");
            }
            #endregion

            #region تغيير الإجراءات
            // Both id lists are sorted before comparison, so order is ignored but duplicates are
            // not. [3,1] against [1,3] is no change, while [1,1,2] against [1,2] is a change.
            var newOperationIds = (model.OperationList ?? new List<int>()).OrderBy(x => x).ToList();
            var normalizedOldOperationIds = oldOperationIds.OrderBy(x => x).ToList();
            if (!normalizedOldOperationIds.SequenceEqual(newOperationIds))
            {
                // One query loads names for every id from either side, old or new.
                var allOpIds = normalizedOldOperationIds.Union(newOperationIds).Distinct().ToList();
                var opNames = await db.Operations
                    .Where(o => allOpIds.Contains(o.OperationId))
                    .Select(o => new { o.OperationId, o.Name })
                    .ToListAsync();

                // Names are joined with " و" in both the Arabic and the English line. An id with
                // no operation row appears as its number.
                string OpNames(List<int> ids) => string.Join(" و", ids.Select(id => opNames.FirstOrDefault(o => o.OperationId == id)?.Name ?? id.ToString()));

                changes.Add($"تغيير الإجراء من [{OpNames(normalizedOldOperationIds)}] إلى [{OpNames(newOperationIds)}]");
                changesEn.Add($"Procedures changed from [{OpNames(normalizedOldOperationIds)}] to [{OpNames(newOperationIds)}]");
            }
            #endregion

            #region تغيير بيانات المريض
            // The comparison is ordinal, with null treated as empty. A change of `PatientId` alone
            // is still logged, even if the shown name and phone are the same on both sides.
            if (!string.Equals(oldBooking.PatientName ?? "", model.PatientName ?? "", StringComparison.Ordinal)
                || oldBooking.PatientId != model.PatientId
                || !string.Equals(oldBooking.PatientPhone ?? "", model.PatientPhone ?? "", StringComparison.Ordinal))
            {
                changes.Add($"تغيير بيانات المريض من [{oldBooking.PatientName ?? "-"} / {oldBooking.PatientPhone ?? "-"}] إلى [{model.PatientName ?? "-"} / {model.PatientPhone ?? "-"}]");
                changesEn.Add($"Patient changed from [{oldBooking.PatientName ?? "-"} / {oldBooking.PatientPhone ?? "-"}] to [{model.PatientName ?? "-"} / {model.PatientPhone ?? "-"}]");
            }
            #endregion

            #region تغيير الملاحظات
            // Only the fact that notes changed is recorded; neither the old nor the new text goes
            // into the log.
            if (!string.Equals(oldBooking.Notes ?? "", model.Notes ?? "", StringComparison.Ordinal))
            {
                changes.Add("تعديل الملاحظات");
                changesEn.Add("Notes updated");
            }
            #endregion

            // Null, not a pair of empty strings, tells the caller that there are no differences.
            if (changes.Count == 0)
                return null;

            // The entries are joined with "\n", in the order the checks above run.
            return (string.Join("\n", changes), string.Join("\n", changesEn));
        }
    }
}
