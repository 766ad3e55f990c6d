/*
 * Declares a lookup of the lockers open to a clinic user.
 */
namespace ClinicService.ClinicSection
{
    public interface IClinicLockerService : IBaseService
    {
        Task<object> GetUserLockers(int clinicId, string clinicUserId);
    }
}
