/*
 * Calls a loyalty points gateway for one bill whose member, points, amount, bill number and
 * merchant transaction id are fixed at construction. getToken posts the stored credentials to
 * /login and returns the token under data.token. The caller passes that token to issueSikka or
 * redeemSikka. Each of these posts the bill values as a query string and returns the transaction's
 * uuid. Every call writes the response message to the log, and it throws when the HTTP call fails
 * or the expected value is missing, so callers get either a value or an exception.
 */
using ComFunctionsLib.Helpers;
using IMSExtentionLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ComFunctionsLib.Integrations.Loyalty
{
    public class EarnSikka
    {
        public string baseUrl { get; }
        public string userId { get; }
        public string password { get; }

        public string memberId { get; }
        public int points { get; }
        public decimal billamount { get; }
        public string billNo { get; }
        public string merchantTranId { get; }

        /// <summary>
        /// All values are get-only, so a new instance is needed for each bill or each set of
        /// credentials.
        /// </summary>
        public EarnSikka(string baseUrl, string userId, string password, string memberId, int points, decimal billAmount, string billNo, string merchantTranId)
        {
            this.baseUrl = baseUrl;
            this.userId = userId;
            this.password = password;
            this.memberId = memberId;
            this.points = points;
            this.billamount = billAmount;
            this.billNo = billNo;
            this.merchantTranId = merchantTranId;
        }

        /// <summary>
        /// Returns the raw token without a "Bearer" prefix; issueSikka and redeemSikka add the
        /// prefix themselves.
        /// </summary>
        public async Task<string> getToken()
        {
            // application_code is a fixed value sent with every login; only the user id and
            // password vary.
            var body = new
            {
                application_code = "977",//"Code that is set in gateway and shared with mobile team for integration" 
                id = userId,//"userId to generate token and perform transaction"
                password = password,//"Password of the user"
            };

            var response = await (baseUrl + "/login").PostDataAsync(body);
            var web = await response.parseWebResponse<JObject>();
            ComFunctionLog.WriteLog("EarnSikka Login Response : " + web.Message);
            if (web.IsSuccess)
            {
                var res = web.result;
                var data = res.Value<JObject>("data");
                // A missing "data" object and a missing or null token both collapse to "", so the
                // single empty check below covers both cases.
                var token = data?.Value<string>("token") ?? "";
                if (string.IsNullOrEmpty(token))
                    throw new Exception(res.Value<string>("Message") ?? web.Message);
                return token;
            }
            throw new Exception("Access Token generation failed." + Environment.NewLine + web.Message);
        }
        /// <summary>
        /// Awards points for the bill and returns the gateway transaction uuid. token may be raw or
        /// already prefixed.
        /// </summary>
        public async Task<string> issueSikka(string token)
        {
            // The check is case-sensitive, so only a token that already starts with exactly
            // "Bearer" is sent unchanged.
            if (!token.StartsWith("Bearer"))
            {
                token = "Bearer " + token;
            }
            var mobileNo = Uri.EscapeUriString(memberId);
            var billAmount = Uri.EscapeUriString(billamount.ToString());
            var billno = Uri.EscapeUriString(billNo);
            // points and merchantTranId go into the query unescaped. billAmount is formatted with
            // the current culture.
            var response = await (baseUrl + $"/sikka/issue?mobile={mobileNo}&amount={points}&bill_amount={billAmount}&bill_number={billno}&merchant_transaction_id={merchantTranId}").PostDataAsync(null, token);
            var web = await response.parseWebResponse<JObject>();
            ComFunctionLog.WriteLog("EarnSikka Issue Response : " + web.Message);
            if (web.IsSuccess)
            {
                var res = web.result;
                var transaction = res.Value<JObject>("transaction");
                // A response without a "transaction" object gives "", which is then treated as a
                // failure.
                var transactionId = transaction?.Value<string>("uuid") ?? "";
                if (string.IsNullOrEmpty(transactionId))
                    throw new Exception(res.Value<string>("Message") ?? web.Message);
                return transactionId;
            }
            throw new Exception("Access Token generation failed." + Environment.NewLine + web.Message);
        }
        /// <summary>
        /// Same request shape and checks as issueSikka but aimed at /sikka/redeem, with points sent
        /// as the amount to take from the member.
        /// </summary>
        public async Task<string> redeemSikka(string token)
        {
            if (!token.StartsWith("Bearer"))
            {
                token = "Bearer " + token;
            }
            var mobileNo = Uri.EscapeUriString(memberId);
            var billAmount = Uri.EscapeUriString(billamount.ToString());
            var billno = Uri.EscapeUriString(billNo);
            var response = await (baseUrl + $"/sikka/redeem?mobile={mobileNo}&amount={points}&bill_amount={billAmount}&bill_number={billno}&merchant_transaction_id={merchantTranId}").PostDataAsync(null, token);
            var web = await response.parseWebResponse<JObject>();
            ComFunctionLog.WriteLog("EarnSikka redeem Response : " + web.Message);
            if (web.IsSuccess)
            {
                var res = web.result;
                var transaction = res.Value<JObject>("transaction");
                var transactionId = transaction?.Value<string>("uuid") ?? "";
                if (string.IsNullOrEmpty(transactionId))
                    throw new Exception(res.Value<string>("Message") ?? web.Message);
                return transactionId;
            }
            throw new Exception("Redeem Sikka failed." + Environment.NewLine + web.Message);
        }
    }
}
