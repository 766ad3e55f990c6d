namespace HealthyPlusModel.StaffSection
{
    /// <summary>
    /// An employee of the clinic (IStaffService; no service implements it yet).
    /// </summary>
    public class Staff : BasicClinicUserTable
    {
        public int StaffId { get; set; }
    }
}
