/*
 * Holds one medicine dose with a nullable id and code and a dose text that starts as a non-null
 * string.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.MedicineSection
{
    public class MedicineDoseViewModel : ICodeInterface
    {
        public int? MedicineDoseId { get; set; }
        public int? Code { get; set; }
        public string Dose { get; set; } = "";
    }
}
