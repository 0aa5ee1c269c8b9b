/*
 * Tests the database side of the payment code against a SqlServer from Stubs, which each test
 * creates and disposes through its using block. NepalPayConfig is first read with its defaults,
 * then written through setNepalPayAccessToken, saveNepalPayConfig and setupNepalPayConfig, and
 * read back. NepalPay is shown to sign with the password stored in the table. SmartQr's
 * LogEpaymentStatus is checked for the row it inserts, and for logging rather than throwing when
 * the server can't be reached. Scalar runs raw SQL to check or prepare tables.
 */
using ComFunction_Wpf.Models;
using ComFunctionsLib.Integrations;
using Stubs;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace ComFunctionsLib.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Opens its own connection for each call and returns the first column of the first row;
        /// when it runs a script, the result is ignored. The connection and command are disposed
        /// before it returns.
        /// </summary>
        static object Scalar(string connectionString, string sql)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand(sql, connection))
                    return command.ExecuteScalar();
            }
        }

        [Fact]
        public void NepalPayConfig_is_created_once_then_saved_and_read_back()
        {
            using (var server = new SqlServer(0))
            {
                var cs = server.ConnectionString;
                // The first read, before anything has been saved, must give these defaults.
                var config = NepalPayConfig.getNepalPayConfig(cs);
                Assert.Equal("wss://ws.nepalpay.com.np/nqrws", config.socketEndpoint);
                Assert.Equal("/user/nqrws/check-txn-status", config.socketSubEndpoint);
                Assert.Equal("/nqrws/check-txn-status", config.socketStatusEndpoint);
                Assert.Equal("", config.certificatePwd);
                Assert.Equal("", config.accessToken);

                // The token is set before the config is saved, and the read-back below must still
                // show it. So saving a config that was read while the token was empty must not
                // clear the stored token.
                NepalPayConfig.setNepalPayAccessToken(cs, "token-1");
                config.certificatePwd = "secret";
                config.socketApiToken = "api-token";
                NepalPayConfig.saveNepalPayConfig(config);
                // Calling setupNepalPayConfig after a save must leave a single row, not add a
                // second one.
                NepalPayConfig.setupNepalPayConfig(cs);
                Assert.Equal("1", Scalar(cs, "SELECT COUNT(*) FROM NepalPayConfig"));

                var saved = NepalPayConfig.getNepalPayConfig(cs);
                Assert.Equal("secret", saved.certificatePwd);
                Assert.Equal("api-token", saved.socketApiToken);
                Assert.Equal("token-1", saved.accessToken);

                // Changing only the token keeps the rest of the stored row, as the certificate
                // password check shows.
                NepalPayConfig.setNepalPayAccessToken(cs, "token-2");
                var updated = NepalPayConfig.getNepalPayConfig(cs);
                Assert.Equal("token-2", updated.accessToken);
                Assert.Equal("secret", updated.certificatePwd);
            }
        }

        [Fact]
        public void NepalPayConfig_without_a_connection_string_gives_the_placeholder_and_setters_notify()
        {
            // With an empty connection string the read gives the CERTIFICATE_PASSWORD placeholder,
            // and saving or setting the token must return without throwing.
            var config = NepalPayConfig.getNepalPayConfig("");
            Assert.Equal("CERTIFICATE_PASSWORD", config.certificatePwd);
            NepalPayConfig.saveNepalPayConfig(config);
            NepalPayConfig.setNepalPayAccessToken("", "token");

            var changed = new List<string>();
            // PropertyChanged must report each setter's property name, in the order the setters
            // run.
            config.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            config.socketEndpoint = "wss://example.invalid";
            config.terminalCode = "T1";
            Assert.Equal(new[] { "socketEndpoint", "terminalCode" }, changed);
        }

        [Fact]
        public async Task NepalPay_signs_with_the_certificate_password_saved_in_the_table()
        {
            using (var server = new SqlServer(0))
            {
                var nepalPay = PaymentTests.NepalPay(server.ConnectionString);
                // Before a password is saved, the table holds the default empty one, and signing
                // is expected to fail with a CryptographicException. After the password from the
                // Gateway settings is saved, the same instance succeeds.
                await Assert.ThrowsAnyAsync<CryptographicException>(() => nepalPay.getQrPayload<NepalPayConfig>());
                var config = NepalPayConfig.getNepalPayConfig(server.ConnectionString);
                config.certificatePwd = Stand.Setting("nepalpay", "certificatePassword");
                NepalPayConfig.saveNepalPayConfig(config);
                var qr = await nepalPay.getQrPayload<NepalPayConfig>();
                Assert.True(qr.status, qr.message);
            }
        }

        [Fact]
        public void LogEpaymentStatus_inserts_a_row_and_logs_a_failed_connection()
        {
            using (var server = new SqlServer(0))
            {
                var cs = server.ConnectionString;
                // EpaymentStatus.sql from the output directory is run first, since
                // LogEpaymentStatus writes into that table.
                Scalar(cs, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EpaymentStatus.sql")));
                IPaymentPartner partner = new SmartQr(Stand.BaseUrl, "", "", "", "", "", 150, "bill-1", cs);
                partner.LogEpaymentStatus("bill-1", "150.00", "SMARTQR", cs, "ref-1");
                using (var connection = new SqlConnection(cs))
                {
                    connection.Open();
                    var reader = new SqlCommand("SELECT [GUID], TRNDATE, BillAmount, TRNUSER, TenderMode, RefTranId FROM EpaymentStatus", connection).ExecuteReader();
                    Assert.True(reader.Read());
                    // TRNDATE is left out here and checked below as a time within a minute of now.
                    // TRNUSER is expected to be empty because the call passes no user.
                    Assert.Equal(new object[] { "bill-1", "150.00", "", "SMARTQR", "ref-1" }, new[] { reader[0], reader[2], reader[3], reader[4], reader[5] });
                    Assert.InRange(DateTime.Parse((string)reader[1]), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                    // Exactly one row was inserted.
                    Assert.False(reader.Read());
                }
            }

            // The port comes from FreePort, whose listener is already stopped, so the connection
            // fails; the two-second timeout keeps that failure short.
            var closed = $"Server=127.0.0.1,{Stand.FreePort()};Database=Stub;User Id=sa;Password=stub;Connect Timeout=2";
            // LogEpaymentStatus must catch the failure and append it to ExceptionLog.txt, because
            // an exception here would fail the test; the last argument is left out.
            var logged = Stand.Appended("ExceptionLog.txt", () => new SmartQr(Stand.BaseUrl, "", "", "", "", "", 1, "bill-2", closed).LogEpaymentStatus("bill-2", "1", "SMARTQR", closed));
            Assert.Contains("LogEpaymentStatus", logged);
        }
    }
}
