/*
 * Polls the gateway for notifications on a timer and records each one in SQLite so that listeners
 * hear about it only once. Start launches a background loop that runs PollOnceAsync and then waits
 * the configured interval, for as long as it is not cancelled and notifications stay enabled. Stop
 * cancels that wait. Each poll registers, fetches the list, ensures the table exists and inserts
 * every notification with INSERT OR IGNORE keyed on id. It raises NotificationReceived only for
 * rows actually inserted. A failed poll is reported through ErrorOccurred, and the loop carries
 * on.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using EasyAnalyzerGateway.ClientNotifications.Api;
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using EasyAnalyzerGateway.ClientNotifications.Data;

namespace EasyAnalyzerGateway.ClientNotifications
{
    /// <summary>
    /// Пока уведомления включены, каждые NotificationsPollingIntervalSeconds регистрируется в шлюзе
    /// и забирает уведомления; хранит их в таблице {prefix}_notifications и сообщает о каждом новом.
    /// </summary>
    public class ClientNotificationPoller
    {
        private readonly IClientNotificationTransport _transport;
        private readonly IClientNotificationsDatabase _database;
        private readonly IClientNotificationAppConfiguration _configuration;
        private readonly string _tableName;
        /// <summary>
        /// This is non-null exactly while a loop has been started and not stopped, and Start uses
        /// it as the "already running" flag.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Уведомление, которого ещё не было в базе.
        /// </summary>
        public event EventHandler<ClientNotification> NotificationReceived;

        /// <summary>
        /// Неудачный опрос; он повторяется на следующем интервале.
        /// </summary>
        public event EventHandler<string> ErrorOccurred;

        public ClientNotificationPoller(IClientNotificationTransport transport, IClientNotificationsDatabase database,
            IClientNotificationAppConfiguration configuration, string tablePrefix)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            // Table names cannot be SQL parameters, so this name is written into the SQL text. A
            // prefix "abc" gives "abc_notifications".
            _tableName = tablePrefix + "_notifications";
        }

        public void Start()
        {
            // A second Start while running does nothing, and so does a Start with notifications
            // disabled.
            if (_cts != null || !_configuration.NotificationsEnabled)
                return;

            _cts = new CancellationTokenSource();
            // The task is not awaited. The loop runs on its own until it is cancelled or
            // notifications are turned off.
            _ = RunAsync(_cts.Token);
        }

        public void Stop()
        {
            _cts?.Cancel();
            // Clearing the source lets a later Start begin a fresh loop. An old loop sees its own
            // cancelled token and exits at its next delay, but a poll already in progress runs to
            // completion.
            _cts = null;
        }

        private async Task RunAsync(CancellationToken ct)
        {
            // NotificationsEnabled is read again on each pass, so turning it off in configuration
            // ends the loop after the current wait.
            while (!ct.IsCancellationRequested && _configuration.NotificationsEnabled)
            {
                await PollOnceAsync();
                try
                {
                    // The delay observes the token, so Stop ends the wait at once instead of after
                    // the full interval.
                    await Task.Delay(TimeSpan.FromSeconds(_configuration.NotificationsPollingIntervalSeconds), ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Одна регистрация и выборка. Ошибка не выбрасывается, а передаётся в ErrorOccurred.
        /// </summary>
        public async Task PollOnceAsync()
        {
            try
            {
                // Registration is repeated on every poll, before each fetch.
                await _transport.RegisterAsync();
                var notifications = await _transport.GetNotificationsAsync();
                using (var connection = _database.GetConnection())
                {
                    using (var command = connection.CreateCommand())
                    {
                        // IF NOT EXISTS makes this a no-op after the first poll. Making id the
                        // primary key is what lets StoreIfNew recognise repeats.
                        command.CommandText = $"CREATE TABLE IF NOT EXISTS {_tableName} (id TEXT PRIMARY KEY, message TEXT, created_at TEXT, received_at TEXT NOT NULL)";
                        command.ExecuteNonQuery();
                    }

                    foreach (var notification in notifications)
                    {
                        // If one insert throws, the notifications before it are already stored.
                        // When the next poll returns the same list, those rows are ignored as
                        // duplicates and announced only once.
                        if (StoreIfNew(connection, notification))
                            NotificationReceived?.Invoke(this, notification);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception's message is passed on, and the exception object itself is
                // dropped.
                ErrorOccurred?.Invoke(this, ex.Message);
            }
        }

        private bool StoreIfNew(SQLiteConnection connection, ClientNotification notification)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"INSERT OR IGNORE INTO {_tableName} (id, message, created_at, received_at) VALUES (@id, @message, @createdAt, @receivedAt)";
                command.Parameters.AddWithValue("@id", notification.Id);
                command.Parameters.AddWithValue("@message", notification.Message);
                command.Parameters.AddWithValue("@createdAt", notification.CreatedAt);
                // Received time is local time, in the same text format as created_at in
                // analysis_results.
                command.Parameters.AddWithValue("@receivedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                // INSERT OR IGNORE changes one row for a new id and none for an existing one. So a
                // notification returned by two polls is inserted and announced only the first
                // time.
                return command.ExecuteNonQuery() == 1;
            }
        }
    }
}
