/*
 * Declares StaffAddLedgerEntryModel in the staff section; it has no members.
 */
namespace ClinicModel.StaffSection
{
    public class StaffAddLedgerEntryModel
    {
    }
}
