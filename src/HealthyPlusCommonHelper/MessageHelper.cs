using System.Net.Http.Json;
using Chronicle.Services;
using HealthyPlusCore.Enums;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusPost.SMMControl;

namespace HealthyPlusCommonHelper
{
    /// <summary>
    /// Both post types are WhatsApp messages sent through SMM Control from the instance named in
    /// the credentials; each call is logged as an external API call of the clinic.
    /// </summary>
    public class MessageHelper : IMessageHelper
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IExternalApiLoggingService _externalLogService;

        public MessageHelper(IHttpClientFactory httpClientFactory, IExternalApiLoggingService externalLogService)
        {
            _httpClientFactory = httpClientFactory;
            _externalLogService = externalLogService;
        }

        public async Task<bool> Message(HealthyPlusPostTypeEnum postType, string body, StringContent? content, string mobile, int clinicId, string createdBy, MessagingCredentialsConfig credentials)
        {
            // Without a sender there is nothing to send from.
            if (string.IsNullOrWhiteSpace(credentials?.SMMControlInstanceId) || string.IsNullOrWhiteSpace(credentials.SMMControlAccessToken))
                return false;

            var http = _httpClientFactory.CreateClient(HttpClientRequestLogTypeEnum.SMMControl);
            int statusCode;
            string answer;
            string? route;
            bool sent;
            try
            {
                using var response = await SMMControlApiClient.SendMessageAsync(http, credentials.SMMControlInstanceId, credentials.SMMControlAccessToken.Trim(),
                    (HttpContent?)content ?? JsonContent.Create(new { number = mobile, message = body }));
                (statusCode, answer, route, sent) = ((int)response.StatusCode, await response.Content.ReadAsStringAsync(), response.RequestMessage?.RequestUri?.ToString(), response.IsSuccessStatusCode);
            }
            catch (HttpRequestException ex)
            {
                // The service can't be reached: the send fails, logged with no status code.
                (statusCode, answer, route, sent) = (0, ex.Message, http.BaseAddress?.ToString(), false);
            }
            await _externalLogService.LogAsync(clinicId, createdBy, $"{HttpClientRequestLogTypeEnum.SMMControl}.{postType}", statusCode,
                new { mobile, credentials.SMMControlInstanceId }, answer, "", route, "POST");
            return sent;
        }
    }
}
