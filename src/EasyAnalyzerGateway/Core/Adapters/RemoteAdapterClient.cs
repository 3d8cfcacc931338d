/*
 * Delivers one HL7 message to the gateway adapter over TCP and turns the reply into a SendResult.
 * SendAsync connects, writes the bytes and reads the reply through ExchangeAsync, racing that
 * exchange against a timeout. Every failure, including timeouts and socket errors, comes back as
 * an Unavailable result instead of an exception. ParseAckResponse then finds the MSA segment and
 * maps its acknowledgement code to AckStatus, keeping the raw reply and the acknowledged control
 * id.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Отправляет сообщения HL7 адаптеру шлюза по MLLP и разбирает его ACK.
    /// </summary>
    public class RemoteAdapterClient
    {
        private readonly AdapterConfiguration _config;

        public RemoteAdapterClient(AdapterConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Отправляет одно сообщение MLLP на AdapterHost:AdapterPort и ждёт ACK не дольше TimeoutMs.
        /// Отказ в соединении и таймаут возвращаются как Unavailable, а не исключением.
        /// </summary>
        public async Task<SendResult> SendAsync(byte[] message)
        {
            var endpoint = $"{_config.AdapterHost}:{_config.AdapterPort}";
            // A zero or negative TimeoutMs falls back to 30000 ms.
            var timeoutMs = _config.TimeoutMs > 0 ? _config.TimeoutMs : 30000;

            using (var tcpClient = new TcpClient())
            {
                try
                {
                    var exchange = ExchangeAsync(tcpClient, message);
                    // If the delay finishes first, the method returns and leaving the using block
                    // disposes the client, which closes its connection while the exchange is still
                    // pending.
                    if (await Task.WhenAny(exchange, Task.Delay(timeoutMs)) != exchange)
                        return Unavailable($"Адаптер {endpoint} не отвечает (таймаут {timeoutMs} мс)");

                    // Failures inside ExchangeAsync, such as a refused connection, surface here
                    // and land in the catch blocks below.
                    var ack = await exchange;
                    // An empty string means the adapter closed the connection without sending
                    // anything.
                    if (string.IsNullOrEmpty(ack))
                        return Unavailable($"HL7 сообщение отправлено, но ACK не получен от адаптера {endpoint}");

                    return ParseAckResponse(ack);
                }
                catch (SocketException ex)
                {
                    return Unavailable($"Сетевая ошибка ({endpoint}): {ex.Message}");
                }
                catch (Exception ex)
                {
                    return Unavailable($"Ошибка ({endpoint}): {ex.Message}");
                }
            }
        }

        private async Task<string> ExchangeAsync(TcpClient tcpClient, byte[] message)
        {
            await tcpClient.ConnectAsync(_config.AdapterHost, _config.AdapterPort);
            var stream = tcpClient.GetStream();
            await stream.WriteAsync(message, 0, message.Length);
            await stream.FlushAsync();

            // Читаем до конца кадра MLLP (0x1C 0x0D) или до закрытия соединения.
            using (var received = new MemoryStream())
            {
                var buffer = new byte[4096];
                int bytesRead;
                // The loop ends when the peer closes the stream (ReadAsync returns 0) or when the
                // accumulated data ends with the frame trailer.
                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    received.Write(buffer, 0, bytesRead);
                    // GetBuffer exposes the backing array without copying. The array may be longer
                    // than the data, so the written length comes from received.Length. Checking
                    // the accumulated data also finds a trailer split across reads, for example
                    // 0x1C at the end of one chunk and 0x0D at the start of the next.
                    var data = received.GetBuffer();
                    var length = (int)received.Length;
                    if (length >= 2 && data[length - 2] == 0x1C && data[length - 1] == 0x0D)
                        break;
                }

                // The text still contains the framing bytes, which ParseAckResponse trims.
                return Encoding.UTF8.GetString(received.ToArray());
            }
        }

        /// <summary>
        /// Разбирает ACK: MSA-1 AA/AE/AR — статус, MSA-2 — идентификатор сообщения, MSA-3 — текст.
        /// Ответ без MSA считается недоступностью адаптера.
        /// </summary>
        public static SendResult ParseAckResponse(string ackResponse)
        {
            // Null becomes empty. The 0x0B, 0x1C, CR and LF characters are stripped from both
            // ends.
            var text = (ackResponse ?? string.Empty).Trim('\x0B', '\x1C', '\r', '\n');
            // Segments may be separated by CR, LF or both, and empty pieces are dropped.
            foreach (var segment in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first MSA segment counts, because the method returns inside the loop.
                if (!segment.StartsWith("MSA|", StringComparison.OrdinalIgnoreCase))
                    continue;

                var fields = segment.Split('|');
                // The segment starts with "MSA|", so the split always yields at least two fields
                // and index 1 exists.
                var code = fields[1].Trim().ToUpperInvariant();
                // Any other code, including an empty field, maps to Unavailable with Success
                // false.
                var status = code == "AA" ? AckStatus.Accepted
                    : code == "AE" ? AckStatus.Error
                    : code == "AR" ? AckStatus.Rejected
                    : AckStatus.Unavailable;

                // For example, "MSA|AE|C43|text" splits into MSA, AE, C43 and text. That gives
                // Error, Success false, AckControlId "C43" and Message "text". A shorter segment
                // gets an empty Message and a null id.
                return new SendResult
                {
                    Success = status == AckStatus.Accepted,
                    Status = status,
                    Message = fields.Length > 3 ? fields[3] : string.Empty,
                    RawAck = ackResponse,
                    AckControlId = fields.Length > 2 ? fields[2] : null
                };
            }

            var result = Unavailable("Ответ адаптера не содержит сегмент MSA");
            // The raw reply is kept here so an unexpected answer can still be stored with the
            // result.
            result.RawAck = ackResponse;
            return result;
        }

        /// <summary>
        /// Builds a failed result with no raw reply and no control id. The main window stores that
        /// null RawAck as the ack text.
        /// </summary>
        private static SendResult Unavailable(string message)
        {
            return new SendResult { Success = false, Status = AckStatus.Unavailable, Message = message };
        }
    }
}
