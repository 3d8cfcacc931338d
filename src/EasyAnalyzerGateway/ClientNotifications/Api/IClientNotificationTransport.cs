using System.Collections.Generic;
using System.Threading.Tasks;

namespace EasyAnalyzerGateway.ClientNotifications.Api
{
    /// <summary>
    /// HTTP API уведомлений шлюза. Ответ с кодом не из 2xx — исключение для вызывающего.
    /// </summary>
    public interface IClientNotificationTransport
    {
        /// <summary>
        /// Регистрирует оборудование для получения уведомлений.
        /// </summary>
        Task RegisterAsync();

        /// <summary>
        /// Уведомления, которые шлюз держит для оборудования.
        /// </summary>
        Task<IList<ClientNotification>> GetNotificationsAsync();
    }
}
