/*
 * Creates the HttpClient and ClientNotificationTransport used to talk to the gateway's
 * notification HTTP API, and owns the client until Dispose. The constructor resolves the base URL
 * and throws InvalidOperationException when none can be built. It then sets the timeout and, when
 * EquipmentId is set, a Basic authorization header that uses EquipmentId as both user name and
 * password.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using EasyAnalyzerGateway.ClientNotifications.Api;
using Urit5160.Configuration;

namespace Urit5160.Notifications
{
    internal sealed class Urit5160NotificationTransportHost : IDisposable
    {
        private readonly HttpClient _httpClient;

        public Urit5160NotificationTransportHost(Urit5160AdapterConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            var baseUrl = ResolveNotificationBaseUrl(config);
            if (string.IsNullOrEmpty(baseUrl))
            {
                throw new InvalidOperationException(
                    "Не задан HTTP API для уведомлений: укажите адрес адаптера и порт HTTP API (не порт HL7).");
            }

            _httpClient = new HttpClient();
            // A TimeoutMs of 0 or less means 30 seconds.
            _httpClient.Timeout = TimeSpan.FromMilliseconds(config.TimeoutMs > 0 ? config.TimeoutMs : 30000);

            if (!string.IsNullOrEmpty(config.EquipmentId))
            {
                var authBytes = Encoding.UTF8.GetBytes(config.EquipmentId + ":" + config.EquipmentId);
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
            }

            Transport = new ClientNotificationTransport(_httpClient, baseUrl);
        }

        public IClientNotificationTransport Transport { get; }

        internal static string ResolveNotificationBaseUrl(Urit5160AdapterConfiguration config)
        {
            if (config == null)
                return null;

            if (!string.IsNullOrWhiteSpace(config.AdapterHost) && config.AdapterHttpPort > 0)
            {
                return string.Format("http://{0}:{1}", config.AdapterHost.Trim(), config.AdapterHttpPort);
            }

            if (!string.IsNullOrWhiteSpace(config.NotificationServerBaseUrl))
                return config.NotificationServerBaseUrl.Trim().TrimEnd('/');

            if (!string.IsNullOrWhiteSpace(config.BaseUrl))
            {
                var legacy = config.BaseUrl.Trim().TrimEnd('/');
                if (legacy.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || legacy.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return legacy;
                }
            }

            return null;
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
