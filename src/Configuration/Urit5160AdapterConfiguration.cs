/*
 * Holds the adapter settings that are saved to and loaded from the JSON config file. On top of
 * AdapterConfiguration it adds the notification HTTP port, the notification switch, the polling
 * interval and the TCP port the HL7 server listens on, and its constructor sets base-class
 * defaults.
 */
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using EasyAnalyzerGateway.Core.Adapters;

namespace Urit5160.Configuration
{
    public class Urit5160AdapterConfiguration : AdapterConfiguration, IClientNotificationAppConfiguration
    {
        public const bool DefaultNotificationsEnabled = true;
        public const int DefaultNotificationsPollingIntervalSeconds = 60;

        /// <summary>
        /// Порт HTTP API шлюза для регистрации и опроса уведомлений.
        /// </summary>
        public int AdapterHttpPort { get; set; }

        /// <summary>
        /// Устаревшее поле: полный URL сервера уведомлений (резерв при пустом AdapterHttpPort).
        /// </summary>
        public string NotificationServerBaseUrl { get; set; }

        /// <summary>
        /// Включить регистрацию и опрос уведомлений.
        /// </summary>
        public bool NotificationsEnabled { get; set; } = DefaultNotificationsEnabled;

        /// <summary>
        /// Интервал регистрации и опроса уведомлений, в секундах.
        /// </summary>
        public int NotificationsPollingIntervalSeconds { get; set; } = DefaultNotificationsPollingIntervalSeconds;

        /// <summary>
        /// Порт TCP, на котором адаптер слушает HL7 от анализатора Urit5160 (пишем в HOST → PORT OF ASTM SERVER).
        /// </summary>
        public int TcpListenPort { get; set; } = DefaultTcpListenPort;
        public const int DefaultTcpListenPort = 2575;
    
        /// <summary>
        /// These defaults apply to every new instance, including the one the deserializer fills
        /// from the file. LoadConfiguration restores DatabasePath and TcpListenPort when the file
        /// sets them blank or non-positive.
        /// </summary>
        public Urit5160AdapterConfiguration()
        {
            // Устанавливаем значения по умолчанию
            DatabasePath = "data/urit5160.db";
            TcpListenPort = DefaultTcpListenPort;
            SendingApplication = "Urit5160";
        }
    }
}
