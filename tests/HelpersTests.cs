/*
 * Tests the helper code: ComFunctionLog's appending log writers, the IsDisposed extension on
 * CancellationTokenSource, HttpHelper.parseWebError's key lookup in a JSON error body, and
 * HttpHelper's host and port reachability checks. Log output is read from the current directory,
 * either directly or through Stand.Appended, which returns only what the action added.
 */
using ComFunctionsLib.Helpers;
using ComFunctionsLib.Integrations;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ComFunctionsLib.Tests
{
    public class HelpersTests
    {
        [Fact]
        public void WriteLog_and_WriteYarsaLog_append_a_timestamped_line_and_WriteException_the_inner_message_and_trace()
        {
            var file = Path.Combine(Environment.CurrentDirectory, "TestWriteLog.txt");
            // Removing the file first makes the line count exactly the two lines written below;
            // deleting a file that isn't there doesn't throw.
            File.Delete(file);
            ComFunctionLog.WriteLog("first", "TestWriteLog.txt");
            ComFunctionLog.WriteLog("second", "TestWriteLog.txt");
            var lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" : second", lines[1]);
            // Everything before " : second" must parse as a date and time.
            Assert.True(DateTime.TryParse(lines[1].Substring(0, lines[1].Length - " : second".Length), out _));

            Assert.EndsWith(" : yarsa line" + Environment.NewLine, Stand.Appended("YarsaLog.txt", () => ComFunctionLog.WriteYarsaLog("yarsa line")));

            var log = Stand.Appended("ExceptionLog.txt", () =>
            {
                // The exception is thrown and caught here so that the stack trace names this
                // method; the log must hold the inner exception's message, not the outer one.
                try { throw new InvalidOperationException("outer", new ArgumentException("inner cause")); }
                catch (Exception ex) { ComFunctionLog.WriteException(ex); }
            });
            Assert.Contains(" : inner cause", log);
            Assert.Contains(nameof(WriteLog_and_WriteYarsaLog_append_a_timestamped_line_and_WriteException_the_inner_message_and_trace), log);
        }

        [Fact]
        public void IsDisposed_is_false_for_a_live_source_and_true_after_Dispose()
        {
            var cts = new CancellationTokenSource();
            Assert.False(cts.IsDisposed());
            cts.Dispose();
            Assert.True(cts.IsDisposed());
        }

        [Fact]
        public void parseWebError_reads_the_first_key_found_a_dotted_key_and_the_default_keys()
        {
            var body = "{\"error\":{\"detail\":\"deep\"},\"message\":\"top\",\"code\":\"c1\"}";
            // Keys are tried in the order given: missing is absent, so code is used even though
            // message is also present.
            Assert.Equal("c1", HttpHelper.parseWebError(body, "missing", "code", "message"));
            // A dotted key walks into nested objects, first error and then detail.
            Assert.Equal("deep", HttpHelper.parseWebError(body, "error.detail"));
            // With no keys given, the value of message comes back, although code is present too.
            Assert.Equal("top", HttpHelper.parseWebError(body));
            // A body that isn't JSON comes back unchanged.
            Assert.Equal("502 Bad Gateway", HttpHelper.parseWebError("502 Bad Gateway", "message"));
        }

        [Fact]
        public void IsValidHost_and_IsPortOpen_tell_a_reachable_host_and_port()
        {
            Assert.True(HttpHelper.IsValidHost("http://localhost/"));
            // The .invalid top-level domain is reserved and never resolves.
            Assert.False(HttpHelper.IsValidHost("http://no-such-host.invalid/"));
            // Port 0 lets the system choose a free port; once the listener stops, nothing answers
            // on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(HttpHelper.IsPortOpen("127.0.0.1", port));
            listener.Stop();
            Assert.False(HttpHelper.IsPortOpen("127.0.0.1", port));
        }
    }
}
