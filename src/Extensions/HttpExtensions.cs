using Newtonsoft.Json;
using System.Text;

namespace TaldeNo.Extensions
{
    /// <summary>
    /// JSON helpers for the API calls, with the same serializer as the rest of the services.
    /// </summary>
    public static class HttpExtensions
    {
        /// <summary>
        /// Reads the response body as JSON of type T.
        /// </summary>
        public static async Task<T> ReadAndDeserialize<T>(this HttpResponseMessage response)
        {
            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Serializes the object as a UTF-8 JSON request body.
        /// </summary>
        public static StringContent ToStringContent(this object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }
    }
}
