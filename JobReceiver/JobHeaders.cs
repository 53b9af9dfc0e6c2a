using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace JobReceiver
{
    /// <summary>
    /// A job's data travels in the request's body and its info in headers: one header for each
    /// type, named after it, its JSON as base64 of UTF-8.
    /// </summary>
    public static class JobHeaders
    {
        public static string HeaderName<T>() => typeof(T).Name;

        public static string ToHeaderValue<T>(T value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
        }

        /// <summary>
        /// The value of the header of type T, or null when the request has none.
        /// </summary>
        public static T GetFromHeaders<T>(this HttpRequestMessage request) where T : class
        {
            return request.Headers.TryGetValues(HeaderName<T>(), out var values)
                ? JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Convert.FromBase64String(values.First())))
                : null;
        }
    }
}
