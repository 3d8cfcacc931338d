/*
 * Main window of the analyzer adapter. It loads and validates the configuration, starts the TCP
 * receiver for the analyzer and the notification poller, and logs events both to a file and to an
 * on-screen list. Each message from the receiver is parsed as ORU^R01, rebuilt as HL7 for the
 * gateway, sent through RemoteAdapterClient and saved with its ACK through the repository.
 * ApplyConfiguration rebuilds the database, repository, adapter client and notification objects
 * from the current configuration and restarts receiving. It runs after loading and after every
 * saved settings change. Receiver events arrive off the UI thread, so all UI updates go through
 * RunOnUi.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using EasyAnalyzerGateway.ClientNotifications;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Data.Sqlite;
using EasyAnalyzerGateway.Core.Logging;
using Urit5160.Communication;
using Urit5160.Configuration;
using Urit5160.Notifications;
using Urit5160.Parsers;

namespace Urit5160
{
    /// <summary>
    /// Главное окно адаптера: приём результатов от Urit5160, отправка в шлюз и журнал событий.
    /// </summary>
    public class MainForm : Form
    {
        private Label lblListenPort;
        private Label lblAnalyzerStatus;
        private Button btnSettings;
        private ListBox lstLog;

        private readonly FileLogger _logger;
        private readonly Urit5160TcpServer _server = new Urit5160TcpServer();
        private readonly Urit5160OruR01Parser _parser = new Urit5160OruR01Parser();
        /// <summary>
        /// This is replaced as a whole on load and on each saved edit, never modified in place,
        /// because the settings window works on a copy.
        /// </summary>
        private Urit5160AdapterConfiguration _config;
        /// <summary>
        /// These are rebuilt from _config by ApplyConfiguration and stay null until it first
        /// reaches them.
        /// </summary>
        private DatabaseManager _databaseManager;
        private IAnalysisResultRepository _repository;
        private RemoteAdapterClient _adapterClient;
        /// <summary>
        /// Both stay null while notifications are off or stopped, because StopNotifications resets
        /// them.
        /// </summary>
        private Urit5160NotificationTransportHost _notificationTransportHost;
        private ClientNotificationPoller _notificationPoller;

        public MainForm()
        {
            _logger = new FileLogger(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"));
            InitializeUI();

            // Handlers are attached once here and stay in place across every stop and restart of
            // the receiver in ApplyConfiguration.
            _server.ConnectionAccepted += (s, e) => RunOnUi(() => SetAnalyzerStatus(true));
            _server.ConnectionClosed += (s, e) => RunOnUi(() => SetAnalyzerStatus(false));
            _server.ErrorOccurred += (s, message) => Log($"Ошибка приёма: {message}");
            _server.MessageReceived += Server_MessageReceived;

            // The handler stops receiving and polling when the window closes. StopNotifications
            // also copes with notifications that were never started.
            FormClosing += (s, e) =>
            {
                _server.Stop();
                StopNotifications();
            };
        }

        private void InitializeUI()
        {
            Text = "Адаптер Urit5160";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(700, 450);
            MinimumSize = new Size(500, 300);

            lblListenPort = new Label { Text = "Приём от Urit5160: не запущен", Location = new Point(12, 12), Size = new Size(300, 20) };
            lblAnalyzerStatus = new Label { Text = "Анализатор не подключён", Location = new Point(12, 36), Size = new Size(300, 20), ForeColor = Color.Gray };
            btnSettings = new Button
            {
                Text = "Настройки...",
                Location = new Point(568, 12),
                Size = new Size(120, 30),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnSettings.Click += BtnSettings_Click;

            lstLog = new ListBox
            {
                Location = new Point(12, 64),
                Size = new Size(676, 374),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                HorizontalScrollbar = true,
                IntegralHeight = false
            };

            Controls.Add(lblListenPort);
            Controls.Add(lblAnalyzerStatus);
            Controls.Add(btnSettings);
            Controls.Add(lstLog);
        }

        /// <summary>
        /// Настройки открываются до base.OnLoad: так «Выход» окна первого запуска (Application.Exit)
        /// не закрывает ещё не зарегистрированное главное окно, и оно закрывается само.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            if (!LoadConfiguration())
            {
                // Пользователь отказался от настройки — без конфигурации работать нельзя.
                Close();
                return;
            }

            base.OnLoad(e);
            // ApplyConfiguration relies on _config, which LoadConfiguration has set whenever it
            // returns true.
            ApplyConfiguration();
        }

        /// <summary>
        /// Без adapter_config.json открывает настройки первого запуска; загруженная конфигурация с
        /// ошибками показывается пользователю и открывается на исправление.
        /// </summary>
        private bool LoadConfiguration()
        {
            // No config file means first run, so the editor opens with no starting configuration.
            if (!Urit5160ConfigurationManager.ConfigFileExists())
                return EditConfiguration(null, true);

            Urit5160AdapterConfiguration config = null;
            string[] errors;
            try
            {
                // A file that cannot be read or parsed is reported as a single error, and config
                // may stay null for the editor.
                config = Urit5160ConfigurationManager.LoadConfiguration();
                errors = new Urit5160ConfigValidator(config).Validate().Errors;
            }
            catch (Exception ex)
            {
                errors = new[] { ex.Message };
            }

            if (errors.Length == 0)
            {
                _config = config;
                return true;
            }

            ShowErrors(errors);
            // The editor starts from the loaded values, so the user only has to correct what
            // failed.
            return EditConfiguration(config, false);
        }

        /// <summary>
        /// Открывает окно настроек, пока сохранённая конфигурация не пройдёт проверку.
        /// Возвращает false, если пользователь отменил изменения.
        /// </summary>
        private bool EditConfiguration(Urit5160AdapterConfiguration config, bool isFirstRun)
        {
            while (true)
            {
                // _repository is still null during startup, because ApplyConfiguration has not run
                // yet. After that it is the current repository.
                using (var form = new SettingsForm(config, isFirstRun, _repository))
                {
                    // Cancel ends the loop with false and leaves _config unchanged.
                    if (form.ShowDialog(this) != DialogResult.OK)
                        return false;
                    // The edited values feed the next round, so after a failed check the window
                    // reopens with what the user typed.
                    config = form.GetConfiguration();
                }

                var validation = new Urit5160ConfigValidator(config).Validate();
                if (validation.IsValid)
                {
                    // The configuration reaches disk only after it passes validation, so an
                    // invalid one is never written.
                    Urit5160ConfigurationManager.SaveConfiguration(config);
                    _config = config;
                    return true;
                }

                ShowErrors(validation.Errors);
            }
        }

        private void ShowErrors(string[] errors)
        {
            // Each error goes on its own line after "- ", so errors A and B show as "- A" and "-
            // B" under the heading line.
            MessageBox.Show($"Конфигурация содержит ошибки:\n- {string.Join("\n- ", errors)}",
                "Ошибка конфигурации", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Применяет текущую конфигурацию: очистка логов, база данных, клиент адаптера,
        /// перезапуск приёма на порту TcpListenPort и уведомлений.
        /// </summary>
        private void ApplyConfiguration()
        {
            // Stopping first releases the old port and ends the old poller before their
            // replacements start. This matters because the method also runs after each settings
            // change.
            _server.Stop();
            StopNotifications();
            try
            {
                // If any step throws, for example on a busy port or an unusable database path, the
                // remaining steps are skipped, notifications included, and the error is logged
                // below.
                _logger.DeleteOldLogs(_config.LogRetentionDays);
                _databaseManager = new DatabaseManager(_config.DatabasePath);
                _repository = new SqliteAnalysisResultRepository(_databaseManager);
                _adapterClient = new RemoteAdapterClient(_config);

                _server.Start(_config.TcpListenPort);
                lblListenPort.Text = $"Приём от Urit5160: порт {_config.TcpListenPort}";
                Log($"Приём от Urit5160 запущен на порту {_config.TcpListenPort}; адаптер {_config.AdapterHost}:{_config.AdapterPort}");
                // Notifications start only after receiving is running and the database is in
                // place.
                StartNotifications();
            }
            catch (Exception ex)
            {
                lblListenPort.Text = "Приём от Urit5160: не запущен";
                Log($"Ошибка запуска: {ex.Message}");
            }
        }

        /// <summary>
        /// Регистрация и опрос уведомлений шлюза, если они включены. Без HTTP API уведомлений
        /// программа работает дальше, а причина пишется в журнал.
        /// </summary>
        private void StartNotifications()
        {
            // ClientNotificationPoller.Start also checks NotificationsEnabled. This early return
            // additionally records in the log why nothing runs.
            if (!_config.NotificationsEnabled)
            {
                Log("Уведомления выключены");
                return;
            }

            try
            {
                // If the host cannot be built, the failure is logged and the adapter keeps working
                // without notifications. Both notification fields stay null, because
                // ApplyConfiguration cleared them beforehand.
                _notificationTransportHost = new Urit5160NotificationTransportHost(_config);
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                return;
            }

            // The poller stores notifications through the current _databaseManager, so it depends
            // on the database set up earlier in ApplyConfiguration.
            _notificationPoller = new ClientNotificationPoller(_notificationTransportHost.Transport,
                new Urit5160NotificationDatabase(_databaseManager),
                new Urit5160NotificationConfiguration(_config),
                Urit5160NotificationConstants.TablePrefix);
            _notificationPoller.NotificationReceived += (s, notification) => Log($"Уведомление: {notification.Message}");
            _notificationPoller.ErrorOccurred += (s, message) => Log($"Ошибка уведомлений: {message}");
            _notificationPoller.Start();
            Log($"Уведомления: опрос {Urit5160NotificationTransportHost.ResolveNotificationBaseUrl(_config)} каждые {_config.NotificationsPollingIntervalSeconds} с");
        }

        private void StopNotifications()
        {
            // The poller is stopped before the host is disposed because it fetches through the
            // host's Transport. The null checks allow calling this when nothing was started.
            _notificationPoller?.Stop();
            _notificationPoller = null;
            _notificationTransportHost?.Dispose();
            _notificationTransportHost = null;
        }

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            // Окно правит копию: при отмене текущая конфигурация остаётся как была.
            var serializer = new JavaScriptSerializer();
            // A JSON round trip of the public properties produces an independent copy, so edits in
            // the window never touch _config until they are saved.
            var copy = serializer.Deserialize<Urit5160AdapterConfiguration>(serializer.Serialize(_config));
            if (EditConfiguration(copy, false))
            {
                Log("Настройки сохранены");
                // Saved settings take effect at once, because receiving and notifications are
                // restarted with them.
                ApplyConfiguration();
            }
        }

        /// <summary>
        /// Результат анализатора: разбор ORU^R01, отправка адаптеру шлюза и запись в базу.
        /// Вызывается из потока приёма.
        /// </summary>
        private async void Server_MessageReceived(object sender, byte[] message)
        {
            // Снимок текущих настроек: они могут смениться, пока идёт отправка.
            var config = _config;
            var adapterClient = _adapterClient;
            var repository = _repository;
            // Because the handler is async void, nothing can await it, so every exception has to
            // be caught here and logged.
            try
            {
                var result = _parser.Parse(message);
                // The parser returns null for messages that are not ORU^R01 or that carry no
                // results.
                if (result == null)
                {
                    Log("Сообщение от анализатора пропущено: не ORU^R01 или без результатов");
                    return;
                }

                Log($"Результат от анализатора: образец {result.SpecimenId}, параметров: {result.Results.Count}");
                var sent = Hl7MessageBuilder.BuildOruR01Message(result, config.EquipmentId, config.SendingApplication);
                // The send comes before the save so that the stored row carries the ACK status and
                // control id. SendAsync does not throw for network trouble, so an unreachable
                // adapter still produces a row, with a null ACK text.
                var sendResult = await adapterClient.SendAsync(sent);
                // If saving throws, the outcome line below is skipped and only the error is
                // logged.
                await repository.SaveAnalysisResultAsync(result, sendResult, config.EquipmentId,
                    Encoding.UTF8.GetString(message), Encoding.UTF8.GetString(sent), sendResult.RawAck);

                Log(sendResult.Success
                    ? $"Образец {result.SpecimenId}: адаптер принял результат (ACK {sendResult.AckControlId})"
                    : $"Образец {result.SpecimenId}: результат не принят ({sendResult.Status}): {sendResult.Message}");
            }
            catch (Exception ex)
            {
                Log($"Ошибка обработки результата: {ex.Message}");
            }
        }

        /// <summary>
        /// This is reached only through RunOnUi, since connect and disconnect events come from the
        /// receiver.
        /// </summary>
        private void SetAnalyzerStatus(bool connected)
        {
            lblAnalyzerStatus.Text = connected ? "Анализатор подключён" : "Анализатор не подключён";
            lblAnalyzerStatus.ForeColor = connected ? Color.Green : Color.Gray;
            Log(connected ? "Анализатор подключился" : "Анализатор отключился");
        }

        /// <summary>
        /// Пишет событие в файл лога и в список окна; вызывается из любого потока.
        /// </summary>
        private void Log(string message)
        {
            _logger.Log(message);
            var line = $"{DateTime.Now:HH:mm:ss} {message}";
            // Setting TopIndex to the new item's index scrolls the list to the latest line. The
            // file entry above is written even when the window cannot take the UI update.
            RunOnUi(() => lstLog.TopIndex = lstLog.Items.Add(line));
        }

        private void RunOnUi(Action action)
        {
            // Before the handle exists, or after disposal, the action is dropped, since
            // BeginInvoke needs a window handle.
            if (IsDisposed || !IsHandleCreated)
                return;
            // BeginInvoke queues the action without blocking the calling thread. On the UI thread
            // the action runs at once.
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }
    }
}
