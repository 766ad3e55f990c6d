using System.Text;
using System.Text.Json;

namespace HealthyPlusPost.WhatsApp
{
    /// <summary>
    /// Request bodies of WhatsApp messages as the SMM Control send call takes them.
    /// </summary>
    public static class WhatsAppInterceptor
    {
        /// <summary>
        /// The JSON body <c>{"number": mobile, "message": body}</c> of a follow-up message.
        /// </summary>
        public static StringContent GenerateFollowUpMessage(string mobile, string body)
        {
            return new StringContent(JsonSerializer.Serialize(new { number = mobile, message = body }), Encoding.UTF8, "application/json");
        }
    }
}
