/*
 * Talks to the HamroPay gateway for one bill. getQrPayload posts the stored bill fields to /v1/qr
 * and returns the QR string and idempotent id. CheckTransactionStatus later posts a transaction
 * token to /v1/qr/transaction and maps the reply to a PaymentStatus. Both calls sign a
 * comma-joined subset of the fields with secretKey and send that signature, the client id and the
 * API key as headers. The constructor fills every field that both methods read, so changing a
 * property between calls changes what is signed and sent. HttpHelper does the transport and
 * parsing, and its failure message is passed back unchanged.
 */
using IMSExtentionLibrary;
using IMSExtentionLibrary.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ComFunctionsLib.Helpers;

namespace ComFunctionsLib.Integrations
{
    public class HamroPay : IPaymentPartner
    {
        public string merchantId { get; set; }
        public string billNumber { get; set; }
        public string qrType { get; set; }
        public string city { get; set; }
        public string storeLabel { get; set; }
        public string terminalLabel { get; set; }
        /// <summary>
        /// Sent as a number in the QR body and as its decimal text in the signature, so 1500 is
        /// signed as "1500".
        /// </summary>
        public int transactionAmount { get; set; }
        public string clientId { get; set; }
        public string clientApiKey { get; set; }
        public string secretKey { get; set; }
        // HAMROPAY_BASE_URL, when set, takes the place of the gateway's address.
        private readonly string hamroPayBaseUrl = Environment.GetEnvironmentVariable("HAMROPAY_BASE_URL").Coalesce("https://payclient.hamropatro.com");
        public string conString { get; private set; }
        public HamroPay(
            string merchantId, 
            string billNumber,
            string qrType,
            string city,
            string storeLabel, 
            string terminalLabel, 
            int transactionAmount, 
            string clientId,
            string clientApiKey,
            string secretKey, 
            string conString)
        {
            this.merchantId = merchantId;
            this.billNumber = billNumber;
            this.qrType = qrType;
            this.city = city;
            this.storeLabel = storeLabel;
            this.terminalLabel = terminalLabel;
            this.transactionAmount = transactionAmount;
            this.clientId = clientId;
            this.clientApiKey = clientApiKey;
            this.secretKey = secretKey;
            this.conString = conString;
        }
        public async Task<QrPayloadResponse<T>> getQrPayload<T>(System.Threading.CancellationTokenSource cts = null) where T : class
        {
            string qrString = string.Empty;
            string IdempotentId = string.Empty;
            // The body carries only bill fields; the client credentials go in headers, and
            // secretKey is used only to key the signature.
            var body = new { merchantId, billNumber, qrType, city, storeLabel, terminalLabel, transactionAmount };
            string url = hamroPayBaseUrl + "/v1/qr";
            // The signed text joins six fields with commas in this fixed order. For example,
            // merchantId M1, amount 1500, qrType DYNAMIC, city KTM, clientId C1 and key K1 give
            // "M1,1500,DYNAMIC,KTM,C1,K1", and reordering them changes the signature.
            string Signature = ImsCryptoService.HMAC_SHA512_Base64(string.Format("{0},{1},{2},{3},{4},{5}", merchantId, transactionAmount, qrType, city, clientId, clientApiKey), secretKey);
            IDictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "Signature", Signature },
                { "Client-Id", clientId },
                { "Client-Api-Key", clientApiKey }
            };
            var output = await HttpHelper.PostDataAsync(url, body, "", headers, null, cts);
            var message = await HttpHelper.parseWebResponse<JObject>(output);
            // On failure no QR data comes back, only the message from HttpHelper's parse.
            if (message.IsSuccess)
            {
                JObject result = message.result;
                // Missing keys in the reply become empty strings rather than null, so a successful
                // response can still carry an empty qrString.
                qrString = result.GetValue("qrString")?.ToString() ?? "";
                IdempotentId = result.GetValue("idempotentId")?.ToString() ?? "";
                // For this partner config is always default(T), which is null because T is a
                // class.
                return new QrPayloadResponse<T>(true, null, qrString, IdempotentId, default(T));
            }
            else
                return new QrPayloadResponse<T>(false, message.Message, null, null, default(T));
        }
        public async Task<TranStatusResponse> CheckTransactionStatus(string guid = "", System.Threading.CancellationTokenSource cts = null)
        {
            var url = hamroPayBaseUrl + "/v1/qr/transaction";
            // guid is sent as transactionToken and is an empty string when the caller omits it.
            dynamic body = new { merchantId, transactionToken = guid}; 
            // The signature text is merchantId, guid, clientId and clientApiKey joined by commas,
            // for example "M1,abc,C1,K1", keyed with secretKey.
            string Signature = ImsCryptoService.HMAC_SHA512_Base64(merchantId + "," + guid + "," + clientId + "," + clientApiKey, secretKey);

            IDictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "Signature", Signature },
                { "Client-Id", clientId },
                { "Client-Api-Key", clientApiKey }
            };
            var output = await HttpHelper.PostDataAsync(url, body, headers: headers, cts: cts);

            FunctionResponse<JObject> message = await HttpHelper.parseWebResponse<JObject>(output);

            if (message.IsSuccess)
            {
                var response = message.result;
                var status = response.GetValue("status")?.ToString() ?? "";
                var messageFromStatus = response.GetValue("message")?.ToString() ?? "";
                var IdempotentId = response.GetValue("idempotentId")?.ToString() ?? "";
                // If the provider's status text does not name a PaymentStatus member
                // (case-insensitive), unknown states come back as NotInitiated.
                var statusFromEnum = PaymentStatus.NotInitiated;
                if (!Enum.TryParse<PaymentStatus>(status, true, out statusFromEnum))
                    statusFromEnum = PaymentStatus.NotInitiated;
                return (new TranStatusResponse(statusFromEnum, messageFromStatus, IdempotentId));
            }
            else
            {
                // A failed request or unparsable reply is reported as PaymentStatus.Exception with
                // HttpHelper's message and no trace id. This keeps it apart from the NotInitiated
                // used for unknown status text.
                return (new TranStatusResponse(PaymentStatus.Exception, message.Message, null));
            }
        }
    }
}
