/*
 * Tests Urit5160ConfigurationManager and Urit5160ConfigValidator. The manager keeps one
 * configuration file, and Dispose deletes it after every test. The tests cover a save, load and
 * delete round trip and the loading of an older file that held full URLs. They also check that
 * validation collects every bad field instead of stopping at the first one.
 */
using System;
using System.IO;
using Urit5160.Configuration;
using Xunit;

namespace Urit5160.Tests
{
    public class ConfigurationTests : IDisposable
    {
        public void Dispose()
        {
            // This runs after each test, so a file written by one test never feeds the next.
            Urit5160ConfigurationManager.DeleteConfiguration();
        }

        /// <summary>
        /// This configuration passes validation, and each test changes only the fields it is about.
        /// </summary>
        private static Urit5160AdapterConfiguration ValidConfiguration()
        {
            return new Urit5160AdapterConfiguration
            {
                AdapterHost = "gateway.local",
                AdapterPort = 2576,
                AdapterHttpPort = 8081,
                EquipmentId = "URIT-01"
            };
        }

        [Fact]
        public void SaveLoadDelete_RoundTripsTheConfiguration()
        {
            var config = ValidConfiguration();
            config.TcpListenPort = 12575;
            // Zero, false and 15 check that each of these fields comes back with exactly the value
            // set here.
            config.LogRetentionDays = 0;
            config.NotificationsEnabled = false;
            config.NotificationsPollingIntervalSeconds = 15;

            Urit5160ConfigurationManager.SaveConfiguration(config);
            var loaded = Urit5160ConfigurationManager.LoadConfiguration();

            Assert.Equal("gateway.local", loaded.AdapterHost);
            Assert.Equal(2576, loaded.AdapterPort);
            Assert.Equal(8081, loaded.AdapterHttpPort);
            Assert.Equal("URIT-01", loaded.EquipmentId);
            Assert.Equal(12575, loaded.TcpListenPort);
            Assert.Equal(0, loaded.LogRetentionDays);
            Assert.False(loaded.NotificationsEnabled);
            Assert.Equal(15, loaded.NotificationsPollingIntervalSeconds);
            // DatabasePath is never set in this test, so this is the path a load yields when the
            // field is left untouched.
            Assert.Equal("data/urit5160.db", loaded.DatabasePath);

            Urit5160ConfigurationManager.DeleteConfiguration();
            Assert.False(Urit5160ConfigurationManager.ConfigFileExists());
        }

        [Fact]
        public void Load_V1Urls_MigrateToHostAndPorts()
        {
            // Writes the older layout directly. The load takes host and port from BaseUrl and the
            // HTTP port from NotificationServerBaseUrl, and it clears the old URL field once
            // migrated.
            File.WriteAllText(Urit5160ConfigurationManager.GetConfigFilePath(),
                "{\"BaseUrl\":\"http://gateway.local:1090/\",\"NotificationServerBaseUrl\":\"http://gateway.local:8081/\",\"EquipmentId\":\"URIT-01\"}");

            var loaded = Urit5160ConfigurationManager.LoadConfiguration();

            Assert.Equal("gateway.local", loaded.AdapterHost);
            Assert.Equal(1090, loaded.AdapterPort);
            Assert.Equal(8081, loaded.AdapterHttpPort);
            Assert.Null(loaded.NotificationServerBaseUrl);
        }

        [Fact]
        public void Validate_ValidConfiguration_HasNoErrors()
        {
            Assert.True(new Urit5160ConfigValidator(ValidConfiguration()).Validate().IsValid);
        }

        [Theory]
        [InlineData("256.1.1.1")]
        [InlineData("-gateway")]
        public void Validate_ReportsEveryBadField(string host)
        {
            var config = ValidConfiguration();
            config.AdapterHost = host;
            // Three fields are broken at once while AdapterPort stays valid. Errors must list
            // exactly these three messages, in this order.
            config.EquipmentId = "";
            config.AdapterHttpPort = 0;

            var result = new Urit5160ConfigValidator(config).Validate();

            Assert.False(result.IsValid);
            Assert.Equal(new[]
            {
                "Адрес адаптера имеет неверный формат (ожидается IPv4 или hostname)",
                "Код оборудования не указан",
                "Порт HTTP API должен быть от 1 до 65535 (нужен для уведомлений)"
            }, result.Errors);
        }
    }
}
