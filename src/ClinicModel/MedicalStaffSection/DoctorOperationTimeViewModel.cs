/*
 * Time a doctor takes for an operation or operation category, held in TimePerMinute; it is mapped
 * both ways.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.MedicalStaffSection
{
    public class DoctorOperationTimeViewModel : ICodeInterface
    {
        public int? DoctorOperationTimeId { get; set; }
        public int? Code { get; set; }
        public int? DoctorId { get; set; }
        public int? OperationId { get; set; }
        public int? OperationCategoryId { get; set; }
        public int TimePerMinute { get; set; }
    }
}
