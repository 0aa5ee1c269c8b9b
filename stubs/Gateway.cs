// Stand-in for the partners' HTTP services (Fonepay, HamroPay, Moco, NepalPay, SmartQr, WeChatPay,
// EarnSikka, FonePoints), for tests and the example on this machine; not any partner's real service.
// It serves on http://127.0.0.1:PORT/ the paths that the library calls, checks each request's
// credentials and signature against settings.json, keeps transactions, tokens, balances and used
// vouchers in memory, and leaves every payment unpaid until POST /stub/pay?reference=... marks it paid.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class Gateway : IDisposable
    {
        public static readonly JObject Settings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json")));

        class Tx { public string Qr, TraceId, Status; public bool Paid; }

        class Refusal : Exception
        {
            public readonly int Code;
            public readonly JObject Body;
            public Refusal(int code, JObject body) { Code = code; Body = body; }
        }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Tx> transactions = new Dictionary<string, Tx>();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly Dictionary<string, int> balances = Settings["earnsikka"]["members"].ToObject<Dictionary<string, int>>();
        readonly HashSet<string> usedVouchers = new HashSet<string>();
        public string BaseUrl { get; }

        public Gateway(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            JObject reply;
            int code = 200;
            try
            {
                var text = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (transactions)
                    reply = Route(context.Request, text);
            }
            catch (Refusal refusal) { code = refusal.Code; reply = refusal.Body; }
            catch (Exception ex) { code = 400; reply = new JObject { ["message"] = ex.Message }; }
            var bytes = Encoding.UTF8.GetBytes(reply.ToString());
            try
            {
                context.Response.StatusCode = code;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { } // the listener has already answered, or the client has gone
        }

        JObject Route(HttpListenerRequest request, string text)
        {
            var query = request.QueryString;
            var body = text.Length > 0 && text[0] == '{' ? JObject.Parse(text) : new JObject();
            switch (request.Url.AbsolutePath)
            {
                case "/stub/pay":
                    var paid = Find(query["reference"]);
                    Check(paid != null, 404, "message", "Unknown reference");
                    paid.Paid = true;
                    paid.Status = query["status"];
                    return new JObject { ["reference"] = query["reference"], ["paid"] = true };

                case "/api/merchant/merchantDetailsForThirdParty/thirdPartyDynamicQrDownload":
                    {
                        string prn = (string)body["prn"], amount = ((double)body["amount"]).ToString(CultureInfo.InvariantCulture);
                        Fonepay(body, amount, prn, body["merchantCode"], "Sales", "Sales");
                        var tx = Issue(prn, "fonepay", body["merchantCode"], amount);
                        return new JObject { ["success"] = true, ["qrMessage"] = tx.Qr, ["thirdpartyQrWebSocketUrl"] = BaseUrl.Replace("http", "ws") + "/fonepay/" + prn };
                    }
                case "/api/merchant/merchantDetailsForThirdParty/thirdPartyDynamicQrGetStatus":
                    {
                        string prn = (string)body["prn"];
                        Fonepay(body, prn, body["merchantCode"]);
                        var tx = Find(prn);
                        return new JObject { ["paymentStatus"] = tx == null ? "failed" : tx.Paid ? "success" : "pending", ["fonepayTraceId"] = tx?.TraceId };
                    }

                case "/v1/qr":
                    {
                        var merchant = HamroPay(request, body, body["transactionAmount"], body["qrType"], body["city"]);
                        var idempotentId = Guid.NewGuid().ToString();
                        var tx = Issue(idempotentId, "hamropay", merchant["merchantId"], body["transactionAmount"]);
                        return new JObject { ["qrString"] = tx.Qr, ["idempotentId"] = idempotentId, ["message"] = "QR generated" };
                    }
                case "/v1/qr/transaction":
                    {
                        HamroPay(request, body, body["transactionToken"]);
                        var tx = Find((string)body["transactionToken"]);
                        return new JObject
                        {
                            ["status"] = tx == null ? "Failed" : tx.Status ?? (tx.Paid ? "Completed" : "Pending"),
                            ["message"] = tx == null ? "Transaction not found" : "Transaction found",
                            ["idempotentId"] = body["transactionToken"]
                        };
                    }

                case "/transaction/qr":
                    {
                        Moco(body, "mid", "oid", "tid", "timestamp", "referenceNumber", "amount");
                        var tx = Issue((string)body["referenceNumber"], "moco", body["mid"], body["amount"]);
                        return new JObject { ["status"] = "success", ["qrMessage"] = tx.Qr, ["referenceNumber"] = body["referenceNumber"] };
                    }
                case "/transaction/status":
                    {
                        Moco(JObject.FromObject(query.AllKeys.ToDictionary(k => k, k => query[k])), "mid", "oid", "tid", "timestamp", "referenceNumber");
                        var tx = Find(query["referenceNumber"]);
                        Check(tx != null, 404, "message", "Transaction not found");
                        return new JObject { ["txnStatus"] = tx.Paid ? "success" : "pending", ["txnID"] = tx.TraceId };
                    }

                case "/qr/generateQR":
                    {
                        var merchant = NepalPay(request, body);
                        var signed = string.Join(",", body["acquirerId"], body["merchantId"], body["merchantCategoryCode"], body["transactionCurrency"], body["transactionAmount"], body["billNumber"], merchant["uaUserId"]);
                        using (var certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (string)merchant["certificate"]), (string)merchant["certificatePassword"]))
                            Check(certificate.GetRSAPublicKey().VerifyData(Utf8(signed), Convert.FromBase64String((string)body["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
                                400, "responseMessage", "Invalid signature", "responseStatus");
                        var traceId = Guid.NewGuid().ToString("N");
                        var tx = Issue(traceId, "nepalpay", merchant["merchantId"], body["transactionAmount"]);
                        return new JObject { ["responseStatus"] = "SUCCESS", ["responseMessage"] = "QR generated", ["data"] = new JObject { ["qrString"] = tx.Qr, ["validationTraceId"] = traceId } };
                    }
                case "/nQR/v1/merchanttxnreport":
                    {
                        NepalPay(request, body);
                        var tx = Find((string)body["merchantTxnId"]);
                        Check(tx != null, 404, "responseMessage", "Transaction not found", "responseStatus");
                        var reply = new JObject { ["responseStatus"] = "SUCCESS" };
                        if (tx.Paid) // no responseBody until a payment is recorded
                            reply["responseBody"] = new JArray { new JObject { ["debitStatus"] = "000", ["creditStatus"] = "000", ["nQrTxnId"] = tx.TraceId } };
                        return reply;
                    }

                case "/token":
                    {
                        var form = Form(text, request.ContentType);
                        var account = Settings["smartqr"];
                        Check(form.TryGetValue("password", out var password) && form["username"] == (string)account["username"] && password == (string)account["password"],
                            400, "Message", "The user name or password is incorrect.", "error");
                        return new JObject { ["access_token"] = NewToken("smartqr"), ["token_type"] = "bearer" };
                    }
                case "/api/websocket-connect":
                    Bearer(request, "smartqr", "Message");
                    return new JObject { ["Message"] = BaseUrl.Replace("http", "ws") + "/smartqr/socket" };
                case "/api/MerchantTransaction/MerchantDynamicQR":
                    {
                        Bearer(request, "smartqr", "Message");
                        if ((string)body["acquirerId"] != (string)Settings["smartqr"]["merchantId"])
                            return new JObject { ["Status"] = "99", ["Message"] = "Unknown merchant" };
                        var tx = Issue((string)body["purchaseId"], "smartqr", body["acquirerId"], body["amt"]);
                        return new JObject { ["Status"] = "00", ["Payload"] = tx.Qr };
                    }
                case "/api/MerchantTransaction/CheckTxnStatus":
                    {
                        Bearer(request, "smartqr", "Message");
                        var tx = Find((string)body["purchaseId"]);
                        if (tx == null)
                            return new JObject { ["Status"] = "NF", ["Message"] = "Purchase not found" };
                        return tx.Paid ? new JObject { ["Status"] = "00", ["TranId"] = tx.TraceId } : new JObject { ["Status"] = "LO" };
                    }

                case "/initiatepayment":
                    {
                        WeChatPay(body);
                        var tx = Issue((string)body["guid"], "wechatpay", body["api_id"], $"{body["amount"]}.{(int)body["cent"]:00}");
                        return new JObject { ["api_status"] = "success", ["qr_string"] = tx.Qr, ["payment_id"] = tx.TraceId, ["identifier"] = body["guid"], ["passkey"] = Guid.NewGuid().ToString("N") };
                    }
                case "/querypayment":
                    {
                        WeChatPay(body);
                        var tx = Find((string)body["guid"]);
                        Check(tx != null, 404, "error_description", "Payment not found", "api_status");
                        return new JObject { ["api_status"] = "success", ["payment_status"] = tx.Paid ? "paid" : "unpaid" };
                    }

                case "/login":
                    {
                        var account = Settings["earnsikka"];
                        Check((string)body["id"] == (string)account["id"] && (string)body["password"] == (string)account["password"], 401, "message", "Invalid credentials");
                        return new JObject { ["data"] = new JObject { ["token"] = NewToken("earnsikka") } };
                    }
                case "/sikka/issue":
                case "/sikka/redeem":
                    {
                        Bearer(request, "earnsikka", "message");
                        var mobile = query["mobile"];
                        var points = int.Parse(query["amount"]);
                        Check(balances.ContainsKey(mobile), 404, "message", "Member not found");
                        if (request.Url.AbsolutePath == "/sikka/redeem")
                        {
                            Check(balances[mobile] >= points, 400, "message", "Insufficient balance");
                            points = -points;
                        }
                        balances[mobile] += points;
                        return new JObject { ["transaction"] = new JObject { ["uuid"] = Guid.NewGuid().ToString(), ["mobile"] = mobile, ["points"] = points, ["balance"] = balances[mobile], ["bill_number"] = query["bill_number"] } };
                    }

                case "/third-party/token":
                    {
                        var account = Settings["fonepoints"];
                        Check((string)body["client_id"] == (string)account["client_id"] && (string)body["client_secret"] == (string)account["client_secret"], 401, "error_description", "Client authentication failed", "error");
                        return new JObject { ["access_token"] = NewToken("fonepoints"), ["token_type"] = "Bearer" };
                    }
                case "/third-party/verify-voucher-code":
                    Bearer(request, "fonepoints", "message");
                    return new JObject { ["data"] = Voucher((string)body["code"]) };
                case "/third-party/approve-voucher-code":
                    {
                        Bearer(request, "fonepoints", "message");
                        var code = (string)Voucher((string)body["voucher_code"])["code"];
                        if (!usedVouchers.Add(code))
                            return new JObject { ["code"] = 1, ["Message"] = "Voucher already used" };
                        return new JObject { ["code"] = 0, ["Message"] = "Voucher approved", ["voucher_used_amount"] = body["voucher_used_amount"] };
                    }
            }
            throw new Refusal(404, new JObject { ["message"] = "No such path" });
        }

        static void Check(bool ok, int code, string key, string message, string statusKey = null)
        {
            if (ok)
                return;
            var body = new JObject { [key] = message };
            if (statusKey != null)
                body[statusKey] = "ERROR";
            throw new Refusal(code, body);
        }

        static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

        static string Hex(HashAlgorithm algorithm, string text) => string.Concat(algorithm.ComputeHash(Utf8(text)).Select(b => b.ToString("x2")));

        Tx Issue(string reference, string partner, JToken merchant, object amount)
        {
            var tx = new Tx { Qr = $"{partner}|{merchant}|{amount}|{reference}", TraceId = Guid.NewGuid().ToString("N") };
            transactions[reference] = tx;
            return tx;
        }

        Tx Find(string reference) => reference != null && transactions.TryGetValue(reference, out var tx) ? tx : null;

        string NewToken(string partner)
        {
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = partner;
            return token;
        }

        void Bearer(HttpListenerRequest request, string partner, string key)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            Check(authorization.StartsWith("Bearer ") && tokens.TryGetValue(authorization.Substring(7), out var owner) && owner == partner, 401, key, "Authorization has been denied for this request.");
        }

        /// <summary>Checks the credentials and dataValidation over the given fields, joined by commas.</summary>
        static void Fonepay(JObject body, params object[] signed)
        {
            var merchant = Settings["fonepay"];
            Check(new[] { "username", "password", "merchantCode" }.All(k => (string)body[k] == (string)merchant[k]), 401, "message", "Invalid merchant credentials");
            Check((string)body["dataValidation"] == Hex(new HMACSHA512(Utf8((string)merchant["secretKey"])), string.Join(",", signed)), 400, "message", "Data validation failed");
        }

        /// <summary>Checks the client headers and the Signature over merchantId, the given fields, client id and API key.</summary>
        static JToken HamroPay(HttpListenerRequest request, JObject body, params JToken[] fields)
        {
            var merchant = Settings["hamropay"];
            Check(request.Headers["Client-Id"] == (string)merchant["clientId"] && request.Headers["Client-Api-Key"] == (string)merchant["clientApiKey"] && (string)body["merchantId"] == (string)merchant["merchantId"],
                401, "message", "Invalid client");
            var signed = string.Join(",", new[] { body["merchantId"] }.Concat(fields).Concat(new[] { merchant["clientId"], merchant["clientApiKey"] }));
            var expected = Convert.ToBase64String(new HMACSHA512(Utf8((string)merchant["secretKey"])).ComputeHash(Utf8(signed)));
            Check(request.Headers["Signature"] == expected, 401, "message", "Invalid signature");
            return merchant;
        }

        /// <summary>Checks the merchant and the hash over the named fields, joined with no separator.</summary>
        static void Moco(JObject fields, params string[] signed)
        {
            var merchant = Settings["moco"];
            Check(new[] { "mid", "oid", "tid" }.All(k => (string)fields[k] == (string)merchant[k]), 401, "message", "Unknown merchant");
            Check((string)fields["hash"] == Hex(new HMACSHA256(Utf8((string)merchant["secretKey"])), string.Concat(signed.Select(k => (string)fields[k]))), 401, "message", "Invalid hash");
        }

        static JToken NepalPay(HttpListenerRequest request, JObject body)
        {
            var merchant = Settings["nepalpay"];
            Check(request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Utf8(merchant["baUserId"] + ":" + merchant["baPassword"])), 401, "responseMessage", "Unauthorized", "responseStatus");
            Check((string)body["acquirerId"] == (string)merchant["acquirerId"] && (string)body["merchantId"] == (string)merchant["merchantId"], 400, "responseMessage", "Unknown merchant", "responseStatus");
            return merchant;
        }

        /// <summary>Checks sign: upper-case hex SHA-512 of the sorted "key:value&amp;" pairs and "api_secret:secret".</summary>
        static void WeChatPay(JObject body)
        {
            var merchant = Settings["wechatpay"];
            Check((string)body["api_id"] == (string)merchant["api_id"], 401, "error_description", "Unknown api_id", "api_status");
            var pairs = body.Properties().Where(p => p.Name != "sign").OrderBy(p => p.Name).Select(p => $"{p.Name}:{p.Value}&");
            var sign = Hex(SHA512.Create(), string.Concat(pairs) + "api_secret:" + merchant["api_secret"]).ToUpper();
            Check((string)body["sign"] == sign, 401, "error_description", "Invalid sign", "api_status");
        }

        static JToken Voucher(string code)
        {
            var voucher = Settings["fonepoints"]["vouchers"].FirstOrDefault(v => (string)v["code"] == code);
            Check(voucher != null, 404, "message", "Voucher not found");
            return voucher;
        }

        /// <summary>The fields of a multipart/form-data body.</summary>
        static Dictionary<string, string> Form(string text, string contentType)
        {
            var boundary = "--" + Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            var fields = new Dictionary<string, string>();
            foreach (var part in text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                var split = part.IndexOf("\r\n\r\n");
                var name = Regex.Match(part, "name=\"?([^\";\r\n]+)");
                if (split >= 0 && name.Success)
                    fields[name.Groups[1].Value] = part.Substring(split + 4).TrimEnd('\r', '\n');
            }
            return fields;
        }
    }
}
