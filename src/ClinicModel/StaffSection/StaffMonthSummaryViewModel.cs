/*
 * StaffMonthSummaryViewModel is a staff-section class with no properties at all.
 */
namespace ClinicModel.StaffSection
{
    public class StaffMonthSummaryViewModel
    {
    }
}
