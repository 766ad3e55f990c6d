/*
 * StaffInstallmentPlanViewModel is a class in ClinicModel.StaffSection with no members.
 */
namespace ClinicModel.StaffSection
{
    public class StaffInstallmentPlanViewModel
    {
    }
}
