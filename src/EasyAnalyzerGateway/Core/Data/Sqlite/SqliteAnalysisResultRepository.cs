/*
 * Saves each analysis result, together with its delivery outcome, as one row of analysis_results.
 * The synchronous SQLite work runs on a thread-pool task and uses a new connection per call from
 * the shared DatabaseManager. Every value is bound as a parameter.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Data.Sqlite
{
    /// <summary>
    /// Хранит результаты анализов в таблице analysis_results базы SQLite.
    /// </summary>
    public class SqliteAnalysisResultRepository : IAnalysisResultRepository
    {
        private readonly DatabaseManager _databaseManager;
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public SqliteAnalysisResultRepository(DatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        }

        public Task SaveAnalysisResultAsync(AnalysisResult result, SendResult sendResult, string equipmentId,
            string analyzerMessage, string sentMessage, string ackMessage)
        {
            // Task.Run keeps the blocking insert off the caller's thread. Exceptions surface when
            // the returned task is awaited.
            return Task.Run(() =>
            {
                using (var connection = _databaseManager.GetConnection())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"INSERT INTO analysis_results
                        (created_at, equipment_id, specimen_id, sample_type, analysis_datetime, results,
                         ack_status, ack_control_id, analyzer_message, sent_message, ack_message)
                        VALUES (@createdAt, @equipmentId, @specimenId, @sampleType, @analysisDateTime, @results,
                         @ackStatus, @ackControlId, @analyzerMessage, @sentMessage, @ackMessage)";
                    // Local time is written as yyyy-MM-dd HH:mm:ss with the invariant culture, so
                    // text order matches time order.
                    command.Parameters.AddWithValue("@createdAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@equipmentId", equipmentId);
                    // With a null result, specimen, sample type, analysis time and results are all
                    // bound as null. Likewise, a null sendResult leaves status and control id
                    // null.
                    command.Parameters.AddWithValue("@specimenId", result?.SpecimenId);
                    command.Parameters.AddWithValue("@sampleType", result?.SampleType);
                    // The null-conditional covers the whole chain, so a null result binds null
                    // instead of formatting a date.
                    command.Parameters.AddWithValue("@analysisDateTime", result?.AnalysisDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    // Results are stored as a JSON object. A single entry "6690-2^WBC" = "7.12"
                    // becomes {"6690-2^WBC":"7.12"}.
                    command.Parameters.AddWithValue("@results", result == null ? null : _serializer.Serialize(result.Results));
                    // The enum name, such as "Accepted", is stored rather than its number.
                    command.Parameters.AddWithValue("@ackStatus", sendResult?.Status.ToString());
                    command.Parameters.AddWithValue("@ackControlId", sendResult?.AckControlId);
                    command.Parameters.AddWithValue("@analyzerMessage", analyzerMessage);
                    command.Parameters.AddWithValue("@sentMessage", sentMessage);
                    command.Parameters.AddWithValue("@ackMessage", ackMessage);
                    command.ExecuteNonQuery();
                }
            });
        }
    }
}
