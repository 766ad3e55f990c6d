/*
 * Declares StaffSearchModel in the staff section as a class without members.
 */
namespace ClinicModel.StaffSection
{
    public class StaffSearchModel
    {
    }
}
