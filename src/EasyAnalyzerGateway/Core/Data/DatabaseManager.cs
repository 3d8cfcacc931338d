/*
 * Prepares the SQLite database file. The constructor resolves the path, creates the folder, opens
 * a connection once and creates the analysis_results table if it is absent. GetConnection then
 * hands out a newly opened connection for each use. Callers can therefore rely on the table
 * already existing when they get a connection.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>
    /// Файл базы SQLite адаптера: создаёт папку, файл и таблицы, выдаёт открытые соединения.
    /// </summary>
    public class DatabaseManager
    {
        private readonly string _connectionString;

        /// <summary>
        /// Относительный путь отсчитывается от папки программы, как и adapter_config.json.
        /// </summary>
        public DatabaseManager(string databasePath)
        {
            // Empty or whitespace paths are rejected before any file or folder is touched.
            if (string.IsNullOrWhiteSpace(databasePath))
                throw new ArgumentException("Не задан путь к базе данных", nameof(databasePath));

            // An absolute path is kept as given, since Path.Combine ignores the base directory in
            // that case.
            var fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, databasePath);
            // This creates any absent folders along the path and does nothing if they already
            // exist. The database file itself appears when SQLite first opens the connection
            // below.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            _connectionString = new SQLiteConnectionStringBuilder { DataSource = fullPath }.ToString();

            // Creating the table here means every later GetConnection finds analysis_results ready
            // for inserts.
            using (var connection = GetConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"CREATE TABLE IF NOT EXISTS analysis_results (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    created_at TEXT NOT NULL,
                    equipment_id TEXT,
                    specimen_id TEXT,
                    sample_type TEXT,
                    analysis_datetime TEXT,
                    results TEXT,
                    ack_status TEXT,
                    ack_control_id TEXT,
                    analyzer_message TEXT,
                    sent_message TEXT,
                    ack_message TEXT)";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Новое открытое соединение; закрывает вызывающий.
        /// </summary>
        public SQLiteConnection GetConnection()
        {
            var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            return connection;
        }
    }
}
