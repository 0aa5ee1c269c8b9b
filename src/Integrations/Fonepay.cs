/*
 * Talks to the Fonepay merchant API for dynamic QR payments. getQrPayload asks the gateway for a
 * QR message for the amount and PRN given at construction, and CheckTransactionStatus then queries
 * the status endpoint for a PRN. Each request carries the merchant's username, password and code,
 * plus an HMAC-SHA512 signature over a comma-joined string keyed with secretKey. Gateway answers
 * are mapped onto TranStatusResponse and QrPayloadResponse.
 */
using System.Threading.Tasks;
using ComFunctionsLib.Helpers;
using IMSExtentionLibrary;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Threading;

namespace ComFunctionsLib.Integrations
{
    public class Fonepay : IPaymentPartner
    {
        public string merchantCode { get; }
        public string secretKey { get; }
        public string username { get; }
        public string password { get; }
        public string prn { get; }
        public double amount { get; }
        public string remarks1 { get; }
        public string remarks2 { get; }
        // FONEPAY_BASE_URL, when set, takes the place of the gateway's address.
        private static string fonepayBaseUrl => System.Environment.GetEnvironmentVariable("FONEPAY_BASE_URL").Coalesce("https://merchantapi.fonepay.com");
        /// <summary>
        /// Instance initializers read fonepayBaseUrl once per object, so a change to
        /// FONEPAY_BASE_URL affects only Fonepay objects built afterwards.
        /// </summary>
        private readonly string fonepayQrUrl = fonepayBaseUrl + "/api/merchant/merchantDetailsForThirdParty/thirdPartyDynamicQrDownload";
        private readonly string statusUrl = fonepayBaseUrl + "/api/merchant/merchantDetailsForThirdParty/thirdPartyDynamicQrGetStatus";

        public Fonepay(string merchantCode, string secretKey, string userName, string password, string prn, double amount, string remarks1, string remarks2)
        {
            this.merchantCode = merchantCode;
            this.secretKey = secretKey;
            this.username = userName;
            this.password = password;
            this.prn = prn;
            this.amount = amount;
            this.remarks1 = remarks1;
            this.remarks2 = remarks2;
        }

        /// <summary>
        /// guid, when given, replaces the stored prn both in the request and in the signed string
        /// "prn,merchantCode", so one object can query a different transaction.
        /// </summary>
        public async Task<TranStatusResponse> CheckTransactionStatus(string guid = "", CancellationTokenSource cts = null)
        {
            var payload = new
            {
                username,
                password,
                merchantCode,
                prn = guid.Coalesce(prn),
                dataValidation = ImsCryptoService.HMAC_SHA512(guid.Coalesce(prn) + "," + merchantCode, this.secretKey)
            };
            var result = await statusUrl.PostDataAsync(payload, "", null, null, cts).parseWebResponse();
            if (result.IsSuccess)
            {
                var responseData = result.result;
                var paymentStatus = responseData.Value<string>("paymentStatus");
                // Status words are compared case-insensitively. "success" gives Completed with
                // fonepayTraceId as the reference, "pending" gives Pending, and any other word
                // becomes Failed with that word as the message; an unsuccessful call gives
                // Exception.
                if (paymentStatus.Equals("success", System.StringComparison.CurrentCultureIgnoreCase))
                    return new TranStatusResponse(PaymentStatus.Completed, null, responseData.Value<string>("fonepayTraceId"));
                else if (paymentStatus.Equals("pending", System.StringComparison.CurrentCultureIgnoreCase))
                    return new TranStatusResponse(PaymentStatus.Pending, "Payment Pending");
                else
                    return new TranStatusResponse(PaymentStatus.Failed, paymentStatus);
            }
            else
                return new TranStatusResponse(PaymentStatus.Exception, result.Message);
        }

        public async Task<QrPayloadResponse<T>> getQrPayload<T>(CancellationTokenSource cts = null) where T : class
        {
            string qrData = string.Empty;
            string prn = string.Empty;
            string transactionId = string.Empty;
            // The signed string fixes the order amount, prn, merchantCode, then Sales twice. The
            // amount uses the invariant culture, so 150.5 is signed as "150.5,..." even where the
            // local decimal separator is a comma.
            var payload = new
            {
                username,
                password,
                merchantCode,
                dataValidation = ImsCryptoService.HMAC_SHA512($"{this.amount.ToString(System.Globalization.CultureInfo.InvariantCulture)},{this.prn},{this.merchantCode},Sales,Sales", this.secretKey),
                amount,
                remarks1,
                prn = this.prn,
                remarks2
            };
            var result = await fonepayQrUrl.PostDataAsync(payload, "", null, null, cts).parseWebResponse();
            if (result.IsSuccess)
            {
                var resData = result.result;
                qrData = resData.GetValue("qrMessage")?.ToString() ?? "";
                prn = this.prn;
                // The websocket address returned by the gateway travels in the transactionId slot;
                // a missing field becomes an empty string.
                transactionId = resData.GetValue("thirdpartyQrWebSocketUrl")?.ToString() ?? "";
                // as T yields the address only when T is string or object; for any other T the
                // slot is null.
                return new QrPayloadResponse<T>(true, null, qrData, prn, transactionId as T);
            }
            else
                return new QrPayloadResponse<T>(false, result.Message);
        }
    }
}
