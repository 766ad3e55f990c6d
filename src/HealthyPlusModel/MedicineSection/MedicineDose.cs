/*
 * A dose wording that prescription lines can refer to.
 */
namespace HealthyPlusModel.MedicineSection
{
    public class MedicineDose : BasicClinicUserTable
    {
        public int MedicineDoseId { get; set; }
        public string Dose { get; set; } = "";
    }
}
