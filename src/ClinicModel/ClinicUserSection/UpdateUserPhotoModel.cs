namespace ClinicModel.ClinicUserSection
{
    /// <summary>
    /// The path or address of the user's new photo; the caller stores the file itself.
    /// </summary>
    public class UpdateUserPhotoModel
    {
        public string? Photo { get; set; }
    }
}
