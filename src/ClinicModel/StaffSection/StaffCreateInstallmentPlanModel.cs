/*
 * Declares the memberless StaffCreateInstallmentPlanModel class in ClinicModel.StaffSection.
 */
namespace ClinicModel.StaffSection
{
    public class StaffCreateInstallmentPlanModel
    {
    }
}
