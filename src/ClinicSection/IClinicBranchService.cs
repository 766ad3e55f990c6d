/*
 * Declares a lookup of the branches open to a clinic user.
 */
namespace ClinicService.ClinicSection
{
    public interface IClinicBranchService : IBaseService
    {
        Task<object> GetUserBranches(int clinicId, string clinicUserId);
    }
}
