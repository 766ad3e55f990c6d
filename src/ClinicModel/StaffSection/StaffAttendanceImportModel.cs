/*
 * StaffAttendanceImportModel is declared here as a class with no members.
 */
namespace ClinicModel.StaffSection
{
    public class StaffAttendanceImportModel
    {
    }
}
