/*
 * Redeems a voucher against a voucher gateway. getToken uses the OAuth client_credentials grant
 * with the stored client id and secret. With that token, getVoucherDetail verifies voucherCode and
 * maps the returned data into FonePointVoucherDetail. approveVoucher then reports discountAmount
 * as the amount used. DiscountDetails and FonePointVoucherDetail are read-only shapes that
 * Json.NET fills through their [JsonConstructor] constructors. Each request logs the response
 * message and throws when the HTTP call fails.
 */
using ComFunctionsLib.Helpers;
using IMSExtentionLibrary;
using IMSExtentionLibrary.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace ComFunctionsLib.Integrations.Loyalty
{
    public class FonePoints
    {
        public string baseUrl { get; }
        public string client_id { get; }
        public string client_secret { get; }
        public string voucherCode { get; }
        public decimal discountAmount { get; }

        /// <summary>
        /// All values are fixed per instance, so one instance serves one voucher and one discount
        /// amount.
        /// </summary>
        public FonePoints(string baseUrl, string client_id, string client_secret, string voucherCode, decimal discountAmount)
        {
            this.baseUrl = baseUrl;
            this.client_id = client_id;
            this.client_secret = client_secret;
            this.voucherCode = voucherCode;
            this.discountAmount = discountAmount;
        }

        public async Task<string> getToken()
        {
            var body = new
            {
                grant_type = "client_credentials",
                client_id = client_id,
                client_secret = client_secret,
            };

            var response = await (baseUrl + "/third-party/token").PostDataAsync(body);
            // "error_description" is the error field defined for OAuth 2.0 token responses, which
            // matches the client_credentials grant sent above.
            var web = await response.parseWebResponse<JObject>("error_description");
            ComFunctionLog.WriteLog("Fonepoints Login Response : " + web.Message);
            if (web.IsSuccess)
            {
                var res = web.result;
                // The token is read from the top level of the response, with no "data" wrapper.
                var token = res.Value<string>("access_token") ?? "";
                if (string.IsNullOrEmpty(token))
                    throw new Exception(res.Value<string>("Message") ?? web.Message);
                return token;
            }
            throw new Exception("Access Token generation failed." + Environment.NewLine + web.Message);
        }
        /// <summary>
        /// Prefixes the token with "Bearer " unless it already starts with that exact,
        /// case-sensitive text.
        /// </summary>
        public async Task<FonePointVoucherDetail> getVoucherDetail(string token)
        {
            if (!token.StartsWith("Bearer"))
            {
                token = "Bearer " + token;
            }

            var body = new
            {
                code = voucherCode
            };
            var response = await (baseUrl + "/third-party/verify-voucher-code").PostDataAsync(body, token);
            var web = await response.parseWebResponse<JObject>();
            ComFunctionLog.WriteLog("Fonepoints Verify Response : " + web.Message);
            if (web.IsSuccess)
            {
                var res = web.result;
                var data = res.Value<JObject>("data");
                // When the response has no "data" object this returns null rather than throwing,
                // so callers must check for null before using the detail.
                return data?.ToObject<FonePointVoucherDetail>();
            }
            throw new Exception("Voucher Verification failed." + Environment.NewLine + web.Message);
        }

        public async Task<bool> approveVoucher(string token)
        {
            if (!token.StartsWith("Bearer"))
            {
                token = "Bearer " + token;
            }
            // voucher_used_amount is the discountAmount given at construction; platform is always
            // sent as "app".
            var body = new
            {
                voucher_code = voucherCode,
                platform = "app",
                voucher_used_amount = discountAmount
            };
            var response = await (baseUrl + "/third-party/approve-voucher-code").PostDataAsync(body, token);
            var web = await response.parseWebResponse<JObject>();
            ComFunctionLog.WriteLog("FonePoint approve Response : " + web.Message);
            if (web.IsSuccess)
            {
                var res = web.result;
                // A successful HTTP response can still reject the voucher: any "code" other than 0
                // raises an exception that carries the gateway's "Message" field when present.
                var status = res.Value<int>("code");
                if (status != 0)
                {
                    throw new Exception(res.Value<string>("Message") ?? web.Message);
                }
                return true;
            }
            throw new Exception("Voucher Approval failed." + Environment.NewLine + web.Message);
        }

    }

    /// <summary>
    /// Json.NET builds this through the constructor below, matching each parameter to the JSON
    /// property of the same name while ignoring case; a property with no match leaves the type's
    /// default, such as null or 0.
    /// </summary>
    public class DiscountDetails
    {
        public string discount_type { get; }
        public decimal flat_amount { get; }
        public decimal minimum_purchase_amount { get; }
        public decimal discount_percentage { get; }
        public decimal max_discount_limit { get; }

        [JsonConstructor]
        public DiscountDetails(string discount_type, decimal flat_amount, decimal minimum_purchase_amount, decimal discount_percentage, decimal max_discount_limit)
        {
            this.discount_type = discount_type;
            this.flat_amount = flat_amount;
            this.minimum_purchase_amount = minimum_purchase_amount;
            this.discount_percentage = discount_percentage;
            this.max_discount_limit = max_discount_limit;
        }
    }
    /// <summary>
    /// Deserialized the same way as DiscountDetails. Parameter names such as costPoints are matched
    /// to JSON names ignoring case, and discount_details is built recursively as a DiscountDetails.
    /// </summary>
    public class FonePointVoucherDetail
    {
        public string Name { get; }

        public string Code { get; }

        public decimal CostPoints { get; }

        public string CategoryName { get; }

        public string CoverPhoto { get; }

        public string Description { get; }

        public string Identifier { get; }
        public DiscountDetails discount_details { get; }

        [JsonConstructor]
        public FonePointVoucherDetail(string name, string code, decimal costPoints, string categoryName, string coverPhoto, string description, string identifier, DiscountDetails discount_details)
        {
            Name = name;
            Code = code;
            CostPoints = costPoints;
            CategoryName = categoryName;
            CoverPhoto = coverPhoto;
            Description = description;
            Identifier = identifier;
            this.discount_details = discount_details;
        }

        /// <summary>
        /// Creates an instance whose get-only properties all stay null or 0. Json.NET does not use
        /// it while the other constructor carries [JsonConstructor].
        /// </summary>
        public FonePointVoucherDetail()
        {
        }
    }
}
