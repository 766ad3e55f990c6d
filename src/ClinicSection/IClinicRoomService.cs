/*
 * Declares a lookup of the rooms open to a clinic user.
 */
namespace ClinicService.ClinicSection
{
    public interface IClinicRoomService : IBaseService
    {
        Task<object> GetUserRooms(int clinicId, string clinicUserId);
    }
}
