/*
 * Builds NepalPay QR payment requests for one bill and polls whether that bill's payment has
 * settled. A caller constructs one instance with the gateway credentials, merchant details and
 * bill amount, then calls getQrPayload and later CheckTransactionStatus, passing the trace id from
 * the first reply to the second. Both calls post JSON to a path under baseUrl, using an
 * Authorization value from GetNepalPayAccessToken, and turn the reply into a response object
 * instead of throwing on gateway errors. getQrPayload also loads the stored NepalPay configuration
 * from conString to get the certificate password for signing, and hands that configuration back
 * with the QR string.
 */
using ComFunction_Wpf.Models;
using ComFunctionsLib.Helpers;
using IMSExtentionLibrary;
using IMSExtentionLibrary.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ComFunctionsLib.Integrations
{
    public class NepalPay : IPaymentPartner
    {
        /// <summary>
        /// Gateway address, signing certificate path and the two credential pairs; only the ba pair
        /// goes into the Authorization value, while uaUserId is also the last part of the signed
        /// string.
        /// </summary>
        public string baseUrl { get; }
        public string pfxFilePath { get; }
        public string baUserId { get; }
        public string baPassword { get; }
        public string uaUserId { get; }
        public string uaPassword { get; }


        /// <summary>
        /// Merchant and bill values, fixed at construction and copied into every QR request, so
        /// each bill needs a new instance.
        /// </summary>
        public int pointOfInitialization { get; }
        public string acquirerId { get; }
        public string merchantId { get; }
        public string merchantName { get; }
        public int merchantCategoryCode { get; }
        public string merchantCountry { get; }
        public string merchantCity { get; }
        public string merchantPostalCode { get; }
        public string merchantLanguage { get; }
        public int transactionCurrency { get; }
        public double transactionAmount { get; }
        public string BillNo { get; }
        public string conString { get; }
        public string branchCode { get; }
        public string terminalCode { get; }

        /// <summary>
        /// Cleared at the start of every getQrPayload call.
        /// </summary>
        public string newGuid { get; set; }

        /// <summary>
        /// Settable and kept apart from acquirerId; only acquirerId is sent in requests.
        /// </summary>
        public string acquirer { get; set; }

        public NepalPay(string baseUrl,
            string acquirer,
            string pfxFilePath,
            string baUserId,
            string baPassword,
            string uaUserId,
            string uaPassword,

            int pointOfInitialization,
            string acquirerId,
            string merchantId,
            string merchantName,
            int merchantCategoryCode,
            string merchantCountry,
            string merchantCity,
            string merchantPostalCode,
            string merchantLanguage,
            int transactionCurrency,
            double transactionAmount,
            string BillNo,
            string conString,
            string branchCode,
            string terminalCode
            )
        {
            this.baseUrl = baseUrl;
            this.pfxFilePath = pfxFilePath;
            this.baUserId = baUserId;
            this.baPassword = baPassword;
            this.uaUserId = uaUserId;
            this.uaPassword = uaPassword;

            this.pointOfInitialization = pointOfInitialization;
            this.acquirerId = acquirerId;
            this.merchantId = merchantId;
            this.merchantName = merchantName;
            this.merchantCategoryCode = merchantCategoryCode;
            this.merchantCountry = merchantCountry;
            this.merchantCity = merchantCity;
            this.merchantPostalCode = merchantPostalCode;
            this.merchantLanguage = merchantLanguage;
            this.transactionCurrency = transactionCurrency;
            this.transactionAmount = transactionAmount;
            this.BillNo = BillNo;
            this.conString = conString;

            this.branchCode = branchCode;
            this.terminalCode = terminalCode;

            this.acquirer = acquirer;
        }

        /// <summary>
        /// Checks the certificate file, loads the configuration, signs the merchant and bill
        /// fields, posts them to /qr/generateQR and returns the QR string with its
        /// validationTraceId. A missing certificate file throws, but other failures come back as an
        /// unsuccessful response carrying a message.
        /// </summary>
        public async Task<QrPayloadResponse<T>> getQrPayload<T>(CancellationTokenSource cts = null) where T:class
        {
            this.newGuid = string.Empty;
            ComFunction_Wpf.Models.NepalPayConfig config = null;

            if (!System.IO.File.Exists(this.pfxFilePath))
                throw new System.Exception(this.pfxFilePath + " does not exists.");

            // The configuration supplies certificatePwd, which the signature needs to open the PFX
            // file.
            config = NepalPayConfig.getNepalPayConfig(this.conString, true);
            if (config == null)
                return new QrPayloadResponse<T>(false ,"Nepal Pay Configuration is not properly set.");

            // Stamps this instance's terminal onto the loaded configuration, so the configuration
            // returned to the caller matches the terminal that made the QR.
            config.terminalCode = this.terminalCode;
            string accessToken = NepalPay.GetNepalPayAccessToken(baseUrl, baUserId, baPassword, uaUserId, uaPassword, this.conString);
            if (string.IsNullOrEmpty(accessToken))
                return new QrPayloadResponse<T>(false ,"Access Token could not be generated.");

            // Comma-joined fields in a set order for signing; the amount is written the same way
            // as in the request body, e.g. 250 gives "250.00" and 0.5 gives "0.50" under a culture
            // that uses a dot for decimals.
            string signatureString = acquirerId + "," + merchantId + "," + merchantCategoryCode.ToString() + "," + transactionCurrency.ToString() + "," + transactionAmount.ToString("#0.00") + "," + BillNo + "," + uaUserId;
            string qrString = string.Empty;
            string validationTraceId = string.Empty;

            var apiUrl = this.baseUrl + "/qr/generateQR";
            dynamic requestData = new {
                pointOfInitialization = this.pointOfInitialization,
                acquirerId = this.acquirerId,
                merchantId = this.merchantId,
                merchantName = this.merchantName,
                merchantCategoryCode = this.merchantCategoryCode,
                merchantCountry = this.merchantCountry,
                merchantCity = this.merchantCity,
                merchantPostalCode = this.merchantPostalCode,
                merchantLanguage = this.merchantLanguage,
                transactionCurrency = this.transactionCurrency,
                transactionAmount = this.transactionAmount.ToString("#0.00"),
                convenienceFeeFixed = "0.00",
                billNumber = this.BillNo,
                additionalInfo = "",
                isOldRequest = "",
                branchCode = this.branchCode,
                terminalCode = this.terminalCode,
                purpose = "Bill payment",
                requestType = "",
                referenceNumber = "",
                signature = ImsCryptoService.SHA256WithRSA(signatureString, pfxFilePath, config.certificatePwd)
            };
            // The two names tell parseWebResponse which JSON fields to read for an error message
            // when the reply is not a success.
            FunctionResponse<JObject> response = await HttpHelper.parseWebResponse<JObject>(await HttpHelper.PostDataAsync(apiUrl, requestData, accessToken, cts: cts), "responseMessage", "error_description");

            if (response.IsSuccess)
            {
                JObject result = response.result;
                var responseStatus = result.Value<string>("responseStatus");

                // A transport-level success can still carry responseStatus "error"; a missing
                // status yields null and the ?? false lets the call go on to read data.
                if (responseStatus?.EqualsIgonoreCase("error") ?? false)
                    return new QrPayloadResponse<T>(false,result?.Value<string>("responseMessage"));

                var data = StringFunctions.DeserializeObject<JObject>(result.GetValue("data")?.ToString() ?? "");
                qrString = data.GetValue("qrString")?.ToString() ?? "";
                validationTraceId = data.GetValue("validationTraceId")?.ToString() ?? "";
                // config as T gives null when T is not a type the configuration object can be cast
                // to, so callers pass the configuration type to get it back.
                return new QrPayloadResponse<T>(true, null, qrString, validationTraceId,config as T);
            }
            else
            {
                return new QrPayloadResponse<T>(false,response.Message);
            }
        }

        /// <summary>
        /// Posts the trace id with the acquirer and merchant ids to the merchant transaction report
        /// and sorts the result into three outcomes. A failed call gives Failed, a reply with no
        /// settled entry gives Pending, and the first entry whose debit and credit both count as
        /// settled gives Completed with its nQrTxnId.
        /// </summary>
        public async Task<TranStatusResponse> CheckTransactionStatus(string traceId = "", CancellationTokenSource cts = null)
        {
            var apiUrl = this.baseUrl + "/nQR/v1/merchanttxnreport";
            dynamic requestData = new { merchantTxnId = traceId, acquirerId = this.acquirerId, merchantId = this.merchantId };

            string accessToken = NepalPay.GetNepalPayAccessToken(this.baseUrl, this.baUserId, this.baPassword, this.uaUserId, this.uaPassword, this.conString);
            // Request and response are both logged to NFCLog.txt under the same trace id so a
            // check can be paired with its answer.
            ComFunctionLog.WriteLog("Nepal Pay Txn Verify Request. [" + traceId + "]", "NFCLog.txt");
            FunctionResponse<JObject> response = await HttpHelper.parseWebResponse<JObject>(await HttpHelper.PostDataAsync(apiUrl, requestData, accessToken, cts: cts), "responseMessage", "responseDescription");
            ComFunctionLog.WriteLog("Nepal Pay Txn Verify Response. [" + traceId + "]: " + response.Message, "NFCLog.txt");

            if (response.IsSuccess)
            {
                JObject result = response.result;
                var responseStatus = result.GetValue("responseStatus")?.ToString() ?? "";
                // An absent responseBody deserializes from an empty string, which gives null, and
                // is read as no entries yet.
                var responseBody = JsonConvert.DeserializeObject<List<JObject>>(result.GetValue("responseBody")?.ToString()??"");

                
                // Anything other than exactly "SUCCESS", including a different letter case, falls
                // through to Pending rather than Failed.
                if (responseStatus =="SUCCESS" && responseBody != null)
                {
                    foreach (var item in responseBody)
                    {
                        var debitStatus = item.GetValue("debitStatus")?.ToString() ?? "";
                        var creditStatus = item.GetValue("creditStatus")?.ToString() ?? "";

                        // Only a debit of "000" counts; for example debit "000" with credit
                        // "DEFER" is Completed, while debit "000" with credit "001" is skipped
                        // and, if no later entry matches, ends as Pending.
                        if (debitStatus == "000")
                        {
                            if ((creditStatus == "000" || creditStatus == "DEFER") || (creditStatus == "999"))
                            {
                                return new TranStatusResponse(PaymentStatus.Completed, null, item.GetValue("nQrTxnId")?.ToString() ?? "");
                            }
                        }
                    }
                }
                return new TranStatusResponse(PaymentStatus.Pending, "Payment Pending");
            }
            return new TranStatusResponse(PaymentStatus.Failed, response.Message);
        }


        //Nepal Pay OAuth Access Token
        //-----------------------------------------------------------------------------------------------------------

        [Obsolete("OAuth removed by NepalPay Team")]
        static async Task<string>GetNepalPayAccessToken_Oauth(string BaseUrl, string BAUserId, string BAPassword, string UAUserId, string UAPassword,string ConString)
        {
            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "grant_type", "password" },
                { "username", UAUserId },
                { "password", UAPassword }
            };

            string accessToken = "";


            var apiUrl = BaseUrl + "/oauth/token";
            // The ba pair goes into a Basic Authorization header, while the ua pair is sent as
            // form fields with the password grant type.
            string authorization = "Basic " + ImsCryptoService.Base64String(BAUserId + ":" + BAPassword);
            FunctionResponse<JObject> response = await HttpHelper.parseWebResponse<JObject>(await HttpHelper.PostFormDataAsync(apiUrl, formData, authorization), "error_description");
            if (response.IsSuccess)
            {
                accessToken = response.result.GetValue("access_token")?.ToString() ?? "";
                // A received token is saved through the configuration in ConString before it is
                // returned; an absent access_token saves and returns an empty string.
                NepalPayConfig.setNepalPayAccessToken(ConString, accessToken);
                return accessToken;
            }
            else
            {
                throw new Exception("Access Token generation failed." + Environment.NewLine + response.Message);
            }
        }

        /// <summary>
        /// Returns a Basic Authorization value from the ba user id and password joined by a colon
        /// and passed through ImsCryptoService.Base64String, with no network call; the other
        /// parameters do not affect the result.
        /// </summary>
        public static string GetNepalPayAccessToken(string BaseUrl, string BAUserId, string BAPassword, string UAUserId, string UAPassword, string ConString)
        {
            return "Basic " + ImsCryptoService.Base64String(BAUserId + ":" + BAPassword);
        }
        //-----------------------------------------------------------------------------------------------------------
    }
}
