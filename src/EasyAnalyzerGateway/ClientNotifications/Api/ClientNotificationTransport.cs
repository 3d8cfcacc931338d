/*
 * Talks to the gateway's notification HTTP API through an HttpClient supplied by the caller.
 * RegisterAsync posts an empty body to the register endpoint. GetNotificationsAsync reads a JSON
 * array and maps each object's id, message and createdAt to a ClientNotification. Both throw on a
 * non-success status and leave error handling to the caller. The serializer is static and shared,
 * and the base URL is fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// Обращается к HTTP API уведомлений шлюза по адресу baseUrl:
    /// POST {base}/api/notifications/register и GET {base}/api/notifications.
    /// </summary>
    public class ClientNotificationTransport : IClientNotificationTransport
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public ClientNotificationTransport(HttpClient httpClient, string baseUrl)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // Trailing slashes are dropped so the appended "/api/..." paths never produce a double
            // slash.
            _baseUrl = baseUrl.TrimEnd('/');
        }

        public async Task RegisterAsync()
        {
            // The response is disposed right after the status check. EnsureSuccessStatusCode
            // throws on any non-2xx reply, and the poller catches that.
            using (var response = await _httpClient.PostAsync(_baseUrl + "/api/notifications/register", new StringContent(string.Empty)))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        public async Task<IList<ClientNotification>> GetNotificationsAsync()
        {
            using (var response = await _httpClient.GetAsync(_baseUrl + "/api/notifications"))
            {
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                // A null result from the deserializer becomes an empty list, so the caller gets
                // zero notifications instead of null.
                var items = Serializer.Deserialize<List<Dictionary<string, object>>>(json) ?? new List<Dictionary<string, object>>();
                return items.Select(item => new ClientNotification
                {
                    Id = ValueOf(item, "id"),
                    Message = ValueOf(item, "message"),
                    CreatedAt = ValueOf(item, "createdAt")
                }).ToList();
            }
        }

        private static string ValueOf(Dictionary<string, object> item, string key)
        {
            // An absent key yields null. A present value goes through Convert.ToString, so a
            // numeric id 7 arrives as "7".
            return item.TryGetValue(key, out var value) ? Convert.ToString(value) : null;
        }
    }
}
