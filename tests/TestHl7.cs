using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Urit5160.Tests
{
    /// <summary>
    /// Общие данные тестов: сообщение анализатора, кадр MLLP и свободный порт.
    /// </summary>
    internal static class TestHl7
    {
        // OBR-2 — GUID прогона, OBR-3 — номер заказа; строка со статусом X и строка ED не параметры.
        public const string AnalyzerOruR01 =
            "MSH|^~\\&|URIT5160|LAB|||20261215093000||ORU^R01|MSG0001|P|2.3.1\r" +
            "PID|1||^^^^^^U\r" +
            "OBR|1|3f2504e0-4f89-11d3-9a0c-0305e82c3301|240517-015||||20261215092512\r" +
            "OBX|1|NM|6690-2^WBC||7.12|10*9/L|||||F\r" +
            "OBX|2|NM|718-7^HGB||*141|g/L|||||F\r" +
            "OBX|3|NM|777-3^PLT||238|10*9/L|||||X\r" +
            "OBX|4|ED|WBC Histogram||^Application^Octet-stream^Base64^AAEC||||||F\r";

        public static byte[] Frame(string message)
        {
            return Encoding.UTF8.GetBytes("\x0B" + message + "\x1C\r");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
