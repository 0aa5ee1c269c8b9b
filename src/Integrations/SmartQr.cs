/*
 * Implements IPaymentPartner for a dynamic-QR merchant gateway. GetToken performs an OAuth
 * password-grant form post and stores the access token in the token property. getQrPayload,
 * CheckTransactionStatus and getSocketEndpoint send that property as a Bearer header, so GetToken
 * must succeed first on the same instance. getQrPayload sends the getBody fields and returns the
 * QR payload string. CheckTransactionStatus posts the same four fields and maps the gateway Status
 * to Completed, Pending or Failed.
 */
using IMSExtentionLibrary;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ComFunctionsLib.Helpers;
using Newtonsoft.Json.Linq;

namespace ComFunctionsLib.Integrations
{
    public class SmartQr : IPaymentPartner
    {
        /// <summary>
        /// Every property is publicly settable, so a caller may change the amount, the purchase id
        /// or the token between calls; GetToken overwrites token.
        /// </summary>
        public string BaseUrl { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string merchantId { get; set; }
        public string acquirer { get; set; }
        public string TerminalId { get; set; }
        public string token { get; set; }
        public double billAmount { get; set; }
        public string guid { get; set; }
        public int Count { get; set; }
        public string conString { get; set; }

        public SmartQr(string _baseUrl, string _username, string _password, string _merchantId, string _acquirer, string _terminalId, double _billAmount,
            string _guid, string _conString)
        {
            BaseUrl = _baseUrl;
            username = _username;
            password = _password;
            merchantId = _merchantId;
            acquirer = _acquirer;
            TerminalId = _terminalId;
            billAmount = _billAmount;
            guid = _guid;
            conString = _conString;
        }
        public async Task<QrPayloadResponse<T>> getQrPayload<T>(CancellationTokenSource cts = null) where T : class
        {
            var url = BaseUrl + "/api/MerchantTransaction/MerchantDynamicQR";
            var body = getBody();
            // cts is handed to PostDataAsync so the caller can cancel the request.
            var response = await url.PostDataAsync(body, "Bearer " + token, cts: cts);
            var web = await response.parseWebResponse<JObject>("Message");
            ComFunctionLog.WriteLog("SmartQr Response : " + web.Message);
            if (web.IsSuccess)
            {
                var res = web.result;
                // A missing Status defaults to "00", so a successful HTTP response without a
                // Status field counts as a generated QR even if Payload is absent.
                var status = res.Value<string>("Status") ?? "00";
                if (status == "00")
                    return new QrPayloadResponse<T>(true, null, res.Value<string>("Payload"), guid);
                else
                    return new QrPayloadResponse<T>(false, res.Value<string>("Message") ?? web.Message, null, guid);
            }
            else
                return new QrPayloadResponse<T>(false, "Failed to Generate QR." + Environment.NewLine + web.Message, null, guid);
        }

        /// <summary>
        /// A non-empty guid argument overrides the stored purchase id, which lets the caller poll
        /// an earlier purchase without changing this.guid.
        /// </summary>
        public async Task<TranStatusResponse> CheckTransactionStatus(string guid = "", CancellationTokenSource cts = null)
        {
            var waitingURL = BaseUrl + "/api/MerchantTransaction/CheckTxnStatus";
            var body = new
            {
                acquirerId = merchantId,
                tId = TerminalId,
                purchaseId = string.IsNullOrEmpty(guid) ? this.guid : guid,
                amt = billAmount.ToString("#0.00"),
            };
            var response = await waitingURL.PostDataAsync(body, "Bearer " + token, cts: cts);
            var web = await response.parseWebResponse<JObject>("Message");
            if (web.IsSuccess)
            {
                var res = web.result;
                // A missing Status becomes "", which is neither "00" nor "LO" and so ends as
                // Failed.
                bool iscomplete = (res.Value<string>("Status") ?? "") == "00";
                if (iscomplete)
                    return new TranStatusResponse(PaymentStatus.Completed, null, res.Value<string>("TranId"));
                // Only "LO" means the payer has not finished yet; any other non-"00" status,
                // including an empty one, is final and reported as Failed.
                if ((res.Value<string>("Status") ?? "") == "LO")
                {
                    //Waiting
                    return new TranStatusResponse(PaymentStatus.Pending, null);
                }
                else
                {
                    return new TranStatusResponse(PaymentStatus.Failed, null);
                }
            }
            else
                throw new Exception("Failed to Get Payment Status." + Environment.NewLine + web.Message);
        }

        public async Task<string> GetToken(CancellationTokenSource cts = null)
        {
            var formData = new Dictionary<string, string>
            {
                    {"grant_type", "password"},
                    {"username", username},
                    {"password", password}
            };

            // The form post carries no Bearer header because the token does not exist yet.
            var response = await (BaseUrl + "/token").PostFormDataAsync(formData);
            var web = await response.parseWebResponse<JObject>();
            ComFunctionLog.WriteLog("SmartQr Login Response : " + web.Message);
            if (web.IsSuccess)
            {
                var res = web.result;
                // The property is assigned before the empty check, so a login that returns no
                // access_token leaves token set to "" when the exception is thrown.
                token = res.Value<string>("access_token") ?? "";
                if (string.IsNullOrEmpty(token))
                    throw new Exception(res.Value<string>("Message") ?? web.Message);
                return token;
            }
            throw new Exception("Access Token generation failed." + Environment.NewLine + web.Message);
        }

        public async Task<string> getSocketEndpoint()
        {
            var URL = BaseUrl + "/api/websocket-connect";
            // The GET request sends no body; the endpoint comes back in the response's "Message"
            // field, and "" is returned when that field is absent.
            var response = await URL.PostDataAsync(null, "Bearer " + token, httpMethod: HttpMethod.Get);
            var web = await response.parseWebResponse<JObject>();
            ComFunctionLog.WriteLog("SmartQr WebSocketEndpoint Response : " + web.Message);
            if (web.IsSuccess)
            {
                return web.result.Value<string>("Message") ?? "";
            }
            else
                throw new Exception("Failed to Get WebSocket Endpoint." + Environment.NewLine + web.Message);
        }

        /// <summary>
        /// Uses the stored guid and amount, formatted like the status request, so the QR request
        /// and the later status checks identify the same purchase.
        /// </summary>
        public object getBody()
        {
            return new
            {
                acquirerId = merchantId,
                tId = TerminalId,
                purchaseId = this.guid,
                amt = billAmount.ToString("#0.00"),
            };
        }
    }
}
