using HealthyPlusCore.Enums;

namespace HealthyPlusCommonHelper
{
    public static class HttpClientFactoryExtensions
    {
        /// <summary>
        /// The named HttpClient of an outside service, as AddClinicServices registers it.
        /// </summary>
        public static HttpClient CreateClient(this IHttpClientFactory factory, HttpClientRequestLogTypeEnum type)
            => factory.CreateClient(type.ToString());
    }
}
