// Stand-in of nopCommerce's Nop.Core.Http (HTTP defaults and session extensions) for the PayPlug plugin.
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Nop.Core.Http
{
    /// <summary>HTTP defaults.</summary>
    public static class NopHttpDefaults
    {
        /// <summary>Name of the HttpClient the host registers for outgoing calls.</summary>
        public static string DefaultHttpClient => "default";
    }
}

namespace Nop.Core.Http.Extensions
{
    /// <summary>Session values kept as JSON.</summary>
    public static class SessionExtensions
    {
        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        public static async Task<T> GetAsync<T>(this ISession session, string key)
        {
            await session.LoadAsync();
            var value = session.GetString(key);
            return value == null ? default : JsonConvert.DeserializeObject<T>(value);
        }

        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}
