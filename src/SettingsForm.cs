/*
 * Shows a modal settings dialog that edits a Urit5160AdapterConfiguration in place. The
 * constructor builds the controls and fills them from the configuration, OK validates every field
 * and copies the values back only when all pass, and GetConfiguration hands the same object to the
 * caller. A connection test sends an HL7 test message built from the typed equipment code to the
 * HL7 port, parses the adapter's reply as an ACK and, when a repository was supplied, stores the
 * exchange. In first-run mode there is no control box and Esc is not bound, so the only ways out
 * are saving or the Exit button, which quits the application.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Data.Sqlite;
using EasyAnalyzerGateway.Core.Logging;
using EasyAnalyzerGateway.Core.Models;
using Urit5160.Configuration;
using Urit5160.Notifications;

namespace Urit5160
{
    /// <summary>
    /// Форма настроек адаптера
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Inputs and buttons are created in InitializeUI; LoadSettings and every handler assume it
        /// has already run.
        /// </summary>
        private TextBox txtAdapterHost;
        private TextBox txtAdapterPort;
        private TextBox txtAdapterHttpPort;
        private TextBox txtTcpListenPort;
        private TextBox txtEquipmentId;
        private TextBox txtLogRetentionDays;
        private CheckBox chkNotificationsEnabled;
        private TextBox txtNotificationsPollingInterval;
        private Button btnTestConnection;
        private Label lblConnectionStatus;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// The object the caller passed in, or a fresh default when null. BtnOK_Click writes into
        /// it directly, so the caller's instance changes on save and stays untouched on cancel or
        /// failed validation.
        /// </summary>
        private Urit5160AdapterConfiguration _config;
        /// <summary>
        /// Switches the dialog into first-run mode: different title and OK text, no control box, no
        /// Esc binding, and an Exit button instead of Cancel.
        /// </summary>
        private bool _isFirstRun;
        /// <summary>
        /// Optional; when null, test-connection exchanges are simply not stored.
        /// </summary>
        private IAnalysisResultRepository _analysisResultRepository;

        public SettingsForm(Urit5160AdapterConfiguration config, bool isFirstRun = false, IAnalysisResultRepository analysisResultRepository = null)
        {
            _config = config ?? new Urit5160AdapterConfiguration();
            _isFirstRun = isFirstRun;
            _analysisResultRepository = analysisResultRepository;
            // Controls must exist before LoadSettings writes into them, so these two calls must
            // stay in this order.
            InitializeUI();
            LoadSettings();
        }

        /// <summary>
        /// Lays out controls by hand from top to bottom: labels at x=20, inputs at x=150, and
        /// currentY advanced after each row, with extra height where a grey hint sits under a
        /// field.
        /// </summary>
        private void InitializeUI()
        {
            if (_isFirstRun)
            {
                Text = "Настройка адаптера (первый запуск)";
            }
            else
            {
                Text = "Настройки адаптера";
            }
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            if (_isFirstRun)
            {
                // Without the control box there is no close button in the title bar.
                ControlBox = false;
            }

            int leftMargin = 20;
            int topMargin = 20;
            int labelWidth = 120;
            int fieldWidth = 420;
            int spacing = 35;

            int currentY = topMargin;

            // Описание первого запуска
            if (_isFirstRun)
            {
                var lblDescription = new Label
                {
                    Text = "Для работы приложения необходимо настроить параметры подключения к адаптеру.",
                    Location = new Point(leftMargin, currentY),
                    Size = new Size(fieldWidth + 130, 40),
                    ForeColor = Color.DarkBlue
                };
                Controls.Add(lblDescription);
                // The description label is 40 pixels high, so adding 50 leaves a 10-pixel gap
                // before the first field.
                currentY += 50;
            }

            // Адрес адаптера
            var lblAdapterHost = new Label { Text = "Адрес адаптера:", Location = new Point(leftMargin, currentY), Size = new Size(labelWidth, 20) };
            txtAdapterHost = new TextBox { Location = new Point(150, currentY), Size = new Size(fieldWidth, 20) };
            Controls.Add(lblAdapterHost);
            Controls.Add(txtAdapterHost);
            currentY += spacing;

            var lblAdapterPort = new Label { Text = "Порт HL7 (результаты):", Location = new Point(leftMargin, currentY), Size = new Size(labelWidth, 20) };
            txtAdapterPort = new TextBox { Location = new Point(150, currentY), Size = new Size(100, 20) }; // Оставляем фиксированный размер для порта
            Controls.Add(lblAdapterPort);
            Controls.Add(txtAdapterPort);

            // Кнопка проверки соединения
            btnTestConnection = new Button
            {
                Text = "Проверить соединение",
                Location = new Point(260, currentY - 2),
                Size = new Size(160, 24)
            };
            // The test button sits on the HL7 port row, nudged up 2 pixels because it is taller
            // than the text box; it uses the host, HL7 port and equipment code fields.
            btnTestConnection.Click += BtnTestConnection_Click;
            Controls.Add(btnTestConnection);

            currentY += spacing;

            // HTTP API порт (для уведомлений)
            var lblAdapterHttpPort = new Label { Text = "Порт HTTP API:", Location = new Point(leftMargin, currentY), Size = new Size(labelWidth, 20) };
            txtAdapterHttpPort = new TextBox { Location = new Point(150, currentY), Size = new Size(100, 20) };
            // Unlike the other numeric boxes this one has no MaxLength; its 1–65535 range is
            // checked only on save.
            var lblAdapterHttpPortHint = new Label { Text = "(для уведомлений)", Location = new Point(260, currentY), Size = new Size(300, 20), ForeColor = Color.Gray, Font = new Font(Font.FontFamily, 8) };
            Controls.Add(lblAdapterHttpPort);
            Controls.Add(txtAdapterHttpPort);
            Controls.Add(lblAdapterHttpPortHint);
            currentY += spacing;

            // Код оборудования
            var lblEquipmentId = new Label { Text = "Код оборудования:", Location = new Point(leftMargin, currentY), Size = new Size(labelWidth, 20) };
            // MaxLength stops typing past the limit and TxtEquipmentId_TextChanged strips
            // disallowed characters, but the text can still be too short, so length and characters
            // are checked again on save and before a test.
            txtEquipmentId = new TextBox 
            { 
                Location = new Point(150, currentY), 
                Size = new Size(fieldWidth, 20),
                MaxLength = Urit5160EquipmentIdLimits.MaxLength
            };
            txtEquipmentId.TextChanged += TxtEquipmentId_TextChanged;
            Controls.Add(lblEquipmentId);
            Controls.Add(txtEquipmentId);
            
            // Подсказка под полем
            var lblEquipmentIdHint = new Label
            {
                Text = Urit5160EquipmentIdLimits.HintText,
                Location = new Point(150, currentY + 22),
                Size = new Size(300, 20),
                ForeColor = Color.Gray,
                Font = new Font(Font.FontFamily, 8)
            };
            Controls.Add(lblEquipmentIdHint);
            // The hint sits 22 pixels below the field, so this row gets 15 extra pixels.
            currentY += spacing + 15;

            // Порт для Urit5160
            var lblTcpListenPort = new Label { Text = "Порт для Urit5160:", Location = new Point(leftMargin, currentY), Size = new Size(labelWidth, 20) };
            // Five digits allow values up to 99999; the 1–65535 range is enforced only in
            // BtnOK_Click.
            txtTcpListenPort = new TextBox { Location = new Point(150, currentY), Size = new Size(100, 20), MaxLength = 5 };
            Controls.Add(lblTcpListenPort);
            Controls.Add(txtTcpListenPort);
            currentY += spacing;

            // Срок хранения логов
            var lblLogRetentionDays = new Label { Text = "Хранение логов (дни):", Location = new Point(leftMargin, currentY), Size = new Size(labelWidth, 20) };
            // Three digits allow up to 999; the 0–365 rule is checked on save.
            txtLogRetentionDays = new TextBox { Location = new Point(150, currentY), Size = new Size(100, 20), MaxLength = 3 };
            var lblLogRetentionDaysHint = new Label { Text = "(от 0 до 365 дней; 0 = без автоочистки, по умолчанию 90)", Location = new Point(150, currentY + 22), Size = new Size(350, 20), ForeColor = Color.Gray, Font = new Font(Font.FontFamily, 8) };
            Controls.Add(lblLogRetentionDays);
            Controls.Add(txtLogRetentionDays);
            Controls.Add(lblLogRetentionDaysHint);
            currentY += spacing + 15;

            // Уведомления от сервера
            chkNotificationsEnabled = new CheckBox
            {
                Text = "Получать уведомления от сервера",
                Location = new Point(leftMargin, currentY),
                Size = new Size(fieldWidth + 130, 22),
                AutoSize = false
            };
            Controls.Add(chkNotificationsEnabled);
            currentY += 28;

            // Интервал опроса уведомл. (сек)
            var lblNotificationsPollingInterval = new Label { Text = "Опрос уведомл. (сек):", Location = new Point(leftMargin, currentY), Size = new Size(labelWidth, 20) };
            // Four digits cap the typed value; the allowed range comes from the notification
            // constants, the same ones shown in the hint and checked on save.
            txtNotificationsPollingInterval = new TextBox { Location = new Point(150, currentY), Size = new Size(100, 20), MaxLength = 4 };
            var lblNotificationsPollingHint = new Label { Text = $"({Urit5160NotificationConstants.MinNotificationsPollingIntervalSeconds}-{Urit5160NotificationConstants.MaxNotificationsPollingIntervalSeconds})", Location = new Point(260, currentY), Size = new Size(160, 20), ForeColor = Color.Gray, Font = new Font(Font.FontFamily, 8) };
            Controls.Add(lblNotificationsPollingInterval);
            Controls.Add(txtNotificationsPollingInterval);
            Controls.Add(lblNotificationsPollingHint);
            currentY += spacing;

            // Статус соединения
            lblConnectionStatus = new Label
            {
                Text = "Соединение не проверено",
                Location = new Point(leftMargin, currentY),
                Size = new Size(fieldWidth + 130, 20),
                ForeColor = Color.Gray
            };
            // Starts grey as unchecked; BtnTestConnection_Click turns it orange while testing,
            // then green or red with the outcome.
            Controls.Add(lblConnectionStatus);
            currentY += spacing;

            // Расчет ширины кнопок с учетом длины текста
            int buttonWidth = 100;
            if (_isFirstRun)
            {
                // Only the first-run OK caption is long; its measured width plus 20 pixels of
                // padding widens both buttons, never below 100.
                buttonWidth = Math.Max(buttonWidth, TextRenderer.MeasureText("Сохранить и продолжить", Font).Width + 20);
            }
            int buttonSpacing = 10;
            // Right edge of the wide input fields: 150 + 420 = 570. With 100-pixel buttons Cancel
            // starts at 470 and OK at 470 - 100 - 10 = 360.
            int rightMargin = 150 + fieldWidth;
            int cancelX = rightMargin - buttonWidth;
            int okX = cancelX - buttonWidth - buttonSpacing;
            
            // Кнопки внизу - выровнены по правому краю полей
            btnOK = new Button
            {
                Text = _isFirstRun ? "Сохранить и продолжить" : "Сохранить",
                Location = new Point(okX, currentY),
                Size = new Size(buttonWidth, 30)
            };
            btnOK.Click += BtnOK_Click;
            Controls.Add(btnOK);

            if (_isFirstRun)
            {
                btnCancel = new Button
                {
                    Text = "Выход",
                    Location = new Point(cancelX, currentY),
                    Size = new Size(buttonWidth, 30)
                };
                // Exit calls Application.Exit instead of setting a DialogResult, closing the
                // application from inside the dialog.
                btnCancel.Click += (s, e) => Application.Exit();
            }
            else
            {
                // DialogResult on the button closes the dialog with Cancel without any handler,
                // leaving _config unchanged.
                btnCancel = new Button
                {
                    Text = "Отмена",
                    Location = new Point(cancelX, currentY),
                    Size = new Size(buttonWidth, 30),
                    DialogResult = DialogResult.Cancel
                };
            }
            Controls.Add(btnCancel);

            // Height is the last row's Y plus the 30-pixel buttons and a 20-pixel bottom margin;
            // the width is fixed at 600.
            ClientSize = new Size(600, currentY + 30 + 20);
            // Enter runs BtnOK_Click and therefore full validation, in both modes.
            AcceptButton = btnOK;
            if (!_isFirstRun)
            {
                CancelButton = btnCancel;
            }
            // Для первого запуска не устанавливаем CancelButton, чтобы предотвратить закрытие по Esc
        }

        /// <summary>
        /// Fills the inputs from _config and turns unset values into something editable: HL7 and
        /// HTTP ports of zero or less show as empty, the listen port falls back to its default, and
        /// a polling interval outside the allowed range, such as 0, is replaced by the default.
        /// </summary>
        private void LoadSettings()
        {
            txtAdapterHost.Text = _config.AdapterHost ?? string.Empty;
            txtAdapterPort.Text = _config.AdapterPort > 0 ? _config.AdapterPort.ToString() : string.Empty;
            txtAdapterHttpPort.Text = _config.AdapterHttpPort > 0 ? _config.AdapterHttpPort.ToString() : string.Empty;
            txtTcpListenPort.Text = _config.TcpListenPort > 0 ? _config.TcpListenPort.ToString() : Urit5160AdapterConfiguration.DefaultTcpListenPort.ToString();
            txtEquipmentId.Text = _config.EquipmentId ?? string.Empty;
            // Shown as stored, even outside 0–365; the check on save catches such a value.
            txtLogRetentionDays.Text = _config.LogRetentionDays.ToString();
            chkNotificationsEnabled.Checked = _config.NotificationsEnabled;
            int pollingInterval = _config.NotificationsPollingIntervalSeconds;
            if (pollingInterval < Urit5160NotificationConstants.MinNotificationsPollingIntervalSeconds || pollingInterval > Urit5160NotificationConstants.MaxNotificationsPollingIntervalSeconds)
                pollingInterval = Urit5160AdapterConfiguration.DefaultNotificationsPollingIntervalSeconds;
            txtNotificationsPollingInterval.Text = pollingInterval.ToString();
        }

        /// <summary>
        /// Validates all fields in one pass, collecting every error so the user sees them together,
        /// and writes to _config only when the list stays empty.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            var errors = new List<string>();

            // Проверка хоста/IP адреса
            if (string.IsNullOrWhiteSpace(txtAdapterHost.Text))
            {
                errors.Add("Адрес адаптера не указан");
            }
            else if (txtAdapterHost.Text.Length > 253) // Максимальная длина FQDN
            {
                errors.Add("Адрес адаптера слишком длинный (максимум 253 символа)");
            }
            else
            {
                // Валидация формата хоста/IP
                if (!IsValidHostOrIp(txtAdapterHost.Text.Trim()))
                {
                    // The format check uses the trimmed text, while the 253-character limit above
                    // counts the untrimmed text including surrounding spaces.
                    errors.Add("Адрес адаптера имеет неверный формат (ожидается IPv4 или hostname)");
                }
            }

            // Проверка порта
            if (string.IsNullOrWhiteSpace(txtAdapterPort.Text))
                errors.Add("Порт HL7");
            else if (!int.TryParse(txtAdapterPort.Text.Trim(), out int port) || port <= 0 || port > 65535)
                errors.Add("Порт HL7 (должно быть число от 1 до 65535)");

            // Both ports must parse as integers in 1–65535; an empty field reports just the field
            // name, while a non-number or out-of-range value adds the allowed range to the
            // message.
            if (string.IsNullOrWhiteSpace(txtTcpListenPort.Text))
                errors.Add("Порт для Urit5160");
            else if (!int.TryParse(txtTcpListenPort.Text.Trim(), out int tcpPort) || tcpPort <= 0 || tcpPort > 65535)
                errors.Add("Порт для Urit5160 (должно быть число от 1 до 65535)");

            // Retention accepts 0–365, where 0 disables cleanup; negative or non-numeric input and
            // values over 365 get separate messages.
            if (string.IsNullOrWhiteSpace(txtLogRetentionDays.Text))
                errors.Add("Срок хранения логов");
            else if (!int.TryParse(txtLogRetentionDays.Text.Trim(), out int days) || days < 0)
            {
                errors.Add("Срок хранения логов (должно быть число от 0 до 365, 0 = без автоочистки)");
            }
            else if (days > 365)
            {
                errors.Add("Срок хранения логов не может превышать 365 дней");
            }

            // Валидация порта и интервала для уведомлений
            if (chkNotificationsEnabled.Checked)
            {
                // With notifications on, the HTTP API port becomes required; with them off an
                // empty field is allowed and saved as 0.
                if (string.IsNullOrWhiteSpace(txtAdapterHttpPort.Text))
                    errors.Add("Порт HTTP API (нужен для уведомлений)");
                else if (!int.TryParse(txtAdapterHttpPort.Text.Trim(), out int httpPort) || httpPort <= 0 || httpPort > 65535)
                    errors.Add("Порт HTTP API (должно быть число от 1 до 65535)");
            }
            else
            {
                // Если уведомления выключены, порт HTTP API опционален, но если указан - проверяем корректность
                if (!string.IsNullOrWhiteSpace(txtAdapterHttpPort.Text))
                {
                    if (!int.TryParse(txtAdapterHttpPort.Text.Trim(), out int httpPort) || httpPort <= 0 || httpPort > 65535)
                        errors.Add("Порт HTTP API (должно быть число от 1 до 65535)");
                }
            }
            // The polling interval is checked even with notifications off, so an invalid value
            // blocks saving either way; an empty field fails int.TryParse and is reported here.
            if (!int.TryParse(txtNotificationsPollingInterval.Text.Trim(), out int notifInterval) || notifInterval < Urit5160NotificationConstants.MinNotificationsPollingIntervalSeconds || notifInterval > Urit5160NotificationConstants.MaxNotificationsPollingIntervalSeconds)
                errors.Add($"Опрос уведомлений (от {Urit5160NotificationConstants.MinNotificationsPollingIntervalSeconds} до {Urit5160NotificationConstants.MaxNotificationsPollingIntervalSeconds} секунд)");

            // Валидация Equipment ID
            if (string.IsNullOrWhiteSpace(txtEquipmentId.Text))
            {
                errors.Add("Код оборудования");
            }
            else
            {
                // Length and characters are judged on the trimmed value, the same value that is
                // saved.
                string equipmentId = txtEquipmentId.Text.Trim();
                if (equipmentId.Length < Urit5160EquipmentIdLimits.MinLength || equipmentId.Length > Urit5160EquipmentIdLimits.MaxLength)
                {
                    errors.Add($"Код оборудования (должен быть от {Urit5160EquipmentIdLimits.MinLength} до {Urit5160EquipmentIdLimits.MaxLength} символов)");
                }
                else if (!IsValidEquipmentId(equipmentId))
                {
                    errors.Add("Код оборудования (разрешены только A-Z, a-z, 0-9, -, _)");
                }
            }

            if (errors.Count > 0)
            {
                // Поля остаются как введены, чтобы пользователь исправил только ошибочные.
                MessageBox.Show($"Необходимо исправить следующие поля:\n- {string.Join("\n- ", errors)}", 
                    "Ошибка валидации", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Each int.Parse here runs only after the matching TryParse check passed, so none can
            // throw; an empty HTTP port is stored as 0, which LoadSettings shows as empty again.
            _config.AdapterHost = txtAdapterHost.Text.Trim();
            _config.AdapterPort = int.Parse(txtAdapterPort.Text.Trim());
            _config.AdapterHttpPort = string.IsNullOrWhiteSpace(txtAdapterHttpPort.Text) ? 0 : int.Parse(txtAdapterHttpPort.Text.Trim());
            _config.TcpListenPort = int.Parse(txtTcpListenPort.Text.Trim());
            _config.EquipmentId = txtEquipmentId.Text.Trim();
            _config.LogRetentionDays = int.Parse(txtLogRetentionDays.Text.Trim());
            _config.NotificationsEnabled = chkNotificationsEnabled.Checked;
            // The notification server URL is cleared on every save; this form has no field for it.
            _config.NotificationServerBaseUrl = null;
            _config.NotificationsPollingIntervalSeconds = int.Parse(txtNotificationsPollingInterval.Text.Trim());

            // Setting DialogResult before Close makes ShowDialog return OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns the same instance held in _config, so after OK it carries the edited values and
        /// otherwise the values the dialog was opened with.
        /// </summary>
        public Urit5160AdapterConfiguration GetConfiguration()
        {
            return _config;
        }

        /// <summary>
        /// Checks only what the test needs: host present (its format is not checked here), HL7 port
        /// in range, and a valid equipment code. It then locks the host, port and button while the
        /// test runs and reports the outcome in lblConnectionStatus; the finally block unlocks them
        /// on every path.
        /// </summary>
        private async void BtnTestConnection_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtAdapterHost.Text))
            {
                MessageBox.Show("Введите адрес адаптера", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtAdapterHost.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(txtAdapterPort.Text))
            {
                MessageBox.Show("Введите порт адаптера", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtAdapterPort.Focus();
                return;
            }

            if (!int.TryParse(txtAdapterPort.Text.Trim(), out int port) || port <= 0 || port > 65535)
            {
                MessageBox.Show("Порт должен быть числом от 1 до 65535", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtAdapterPort.Focus();
                return;
            }

            // Проверяем Equipment ID
            if (string.IsNullOrWhiteSpace(txtEquipmentId.Text))
            {
                MessageBox.Show("Для проверки соединения необходимо указать код оборудования", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtEquipmentId.Focus();
                return;
            }

            string equipmentId = txtEquipmentId.Text.Trim();
            // Same rules as on save: trimmed length within the limits and only A-Z, a-z, 0-9, '-'
            // and '_'.
            if (equipmentId.Length < Urit5160EquipmentIdLimits.MinLength || equipmentId.Length > Urit5160EquipmentIdLimits.MaxLength || !IsValidEquipmentId(equipmentId))
            {
                MessageBox.Show($"Код оборудования должен быть от {Urit5160EquipmentIdLimits.MinLength} до {Urit5160EquipmentIdLimits.MaxLength} символов (A-Z, a-z, 0-9, -, _)", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtEquipmentId.Focus();
                return;
            }

            // The equipment code box stays editable during the test; the value sent was already
            // read into equipmentId.
            btnTestConnection.Enabled = false;
            txtAdapterHost.Enabled = false;
            txtAdapterPort.Enabled = false;
            lblConnectionStatus.Text = "Проверка соединения...";
            lblConnectionStatus.ForeColor = Color.DarkOrange;
            Cursor = Cursors.WaitCursor;

            try
            {
                string host = txtAdapterHost.Text.Trim();
                var result = await TestConnectionAsync(host, port, equipmentId);

                // Green only for a successful send with an Accepted ACK. Error or Rejected show
                // the adapter's message, and any other status, such as Unavailable after a
                // timeout, shows the message built by TestConnectionAsync.
                if (result.Success && result.Status == AckStatus.Accepted)
                {
                    lblConnectionStatus.Text = $"✓ Соединение с {host}:{port} установлено, HL7 сообщение принято адаптером";
                    lblConnectionStatus.ForeColor = Color.Green;
                }
                else if (result.Status == AckStatus.Error || result.Status == AckStatus.Rejected)
                {
                    lblConnectionStatus.Text = $"✗ Адаптер вернул ошибку: {result.Message}";
                    lblConnectionStatus.ForeColor = Color.Red;
                }
                else
                {
                    lblConnectionStatus.Text = $"✗ {result.Message}";
                    lblConnectionStatus.ForeColor = Color.Red;
                }
            }
            catch (Exception ex)
            {
                // TestConnectionAsync converts exceptions inside its try block into a SendResult;
                // this keeps the label updated if anything else throws.
                lblConnectionStatus.Text = $"✗ Ошибка: {ex.Message}";
                lblConnectionStatus.ForeColor = Color.Red;
            }
            finally
            {
                btnTestConnection.Enabled = true;
                txtAdapterHost.Enabled = true;
                txtAdapterPort.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Performs one round trip: connect, write the test message, read one reply, parse it as an
        /// ACK, optionally store the exchange, and return a SendResult. Timeouts, socket errors and
        /// other exceptions all come back as a SendResult with Status Unavailable instead of being
        /// thrown.
        /// </summary>
        private async Task<SendResult> TestConnectionAsync(string host, int port, string equipmentId)
        {
            System.Net.Sockets.TcpClient tcpClient = null;
            System.Net.Sockets.NetworkStream stream = null;

            try
            {

                // Создаем тестовое HL7 сообщение
                byte[] testMessage = Hl7MessageBuilder.BuildTestHl7Message(equipmentId);
                // The same bytes are decoded as UTF-8 text only so they can be stored with the
                // result.
                string testMessageText = Encoding.UTF8.GetString(testMessage);

                // Отправляем тестовое HL7 сообщение на указанный порт адаптера
                tcpClient = new System.Net.Sockets.TcpClient();
                // These timeouts govern synchronous socket calls; the awaited connect and read
                // below are bounded by the Task.Delay races instead.
                tcpClient.SendTimeout = 5000; // 5 секунд таймаут на отправку
                tcpClient.ReceiveTimeout = 5000; // 5 секунд таймаут на прием

                // Подключаемся с таймаутом
                var connectTask = tcpClient.ConnectAsync(host, port);
                // Connect is raced against a 5-second delay; if the delay wins, the method returns
                // and the finally block closes the client.
                var timeoutTask = Task.Delay(5000);
                var completedTask = await Task.WhenAny(connectTask, timeoutTask);

                if (completedTask != connectTask)
                {
                    return new SendResult
                    {
                        Success = false,
                        Status = AckStatus.Unavailable,
                        Message = $"Не удалось подключиться к {host}:{port} (таймаут 5 сек)",
                        RawAck = null,
                        AckControlId = null
                    };
                }

                // Awaiting the finished task rethrows a connect failure, such as a refused
                // connection, which the SocketException catch turns into a network-error result.
                await connectTask;

                if (!tcpClient.Connected)
                {
                    return new SendResult
                    {
                        Success = false,
                        Status = AckStatus.Unavailable,
                        Message = $"Не удалось установить соединение с {host}:{port}",
                        RawAck = null,
                        AckControlId = null
                    };
                }

                // Отправляем тестовое сообщение
                stream = tcpClient.GetStream();
                await stream.WriteAsync(testMessage, 0, testMessage.Length);
                await stream.FlushAsync();

                // Читаем ACK ответ от адаптера
                byte[] ackBuffer = new byte[4096];
                // A single read of up to 4096 bytes is taken as the whole reply, raced against a
                // 10-second delay.
                var readTask = stream.ReadAsync(ackBuffer, 0, ackBuffer.Length);
                var readTimeoutTask = Task.Delay(10000); // 10 секунд таймаут на чтение ACK
                var completedReadTask = await Task.WhenAny(readTask, readTimeoutTask);

                if (completedReadTask != readTask)
                {
                    return new SendResult
                    {
                        Success = false,
                        Status = AckStatus.Unavailable,
                        Message = $"Адаптер {host}:{port} не отвечает (таймаут 10 сек). Возможно, адаптер недоступен или перегружен.",
                        RawAck = null,
                        AckControlId = null
                    };
                }

                // readTask has already finished, so this returns its byte count at once; 0 means
                // the adapter closed the connection without replying.
                int bytesRead = await readTask;

                if (bytesRead > 0)
                {
                    // Парсим ACK ответ
                    string ackResponse = Encoding.UTF8.GetString(ackBuffer, 0, bytesRead);
                    // Whatever the parser returns, including a Rejected or Error ACK, is stored
                    // and returned unchanged.
                    var ackResult = RemoteAdapterClient.ParseAckResponse(ackResponse);

                    // Сохраняем тестовое сообщение в БД
                    if (_analysisResultRepository != null)
                    {
                        try
                        {
                            // Test exchanges are stored with no specimen or sample type, so the
                            // record carries only the equipment code, the sent text and the raw
                            // reply.
                            var testResult = new AnalysisResult
                            {
                                SpecimenId = null,
                                SampleType = null
                            };
                            await _analysisResultRepository.SaveAnalysisResultAsync(
                                testResult,
                                ackResult,
                                equipmentId,
                                null,
                                testMessageText,
                                ackResponse
                            );
                        }
                        catch (Exception dbEx)
                        {
                            // A storage failure goes only to debug output, so it never changes the
                            // connection result shown to the user.
                            System.Diagnostics.Debug.WriteLine($"Failed to save test message to database: {dbEx.Message}");
                        }
                    }

                    return ackResult;
                }
                else
                {
                    // ACK не получен
                    var noAckResult = new SendResult
                    {
                        Success = false,
                        Status = AckStatus.Unavailable,
                        Message = "HL7 сообщение отправлено, но ACK не получен от адаптера",
                        RawAck = "",
                        AckControlId = null
                    };

                    // Сохраняем тестовое сообщение в БД (без ACK)
                    if (_analysisResultRepository != null)
                    {
                        try
                        {
                            var testResult = new AnalysisResult
                            {
                                SpecimenId = null,
                                SampleType = null
                            };
                            // The no-reply case is stored too, with null reply text, while the
                            // returned result carries an empty RawAck.
                            await _analysisResultRepository.SaveAnalysisResultAsync(
                                testResult,
                                noAckResult,
                                equipmentId,
                                null,
                                testMessageText,
                                null
                            );
                        }
                        catch (Exception dbEx)
                        {
                            System.Diagnostics.Debug.WriteLine($"Failed to save test message to database: {dbEx.Message}");
                        }
                    }

                    return noAckResult;
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Socket errors get a network-error prefix and any other exception a generic one;
                // both are reported as Unavailable.
                return new SendResult
                {
                    Success = false,
                    Status = AckStatus.Unavailable,
                    Message = $"Сетевая ошибка: {ex.Message}",
                    RawAck = null,
                    AckControlId = null
                };
            }
            catch (Exception ex)
            {
                return new SendResult
                {
                    Success = false,
                    Status = AckStatus.Unavailable,
                    Message = $"Ошибка: {ex.Message}",
                    RawAck = null,
                    AckControlId = null
                };
            }
            finally
            {
                // Runs on every return path, including the timeout returns, so the socket is
                // closed even when a connect or read is still pending.
                stream?.Close();
                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Strips every character IsValidEquipmentIdChar rejects, whether typed or pasted, and
        /// keeps the caret near its place: "AB#C" with the caret at 4 becomes "ABC" with the caret
        /// at min(4, 3) = 3. Assigning Text raises TextChanged again, but that pass finds nothing
        /// to remove, so it stops after one extra call.
        /// </summary>
        private void TxtEquipmentId_TextChanged(object sender, EventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;
            int cursorPos = textBox.SelectionStart;
            string originalText = textBox.Text;
            string filteredText = string.Empty;
            
            // Фильтруем недопустимые символы
            foreach (char c in originalText)
            {
                if (IsValidEquipmentIdChar(c))
                {
                    filteredText += c;
                }
            }
            
            if (filteredText != originalText)
            {
                textBox.Text = filteredText;
                textBox.SelectionStart = Math.Min(cursorPos, filteredText.Length);
            }
            
            // Визуальная индикация валидности
            if (string.IsNullOrEmpty(filteredText))
            {
                // Colour is feedback only: white when empty, light green when the length is within
                // the limits, light yellow otherwise; by this point every character is allowed.
                textBox.BackColor = Color.White;
            }
            else if (filteredText.Length >= Urit5160EquipmentIdLimits.MinLength && filteredText.Length <= Urit5160EquipmentIdLimits.MaxLength)
            {
                textBox.BackColor = Color.LightGreen;
            }
            else
            {
                textBox.BackColor = Color.LightYellow;
            }
        }

        /// <summary>
        /// Only ASCII ranges are compared, so letters from other alphabets, which char.IsLetter
        /// would accept, are rejected.
        /// </summary>
        private bool IsValidEquipmentIdChar(char c)
        {
            return (c >= 'A' && c <= 'Z') ||
                   (c >= 'a' && c <= 'z') ||
                   (c >= '0' && c <= '9') ||
                   c == '-' ||
                   c == '_';
        }

        /// <summary>
        /// Repeats the length check so the method stands on its own; its callers in this form check
        /// length first, so for them the character loop decides.
        /// </summary>
        private bool IsValidEquipmentId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length < Urit5160EquipmentIdLimits.MinLength || id.Length > Urit5160EquipmentIdLimits.MaxLength)
                return false;
            
            foreach (char c in id)
            {
                if (!IsValidEquipmentIdChar(c))
                    return false;
            }
            
            return true;
        }

        /// <summary>
        /// A string made only of digits and dots must be a strict IPv4 address, so "192.168.1" is
        /// rejected rather than treated as a hostname. Anything else must use only ASCII letters,
        /// digits, dots and hyphens and must not start or end with a dot or hyphen, so underscores,
        /// a port suffix such as "host:2575" and IPv6 addresses are rejected.
        /// </summary>
        private bool IsValidHostOrIp(string host)
        {
            // Простая валидация: проверяем, что это либо IPv4, либо hostname
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            // Если есть только цифры и точки, пытаемся распарсить как IPv4
            if (LooksLikeIP(host))
            {
                // Проверяем, что это валидный IPv4
                return IsValidIPv4(host);
            }

            // Если не похоже на IP, проверяем как hostname
            // Hostname не должен начинаться/заканчиваться точкой или дефисом
            if (host.StartsWith(".") || host.EndsWith(".") || host.StartsWith("-") || host.EndsWith("-"))
            {
                return false;
            }

            // Проверяем, что содержит только допустимые символы для hostname
            foreach (char c in host)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || 
                      (c >= '0' && c <= '9') || c == '.' || c == '-'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only picks which rule set applies; it also returns true for strings like "..." or "1.2",
        /// which IsValidIPv4 then rejects.
        /// </summary>
        private bool LooksLikeIP(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            // Проверяем, что строка содержит только цифры и точки
            foreach (char c in str)
            {
                if (!((c >= '0' && c <= '9') || c == '.'))
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsValidIPv4(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                return false;
            }

            string[] parts = ip.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }

            foreach (string part in parts)
            {
                if (!int.TryParse(part, out int octet))
                {
                    return false;
                }

                if (octet < 0 || octet > 255)
                {
                    return false;
                }

                // Проверяем на ведущие нули (кроме случая "0" как отдельного октета)
                if (part.Length > 1 && part[0] == '0')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
