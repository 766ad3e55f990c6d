/*
 * Staff record implementing ICodeInterface that holds only a nullable StaffId and Code.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.StaffSection
{
    public class StaffViewModel : ICodeInterface
    {
        public int? StaffId { get; set; }
        public int? Code { get; set; }
    }
}
