/*
 * Runs ClientNotificationPoller against a local HttpListener that answers like the gateway's
 * notification endpoint, with a new temporary SQLite database for each test instance. PollTwice
 * builds the transport host, the notification database and the notification configuration from one
 * adapter configuration. It then subscribes to both events and polls twice. The tests can then
 * check that repeated polling neither raises nor stores a notification twice, and that HTTP
 * failures reach ErrorOccurred instead of escaping as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using EasyAnalyzerGateway.ClientNotifications;
using EasyAnalyzerGateway.Core.Data;
using Urit5160.Configuration;
using Urit5160.Notifications;
using Xunit;

namespace Urit5160.Tests
{
    public class ClientNotificationPollerTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own port, listener
        /// and database file.
        /// </summary>
        private readonly int _port = TestHl7.FreePort();
        private readonly DatabaseManager _databaseManager =
            new DatabaseManager(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db"));

        public ClientNotificationPollerTests()
        {
            // Шлюз: два уведомления для URIT-01 с Basic URIT-01:URIT-01, иначе 401.
            _listener.Prefixes.Add($"http://localhost:{_port}/");
            _listener.Start();
            // The request loop runs in the background for as long as the listener is open, and it
            // answers and closes each request in turn.
            Task.Run(async () =>
            {
                var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("URIT-01:URIT-01"));
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Only an exact header match counts. With PollTwice("OTHER-01") the
                    // credentials differ, so every request gets 401.
                    var authorized = context.Request.Headers["Authorization"] == expected;
                    context.Response.StatusCode = authorized ? 200 : 401;
                    // The list mixes a numeric id with a string id and leaves createdAt out of the
                    // second item, so the success test also shows that both shapes are accepted.
                    // Every other request gets an empty JSON object.
                    var body = Encoding.UTF8.GetBytes(authorized && context.Request.HttpMethod == "GET"
                        ? "[{\"id\":1,\"message\":\"Первое\",\"createdAt\":\"2026-12-15T09:00:00\"},{\"id\":\"2\",\"message\":\"Второе\"}]"
                        : "{}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task<(List<string> raised, List<string> errors)> PollTwice(string equipmentId)
        {
            var config = new Urit5160AdapterConfiguration { AdapterHost = "localhost", AdapterHttpPort = _port, EquipmentId = equipmentId };
            var raised = new List<string>();
            var errors = new List<string>();
            using (var host = new Urit5160NotificationTransportHost(config))
            {
                var poller = new ClientNotificationPoller(host.Transport, new Urit5160NotificationDatabase(_databaseManager),
                    new Urit5160NotificationConfiguration(config), Urit5160NotificationConstants.TablePrefix);
                poller.NotificationReceived += (s, notification) => raised.Add(notification.Message);
                poller.ErrorOccurred += (s, message) => errors.Add(message);
                // The second poll sees the same two items again. Both are already stored, so it
                // should raise and store nothing new.
                await poller.PollOnceAsync();
                await poller.PollOnceAsync();
            }
            return (raised, errors);
        }

        [Fact]
        public async Task Poll_StoresAndRaisesEachNotificationOnce()
        {
            var (raised, errors) = await PollTwice("URIT-01");

            Assert.Empty(errors);
            Assert.Equal(new[] { "Первое", "Второе" }, raised);
            using (var connection = _databaseManager.GetConnection())
            using (var command = connection.CreateCommand())
            {
                // group_concat folds every stored row into one scalar, so one comparison checks
                // both ids and messages and shows that no row was stored twice.
                command.CommandText = "SELECT group_concat(id || ':' || message) FROM urit5160_notifications";
                Assert.Equal("1:Первое,2:Второе", command.ExecuteScalar());
            }
        }

        [Fact]
        public async Task Poll_Unauthorized_IsReportedNotThrown()
        {
            var (raised, errors) = await PollTwice("OTHER-01");

            Assert.Empty(raised);
            // There is one error per poll: each call reports the 401 through ErrorOccurred, and
            // PollOnceAsync still completes both times.
            Assert.Equal(2, errors.Count);
            Assert.Contains("401", errors[0]);
        }
    }
}
