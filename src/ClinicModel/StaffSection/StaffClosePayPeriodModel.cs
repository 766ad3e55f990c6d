/*
 * StaffClosePayPeriodModel is a staff-section class declared without any members.
 */
namespace ClinicModel.StaffSection
{
    public class StaffClosePayPeriodModel
    {
    }
}
