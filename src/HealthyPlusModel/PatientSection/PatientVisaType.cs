namespace HealthyPlusModel.PatientSection
{
    /// <summary>
    /// A card ("visa") payment type a patient may pay with.
    /// </summary>
    public class PatientVisaType : BasicClinicUserTable
    {
        public int PatientVisaTypeId { get; set; }
        public string Name { get; set; } = "";
    }
}
