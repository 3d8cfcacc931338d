/*
 * Turns one HL7 ORU^R01 message into an AnalysisResult. Parse strips optional MLLP framing, splits
 * the text into segments on CR or LF and walks them in order. MSH can reject the message type,
 * PID-3 and OBR-2/OBR-3 supply candidate ids, OBR-7 gives the analysis time, and each usable OBX
 * adds one Results entry keyed by its OBX-3 code and text. After the walk, ResolveSpecimenIdForLis
 * picks the specimen id. Null is returned for empty input, another message type, or a message with
 * neither an id nor results.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using EasyAnalyzerGateway.Core.Models;

namespace Urit5160.Parsers
{
    /// <summary>
    /// Парсер сообщений HL7 ORU^R01 в формат AnalysisResult.
    /// Extracts analysis results from HL7 ORU^R01 messages.
    /// Order id in OBR-2 or OBR-3; OBX-3 code^text is used as the parameter key.
    /// </summary>
    public class Urit5160OruR01Parser
    {
        /// <summary>
        /// Парсит HL7 сообщение ORU^R01 и возвращает результат анализа.
        /// Parse HL7 ORU^R01 message and return analysis result.
        /// </summary>
        public AnalysisResult Parse(string hl7Message)
        {
            if (string.IsNullOrWhiteSpace(hl7Message))
                return null;

            var buffer = RemoveMllpWrapper(hl7Message);
            if (string.IsNullOrWhiteSpace(buffer))
                return null;

            var segments = buffer.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
                return null;

            // The analysis time defaults to the moment of parsing and is replaced only by a
            // parseable OBR-7.
            var result = new AnalysisResult { AnalysisDateTime = DateTime.Now };
            string obr2Placer = null;
            string obr3Filler = null;
            string pid3PatientId = null;

            foreach (var segment in segments)
            {
                if (segment.StartsWith("MSH|", StringComparison.OrdinalIgnoreCase))
                {
                    var msh = segment.Split('|');
                    // msh[8] is MSH-9. A type without ORU^R01 aborts the whole parse, while an MSH
                    // too short to carry MSH-9 is not checked.
                    if (msh.Length > 8 && msh[8].IndexOf("ORU^R01", StringComparison.OrdinalIgnoreCase) < 0)
                        return null;
                }
                else if (segment.StartsWith("PID|", StringComparison.OrdinalIgnoreCase))
                {
                    pid3PatientId = ExtractHl7Component(segment, 3);
                }
                else if (segment.StartsWith("OBR|", StringComparison.OrdinalIgnoreCase))
                {
                    // With several OBR segments the last one decides both ids, and an OBR with
                    // fewer than four fields resets them to null.
                    ParseOBR(segment, result, out obr2Placer, out obr3Filler);
                }
                else if (segment.StartsWith("OBX|", StringComparison.OrdinalIgnoreCase))
                {
                    ParseOBX(segment, result);
                }
            }

            // OBR-2 = per-run GUID (device), OBR-3 = order number from analyzer (correct for LIS).
            // OBX-18/19 device patient id is not forwarded to the gateway API.
            result.SpecimenId = ResolveSpecimenIdForLis(obr2Placer, obr3Filler, pid3PatientId);

            if (string.IsNullOrEmpty(result.SpecimenId) && result.Results.Count == 0)
                return null;

            return result;
        }

        public AnalysisResult Parse(byte[] hl7Bytes)
        {
            if (hl7Bytes == null || hl7Bytes.Length == 0)
                return null;

            // Bytes are decoded as UTF-8, the same encoding the ACK builder uses to read the
            // payload.
            return Parse(Encoding.UTF8.GetString(hl7Bytes));
        }

        private static string RemoveMllpWrapper(string message)
        {
            if (string.IsNullOrEmpty(message))
                return string.Empty;

            // Only a start byte at the very first position and an end byte plus CR at the very end
            // are removed. A message ending in the end byte without CR keeps that byte.
            int start = 0, end = message.Length;
            if (message[0] == '\x0B')
                start = 1;
            if (end >= 2 && message[end - 2] == '\x1C' && message[end - 1] == '\r')
                end -= 2;
            if (end <= start)
                return string.Empty;

            return message.Substring(start, end - start);
        }

        private static void ParseOBR(string segment, AnalysisResult result, out string obr2Placer, out string obr3Filler)
        {
            obr2Placer = null;
            obr3Filler = null;
            var fields = segment.Split('|');
            if (fields.Length < 4)
                return;

            // Indexes 2 and 3 are OBR-2 and OBR-3, because index 0 holds the segment name. Only
            // the first component of each is kept, so 12345^LAB gives 12345.
            obr2Placer = fields.Length > 2 ? ExtractHl7Component(fields[2]) : null;
            obr3Filler = fields.Length > 3 ? ExtractHl7Component(fields[3]) : null;

            if (fields.Length > 7 && !string.IsNullOrWhiteSpace(fields[7]))
            {
                DateTime analysisTime;
                // OBR-7 must be exactly 14 digits in yyyyMMddHHmmss form; shorter values or values
                // with a time zone leave the previous time.
                if (DateTime.TryParseExact(
                    fields[7].Trim(),
                    "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out analysisTime))
                {
                    result.AnalysisDateTime = analysisTime;
                }
            }
        }

        private static void ParseOBX(string segment, AnalysisResult result)
        {
            var fields = segment.Split('|');
            // At least six fields are needed so that OBX-5, the value at index 5, exists.
            if (fields.Length < 6)
                return;

            // Parameter lines only: skip device strings (ED/RP/CDA) and results with status X (OBX-11).
            var valueType = fields.Length > 2 ? fields[2].Trim() : string.Empty;
            if (IsSkippedValueType(valueType))
                return;

            if (fields.Length > 11 && string.Equals(fields[11].Trim(), "X", StringComparison.OrdinalIgnoreCase))
                return;

            var codeField = fields.Length > 3 ? fields[3] : null;
            if (string.IsNullOrWhiteSpace(codeField))
                return;

            var paramName = BuildObx3ForAdapter(codeField);
            if (string.IsNullOrEmpty(paramName))
                return;

            // The value is trimmed and leading asterisks are removed, so *12.5 is stored as 12.5.
            var paramValue = fields.Length > 5 ? fields[5] : string.Empty;
            paramValue = paramValue?.Trim() ?? string.Empty;
            paramValue = paramValue.TrimStart('*');

            if (IsLikelyBinaryPayload(valueType, paramValue))
                return;

            // Later OBX lines with the same param name replace earlier ones (latest run wins).
            result.Results[paramName] = paramValue;
        }

        /// <summary>
        /// ED, RP and CDA value types are skipped, case-insensitively; an empty OBX-2 is kept.
        /// </summary>
        private static bool IsSkippedValueType(string valueType)
        {
            if (string.IsNullOrEmpty(valueType))
                return false;

            return valueType.Equals("ED", StringComparison.OrdinalIgnoreCase)
                   || valueType.Equals("RP", StringComparison.OrdinalIgnoreCase)
                   || valueType.Equals("CDA", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Apart from ED, a value counts as binary only when it is over 512 characters, contains
        /// '^' and mentions BASE64, IMAGE or APPLICATION in any case.
        /// </summary>
        private static bool IsLikelyBinaryPayload(string valueType, string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            if (valueType.Equals("ED", StringComparison.OrdinalIgnoreCase))
                return true;

            if (value.Length > 512 && value.IndexOf('^') >= 0)
            {
                var upper = value.ToUpperInvariant();
                if (upper.Contains("BASE64") || upper.Contains("IMAGE") || upper.Contains("APPLICATION"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the OBX-3 parameter key: code^text, or whichever part is present.
        /// </summary>
        private static string BuildObx3ForAdapter(string codeField)
        {
            // Only the first two components count. WBC^White Blood Cell^LN gives WBC^White Blood
            // Cell, ^HGB gives HGB, and ^ alone gives null, which ParseOBX skips.
            var parts = codeField.Split('^');
            var code = parts.Length > 0 ? parts[0].Trim() : string.Empty;
            var text = parts.Length > 1 ? parts[1].Trim() : string.Empty;

            if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(text))
                return null;
            if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(text))
                return code + "^" + text;
            return !string.IsNullOrEmpty(code) ? code : text;
        }

        /// <summary>
        /// Match analysis to order via OBR-3 (order number) or OBR-2.
        /// Only fall back to PID-3 when OBR ids are missing or are device run GUIDs.
        /// </summary>
        private static string ResolveSpecimenIdForLis(string obr2Placer, string obr3Filler, string pid3PatientId)
        {
            // Non-GUID ids are preferred in the order OBR-3, OBR-2, then PID-3 if it is not a
            // placeholder. Only when none qualifies do GUID ids or a placeholder PID-3 come back,
            // in the same order. With OBR-2 a GUID and OBR-3 12345 the result is 12345; with both
            // GUIDs and PID-3 P001 it is P001.
            if (!string.IsNullOrWhiteSpace(obr3Filler) && !IsDeviceRunGuid(obr3Filler))
                return obr3Filler.Trim();
            if (!string.IsNullOrWhiteSpace(obr2Placer) && !IsDeviceRunGuid(obr2Placer))
                return obr2Placer.Trim();
            if (!string.IsNullOrWhiteSpace(pid3PatientId) && !IsPlaceholderPatientId(pid3PatientId))
                return pid3PatientId.Trim();
            if (!string.IsNullOrWhiteSpace(obr3Filler))
                return obr3Filler.Trim();
            if (!string.IsNullOrWhiteSpace(obr2Placer))
                return obr2Placer.Trim();
            return pid3PatientId?.Trim();
        }

        private static bool IsDeviceRunGuid(string value)
        {
            // Guid.TryParse accepts the usual text forms, with or without hyphens, braces or
            // parentheses.
            return Guid.TryParse(value, out _);
        }

        private static bool IsPlaceholderPatientId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return true;
            return value.Trim().Equals("^^^^^^U", StringComparison.OrdinalIgnoreCase)
                   || value.Trim().StartsWith("^", StringComparison.Ordinal);
        }

        private static string ExtractHl7Component(string field)
        {
            if (string.IsNullOrWhiteSpace(field))
                return null;
            // Returns the trimmed first '^' component, or null for a blank field. A field starting
            // with '^' gives an empty string, not null.
            var parts = field.Split('^');
            return parts.Length > 0 ? parts[0].Trim() : null;
        }

        private static string ExtractHl7Component(string segment, int fieldIndex)
        {
            if (string.IsNullOrWhiteSpace(segment))
                return null;

            // fieldIndex counts like HL7 field numbers for non-MSH segments, because index 0 is
            // the segment name: 3 on a PID segment is PID-3.
            var parts = segment.Split('|');
            if (parts.Length <= fieldIndex)
                return null;

            return ExtractHl7Component(parts[fieldIndex]);
        }
    }
}
