/*
 * Has no members, so an instance carries no data.
 */
namespace ClinicModel.ClinicSection
{
    public class ClinicBranchBalanceSummaryViewModel
    {
    }
}
