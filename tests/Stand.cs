using Stubs;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace ComFunctionsLib.Tests
{
    /// <summary>
    /// The gateway stand-in, started once in-process on a free port, with Fonepay and HamroPay
    /// pointed at it; its settings are the tests' inputs.
    /// </summary>
    static class Stand
    {
        public static readonly Gateway Gateway = new Gateway(FreePort());
        public static string BaseUrl => Gateway.BaseUrl;

        static Stand()
        {
            Environment.SetEnvironmentVariable("FONEPAY_BASE_URL", BaseUrl);
            Environment.SetEnvironmentVariable("HAMROPAY_BASE_URL", BaseUrl);
        }

        public static string Setting(string partner, string key) => (string)Gateway.Settings[partner][key];

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>What the action appends to a log file of the current directory.</summary>
        public static string Appended(string fileName, Action action)
        {
            var file = Path.Combine(Environment.CurrentDirectory, fileName);
            var start = File.Exists(file) ? new FileInfo(file).Length : 0;
            action();
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Position = start;
                return reader.ReadToEnd();
            }
        }

        /// <summary>Marks a payment paid at the stand-in, as the partner would once the customer pays.</summary>
        public static void Pay(string reference, string status = null)
        {
            using (var client = new HttpClient())
                client.PostAsync(BaseUrl + "/stub/pay?reference=" + Uri.EscapeDataString(reference) + (status == null ? "" : "&status=" + status), null).Result.EnsureSuccessStatusCode();
        }
    }
}
