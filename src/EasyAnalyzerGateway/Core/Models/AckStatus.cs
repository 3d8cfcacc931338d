namespace EasyAnalyzerGateway.Core.Models
{
    /// <summary>
    /// Итог подтверждения HL7 (MSA-1) или его отсутствия.
    /// </summary>
    public enum AckStatus
    {
        /// <summary>AA — сообщение принято.</summary>
        Accepted,

        /// <summary>AE — ошибка обработки.</summary>
        Error,

        /// <summary>AR — сообщение отклонено.</summary>
        Rejected,

        /// <summary>Адаптер недоступен или ответ без MSA.</summary>
        Unavailable
    }
}
