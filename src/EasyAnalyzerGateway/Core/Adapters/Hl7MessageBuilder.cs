using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Собирает сообщения HL7 2.3.1 для адаптера шлюза в обёртке MLLP (0x0B ... 0x1C 0x0D).
    /// </summary>
    public static class Hl7MessageBuilder
    {
        private const string DefaultSendingApplication = "Urit5160";

        /// <summary>
        /// Короткое тестовое сообщение: код оборудования в MSH-4, новый идентификатор в MSH-10.
        /// </summary>
        public static byte[] BuildTestHl7Message(string equipmentId)
        {
            return Frame(BuildMsh(DefaultSendingApplication, equipmentId));
        }

        /// <summary>
        /// ORU^R01 с результатом анализа: OBR-3 — номер образца, OBR-7 — время анализа,
        /// по одному OBX на параметр (OBX-3 — ключ, OBX-5 — значение).
        /// </summary>
        public static byte[] BuildOruR01Message(AnalysisResult result, string equipmentId, string sendingApplication)
        {
            if (result == null)
                throw new ArgumentNullException(nameof(result));

            var sb = new StringBuilder(BuildMsh(sendingApplication ?? DefaultSendingApplication, equipmentId));
            sb.AppendFormat("OBR|1||{0}||||{1:yyyyMMddHHmmss}\r", result.SpecimenId, result.AnalysisDateTime);

            int setId = 1;
            foreach (KeyValuePair<string, string> parameter in result.Results)
            {
                var valueType = double.TryParse(parameter.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? "NM" : "ST";
                sb.AppendFormat("OBX|{0}|{1}|{2}||{3}||||||F\r", setId++, valueType, parameter.Key, parameter.Value);
            }

            return Frame(sb.ToString());
        }

        private static string BuildMsh(string sendingApplication, string equipmentId)
        {
            var controlId = Guid.NewGuid().ToString("N").Substring(0, 20).ToUpperInvariant();
            return string.Format("MSH|^~\\&|{0}|{1}|||{2:yyyyMMddHHmmss}||ORU^R01|{3}|P|2.3.1\r",
                sendingApplication, equipmentId, DateTime.Now, controlId);
        }

        private static byte[] Frame(string message)
        {
            var body = Encoding.UTF8.GetBytes(message);
            var framed = new byte[body.Length + 3];
            framed[0] = 0x0B;
            Buffer.BlockCopy(body, 0, framed, 1, body.Length);
            framed[framed.Length - 2] = 0x1C;
            framed[framed.Length - 1] = 0x0D;
            return framed;
        }
    }
}
