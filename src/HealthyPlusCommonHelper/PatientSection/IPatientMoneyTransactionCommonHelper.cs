using HealthyPlusCore.Models;
using HealthyPlusCore.Models.PatientSection;

namespace HealthyPlusCommonHelper.PatientSection
{
    public interface IPatientMoneyTransactionCommonHelper
    {
        /// <summary>
        /// The clinic's patient payments and refunds that match the model's filters, newest first:
        /// one page (Skip, Take) and the number that match in all. Without the main account
        /// (hasMain false) only one patient's account can be listed: a search naming no patient
        /// finds nothing.
        /// </summary>
        Task<SearchResponseViewModel> Search(PatientMoneyTransactionSearchModel model, int clinicId, bool hasMain);
    }
}
