/*
 * Sends two framed messages to Urit5160TcpServer in a single TCP write. The test reads
 * acknowledgements until the second one appears or five seconds pass, then waits for both
 * MessageReceived events. The server has to split the stream on framing, answer each message with
 * MSA|AA and that message's control id, and raise the messages in the order they arrived.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Urit5160.Communication;
using Xunit;

namespace Urit5160.Tests
{
    public class Urit5160TcpServerTests
    {
        [Fact]
        public async Task TwoMessagesInOneWrite_EachGetsAckWithItsControlId()
        {
            var port = TestHl7.FreePort();
            // MessageReceived may fire on a thread other than the test's, so the queue is
            // concurrent.
            var received = new ConcurrentQueue<string>();
            using (var server = new Urit5160TcpServer())
            using (var client = new TcpClient())
            {
                server.MessageReceived += (s, message) => received.Enqueue(Encoding.UTF8.GetString(message));
                server.Start(port);
                await client.ConnectAsync("127.0.0.1", port);

                var first = TestHl7.Frame("MSH|^~\\&|URIT5160|LAB|||20261215||ORU^R01|CTRL-1|P|2.3.1\r");
                var second = TestHl7.Frame("MSH|^~\\&|URIT5160|LAB|||20261215||ORU^R01|CTRL-2|P|2.3.1\r");
                var both = new byte[first.Length + second.Length];
                first.CopyTo(both, 0);
                second.CopyTo(both, first.Length);
                var stream = client.GetStream();
                await stream.WriteAsync(both, 0, both.Length);

                var acks = new StringBuilder();
                var buffer = new byte[4096];
                var watch = Stopwatch.StartNew();
                // One read may return one ACK, both ACKs or part of one, so text is collected
                // until the second control id shows up.
                while (!acks.ToString().Contains("MSA|AA|CTRL-2") && watch.ElapsedMilliseconds < 5000)
                    acks.Append(Encoding.UTF8.GetString(buffer, 0, await stream.ReadAsync(buffer, 0, buffer.Length)));
                // Events may arrive after the ACKs, so this loop waits for them within the same
                // five-second budget.
                while (received.Count < 2 && watch.ElapsedMilliseconds < 5000)
                    await Task.Delay(20);

                Assert.Contains("MSA|AA|CTRL-1\r", acks.ToString());
                Assert.Contains("MSA|AA|CTRL-2\r", acks.ToString());
                Assert.Equal(2, received.Count);
                Assert.Contains("|CTRL-1|", received.ToArray()[0]);
            }
        }
    }
}
