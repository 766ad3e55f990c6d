namespace ClinicModel.ClinicUserSection
{
    public class ClinicUserModuleViewModel
    {
    }
}
