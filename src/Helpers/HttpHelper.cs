/*
 * Sends HTTP requests with JSON or multipart form bodies, turns the responses into
 * FunctionResponse results, and checks whether a host resolves or a port accepts connections. The
 * JSON senders write the URL and serialized body to a log through ComFunctionLog, and
 * PostDataAsync also logs how long the call took. A typical chain is
 * url.PostDataAsync(body).parseWebResponse(): the Task overload awaits the send, and
 * parseWebResponse<T> calls parseWebError to pull a readable message out of an error body. Every
 * sender sets the process-wide ServicePointManager.SecurityProtocol before it connects.
 */
using ComFunctionsLib.Integrations;
using IMSExtentionLibrary;
using IMSExtentionLibrary.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ComFunctionsLib.Helpers
{
    public static class HttpHelper
    {
        /// <summary>
        /// Sends the body synchronously with a 10000 ms timeout and returns the raw response, which
        /// the caller must dispose. GetResponse throws WebException for error status codes instead
        /// of returning them.
        /// </summary>
        public static HttpWebResponse PostData(string URL, object body, string AuthToken = "", IDictionary<string, string> headers = null)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(URL);
            var dataBody = body.SerializeObject();
            string reqContent = "'Url' : '" + URL + "', 'body' : '" + dataBody + "'";
            ComFunctionLog.WriteLog(reqContent, "NFCLog.txt");

            byte[] buffer = Encoding.UTF8.GetBytes(dataBody);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";
            // The length comes from the UTF-8 byte count, not the string length, because a
            // character such as "é" takes two bytes.
            httpWebRequest.ContentLength = buffer.Length;
            httpWebRequest.UserAgent = "VELLENO Software";
            httpWebRequest.Timeout = 10000;
            if (!string.IsNullOrEmpty(AuthToken))
            {
                // The token is sent exactly as given, so the caller must include any scheme, as in
                // "Bearer abc".
                httpWebRequest.Headers.Add("Authorization", AuthToken);
            }
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    httpWebRequest.Headers.Add(header.Key, header.Value);
                }
            }
            // The body must be fully written and the stream closed before GetResponse, or the
            // declared ContentLength is not met.
            using (Stream requestStream = httpWebRequest.GetRequestStream())
            {
                requestStream.Write(buffer, 0, buffer.Length);
            }
            return (HttpWebResponse)httpWebRequest.GetResponse();
        }

        /// <summary>
        /// Each dictionary entry becomes one string part of a multipart form, named by its key; a
        /// null body sends a request with no content. A new HttpClient is made per call and
        /// disposed once the response has arrived. When no cts is passed, the one created here is
        /// never cancelled, so only the timeout ends the wait.
        /// </summary>
        public static async Task<HttpResponseMessage> PostFormDataAsync(this string URL, Dictionary<string, string> body, string AuthToken = "", Dictionary<string, string> headers = null, CancellationTokenSource cts = null)
        {
            if (cts == null)
            {
                cts = new CancellationTokenSource();
            }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            using (var client = new HttpClient())
            {
                // The TimeSpan is 10 seconds; when it runs out, SendAsync throws
                // TaskCanceledException.
                client.Timeout = new TimeSpan(0, 0, 10);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("VELLENO Software");
                var Request = new HttpRequestMessage(HttpMethod.Post, URL);
                if (!string.IsNullOrEmpty(AuthToken))
                {
                    Request.Headers.Add("Authorization", AuthToken);
                }
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        // Request.Headers accepts only request headers; a content header such as
                        // Content-Type makes Add throw.
                        Request.Headers.Add(header.Key, header.Value);
                    }
                }
                if (body != null)
                {
                    MultipartFormDataContent frmContent = new MultipartFormDataContent();
                    foreach (var param in body)
                    {
                        frmContent.Add(new StringContent(param.Value), param.Key);
                    }
                    Request.Content = frmContent;
                }
                return await client.SendAsync(Request, cts.Token);
            }

        }

        /// <summary>
        /// Sends the serialized body with the given method, POST by default. No timeout is set
        /// here, so HttpClient's default of 100 seconds applies. The JSON is attached only when
        /// body is not null, though it is still serialized and logged.
        /// </summary>
        public static async Task<HttpResponseMessage> PostDataAsync(this string URL, object body, string AuthToken = "", IDictionary<string, string> headers = null, HttpMethod httpMethod = null, CancellationTokenSource cts = null)
        {
            if (httpMethod == null)
            {
                httpMethod = HttpMethod.Post;
            }
            if (cts == null)
            {
                cts = new CancellationTokenSource();
            }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("VELLENO Software");
                var Request = new HttpRequestMessage(httpMethod, URL);
                var dataBody = body.SerializeObject();
                if (!string.IsNullOrEmpty(AuthToken))
                {
                    Request.Headers.Add("Authorization", AuthToken);
                }
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        Request.Headers.Add(header.Key, header.Value);
                    }
                }
                string reqContent = "'Url' : '" + URL + "', 'body' : '" + dataBody + "'";
                ComFunctionLog.WriteLog(reqContent, "NFCLog.txt");
                if (body != null)
                {
                    Request.Content = new StringContent(dataBody, Encoding.UTF8, "application/json");
                }
                var requestTime = DateTime.Now;

                var response = await client.SendAsync(Request, cts.Token);

                // Elapsed milliseconds are right-aligned to 12 characters, so 153.2 becomes "
                // 153.2" and the log columns line up.
                var spentTime = (DateTime.Now - requestTime).TotalMilliseconds.ToString().PadLeft(12, ' ');
                ComFunctionLog.WriteLog($"Response Time (ms) : {spentTime}, Host : {Request.RequestUri.Host}, EndPoint : {Request.RequestUri.Segments.Last()}", "ResponseTimeLog.txt");
                return response;
            }

        }


        /// <summary>
        /// Reads the body as text. On a 2xx status it deserializes the text into T and keeps the
        /// raw text in Message. Otherwise Message is the status plus the extracted error, such as
        /// "BadRequest : Invalid amount". The messageKey values are passed on to parseWebError.
        /// </summary>
        public static async Task<FunctionResponse<T>> parseWebResponse<T>(this HttpResponseMessage response, params string[] messageKey)
        {
            if (response.Content != null)
            {
                string respStr = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var result = respStr.DeserializeObject<T>();
                    return new FunctionResponse<T> { status = "ok", result = result, Message = respStr };
                }
                else
                {
                    return new FunctionResponse<T> { status = "error", Message = string.Format("{0} : {1}", response.StatusCode, parseWebError(respStr, messageKey)) };
                }
            }
            else
            {
                return new FunctionResponse<T> { status = "error", Message = string.Format("{0} : {1}", response.StatusCode, response.ReasonPhrase) };
            }
        }
        /// <summary>
        /// Fixes T to JObject so that it can be chained straight onto a send call.
        /// </summary>
        public static async Task<FunctionResponse<JObject>> parseWebResponse(this Task<HttpResponseMessage> response, params string[] messageKey)
        {
            return await parseWebResponse<JObject>(await response, messageKey);
        }
        /// <summary>
        /// Tries the keys in order and returns the first non-empty string value found. A key may be
        /// a dotted path into nested objects. If the parse gives null or no key matches, the raw
        /// response text is returned.
        /// </summary>
        public static string parseWebError(string responseStr, params string[] messegeKey)
        {
            // Descends one segment at a time: for "error.detail.text" it takes token["error"],
            // then goes on with "detail.text". It returns "" when a segment is missing or not an
            // object, or when the last value is not a string.
            string getChildValue(JObject token, string key)
            {
                if (key.Contains("."))
                {
                    string parentToken = key.Split('.')[0];
                    if (token.ContainsKey(parentToken))
                    {
                        JObject child = token.GetValue(parentToken) as JObject;
                        if (child != null)
                        {
                            return getChildValue(child, key.Substring(key.IndexOf('.') + 1));
                        }
                    }
                }
                else if (token.ContainsKey(key) && token.GetValue(key).Type == JTokenType.String)
                {
                    return token.Value<string>(key);
                }
                return "";
            }
            JObject resMeg = responseStr.DeserializeObject<JObject>();
            if (resMeg != null)
            {
                if (messegeKey == null || messegeKey.Length == 0)
                {
                    // These default keys are used only when the caller passes none.
                    messegeKey = new string[] { "result", "message", "errorMessage" };
                }
                foreach (var key in messegeKey)
                {
                    // The exact top-level name is checked first, so a key that really contains a
                    // dot is matched before it is read as a path.
                    if (resMeg.ContainsKey(key) && resMeg.GetValue(key).Type == JTokenType.String)
                    {
                        return resMeg.Value<string>(key);
                    }
                    string childValue = getChildValue(resMeg, key);
                    // An empty string counts as not found, so the search goes on to the next key.
                    if (!string.IsNullOrEmpty(childValue))
                    {
                        return childValue;
                    }
                }
            }
            return responseStr;
        }

        /// <summary>
        /// Check is valid host Return false if Cannot Resolve Host
        /// </summary>
        public static bool IsValidHost(string url)
        {
            try
            {
                // Only bad URL syntax and DNS failures give false; a null url throws
                // ArgumentNullException out of new Uri.
                Dns.GetHostEntry(new Uri(url).Host);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (UriFormatException)
            {
                return false;
            }

        }
        public static bool IsPortOpen(string host, int port, int timeout = 1000)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // Starts the connection and waits at most timeout milliseconds; disposing the
                    // client abandons an attempt that is still pending.
                    var result = client.BeginConnect(host, port, null, null);
                    var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(timeout));
                    // A refused connection still signals the wait handle, so Connected is needed
                    // to tell it apart from a real connection.
                    return success && client.Connected;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
