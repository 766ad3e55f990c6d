/*
 * Declares reading drug prices for a clinic user and updating one unit price, which returns a
 * success flag with a message.
 */
using ClinicModel.ClinicUserSection;
using ClinicModel.DrugPriceSection;
using ClinicModel.DrugSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusCore.Models;
using HealthyPlusModel.DrugSection;

namespace ClinicService.DrugPriceSection
{
    public interface IDrugPriceService
    {
        Task<List<DrugPriceItemViewModel>> GetPrices(int clinicId, string clinicUserId);
        Task<(bool success, string message)> UpdateUnitPrice(UpdateDrugUnitPriceModel model, int clinicId, string clinicUserId);
    }
}
