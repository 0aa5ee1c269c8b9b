// The library's example: a sale paid by Fonepay QR, the way a point-of-sale program takes it.
// Usage: mono Example.exe GATEWAY_URL CONNECTION_STRING [PRN]
// The merchant comes from the gateway stand-in's settings file (stubs/settings.json).
using ComFunctionsLib.Integrations;
using Newtonsoft.Json.Linq;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;

namespace Example
{
    static class Program
    {
        static async Task Main(string[] args)
        {
            // Without a third argument the PRN is a new GUID in N format (32 hex digits), so each
            // run uses a fresh reference.
            string gatewayUrl = args[0], conString = args[1], prn = args.Length > 2 ? args[2] : Guid.NewGuid().ToString("N");
            Environment.SetEnvironmentVariable("FONEPAY_BASE_URL", gatewayUrl);
            var merchant = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json")))["fonepay"];
            // The amount 1250.75 appears again as the text "1250.75" when the sale is logged, so
            // change both together.
            var sale = new Fonepay((string)merchant["merchantCode"], (string)merchant["secretKey"], (string)merchant["username"], (string)merchant["password"], prn, 1250.75, "Sales", "Bill " + prn);

            var qr = await sale.getQrPayload<string>();
            if (!qr.status)
            {
                Console.WriteLine("QR refused: " + qr.message);
                return;
            }
            Console.WriteLine("QR: " + qr.qrString);
            Console.WriteLine("Waiting for payment of PRN " + prn);

            var status = await sale.CheckTransactionStatus(prn);
            Console.WriteLine("Status: " + status.status);
            // One check, then up to 59 more two seconds apart (about two minutes), stopping once
            // the status leaves Pending; the last status seen is what gets recorded.
            for (var tries = 1; tries < 60 && status.status == PaymentStatus.Pending; tries++)
            {
                await Task.Delay(2000);
                status = await sale.CheckTransactionStatus(prn);
                Console.WriteLine("Status: " + status.status);
            }

            using (var connection = new SqlConnection(conString))
            {
                connection.Open();
                var schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EpaymentStatus.sql"));
                // The guard runs the schema script only when no EpaymentStatus table exists yet,
                // so the example can be rerun against the same database.
                new SqlCommand("IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'EpaymentStatus') " + schema, connection).ExecuteNonQuery();
            }
            // A missing trace id is logged as an empty string.
            sale.LogEpaymentStatus(prn, "1250.75", "FONEPAY", conString, status.traceId ?? "");
            Console.WriteLine($"Sale {prn} ended {status.status} (trace id {status.traceId}); recorded in EpaymentStatus.");
        }
    }
}
