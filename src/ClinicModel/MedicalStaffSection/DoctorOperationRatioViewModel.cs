/*
 * A doctor's fee split for one operation or operation category. DoctorRatio and CenterRatio give
 * the two shares, and IgnoreConsumables flags whether consumables are left out.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.MedicalStaffSection
{
    public class DoctorOperationRatioViewModel : ICodeInterface
    {
        public int? DoctorOperationRatioId { get; set; }
        public int? Code { get; set; }
        public int? DoctorId { get; set; }
        public int? OperationId { get; set; }
        public int? OperationCategoryId { get; set; }
        public float DoctorRatio { get; set; }
        public float CenterRatio { get; set; }
        public bool IgnoreConsumables { get; set; }
    }
}
