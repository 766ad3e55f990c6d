/*
 * Two GET calls on the sender's rating API share one generic helper. Url joins the clinic's base
 * URL to the path. The request reuses SMMControlApiClient.Request to add the optional bearer
 * token. A non-success status throws, and a JSON null body yields a new default object.
 */
using System.Net.Http.Json;

namespace HealthyPlusPost.SMMControl
{
    /// <summary>
    /// The WhatsApp sender's rating API. baseUrl is the clinic's SenderApiBaseUrl; when blank, the
    /// HttpClient's own base address is used.
    /// </summary>
    public static class WhatsAppSenderApiClient
    {
        public static Task<RatingStatsResult> GetRatingStatsAsync(HttpClient http, string? baseUrl, string? token)
            => Get<RatingStatsResult>(http, Url(baseUrl, "api/ratings/stats"), token);

        /// <summary>
        /// take is put into the query string as given, with no bounds check here.
        /// </summary>
        public static Task<List<RatingItemResult>> GetRatingsAsync(HttpClient http, string? baseUrl, string? token, int take)
            => Get<List<RatingItemResult>>(http, Url(baseUrl, $"api/ratings?take={take}"), token);

        /// <summary>
        /// Spaces and trailing slashes are trimmed, so exactly one slash joins the two parts: "
        /// sender/ " with "api/ratings" gives "sender/api/ratings". A blank base leaves the
        /// relative path for the HttpClient's base address.
        /// </summary>
        private static string Url(string? baseUrl, string path)
            => string.IsNullOrWhiteSpace(baseUrl) ? path : $"{baseUrl.Trim().TrimEnd('/')}/{path}";

        private static async Task<T> Get<T>(HttpClient http, string url, string? token) where T : new()
        {
            using var response = await http.SendAsync(SMMControlApiClient.Request(HttpMethod.Get, url, token));
            // A non-success status throws HttpRequestException before the body is read.
            response.EnsureSuccessStatusCode();
            // A JSON null body gives new T() instead of null: zeros for the stats, or an empty
            // list.
            return await response.Content.ReadFromJsonAsync<T>() ?? new T();
        }
    }
}
