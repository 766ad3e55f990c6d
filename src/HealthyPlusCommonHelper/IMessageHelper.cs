using HealthyPlusCore.Enums;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;

namespace HealthyPlusCommonHelper
{
    public interface IMessageHelper
    {
        /// <summary>
        /// Sends one message to mobile with the given credentials and says whether the provider
        /// took it. content, when given, is the ready request body; otherwise it is built from
        /// mobile and body.
        /// </summary>
        Task<bool> Message(HealthyPlusPostTypeEnum postType, string body, StringContent? content, string mobile, int clinicId, string createdBy, MessagingCredentialsConfig credentials);
    }
}
