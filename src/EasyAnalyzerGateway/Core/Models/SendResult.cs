namespace EasyAnalyzerGateway.Core.Models
{
    /// <summary>
    /// Итог отправки сообщения HL7 адаптеру.
    /// </summary>
    public class SendResult
    {
        public bool Success { get; set; }

        public AckStatus Status { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Текст ответа адаптера, как он получен.
        /// </summary>
        public string RawAck { get; set; }

        /// <summary>
        /// MSA-2: идентификатор подтверждённого сообщения.
        /// </summary>
        public string AckControlId { get; set; }
    }
}
