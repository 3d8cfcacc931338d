/*
 * Checks a Urit5160AdapterConfiguration field by field and returns every problem at once as a
 * ValidationResult with user-facing messages; the configuration itself is never changed. Host
 * values made only of digits and dots go to a strict IPv4 test, and everything else goes to a
 * hostname pattern.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EasyAnalyzerGateway.Core.Configuration;
using Urit5160.Configuration;
using Urit5160.Notifications;

namespace Urit5160.Configuration
{
    /// <summary>
    /// Проверяет пользовательские настройки адаптера перед их применением.
    /// </summary>
    public class Urit5160ConfigValidator
    {
        // Регулярное выражение для валидации hostname
        private static readonly Regex HostnameRegex = new Regex(
            @"^(?:(?:[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?\.)*[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?)$",
            RegexOptions.Compiled);

        /// <summary>
        /// The doubled braces in the interpolated string become literal quantifier braces, so with
        /// the current limits the pattern is ^[A-Za-z0-9_-]{5,128}$. AB_12 passes; AB 12 and AB12
        /// do not.
        /// </summary>
        private static readonly Regex EquipmentIdRegex = new Regex(
            $@"^[A-Za-z0-9_-]{{{Urit5160EquipmentIdLimits.MinLength},{Urit5160EquipmentIdLimits.MaxLength}}}$",
            RegexOptions.Compiled);

        private readonly Urit5160AdapterConfiguration _config;

        public Urit5160ConfigValidator(Urit5160AdapterConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Выполняет проверку текущей конфигурации.
        /// </summary>
        public ValidationResult Validate()
        {
            // Every check adds to this list instead of returning early, so the user sees all
            // problems together.
            var errors = new List<string>();

        // Параметры HL7-подключения
            if (string.IsNullOrWhiteSpace(_config.AdapterHost))
                errors.Add("Адрес адаптера не указан");
            else if (_config.AdapterHost.Length > 253)
                errors.Add("Адрес адаптера слишком длинный");
            else if (!IsValidHostOrIp(_config.AdapterHost))
                errors.Add("Адрес адаптера имеет неверный формат (ожидается IPv4 или hostname)");

            if (_config.AdapterPort <= 0 || _config.AdapterPort > 65535)
                errors.Add("Порт HL7 должен быть от 1 до 65535");

            // Основные параметры клиента
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
                errors.Add("Код оборудования не указан");
            else if (_config.EquipmentId.Length < Urit5160EquipmentIdLimits.MinLength
                     || _config.EquipmentId.Length > Urit5160EquipmentIdLimits.MaxLength)
                errors.Add($"Код оборудования должен быть от {Urit5160EquipmentIdLimits.MinLength} до {Urit5160EquipmentIdLimits.MaxLength} символов");
            else if (!EquipmentIdRegex.IsMatch(_config.EquipmentId))
                errors.Add("Код оборудования содержит недопустимые символы (разрешены A-Z, a-z, 0-9, -, _)");

            // Дополнительные параметры
            if (_config.LogRetentionDays < 0)
                errors.Add("Срок хранения логов не может быть отрицательным");
            else if (_config.LogRetentionDays > 365)
                errors.Add("Срок хранения логов не может превышать 365 дней");

            // With notifications on, the HTTP API port is required, because the notification
            // transport builds its URL from it. With notifications off, 0 means unset and only
            // other out-of-range values are errors.
            if (_config.NotificationsEnabled)
            {
                if (_config.AdapterHttpPort <= 0 || _config.AdapterHttpPort > 65535)
                    errors.Add("Порт HTTP API должен быть от 1 до 65535 (нужен для уведомлений)");
            }
            else if (_config.AdapterHttpPort != 0 && (_config.AdapterHttpPort < 0 || _config.AdapterHttpPort > 65535))
            {
                errors.Add("Порт HTTP API должен быть от 1 до 65535");
            }

            // The bounds come from Urit5160NotificationConstants, currently 15 to 3600 seconds;
            // the default of 60 lies inside them.
            if (_config.NotificationsPollingIntervalSeconds < Urit5160NotificationConstants.MinNotificationsPollingIntervalSeconds
                || _config.NotificationsPollingIntervalSeconds > Urit5160NotificationConstants.MaxNotificationsPollingIntervalSeconds)
            {
                errors.Add(
                    $"Интервал опроса уведомлений должен быть от {Urit5160NotificationConstants.MinNotificationsPollingIntervalSeconds} до {Urit5160NotificationConstants.MaxNotificationsPollingIntervalSeconds} секунд");
            }

            if (_config.TcpListenPort <= 0 || _config.TcpListenPort > 65535)
                errors.Add("Порт для приёма от Urit5160 должен быть от 1 до 65535");

            if (errors.Count == 0)
                return ValidationResult.Success();

            return ValidationResult.Failure(errors.ToArray());
        }

        /// <summary>
        /// Проверяет, является ли строка корректным IP-адресом или именем хоста.
        /// </summary>
        private bool IsValidHostOrIp(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;

            // Пробуем распарсить как IP-адрес
            if (LooksLikeIP(host))
            {
                return IsValidIPv4(host);
            }

            // Иначе проверяем как hostname
            return HostnameRegex.IsMatch(host) && host.Length <= 253;
        }

        /// <summary>
    /// Проверяет, похоже ли значение на IP-адрес.
    /// </summary>
        private bool LooksLikeIP(string str)
        {
            if (string.IsNullOrEmpty(str)) 
                return false;

            // Any character other than a digit or a dot means the value is treated as a hostname,
            // so IPv6 text goes to the hostname pattern and fails there on ':'.
            foreach (var c in str)
            {
                if ((c < '0' || c > '9') && c != '.') 
                    return false;
            }
            return true;
        }

        /// <summary>
    /// Проверяет, является ли строка корректным IPv4.
    /// </summary>
        private bool IsValidIPv4(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) 
                return false;

            var parts = ip.Split('.');
            if (parts.Length != 4) 
                return false;

            foreach (var part in parts)
            {
                if (!int.TryParse(part, out int num))
                    return false;
                if (num < 0 || num > 255)
                    return false;
                // Запрещаем ведущие нули (кроме "0")
                if (part.Length > 1 && part[0] == '0')
                    return false;
            }

            return true;
        }
    }
}
