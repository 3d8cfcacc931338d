/*
 * Stores the adapter configuration as adapter_config.json in the application's base directory and
 * converts between that file and Urit5160AdapterConfiguration with JavaScriptSerializer.
 * LoadConfiguration returns null when no file exists. Otherwise it deserializes, fills the host,
 * port and notification fields from URL fields, and restores the default listen port and database
 * path. SaveConfiguration serializes and indents the text with FormatJson. Both wrap any failure
 * in an Exception that names the operation and keeps the original as the inner exception.
 */
using System;
using System.IO;
using System.Text;
using Urit5160.Configuration;

namespace Urit5160.Configuration
{
    /// <summary>
    /// Управляет загрузкой и сохранением конфигурации адаптера.
    /// </summary>
    public static class Urit5160ConfigurationManager
    {
        private static readonly string ConfigFileName = "adapter_config.json";
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Serializer 
            = new System.Web.Script.Serialization.JavaScriptSerializer();

        /// <summary>
    /// Возвращает полный путь к файлу конфигурации.
    /// </summary>
        public static string GetConfigFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
        }

        /// <summary>
    /// Проверяет, существует ли файл конфигурации.
    /// </summary>
        public static bool ConfigFileExists()
        {
            return File.Exists(GetConfigFilePath());
        }

        /// <summary>
    /// Загружает конфигурацию из файла.
    /// </summary>
        public static Urit5160AdapterConfiguration LoadConfiguration()
        {
            var path = GetConfigFilePath();
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                var config = Serializer.Deserialize<Urit5160AdapterConfiguration>(json);
                
                // ========== МИГРАЦИЯ v1 → v2 ==========
                // Миграция из старого формата (BaseUrl → AdapterHost/AdapterPort)
                if (config != null && !string.IsNullOrEmpty(config.BaseUrl) && 
                    (string.IsNullOrEmpty(config.AdapterHost) || config.AdapterPort <= 0))
                {
                    // Runs before MigrateNotificationBaseUrl, because that method compares its URL
                    // against AdapterHost and AdapterPort, which this step may fill in.
                    MigrateFromBaseUrl(config);
                }

                if (config != null)
                    MigrateNotificationBaseUrl(config);

                // A port of 0 or less read from the file is replaced with the default, so a loaded
                // configuration passes the listen-port check.
                if (config != null && config.TcpListenPort <= 0)
                    config.TcpListenPort = Urit5160AdapterConfiguration.DefaultTcpListenPort;

                if (config != null && string.IsNullOrWhiteSpace(config.DatabasePath))
                    config.DatabasePath = "data/urit5160.db";
                
                return config;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load configuration: {ex.Message}", ex);
            }
        }

        /// <summary>
    /// Сохраняет конфигурацию в файл.
    /// </summary>
        public static void SaveConfiguration(Urit5160AdapterConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            try
            {
                // Serializes the public properties and reformats the compact output before
                // writing; the file is overwritten as a whole.
                var json = Serializer.Serialize(config);
                json = FormatJson(json);
                File.WriteAllText(GetConfigFilePath(), json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to save configuration: {ex.Message}", ex);
            }
        }

        /// <summary>
    /// Удаляет файл конфигурации.
    /// </summary>
        public static void DeleteConfiguration()
        {
            var path = GetConfigFilePath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        // ========== МИГРАЦИЯ v1 → v2 ==========
        // Миграция из старого формата конфигурации (BaseUrl → AdapterHost/AdapterPort)
        private static void MigrateFromBaseUrl(Urit5160AdapterConfiguration config)
        {
            try
            {
                // BaseUrl must be an absolute URI, or the constructor throws and both fields stay
                // unchanged. An http URL without a port gives the scheme default 80, and a port of
                // -1 (a scheme with no default) becomes 1080.
                var uri = new Uri(config.BaseUrl);
                config.AdapterHost = uri.Host;
                config.AdapterPort = uri.Port > 0 ? uri.Port : 1080;
            }
            catch
            {
                // Если не удалось разобрать URL, оставляем поля как есть
            }
        }

        private static void MigrateNotificationBaseUrl(Urit5160AdapterConfiguration config)
        {
            if (string.IsNullOrWhiteSpace(config.NotificationServerBaseUrl))
                return;

            var notificationUrl = config.NotificationServerBaseUrl.Trim().TrimEnd('/');
            var expectedHl7 = string.Format("http://{0}:{1}", config.AdapterHost?.Trim(), config.AdapterPort);

            if (string.Equals(notificationUrl, expectedHl7, StringComparison.OrdinalIgnoreCase))
            {
                // Старая ошибка: тот же хост:порт, что и HL7 — это не HTTP API уведомлений.
                config.NotificationServerBaseUrl = null;
                return;
            }

            try
            {
                var uri = new Uri(notificationUrl);
                if (config.AdapterHttpPort <= 0 && uri.Port > 0)
                    config.AdapterHttpPort = uri.Port;
                if (string.IsNullOrWhiteSpace(config.AdapterHost) && !string.IsNullOrEmpty(uri.Host))
                    config.AdapterHost = uri.Host;
            }
            catch
            {
                // оставляем поля как есть
            }

            config.NotificationServerBaseUrl = null;
        }

        // Формат JSON (Pretty Print)
        private static string FormatJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return json;

            // Re-indents compact JSON by two spaces per level. Characters inside string literals
            // are copied as they are, and escape tracks a backslash so an escaped quote does not
            // end the string. Whitespace outside strings is dropped, and line breaks go after '{',
            // '[' and ',' and before '}' and ']'. For example, {"a":1} becomes three lines: {,
            // then   "a": 1, then }.
            var sb = new StringBuilder(json.Length + 64);
            int level = 0;
            bool inString = false;
            bool escape = false;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];

                if (escape)
                {
                    sb.Append(c);
                    escape = false;
                    continue;
                }

                if (inString)
                {
                    if (c == '\\')
                        escape = true;
                    else if (c == '"')
                        inString = false;
                    sb.Append(c);
                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                    sb.Append(c);
                    continue;
                }

                switch (c)
                {
                    case '[':
                    case '{':
                        sb.Append(c);
                        sb.AppendLine();
                        level++;
                        sb.Append(new string(' ', level * 2));
                        break;
                    case ']':
                    case '}':
                        // An empty object or array ends up with a blank indented line between its
                        // brackets, which is still valid JSON.
                        sb.AppendLine();
                        level--;
                        sb.Append(new string(' ', level * 2));
                        sb.Append(c);
                        break;
                    case ',':
                        sb.Append(c);
                        sb.AppendLine();
                        sb.Append(new string(' ', level * 2));
                        break;
                    case ':':
                        sb.Append(": ");
                        break;
                    default:
                        if (!char.IsWhiteSpace(c))
                            sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
