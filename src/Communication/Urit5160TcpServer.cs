/*
 * Accepts TCP connections from the analyzer, cuts each byte stream into MLLP-framed HL7 messages,
 * answers every non-empty message with an HL7 ACK on the same socket, and then passes the raw
 * payload to MessageReceived subscribers. Start opens the listener and launches AcceptLoopAsync,
 * which starts one HandleClientAsync task per connection. Stop and Dispose end all of these loops
 * through the shared _isRunning flag and cancellation token. Inside a connection,
 * ReadMllpMessageAsync and TryConsumeMllp carry framing state and leftover bytes between reads, so
 * message boundaries need not match TCP read boundaries.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Urit5160.Communication
{
    /// <summary>
    /// TCP сервер для приёма данных по протоколу MLLP с анализатора Urit5160.
    /// Слушает на порту и принимает HL7 сообщения.
    /// </summary>
    public class Urit5160TcpServer : IDisposable
    {
        /// <summary>
        /// MLLP framing bytes: a message travels as the start byte, then the HL7 payload, then the
        /// end byte followed by CR. The reader strips these bytes, and BuildAckMessage adds them
        /// back around the reply.
        /// </summary>
        private const byte MLLP_START = 0x0B;
        private const byte MLLP_END = 0x1C;
        private const byte MLLP_CR = 0x0D;

        private TcpListener _listener;
        private CancellationTokenSource _cts;
        private Task _acceptTask;
        private bool _isRunning;
        private readonly object _lock = new object();
        /// <summary>
        /// Counts the connections currently inside HandleClientAsync and is changed only through
        /// Interlocked. The 0-to-1 and 1-to-0 transitions raise ConnectionAccepted and
        /// ConnectionClosed, so with two analyzers connected each event fires once for the whole
        /// group.
        /// </summary>
        private int _activeClients;

        public event EventHandler<byte[]> MessageReceived;
        public event EventHandler<string> ErrorOccurred;
        public event EventHandler ConnectionAccepted;
        public event EventHandler ConnectionClosed;

        public bool IsRunning => _isRunning;
        public bool HasActiveClient => Volatile.Read(ref _activeClients) > 0;

        /// <summary>
        /// Запустить сервер на указанном порту.
        /// </summary>
        public void Start(int port)
        {
            if (port <= 0 || port > 65535)
            {
                throw new ArgumentException("Port must be between 1 and 65535", nameof(port));
            }

            lock (_lock)
            {
                // A second Start while the server is running is ignored, even with a different
                // port; the listener binds every local interface.
                if (_isRunning) return;

                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
                _cts = new CancellationTokenSource();
                _isRunning = true;

                _acceptTask = AcceptLoopAsync(_cts.Token);
            }
        }

        /// <summary>
        /// Остановить сервер.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!_isRunning) return;

                _isRunning = false;
                // Cancelling the token and stopping the listener make the pending accept fail, and
                // every client loop exits at its next check of _isRunning or the token.
                _cts?.Cancel();
                _listener?.Stop();
                _listener = null;
            }
        }

        /// <summary>
        /// Основной цикл приёма подключений.
        /// </summary>
        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (_isRunning && !ct.IsCancellationRequested)
            {
                try
                {
                    // The handler task is not awaited, so a slow connection never blocks accepting
                    // the next one; its exceptions are handled inside HandleClientAsync.
                    var client = await _listener.AcceptTcpClientAsync();
                    // Обрабатываем клиента в фоне, чтобы сразу принимать следующие подключения
                    _ = Task.Run(() => HandleClientAsync(client, ct), ct);
                }
                catch (ObjectDisposedException)
                {
                    // Listener stopped — accept is no longer possible.
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(this, ex.Message);
                }
            }
        }

        /// <summary>
        /// Обработка одного клиента (анализатора).
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            // Set only after the increment, so an exception thrown earlier does not decrement the
            // shared counter in finally.
            bool counted = false;
            try
            {
                client.NoDelay = true;

                using (client)
                using (var stream = client.GetStream())
                {
                    if (Interlocked.Increment(ref _activeClients) == 1)
                        ConnectionAccepted?.Invoke(this, EventArgs.Empty);
                    counted = true;
                    // Lives for the whole connection. If one read chunk holds the end of one
                    // message and the start of the next, the next ReadMllpMessageAsync call begins
                    // from these saved bytes.
                    var leftover = new List<byte>(); // bytes after last MLLP trailer in the same read chunk

                    while (_isRunning && !ct.IsCancellationRequested && client.Connected)
                    {
                        // Читаем MLLP-пакет
                        var message = await ReadMllpMessageAsync(stream, leftover, ct);
                        // Null means the peer closed the stream. An empty payload, where the start
                        // byte is directly followed by the trailer, gets no ACK and raises no
                        // event.
                        if (message == null)
                        {
                            break;
                        }
                        if (message.Length == 0)
                        {
                            continue;
                        }

                        // ========== ACK: в том же сокете, что и приём ==========
                        // Сначала ACK, потом MessageReceived.
                        var ackBytes = BuildAckMessage(message);
                        // The ACK is written before MessageReceived is raised, so the analyzer is
                        // acknowledged before any subscriber work runs. A subscriber that throws
                        // ends this connection through the general catch below.
                        if (ackBytes != null && ackBytes.Length > 0)
                        {
                            await stream.WriteAsync(ackBytes, 0, ackBytes.Length, ct);
                            await stream.FlushAsync();
                        }

                        MessageReceived?.Invoke(this, message);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                // Only errors other than cancellation, I/O and disposal are reported; those three
                // end the connection without an event.
                ErrorOccurred?.Invoke(this, ex.Message);
            }
            finally
            {
                if (counted && Interlocked.Decrement(ref _activeClients) == 0)
                    ConnectionClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Генерирует ACK (AA) для входящего HL7 сообщения.
        /// </summary>
        private static byte[] BuildAckMessage(byte[] receivedMessage)
        {
            // Decodes the payload as UTF-8 and echoes its MSH-10 control id in both MSH-10 and
            // MSA-2 of the reply, with acknowledgement code AA.
            var hl7Content = Encoding.UTF8.GetString(receivedMessage);
            var msgControlId = ExtractMessageControlId(hl7Content);

            // When no control id can be read, the current local time in yyyyMMddHHmmss form is
            // used as the id.
            if (string.IsNullOrEmpty(msgControlId))
                msgControlId = DateTime.Now.ToString("yyyyMMddHHmmss");

            var sb = new StringBuilder();
            sb.AppendFormat("MSH|^~\\&|Gateway|Urit5160|hl7hc|Adapter|{0}||ACK^R01^ACK|{1}|P|2.3.1",
                DateTime.Now.ToString("yyyyMMddHHmmss"),
                msgControlId);
            sb.Append('\r');
            sb.AppendFormat("MSA|AA|{0}", msgControlId);
            sb.Append('\r');

            var ack = Encoding.UTF8.GetBytes(sb.ToString());
            var mllp = new List<byte> { MLLP_START };
            mllp.AddRange(ack);
            mllp.Add(MLLP_END);
            mllp.Add(MLLP_CR);
            return mllp.ToArray();
        }

        /// <summary>
        /// Извлекает Message Control ID из MSH.
        /// </summary>
        private static string ExtractMessageControlId(string hl7Content)
        {
            // Splitting on '|' puts the segment name at index 0 and MSH-2 at index 1, because the
            // '|' itself is MSH-1, so index 9 is MSH-10. For MSH|^~\&|A|B|C|D|T||ORU^R01|42|P the
            // result is 42. Only the first MSH segment is inspected.
            var segments = hl7Content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var segment in segments)
            {
                if (segment.StartsWith("MSH|", StringComparison.OrdinalIgnoreCase))
                {
                    var fields = segment.Split('|');
                    if (fields.Length > 9) return fields[9].Trim();
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Читает MLLP-сообщение из потока.
        /// </summary>
        /// <param name="leftover">
        /// Bytes read after the previous message's MLLP trailer (0x1C 0x0D) in the same read chunk.
        /// </param>
        private static async Task<byte[]> ReadMllpMessageAsync(NetworkStream stream, List<byte> leftover, CancellationToken ct)
        {
            // Returns one payload without its framing, or null once the stream ends. It first
            // drains bytes saved in leftover and only then reads the socket, 4096 bytes at a time.
            // foundStart and prevWasFs carry framing state from the leftover pass into the read
            // loop and across reads, so a trailer split between two chunks is still recognised.
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[4096];
                bool foundStart = false;
                bool prevWasFs = false;
                int consumeFrom = 0;

                // Bytes may already sit in leftover from the previous ReadAsync.
                if (leftover.Count > 0)
                {
                    if (!TryConsumeMllp(leftover.ToArray(), 0, leftover.Count, ms, ref foundStart, ref prevWasFs, out consumeFrom, out var complete))
                    {
                        leftover.Clear();
                        return null;
                    }

                    if (complete)
                    {
                        if (consumeFrom < leftover.Count)
                        {
                            var rest = leftover.GetRange(consumeFrom, leftover.Count - consumeFrom);
                            leftover.Clear();
                            leftover.AddRange(rest);
                        }
                        else
                        {
                            leftover.Clear();
                        }

                        return ms.ToArray();
                    }
                    else
                    {
                        // The partial message found in leftover has already been copied into ms,
                        // so leftover is emptied and the socket reads continue that message.
                        leftover.Clear();
                    }
                }

                while (true)
                {
                    var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                    if (bytesRead == 0) return null;

                    if (!TryConsumeMllp(buffer, 0, bytesRead, ms, ref foundStart, ref prevWasFs, out consumeFrom, out var complete))
                        return null;

                    if (complete)
                    {
                        // Bytes after the trailer belong to the next message and are saved for the
                        // next call.
                        if (consumeFrom < bytesRead)
                        {
                            for (int k = consumeFrom; k < bytesRead; k++)
                                leftover.Add(buffer[k]);
                        }

                        return ms.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Copies one frame's payload into ms. Bytes before the start byte are skipped, and the end
        /// byte is held back until the next byte shows whether it closes the frame. For 0B 'A' 1C
        /// 0D 0B 'B', ms gets 'A', complete is true and nextOffset points at the second 0B. If no
        /// frame ends, nextOffset is offset plus count.
        /// </summary>
        private static bool TryConsumeMllp(
            byte[] data,
            int offset,
            int count,
            MemoryStream ms,
            ref bool foundStart,
            ref bool prevWasFs,
            out int nextOffset,
            out bool complete)
        {
            complete = false;
            nextOffset = offset + count;

            for (int i = offset; i < offset + count; i++)
            {
                byte b = data[i];

                if (!foundStart)
                {
                    if (b == MLLP_START) foundStart = true;
                    continue;
                }

                if (prevWasFs && b == MLLP_CR)
                {
                    complete = true;
                    nextOffset = i + 1;
                    return true;
                }

                if (b == MLLP_END)
                {
                    prevWasFs = true;
                    continue;
                }

                // An end byte not followed by CR is payload, so the held byte is written before
                // the current one.
                if (prevWasFs)
                {
                    ms.WriteByte(MLLP_END);
                    prevWasFs = false;
                }

                ms.WriteByte(b);
            }

            return true;
        }

        public void Dispose()
        {
            Stop();
            _cts?.Dispose();
        }
    }
}
