/*
 * Declares a helper that builds statistics across all companies for one clinic.
 */
using ClinicModel.PatientSection.Lookup;
using HealthyPlusCore.Models;

namespace ClinicService.PatientSection.Lookup;

public interface ICompaniesStatisticsHelper
{
    Task<object?> AllCompaniesStatistics(CompanySummarySearchModel model, int clinicId);
}
