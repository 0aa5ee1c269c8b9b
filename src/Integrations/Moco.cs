/*
 * Talks to the Moco gateway for one transaction identified by mid, oid, tid and referenceNumber.
 * getQrPayload posts the signed transaction to /transaction/qr and hands back the raw response
 * stream. CheckTransactionStatus queries /transaction/status by GET and reports Completed only
 * when the gateway says success. Both methods stamp the shared timestamp field with the current
 * UTC time before hashing, and getBody reads that field, so the stamp has to be set before getBody
 * runs. Each hash is ImsCryptoService.HMAC_SHA256 over fields concatenated without separators,
 * keyed with secretKey.
 */
using IMSExtentionLibrary;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ComFunctionsLib.Helpers;
using Newtonsoft.Json.Linq;

namespace ComFunctionsLib.Integrations{
    public class Moco : IPaymentPartner
    {
        /// <summary>
        /// These are the default endpoints; the constructor replaces each one only when given a
        /// non-empty value, so null or "" keeps the default.
        /// </summary>
        public string mocoBaseUrl { get; private set; } = "https://mpi.moco.com.np";
        public string mocoSocketUrl { get; private set; } = "wss://mpi.moco.com.np/transaction/qr/websocket";
        public string mid { get; set; }
        public string oid { get; set; }
        public string tid { get; set; }
        public string amount { get; set; }
        public string referenceNumber { get; set; }
        public string timestamp { get; set; }
        public string format { get; set; } = "string";
        public string secretKey { get; set; }

        public string conString { get; private set; }

        public Moco(
            string baseUrl,
            string socketUrl,
            string mid,
            string oid,
            string tid,
            string amount,
            string referenceNumber,
            string secretKey,
            string conString)
        {
            if (!string.IsNullOrEmpty(baseUrl))
            {
                mocoBaseUrl = baseUrl; 
            }
            if(!string.IsNullOrEmpty(socketUrl))
            {
                mocoSocketUrl = socketUrl;
            }
            this.mid = mid;
            this.oid = oid;
            this.tid = tid;
            this.amount = amount;
            this.referenceNumber = referenceNumber;
            this.conString = conString;
            this.secretKey = secretKey;
        }

        public async Task<TranStatusResponse> CheckTransactionStatus(string guid = "", CancellationTokenSource cts = null)
        {
            // Overwrites the shared timestamp that getBody also signs, and the same formatted text
            // is sent in the query, so the signed value and the sent value match.
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            // The status hash leaves out amount: mid M1, oid O1, tid T1, the timestamp and
            // reference R1 are concatenated as M1O1T1<timestamp>R1.
            string msg = mid + oid + tid + timestamp + referenceNumber;
            // localTxnDate uses the machine's local calendar date, while timestamp is in UTC.
            var suburl = mocoBaseUrl + "/transaction/status?"
                    + "mid=" + WebUtility.UrlEncode(mid)
                    + "&oid=" + WebUtility.UrlEncode(oid)
                    + "&tid=" + WebUtility.UrlEncode(tid)
                    + "&localTxnDate=" + WebUtility.UrlEncode(DateTime.Today.ToString("yyyy-MM-dd"))
                    + "&referenceNumber=" + WebUtility.UrlEncode(referenceNumber)
                    + "&hash=" + ImsCryptoService.HMAC_SHA256(msg, secretKey)
                    + "&timestamp=" + WebUtility.UrlEncode(timestamp);
            // PostDataAsync is called with HttpMethod.Get and no body, so every input travels in
            // the query string.
            var output = await HttpHelper.PostDataAsync(suburl, null, "", null, HttpMethod.Get, cts);
            var message = await HttpHelper.parseWebResponse<JObject>(output);
            if (message.IsSuccess){
                var result = message.result;
                // The comparison ignores case, so SUCCESS or Success also count; any other
                // txnStatus falls through to the Exception result.
                if (StringFunctions.EqualsIgonoreCase(result.Value<string>("txnStatus"), "success")){
                    var txnId = result.Value<string>("txnID");
                    return (new TranStatusResponse(PaymentStatus.Completed, "Payment Successfull", txnId));
                }
            }
            // Reached both when the request fails and when the reply's status is not success;
            // either way the message is whatever HttpHelper's parse produced.
            return new TranStatusResponse(PaymentStatus.Exception, message.Message, null);
        }

        public async Task<QrPayloadResponse<T>> getQrPayload<T>(CancellationTokenSource cts = null) where T : class
        {
            string qrMessage = string.Empty;
            string traceId = string.Empty;
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            var body = getBody();
            var response = await HttpHelper.PostDataAsync(mocoBaseUrl + "/transaction/qr", body, "", null, null, cts);

            // Success is judged on the HTTP status code alone, and the body is not parsed on this
            // path.
            if (response.IsSuccessStatusCode)
            {
                qrMessage = "";
                // No QR text is read from the reply, so qrString is empty and referenceNumber
                // serves as the trace id.
                traceId = referenceNumber;
                var config = await response.Content.ReadAsStreamAsync();

                // The "as T" cast yields the stream only when T is a type the stream converts to,
                // such as Stream; otherwise config is null.
                return new QrPayloadResponse<T>(true, null, qrMessage, traceId, config as T);              
            }
            else
            {
                var res = await HttpHelper.parseWebResponse<JObject>(response);
                return new QrPayloadResponse<T>(false, res.Message, null,null, default(T)); 
            }
        }

        /// <summary>
        /// Builds the signed QR body from the current fields. The hash covers mid, oid, tid,
        /// timestamp, referenceNumber and amount concatenated, so a timestamp that was never set
        /// adds nothing to the hashed text.
        /// </summary>
        public object getBody()
        {
            string msg = mid + oid + tid + timestamp + referenceNumber + amount;
            return new
            {
                mid,
                oid,
                tid,
                amount,
                referenceNumber,
                timestamp,
                hash = ImsCryptoService.HMAC_SHA256(msg, secretKey)
            };
        }
    }
}
