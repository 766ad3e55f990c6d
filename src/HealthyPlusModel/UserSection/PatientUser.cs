/*
 * A patient's sign-in record. It links to its Patient by PatientId and carries the clinic id, the
 * user name and email in both plain and normalized form, confirmation flags and the password hash.
 * It also holds the register date and created, modified and deleted audit fields.
 */
using HealthyPlusModel.PatientSection;

namespace HealthyPlusModel.UserSection
{
    /// <summary>
    /// A patient's own sign-in account (the patient app); deleting it only marks it deleted.
    /// </summary>
    public class PatientUser
    {
        /// <summary>
        /// A fresh GUID string is made for every new instance, so a row built in code has a key
        /// before it is saved.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public int PatientId { get; set; }
        public Patient Patient { get; set; } = null!;
        public int ClinicId { get; set; }
        public string? UserName { get; set; }
        /// <summary>
        /// Kept beside UserName, as NormalizedEmail is beside Email; both forms have to be set when
        /// the original changes.
        /// </summary>
        public string? NormalizedUserName { get; set; }
        public string? Email { get; set; }
        public string? NormalizedEmail { get; set; }
        public bool EmailConfirmed { get; set; }
        public bool PhoneNumberConfirmed { get; set; }
        public string? PasswordHash { get; set; }
        public DateTime RegisterDate { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedDate { get; set; }
        public string? CreatedId { get; set; }
        public DateTime CreatedDate { get; set; }
        public string? ModifiedId { get; set; }
        public DateTime? ModifiedDate { get; set; }
    }
}
