namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// Уведомление шлюза: {id, message, createdAt}.
    /// </summary>
    public class ClientNotification
    {
        public string Id { get; set; }

        public string Message { get; set; }

        public string CreatedAt { get; set; }
    }
}
