namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Общие параметры адаптера: подключение к шлюзу, код оборудования, база данных и логи.
    /// </summary>
    public class AdapterConfiguration
    {
        /// <summary>
        /// Адрес адаптера шлюза, которому отправляются результаты в HL7.
        /// </summary>
        public string AdapterHost { get; set; }

        /// <summary>
        /// Порт HL7 адаптера шлюза.
        /// </summary>
        public int AdapterPort { get; set; }

        /// <summary>
        /// Код оборудования, под которым адаптер известен шлюзу.
        /// </summary>
        public string EquipmentId { get; set; }

        /// <summary>
        /// Устаревшее поле v1: полный URL адаптера (переносится в AdapterHost/AdapterPort при загрузке).
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Таймаут обмена с адаптером, в миллисекундах.
        /// </summary>
        public int TimeoutMs { get; set; } = 30000;

        /// <summary>
        /// Срок хранения логов в днях; 0 — без автоочистки.
        /// </summary>
        public int LogRetentionDays { get; set; } = 90;

        /// <summary>
        /// Путь к файлу базы SQLite; относительный путь отсчитывается от папки программы.
        /// </summary>
        public string DatabasePath { get; set; }

        /// <summary>
        /// Значение MSH-3 в отправляемых сообщениях HL7.
        /// </summary>
        public string SendingApplication { get; set; }
    }
}
