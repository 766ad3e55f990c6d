/*
 * Builds the activity timeline of one booking within one clinic, newest entries first, as a list
 * of BookingLogViewModel. It reads BookingHistoryLogs first and, only when that query returns no
 * rows, falls back to BookingStatusLogs. Each path batches the lookup of actor names: it collects
 * the distinct CreatedId values, then loads matching clinic users and patient users in one query
 * each, and resolves each entry's name from those in-memory dictionaries. Both paths filter by
 * booking id and clinic id together, so a booking id from another clinic gives an empty list.
 */
using AutoMapper;
using ClinicModel.BookingSection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using HealthyPlusModel.BookingSection;
using HealthyPlusModel.ClinicSection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZXing;
using ZXing.Common;
using ClinicModel;
using HealthyPlusModel.ClinicUserSection;
using HealthyPlusModel.UserSection;
using Microsoft.AspNetCore.Http;
using HealthyPlusCore.Enums;
using Microsoft.AspNetCore.Identity;
using System.Net.Http;
using System.Security.Cryptography;

namespace ClinicService.BookingSection
{
    public partial class BookingService : BaseBusinessService<Booking, BookingViewModel>, IBookingService
    {
        /// <summary>
        /// جلب سجل الحركات لحجز معين
        /// </summary>
        /// <param name="bookingId">معرف الحجز</param>
        /// <param name="clinicId">معرف العيادة</param>
        /// <returns>قائمة بالحركات</returns>
        public async Task<List<BookingLogViewModel>> GetBookingTimelineAsync(int bookingId, int clinicId)
        {
            // 1. جلب أحداث التاريخ (BookingHistoryLog)
            var historyEvents = await db.BookingHistoryLogs
                .AsNoTracking()
                .Where(s => s.BookingId == bookingId && s.ClinicId == clinicId)
                .OrderByDescending(s => s.CreatedDate)
                .ThenByDescending(s => s.BookingHistoryLogId)
                .Select(log => new
                {
                    log.BookingHistoryLogId,
                    log.Code,
                    log.EventType,
                    log.SummaryAr,
                    log.SummaryEn,
                    log.CreatedId,
                    log.CreatedDate,
                    log.CreatedByType // ✅ النوع موجود هنا
                })
                .ToListAsync();

            // The source is chosen per booking: as soon as at least one history row exists for
            // this booking and clinic pair, the older status log is not read at all, so its
            // entries never appear alongside the history entries.
            if (historyEvents.Count > 0)
            {
                // 2. جلب أسماء المستخدمين لجميع سجلات التاريخ
                var createdIds = historyEvents.Where(x => x.CreatedId != null).Select(x => x.CreatedId).Distinct().ToList();

                // CreatedId alone does not say which kind of user made the entry, so the ids are
                // looked up in both the clinic user table and the patient user table. The Contains
                // call turns the id list into a single set-membership query.
                var clinicUsers = await db.ClinicUsers
                    .Where(u => createdIds.Contains(u.Id))
                    .Select(u => new { u.Id, u.Name })
                    .ToDictionaryAsync(u => u.Id, u => u.Name);

                // Which dictionary is used later depends on the stored CreatedByType. For example,
                // a Patient entry whose CreatedId is not found here shows the unknown-patient
                // label, while a null CreatedId shows the generic patient label. Non-patient
                // entries use the clinic user names, with "System" for a null id.
                var patientUsers = await db.PatientUsers
                    .Where(u => createdIds.Contains(u.Id))
                    .Select(u => new { u.Id, FullName = u.Patient.FullName })
                    .ToDictionaryAsync(u => u.Id, u => u.FullName);


                // 3. ✅ تحويل البيانات وتصحيح الـ Type
                return historyEvents.Select(log => new BookingLogViewModel
                {
                    Date = log.CreatedDate,
                    Description = !string.IsNullOrWhiteSpace(log.SummaryAr) ? log.SummaryAr : log.SummaryEn,

                    // 🔥🔥🔥 أهم سطر: استخدام النوع من قاعدة البيانات بدلاً من التخمين
                    Type = log.CreatedByType,

                    // تحديد الاسم بناءً على النوع (للتوافقية القديمة)
                    CreatedByName = log.CreatedByType == UserTypeEnum.Patient
                        ? (log.CreatedId != null && patientUsers.ContainsKey(log.CreatedId)
                            ? patientUsers[log.CreatedId]
                            : (log.CreatedId == null ? "المريض" : "مريض غير معروف"))
                        : (log.CreatedId != null && clinicUsers.ContainsKey(log.CreatedId)
                            ? clinicUsers[log.CreatedId]
                            : (log.CreatedId == null ? "النظام" : "موظف غير معروف"))
                })
                .ToList();
            }
            else
            {
                // =================================================================
                // الخطة البديلة: جلب من سجل الحالات القديم (BookingStatusLog)
                // =================================================================

                var statusHistory = await db.BookingStatusLogs
                    .AsNoTracking()
                    .Where(s => s.BookingId == bookingId && s.ClinicId == clinicId)
                    .Include(s => s.BookingStatus)
                    .OrderByDescending(s => s.CreatedDate)
                    .Select(log => new
                    {
                        log.BookingStatusLogId,
                        log.Code,
                        log.CreatedId,
                        log.CreatedDate,
                        BookingStatus = new
                        {
                            log.BookingStatusId,
                            log.BookingStatus.Color,
                            log.BookingStatus.NameAr,
                            log.BookingStatus.NameEn,
                            log.BookingStatus.Icon
                        }
                    }).ToListAsync();

                // Fallback path: the same batched name lookup is repeated for the status log's
                // actor ids. These rows are ordered only by CreatedDate, without the id
                // tie-breaker used for history rows, so rows with equal dates have no fixed order.
                var statusCreatedIds = statusHistory.Where(x => x.CreatedId != null).Select(x => x.CreatedId).Distinct().ToList();
                var statusClinicUsers = await db.ClinicUsers.Where(u => statusCreatedIds.Contains(u.Id)).Select(u => new { u.Id, u.Name }).ToDictionaryAsync(u => u.Id, u => u.Name);
                var statusPatientUsers = await db.PatientUsers.Where(u => statusCreatedIds.Contains(u.Id)).Select(u => new { u.Id, FullName = u.Patient.FullName }).ToDictionaryAsync(u => u.Id, u => u.FullName);

                // Old status rows carry no actor type, so Type is inferred: a blank CreatedId
                // gives System and any other id gives Patient. The name, however, is looked up
                // among clinic users first, then patients, then falls back to a generic user
                // label. The description is built from the status's Arabic name only.
                return statusHistory.Select(log => new BookingLogViewModel
                {
                    Date = log.CreatedDate,
                    Description = $"تم تغيير الحالة إلى: {log.BookingStatus.NameAr}",
                    Type = string.IsNullOrWhiteSpace(log.CreatedId) ? UserTypeEnum.System : UserTypeEnum.Patient, // تخمين للبيانات القديمة
                    CreatedByName = string.IsNullOrWhiteSpace(log.CreatedId) ? "النظام" : (statusClinicUsers.ContainsKey(log.CreatedId) ? statusClinicUsers[log.CreatedId] : (statusPatientUsers.ContainsKey(log.CreatedId) ? statusPatientUsers[log.CreatedId] : "مستخدم")),
                }).ToList();
            }
        }
    }
}
