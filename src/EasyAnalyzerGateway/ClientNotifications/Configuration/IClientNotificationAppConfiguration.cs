namespace EasyAnalyzerGateway.ClientNotifications.Configuration
{
    /// <summary>
    /// Настройки регистрации и опроса уведомлений шлюза.
    /// </summary>
    public interface IClientNotificationAppConfiguration
    {
        bool NotificationsEnabled { get; }

        int NotificationsPollingIntervalSeconds { get; }
    }
}
