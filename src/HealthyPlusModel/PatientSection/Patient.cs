/*
 * Holds a patient's record: the full name and its four parts, two mobile numbers, email, address,
 * identity card number, blood type, gender, birthdate, notes and an optional company. Optional
 * links to lookup rows such as country, town, state, township, marital status and HeardAboutUs
 * each pair a nullable id with a nullable navigation property. The patient's operation records
 * hang off it as a list.
 */
using HealthyPlusModel.OperationRecordSection;
using HealthyPlusModel.TuningSection;

namespace HealthyPlusModel.PatientSection
{
    public class Patient : BasicClinicUserTable
    {
        public int PatientId { get; set; }
        public string? FullName { get; set; }
        public string? FirstName { get; set; }
        public string? SecondName { get; set; }
        public string? ThirdName { get; set; }
        public string? FourthName { get; set; }
        public string? Mobile { get; set; }
        public string? Mobile2 { get; set; }
        /// <summary>
        /// This id has no navigation property, unlike the country or marital status links below, so
        /// the classification is reached only by its id.
        /// </summary>
        public int? PatientClassificationId { get; set; }
        /// <summary>The full name as searches match it (BaseCommonHelper.SearchName), kept with the row.</summary>
        public string? SearchName { get => HealthyPlusCommonHelper.BaseCommonHelper.SearchName(FullName); set { } }
        public string? Email { get; set; }
        public string? Note { get; set; }
        public string? Address { get; set; }
        public string? IdentityCardNumber { get; set; }
        public string? BloodType { get; set; }
        public int? GenderId { get; set; }
        public DateTime? Birthdate { get; set; }
        /// <summary>The contract or insurance company the patient's treatment is charged to.</summary>
        public int? CompanyId { get; set; }
        public int? CountryId { get; set; }
        public Country? Country { get; set; }
        public int? TownId { get; set; }
        public Town? Town { get; set; }
        public int? StateId { get; set; }
        public State? State { get; set; }
        public int? TownshipId { get; set; }
        public Township? Township { get; set; }
        public int? HeardAboutUsId { get; set; }
        public HeardAboutUs? HeardAboutUs { get; set; }
        public int? MaritalStatusId { get; set; }
        public MaritalStatus? MaritalStatus { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new patient can have records added without a null check.
        /// </summary>
        public List<OperationRecord> OperationRecord { get; set; } = new();
    }
}
