namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// HTTP API уведомлений шлюза.
    /// </summary>
    public interface IClientNotificationTransport
    {
    }
}
