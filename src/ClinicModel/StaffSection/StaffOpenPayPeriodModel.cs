/*
 * Declares StaffOpenPayPeriodModel, a class in ClinicModel.StaffSection without members.
 */
namespace ClinicModel.StaffSection
{
    public class StaffOpenPayPeriodModel
    {
    }
}
