using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace HealthyPlusPost.SMMControl
{
    /// <summary>
    /// Calls of the SMM Control WhatsApp API, on the SMMControl HttpClient (whose base address is
    /// SMMControlSettings.BaseUrl), each with the account's access token as a bearer token.
    /// </summary>
    public static class SMMControlApiClient
    {
        /// <summary>
        /// Creates a new, unlinked instance under the token's account; throws with the provider's
        /// message when refused.
        /// </summary>
        public static async Task<SMMControlInstanceResult> CreateInstanceAsync(HttpClient http, string token)
        {
            using var response = await http.SendAsync(Request(HttpMethod.Post, "api/instances", token));
            var body = await response.Content.ReadFromJsonAsync<Answer>();
            if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body?.InstanceId))
                throw new Exception(body?.Message ?? $"SMM Control could not create an instance ({(int)response.StatusCode}).");
            return new SMMControlInstanceResult { InstanceId = body.InstanceId };
        }

        /// <summary>
        /// Asks for a pairing QR: a connected instance answers Connected; otherwise a fresh QR is made.
        /// </summary>
        public static Task<SMMControlQrCodeResult> EnsureQrCodeAsync(HttpClient http, string instanceId, string token)
            => QrCall(http, HttpMethod.Post, instanceId, token);

        /// <summary>
        /// Reads the current QR and state without asking for a new QR.
        /// </summary>
        public static Task<SMMControlQrCodeResult> GetQrCodeAsync(HttpClient http, string instanceId, string token)
            => QrCall(http, HttpMethod.Get, instanceId, token);

        public static async Task<SMMControlLinkState> GetLinkStateAsync(HttpClient http, string instanceId, string token)
        {
            using var response = await http.SendAsync(Request(HttpMethod.Get, $"api/instances/{Uri.EscapeDataString(instanceId)}/state", token));
            return response.IsSuccessStatusCode
                ? ParseState((await response.Content.ReadFromJsonAsync<Answer>())?.State)
                : SMMControlLinkState.Unknown;
        }

        /// <summary>
        /// Posts one WhatsApp message from the instance; content is the JSON body
        /// <c>{"number": "...", "message": "..."}</c>.
        /// </summary>
        public static Task<HttpResponseMessage> SendMessageAsync(HttpClient http, string instanceId, string token, HttpContent content)
        {
            var request = Request(HttpMethod.Post, $"api/instances/{Uri.EscapeDataString(instanceId)}/messages", token);
            request.Content = content;
            return http.SendAsync(request);
        }

        internal static HttpRequestMessage Request(HttpMethod method, string uri, string? token)
        {
            var request = new HttpRequestMessage(method, uri);
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return request;
        }

        private static async Task<SMMControlQrCodeResult> QrCall(HttpClient http, HttpMethod method, string instanceId, string token)
        {
            using var response = await http.SendAsync(Request(method, $"api/instances/{Uri.EscapeDataString(instanceId)}/qr", token));
            var body = await response.Content.ReadFromJsonAsync<Answer>();
            return new SMMControlQrCodeResult
            {
                State = response.IsSuccessStatusCode ? ParseState(body?.State) : SMMControlLinkState.Unknown,
                QrCodeBase64 = body?.QrCodeBase64,
                Message = body?.Message
            };
        }

        private static SMMControlLinkState ParseState(string? state) => state switch
        {
            "connected" => SMMControlLinkState.Connected,
            "waiting" => SMMControlLinkState.WaitingForQr,
            "disconnected" => SMMControlLinkState.Disconnected,
            _ => SMMControlLinkState.Unknown
        };

        private sealed class Answer
        {
            public string? InstanceId { get; set; }
            public string? State { get; set; }
            public string? QrCodeBase64 { get; set; }
            public string? Message { get; set; }
        }
    }
}
