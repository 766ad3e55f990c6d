/*
 * Declares two overloads that produce an authentication result, one from a token request and one
 * from a clinic user.
 */
using HealthyPlusCore.Models.Security;
using HealthyPlusModel.ClinicUserSection;

namespace ClinicService.ClinicUserSection
{
    public interface IAuthenticateService
    {
        Task<IsAuthenticatedModel> IsAuthenticated(TokenRequest request);
        Task<IsAuthenticatedModel> IsAuthenticated(ClinicUser user);
    }
}
