/*
 * Declares StaffLedgerEntryViewModel in the staff namespace; it carries no data.
 */
namespace ClinicModel.StaffSection
{
    public class StaffLedgerEntryViewModel
    {
    }
}
