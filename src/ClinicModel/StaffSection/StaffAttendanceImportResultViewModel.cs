/*
 * Declares StaffAttendanceImportResultViewModel, a staff-section class that holds no data.
 */
namespace ClinicModel.StaffSection
{
    public class StaffAttendanceImportResultViewModel
    {
    }
}
