/*
 * StaffPayPeriodViewModel is declared with no fields, properties or methods.
 */
namespace ClinicModel.StaffSection
{
    public class StaffPayPeriodViewModel
    {
    }
}
