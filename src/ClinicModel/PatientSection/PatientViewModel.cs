/*
 * Holds a patient's record: a full name and four name parts, two mobiles, email, address, identity
 * card and blood type. It also keeps a birth date and ids for gender, company, classification,
 * country, state, town, township, marital status and how the patient heard about the clinic. Every
 * member is nullable, so a partly filled patient is valid as far as this type goes.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.PatientSection
{
    public class PatientViewModel : ICodeInterface
    {
        public int? PatientId { get; set; }
        public int? Code { get; set; }
        /// <summary>
        /// FullName stands apart from the four name parts, and nothing here derives one from the
        /// others.
        /// </summary>
        public string? FullName { get; set; }
        public string? FirstName { get; set; }
        public string? SecondName { get; set; }
        public string? ThirdName { get; set; }
        public string? FourthName { get; set; }
        public string? Mobile { get; set; }
        public string? Mobile2 { get; set; }
        public string? Email { get; set; }
        public string? Note { get; set; }
        public string? Address { get; set; }
        public string? IdentityCardNumber { get; set; }
        public string? BloodType { get; set; }
        public int? GenderId { get; set; }
        public DateTime? Birthdate { get; set; }
        public int? CompanyId { get; set; }
        public int? PatientClassificationId { get; set; }
        public int? CountryId { get; set; }
        public int? TownId { get; set; }
        public int? StateId { get; set; }
        public int? TownshipId { get; set; }
        public int? HeardAboutUsId { get; set; }
        public int? MaritalStatusId { get; set; }
        /// <summary>The patient's app login (user name, registration date), when there is one.</summary>
        public object? PatientUserObj { get; set; }
    }
}
