using System;
using System.Net.Http;

namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// Обращается к HTTP API уведомлений шлюза по адресу baseUrl.
    /// </summary>
    public class ClientNotificationTransport : IClientNotificationTransport
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public ClientNotificationTransport(HttpClient httpClient, string baseUrl)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _baseUrl = baseUrl.TrimEnd('/');
        }
    }
}
