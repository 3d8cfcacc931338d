/*
 * Follows one result from start to finish. The analyzer's ORU^R01 is parsed, then
 * Hl7MessageBuilder rebuilds it with the configured equipment id. RemoteAdapterClient sends it
 * over TCP to a local Urit5160TcpServer, and SqliteAnalysisResultRepository stores it together
 * with the ACK. A second test points the client at a port where nothing listens and expects an
 * Unavailable result instead of an exception.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Data;
using EasyAnalyzerGateway.Core.Data.Sqlite;
using EasyAnalyzerGateway.Core.Models;
using Urit5160.Communication;
using Urit5160.Configuration;
using Urit5160.Parsers;
using Xunit;

namespace Urit5160.Tests
{
    public class ResultForwardingTests
    {
        [Fact]
        public async Task AnalyzerResult_IsSentToAdapterAcceptedAndSaved()
        {
            var port = TestHl7.FreePort();
            using (var adapter = new Urit5160TcpServer())
            {
                // The server must be listening before SendAsync; otherwise the connection is
                // refused, as in the second test.
                adapter.Start(port);
                var config = new Urit5160AdapterConfiguration { AdapterHost = "localhost", AdapterPort = port, EquipmentId = "URIT-01" };
                var analyzerMessage = TestHl7.Frame(TestHl7.AnalyzerOruR01);

                var result = new Urit5160OruR01Parser().Parse(analyzerMessage);
                var sent = Hl7MessageBuilder.BuildOruR01Message(result, config.EquipmentId, config.SendingApplication);
                var sendResult = await new RemoteAdapterClient(config).SendAsync(sent);
                var databaseManager = new DatabaseManager(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db"));
                // The raw analyzer bytes and the rebuilt message are both stored as text, next to
                // the parsed result and the send outcome.
                await new SqliteAnalysisResultRepository(databaseManager).SaveAnalysisResultAsync(result, sendResult,
                    config.EquipmentId, Encoding.UTF8.GetString(analyzerMessage), Encoding.UTF8.GetString(sent), sendResult.RawAck);

                Assert.Equal(AckStatus.Accepted, sendResult.Status);
                Assert.True(sendResult.Success);
                var sentResult = new Urit5160OruR01Parser().Parse(sent);
                Assert.Equal("240517-015", sentResult.SpecimenId);
                // The rebuilt message is parsed back and its results are compared with the
                // original ones, which shows that rebuilding drops or alters no parameter.
                Assert.Equal(result.Results, sentResult.Results);
                Assert.Contains("|URIT-01|", Encoding.UTF8.GetString(sent));
                // The acknowledged control id is the one written into the rebuilt MSH segment
                // right after ORU^R01.
                Assert.Contains("|ORU^R01|" + sendResult.AckControlId + "|P|", Encoding.UTF8.GetString(sent));
                using (var connection = databaseManager.GetConnection())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT ack_control_id FROM analysis_results WHERE specimen_id = '240517-015'";
                    Assert.Equal(sendResult.AckControlId, command.ExecuteScalar());
                }
            }
        }

        [Fact]
        public async Task RefusedConnection_ComesBackUnavailable()
        {
            // FreePort gives a port with nothing bound to it, so the connection attempt is
            // refused.
            var config = new Urit5160AdapterConfiguration { AdapterHost = "localhost", AdapterPort = TestHl7.FreePort(), EquipmentId = "URIT-01" };

            var sendResult = await new RemoteAdapterClient(config).SendAsync(Hl7MessageBuilder.BuildTestHl7Message(config.EquipmentId));

            Assert.False(sendResult.Success);
            Assert.Equal(AckStatus.Unavailable, sendResult.Status);
        }
    }
}
