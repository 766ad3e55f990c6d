using HealthyPlusCore.Models.ClinicSection.ClinicConfig;

namespace HealthyPlusCommonHelper.BaseCommonSection.MessageSection
{
    /// <summary>
    /// The credentials a message is sent with, taken from a clinic's settings.
    /// </summary>
    public static class MessagingCredentialsHelper
    {
        /// <summary>
        /// The SMM Control sender of the clinic's treatment feedback settings.
        /// </summary>
        public static MessagingCredentialsConfig FromFeedback(OperationRecordFeedbackConfig config)
        {
            return new MessagingCredentialsConfig
            {
                SMMControlAccessToken = config.SMMControlAccessToken,
                SMMControlInstanceId = config.SMMControlInstanceId
            };
        }
    }
}
