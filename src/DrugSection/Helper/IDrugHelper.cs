using HealthyPlusModel.DrugSection;

namespace ClinicService.DrugSection.Helper
{
    public interface IDrugHelper
    {
        /// <summary>
        /// حساب كمية الدواء بالوحدة الصغيرة من ناتج حاصل ضرب عدد الكرتون في عدد الشريط في عدد الحبوب
        /// </summary>
        Task<float> ConvertToSmallUnit(int clinicId, int drugId, int drugUnitId, int? drugUnitFinihId = null);

        /// <summary>
        /// تهيئة بيانات الدواء لغرض الطبعة
        /// </summary>
        object SelectDrugDetails(Drug drug);
        /// <summary>
        /// The full name selects ClinicModel.DrugSection's view model, because the file imports
        /// only HealthyPlusModel.DrugSection.
        /// </summary>
        Task CheckBarcode(int clinicId, ClinicModel.DrugSection.DrugViewModel model);
    }
}
