namespace ClinicModel.ClinicUserSection
{
    public class UpdateUserPhotoModel
    {
    }
}
