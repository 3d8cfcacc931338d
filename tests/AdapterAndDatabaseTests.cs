/*
 * Checks three pieces in isolation: how ParseAckResponse maps MSA codes, a round trip of one
 * analysis result through SqliteAnalysisResultRepository into a new SQLite file, and FileLogger's
 * cleanup of logs by age. Each test uses its own GUID-named file or folder, so runs start empty
 * and do not interfere with each other.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Data.Sqlite;
using EasyAnalyzerGateway.Core.Logging;
using EasyAnalyzerGateway.Core.Models;
using Xunit;

namespace Urit5160.Tests
{
    public class AdapterAndDatabaseTests
    {
        [Fact]
        public void ParseAckResponse_MapsMsaCodes()
        {
            // The leading 0x0B and the trailing 0x1C and CR must be trimmed. This MSA has no third
            // field, so only the control id is checked.
            var accepted = RemoteAdapterClient.ParseAckResponse("\x0B" + "MSH|^~\\&|GW||||20261215||ACK|A1|P|2.3.1\rMSA|AA|C42\r\x1C\r");
            // MSA-3 is carried into Message, and AE maps to Error with Success false.
            var error = RemoteAdapterClient.ParseAckResponse("MSH|^~\\&|GW||||20261215||ACK|A2|P|2.3.1\rMSA|AE|C43|Неизвестный код оборудования\r");
            // A reply with no MSA segment at all yields Unavailable.
            var noMsa = RemoteAdapterClient.ParseAckResponse("MSH|^~\\&|GW||||20261215||ACK|A3|P|2.3.1\r");

            Assert.True(accepted.Success);
            Assert.Equal(AckStatus.Accepted, accepted.Status);
            Assert.Equal("C42", accepted.AckControlId);
            Assert.False(error.Success);
            Assert.Equal(AckStatus.Error, error.Status);
            Assert.Equal("Неизвестный код оборудования", error.Message);
            Assert.Equal(AckStatus.Unavailable, noMsa.Status);
        }

        [Fact]
        public async Task SavedAnalysisResult_IsReadBackFromTheDatabase()
        {
            // A relative path exercises resolution against the base directory, and the GUID name
            // gives each run an empty database.
            var relativePath = Path.Combine("data", Guid.NewGuid().ToString("N") + ".db");
            var databaseManager = new DatabaseManager(relativePath);
            var result = new AnalysisResult { SpecimenId = "240517-015" };
            result.Results["6690-2^WBC"] = "7.12";

            await new SqliteAnalysisResultRepository(databaseManager).SaveAnalysisResultAsync(result,
                new SendResult { Status = AckStatus.Accepted, AckControlId = "C42" }, "URIT-01", "analyzer", "sent", "ack");

            // Confirms that the relative path was resolved against the application base directory.
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath)));
            using (var connection = databaseManager.GetConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT equipment_id, specimen_id, results, ack_status, ack_control_id, analyzer_message, sent_message, ack_message FROM analysis_results";
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // The dictionary comes back as its JSON text and the status as the enum name.
                    Assert.Equal(new object[] { "URIT-01", "240517-015", "{\"6690-2^WBC\":\"7.12\"}", "Accepted", "C42", "analyzer", "sent", "ack" },
                        new object[] { reader[0], reader[1], reader[2], reader[3], reader[4], reader[5], reader[6], reader[7] });
                    // Exactly one row is expected, since the database file is new.
                    Assert.False(reader.Read());
                }
            }
        }

        [Fact]
        public void DeleteOldLogs_KeepsRecentFilesAndZeroKeepsAll()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var logger = new FileLogger(directory);
            logger.Log("запуск");
            var oldFile = Path.Combine(directory, "2026-01-01.log");
            File.WriteAllText(oldFile, "старый");
            // Age is set through the last write time, which is the value DeleteOldLogs compares.
            File.SetLastWriteTime(oldFile, DateTime.Now.AddDays(-10));

            // Zero retention must leave every file in place, however old.
            logger.DeleteOldLogs(0);
            Assert.True(File.Exists(oldFile));

            logger.DeleteOldLogs(5);
            Assert.False(File.Exists(oldFile));
            // Only the file written by Log above remains, because it was written just now.
            Assert.Single(Directory.GetFiles(directory, "*.log"));
            Directory.Delete(directory, true);
        }
    }
}
