/*
 * Implements IPaymentPartner for a QR payment gateway that signs requests. Each request body is
 * turned into a key/value dictionary, and a SHA-512 "sign" is added over the key-sorted pairs plus
 * the secret key. getQrPayload starts the payment and stores the returned qr_string, payment_id,
 * identifier and passkey on the instance. CheckTransactionStatus sends the stored payment_id, so
 * it must follow a successful getQrPayload on the same instance. A "paid" result records TranId
 * and returns Completed.
 */
using ComFunctionsLib.Helpers;
using IMSExtentionLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ComFunctionsLib.Integrations
{
    public class WeChatPay : IPaymentPartner
    {
        /// <summary>
        /// issuer and currency keep these initial values because the constructor does not set them;
        /// both are included in the signed QR request.
        /// </summary>
        internal string issuer { get; private set; } = "WechatPay";
        internal string api_id { get; private set; }
        internal string friendly_name { get; private set; }
        internal string currency { get; private set; } = "NPR";
        internal string nonce { get; private set; }
        internal string item_description { get; private set; }
        internal string pin { get; private set; }
        internal string MerchantCode { get; private set; }
        internal string SecretKey { get; private set; }
        internal string BaseUrl { get; private set; }
        public string Guid { get; private set; }
        internal double BillAmount { get; private set; }
        internal double VatAmount { get; private set; }
        internal double VatRefund { get; private set; }
        public string qrPayload { get; private set; }
        internal string payment_id { get; private set; }
        public string identifier { get; private set; }
        public string passkey { get; private set; }
        public string TranId { get; private set; }
        public string SocketUrl { get; private set; }

        public WeChatPay(string secretKey, string baseUrl, string socketUrl, string api_id, string friendly_name, string pin, double billAmount, string guid, double vatAmount, double vatRefund)
        {
            this.SecretKey = secretKey;
            BaseUrl = baseUrl;
            BillAmount = billAmount;
            VatAmount = vatAmount;
            VatRefund = vatRefund;
            this.api_id = api_id;
            this.friendly_name = friendly_name;
            this.pin = pin;
            this.SocketUrl = socketUrl;
            Guid = guid;
        }

        /// <summary>
        /// The JSON round trip turns an anonymous object into a name-to-value dictionary under the
        /// declared property names. Null properties are kept, so payment_id appears with a null
        /// value until a QR request has succeeded.
        /// </summary>
        private Dictionary<string, object> GetBody(object obj)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(obj));
        }

        /// <summary>
        /// Keys are sorted and each pair is written as "key:value&amp;", with the secret appended
        /// last. For example, {guid:"G", api_id:"A", timestamp:100} gives
        /// "api_id:A&amp;guid:G&amp;timestamp:100&amp;api_secret:KEY".
        /// </summary>
        private string GetHashString(Dictionary<string, object> dict, string secretKey)
        {
            var hashStr = string.Empty;
            foreach (var item in dict.OrderBy(x => x.Key))
            {
                hashStr += string.Format("{0}:{1}&", item.Key, item.Value);
            }

            return hashStr + "api_secret:" + secretKey;
        }

        public async Task<TranStatusResponse> CheckTransactionStatus(string guid = "", CancellationTokenSource cts = null)
        {
            // Seconds since the Unix epoch in UTC; this value is part of the signed fields.
            var timestamp = Convert.ToInt32(DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
            var body = new
            {
                api_id,
                guid = string.IsNullOrEmpty(guid) ? this.Guid : guid,
                timestamp,
                payment_id
            };

            var requestBody = GetBody(body);
            var hashStr = GetHashString(requestBody, SecretKey);
            // sign is added only after the hash string is built, so it is not part of its own
            // signature. It is the uppercased result of ImsCryptoService.SHA512.
            requestBody.Add("sign", ImsCryptoService.SHA512(hashStr).ToUpper());
            var response = await (BaseUrl + "/querypayment").PostDataAsync(requestBody, cts: cts);
            var responseObj = await response.parseWebResponse<JObject>();
            var result = responseObj.result;
            // Both the HTTP call and the gateway's api_status must succeed, compared ignoring
            // case; otherwise the method throws instead of returning Failed.
            if (responseObj.IsSuccess && StringFunctions.EqualsIgonoreCase(result.Value<string>("api_status"), "success"))
            {
                if (StringFunctions.EqualsIgonoreCase(result.Value<string>("payment_status"), "paid"))
                {
                    // On payment, Guid takes the guid that was queried, and TranId takes the
                    // payment_id stored by getQrPayload.
                    this.Guid = string.IsNullOrEmpty(guid) ? this.Guid : guid;
                    this.TranId = payment_id;
                    return new TranStatusResponse(PaymentStatus.Completed, null, TranId);
                }
                // Any status other than "paid" counts as pending; TranId stays whatever an earlier
                // paid result set, or null.
                return new TranStatusResponse(PaymentStatus.Pending, null, TranId);
            }
            else
            {
                // The error text comes from the raw response message, with "error_description"
                // passed as the field to read.
                var errorMessage = HttpHelper.parseWebError(responseObj.Message, "error_description");
                throw new Exception("Failed to Get Payment Status." + Environment.NewLine + errorMessage);
            }
        }

        public async Task<QrPayloadResponse<T>> getQrPayload<T>(CancellationTokenSource cts = null) where T : class
        {
            // The amount is split into whole and cent parts, e.g. 123.45 gives amount 123 and cent
            // 45. Convert.ToInt32 rounds the cents to the nearest whole, so 0.29 gives 29.
            var amt = Convert.ToInt32(Math.Truncate(BillAmount));
            var cents = Convert.ToInt32((BillAmount - amt) * 100);
            // Same epoch-seconds timestamp as in the status request, so the request carries the
            // current time.
            var timestamp = Convert.ToInt32(DateTime.Now.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
            var body = new
            {
                api_id,
                issuer,
                friendly_name,
                item_description = "Sales",
                guid = Guid,
                pin,
                currency,
                timestamp,
                amount = amt,
                cent = cents
            };

            // Every field above, including the fixed issuer, item_description, currency and pin,
            // is covered by the signature.
            var requestBody = GetBody(body);
            var hashStr = GetHashString(requestBody, SecretKey);
            requestBody.Add("sign", ImsCryptoService.SHA512(hashStr).ToUpper());
            var response = await (BaseUrl + "/initiatepayment").PostDataAsync(requestBody, cts: cts);
            var responseObj = await response.parseWebResponse<JObject>("error_description");
            var result = responseObj.result;
            // The null-conditional chain turns a missing result or api_status into false, so such
            // a response is reported as a failed QR rather than causing an exception.
            if (responseObj.IsSuccess && (result?.Value<string>("api_status")?.EqualsIgonoreCase("success") ?? false))
            {
                this.qrPayload = result.Value<string>("qr_string");
                // payment_id must be kept, because CheckTransactionStatus sends it and uses it as
                // the transaction id once the payment is paid.
                this.payment_id = result.Value<string>("payment_id");
                this.identifier = result.Value<string>("identifier");
                this.passkey = result.Value<string>("passkey");
                return new QrPayloadResponse<T>(true, null, qrPayload, Guid);
            }
            else
            {
                var errorMessage = HttpHelper.parseWebError(responseObj.Message, "error_description");
                // Failure is returned as an unsuccessful response carrying the guid rather than
                // thrown, matching SmartQr.getQrPayload.
                return new QrPayloadResponse<T>(false, "Failed to Generate QR." + Environment.NewLine + errorMessage, null, Guid);
            }
        }
    }
}
