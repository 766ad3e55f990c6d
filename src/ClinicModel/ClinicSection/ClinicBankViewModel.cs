/*
 * A clinic bank entry: id, display code, bank name and optional account owner.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.ClinicSection
{
    public class ClinicBankViewModel : ICodeInterface
    {
        public int ClinicBankId { get; set; }
        public int? Code { get; set; }
        public string BankName { get; set; } = "";
        public string? AccountOwnerName { get; set; }
    }
}
