/*
 * Declares the drug contract: per-clinic CRUD plus model search, term search, lock removal and
 * barcode printing.
 */
using ClinicModel.ClinicUserSection;
using ClinicModel.DrugSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusModel.DrugSection;

namespace ClinicService.DrugSection
{
    public interface IDrugService : IBaseBusinessService<Drug, DrugViewModel>
    {
        Task<SearchResponseViewModel> Search(DrugSearchModel model, int clinicId, string clinicUserId);
        /// <summary>
        /// Unlike the bundle term search, it takes no include list or level flag.
        /// </summary>
        Task<object> SearchByTerm(string term, int clinicId, string clinicUserId);
        Task<bool> RemoveLock(int drugId, int clinicId, string clinicUserId);
        /// <summary>
        /// Barcode printing returns its output as a string.
        /// </summary>
        Task<string> PrintBarcode(int id, int clinicId, string clinicUserId);
    }
}
