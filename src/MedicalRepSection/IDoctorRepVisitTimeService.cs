using ClinicModel.MedicalRepSection;
using HealthyPlusModel.MedicalRepSection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ClinicService.MedicalRepSection
{
    /// <summary>
    /// Manages doctor-specific medical rep visit time slot configuration.
    /// </summary>
    public interface IDoctorRepVisitTimeService : IBaseBusinessService<DoctorRepVisitTime, DoctorRepVisitTimeViewModel>
    {
        /// <summary>
        /// Retrieves all active visit time slots configured for a specific doctor.
        /// </summary>
        /// <param name="doctorId">The doctor identifier</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>List of doctor visit time views</returns>
        Task<List<DoctorRepVisitTimeViewModel>> GetByDoctor(int doctorId, int clinicId, string clinicUserId);

        /// <summary>
        /// Replaces all visit times for a doctor with a new set of time slots.
        /// Removes existing schedule and inserts the provided slots in a transaction-like manner.
        /// </summary>
        /// <param name="doctorId">The doctor identifier</param>
        /// <param name="times">List of time slot view models to set</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>True if the operation succeeded</returns>
        Task<bool> SaveDoctorTimes(int doctorId, List<DoctorRepVisitTimeViewModel> times, int clinicId, string clinicUserId);

        /// <summary>
        /// Gets all active doctors at the clinic that accept medical rep visits,
        /// regardless of whether they have configured time slots. Used by the
        /// public booking form to let patients coordinate a visit with a specific doctor.
        /// </summary>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>Lightweight list of doctor objects</returns>
        Task<List<object>> GetDoctorsAcceptingVisits(int clinicId, string clinicUserId);

        /// <summary>
        /// Gets the doctors of the clinic for the medical rep visit settings.
        /// </summary>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>Lightweight list of doctor objects</returns>
        Task<List<object>> GetDoctorsForSettings(int clinicId, string clinicUserId);

        /// <summary>
        /// Sets whether a doctor accepts medical rep visits.
        /// </summary>
        /// <param name="doctorId">The doctor identifier</param>
        /// <param name="accepts">True if the doctor accepts visits</param>
        /// <param name="clinicId">The clinic identifier</param>
        /// <param name="clinicUserId">The clinic user identifier</param>
        /// <returns>True if the operation succeeded</returns>
        Task<bool> ToggleDoctorAcceptsRepVisits(int doctorId, bool accepts, int clinicId, string clinicUserId);
    }
}
