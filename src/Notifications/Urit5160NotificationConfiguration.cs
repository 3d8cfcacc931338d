/*
 * Exposes the notification switch and polling interval of the adapter configuration through
 * IClientNotificationAppConfiguration. It reads the current values on each access and falls back
 * to the class defaults when no configuration was given.
 */
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using Urit5160.Configuration;

namespace Urit5160.Notifications
{
    internal sealed class Urit5160NotificationConfiguration : IClientNotificationAppConfiguration
    {
        private readonly Urit5160AdapterConfiguration _config;

        public Urit5160NotificationConfiguration(Urit5160AdapterConfiguration config)
        {
            _config = config;
        }

        public bool NotificationsEnabled => _config?.NotificationsEnabled ?? Urit5160AdapterConfiguration.DefaultNotificationsEnabled;

        public int NotificationsPollingIntervalSeconds => _config?.NotificationsPollingIntervalSeconds ?? Urit5160AdapterConfiguration.DefaultNotificationsPollingIntervalSeconds;
    }
}
