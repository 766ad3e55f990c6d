/*
 * Clinic-facing service for medical operations as a whole: term suggestions, searching, checking a
 * patient's earlier operations and parsing clinical notes. Each method forwards to either the
 * shared medical operation helper or the clinical note AI parser, passing the clinic id where the
 * helper takes one. Errors are logged with the request. The suggestion, search and
 * previous-operation calls then return null, while note parsing rethrows.
 */
using AutoMapper;

using Chronicle.Services;

using HealthyPlusCommonHelper.MedicalOperationSection;

using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Interface;
using HealthyPlusCore.Models;
using HealthyPlusCore.Models.MedicalOperationSection;

using HealthyPlusModel;

using Microsoft.AspNetCore.Http;

namespace ClinicService.MedicalOperationSection
{
    public class MedicalOperationService : BaseService, IMedicalOperationService
    {
        private readonly IMedicalOperationCommonHelper _medicalOperationCommonHelper;
        private readonly IClinicalNoteAiParser _clinicalNoteAiParser;

        public MedicalOperationService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IMedicalOperationCommonHelper medicalOperationCommonHelper, IClinicalNoteAiParser clinicalNoteAiParser, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            _medicalOperationCommonHelper = medicalOperationCommonHelper;
            _clinicalNoteAiParser = clinicalNoteAiParser;
        }

        public async Task<SearchResponseViewModel> SuggestByTerm(SuggestSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // Only the search model and clinic id reach the helper; the clinic user id is not
                // forwarded.
                return await _medicalOperationCommonHelper.SuggestByTerm(model, clinicId);
            }
            catch (Exception e)
            {
                await LogError(e, model);
                return null;
            }
        }

        public async Task<ParseClinicalNoteResult> ParseClinicalNote(ParseClinicalNoteRequest model, int clinicId, string clinicUserId)
        {
            try
            {
                // Only the request model is passed to the parser; the clinic and user ids are not
                // forwarded.
                return await _clinicalNoteAiParser.ParseAsync(model);
            }
            catch (Exception e)
            {
                await LogError(e, model);
                // Unlike the other methods, the failure reaches the caller after logging, and a
                // bare throw keeps the original stack trace.
                throw;
            }
        }

        public async Task<SearchResponseViewModel> Search(MedicalOperationSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // The false argument is passed to the helper's search unchanged, as in the
                // cosmetic View calls.
                return await _medicalOperationCommonHelper.Search(model, clinicId, false);
            }
            catch (Exception e)
            {
                await LogError(e, model);
                return null;
            }
        }

        public async Task<object> CheckPreviousMedicalOperation(int type, int patientId, int clinicId, string clinicUserId)
        {
            try
            {
                return await _medicalOperationCommonHelper.CheckPreviousMedicalOperation(type, patientId, clinicId);
            }
            catch (Exception e)
            {
                // An anonymous object bundles both lookup keys so the log shows which type and
                // patient failed.
                await LogError(e, new { type, patientId });
                return null;
            }
        }
    }
}
