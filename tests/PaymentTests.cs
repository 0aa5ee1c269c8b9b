/*
 * Tests each QR payment class the way a point-of-sale program drives it, against the in-process
 * Gateway. getQrPayload creates the QR, CheckTransactionStatus polls it, and Stand.Pay marks the
 * reference paid at the Gateway between two polls. Factory methods build each class from Gateway
 * settings, with optional overrides that the failure tests use to pass a wrong secret, password or
 * certificate path. The last tests pin down how each class reports failure, either through status
 * and message on the result or by throwing, and which status unknown, unpaid or refunded payments
 * map to.
 */
using ComFunction_Wpf.Models;
using ComFunctionsLib.Integrations;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static ComFunctionsLib.Tests.Stand;

namespace ComFunctionsLib.Tests
{
    /// <summary>Each QR payment as a point-of-sale program makes it, against the gateway stand-in.</summary>
    public class PaymentTests
    {
        /// <summary>
        /// The certificate file is expected beside the test assembly; NepalPay signs with it.
        /// </summary>
        static readonly string Pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nepalpay.pfx");

        /// <summary>
        /// A null secret falls back to the Gateway's secret key; the amount is 150.5, and prn
        /// becomes the QR's trace id.
        /// </summary>
        static Fonepay Fonepay(string prn, string secret = null) =>
            new Fonepay(Setting("fonepay", "merchantCode"), secret ?? Setting("fonepay", "secretKey"), Setting("fonepay", "username"), Setting("fonepay", "password"), prn, 150.5, "Sales", "Sales");

        /// <summary>
        /// Each call makes a new bill id from a hyphen-free GUID, so each call asks for a QR on a
        /// different bill.
        /// </summary>
        static HamroPay HamroPay(string secret = null) =>
            new HamroPay(Setting("hamropay", "merchantId"), "bill-" + Guid.NewGuid().ToString("N"), "dynamic", "Kathmandu", "Store 1", "Counter 1", 500,
                Setting("hamropay", "clientId"), Setting("hamropay", "clientApiKey"), secret ?? Setting("hamropay", "secretKey"), "");

        /// <summary>
        /// Public because LoyaltyTests uses it to build a request body; the reference is what the
        /// Gateway returns as referenceNumber.
        /// </summary>
        public static Moco Moco(string reference, string secret = null) =>
            new Moco(BaseUrl, null, Setting("moco", "mid"), Setting("moco", "oid"), Setting("moco", "tid"), "250.00", reference, secret ?? Setting("moco", "secretKey"), "");

        /// <summary>
        /// Public so that DatabaseTests can pass conString, pointing the password lookup at its
        /// database. The pfx and baPassword overrides let the tests try a missing certificate and a
        /// wrong password.
        /// </summary>
        public static NepalPay NepalPay(string conString = "", string pfx = null, string baPassword = null) =>
            new NepalPay(BaseUrl, "acquirer", pfx ?? Pfx, Setting("nepalpay", "baUserId"), baPassword ?? Setting("nepalpay", "baPassword"), Setting("nepalpay", "uaUserId"), Setting("nepalpay", "uaPassword"),
                12, Setting("nepalpay", "acquirerId"), Setting("nepalpay", "merchantId"), "Test Store", 5411, "NP", "Kathmandu", "44600", "en", 524, 300.5, "bill-" + Guid.NewGuid().ToString("N"), conString, "branch-1", "terminal-1");

        [Fact]
        public async Task Fonepay_QR_is_pending_until_paid_then_completed()
        {
            var prn = Guid.NewGuid().ToString("N");
            var fonepay = Fonepay(prn);
            var qr = await fonepay.getQrPayload<string>();
            Assert.True(qr.status, qr.message);
            Assert.Contains(prn, qr.qrString);
            Assert.Equal(prn, qr.traceId);
            Assert.StartsWith("ws://", qr.config);
            // Without an argument the status check uses the prn given at construction; after
            // payment it is passed explicitly, and both calls poll the same prn.
            Assert.Equal(PaymentStatus.Pending, (await fonepay.CheckTransactionStatus()).status);
            Pay(prn);
            var paid = await fonepay.CheckTransactionStatus(prn);
            Assert.Equal(PaymentStatus.Completed, paid.status);
            Assert.NotEmpty(paid.traceId);
        }

        [Fact]
        public async Task HamroPay_QR_is_pending_until_paid_then_completed()
        {
            var hamroPay = HamroPay();
            // HamroPay's trace id comes from the QR response, and each status check is given it.
            var qr = await hamroPay.getQrPayload<object>();
            Assert.True(qr.status, qr.message);
            Assert.Contains(hamroPay.merchantId, qr.qrString);
            Assert.Equal(PaymentStatus.Pending, (await hamroPay.CheckTransactionStatus(qr.traceId)).status);
            Pay(qr.traceId);
            var paid = await hamroPay.CheckTransactionStatus(qr.traceId);
            Assert.Equal(PaymentStatus.Completed, paid.status);
            Assert.Equal(qr.traceId, paid.traceId);
        }

        [Fact]
        public async Task Moco_QR_is_reported_as_exception_until_paid_then_completed()
        {
            var reference = Guid.NewGuid().ToString("N");
            var moco = Moco(reference);
            var qr = await moco.getQrPayload<Stream>();
            Assert.True(qr.status, qr.message);
            Assert.Equal(reference, qr.traceId);
            Assert.Contains(reference, new StreamReader(qr.config).ReadToEnd());
            // An unpaid Moco QR is reported as Exception, not Pending; config is a stream whose
            // text includes the reference.
            Assert.Equal(PaymentStatus.Exception, (await moco.CheckTransactionStatus()).status);
            Pay(reference);
            var paid = await moco.CheckTransactionStatus();
            Assert.Equal(PaymentStatus.Completed, paid.status);
            Assert.NotEmpty(paid.traceId);
        }

        [Fact]
        public async Task NepalPay_QR_is_signed_with_the_certificate_and_pending_until_paid()
        {
            var nepalPay = NepalPay();
            var qr = await nepalPay.getQrPayload<NepalPayConfig>();
            Assert.True(qr.status, qr.message);
            // The factory's 300.5 shows in the QR string as 300.50, after the merchant id and a
            // bar.
            Assert.Contains(nepalPay.merchantId + "|300.50", qr.qrString);
            // The config returned is a NepalPayConfig carrying the terminal code passed as the
            // factory's last argument.
            Assert.Equal("terminal-1", qr.config.terminalCode);
            Assert.Equal(PaymentStatus.Pending, (await nepalPay.CheckTransactionStatus(qr.traceId)).status);
            Pay(qr.traceId);
            var paid = await nepalPay.CheckTransactionStatus(qr.traceId);
            Assert.Equal(PaymentStatus.Completed, paid.status);
            Assert.NotEmpty(paid.traceId);
        }

        [Fact]
        public async Task SmartQr_token_socket_QR_then_pending_until_paid()
        {
            var guid = Guid.NewGuid().ToString("N");
            var smartQr = new SmartQr(BaseUrl, Setting("smartqr", "username"), Setting("smartqr", "password"), Setting("smartqr", "merchantId"), "acquirer", Setting("smartqr", "terminalId"), 99.9, guid, "");
            Assert.NotEmpty(await smartQr.GetToken());
            Assert.StartsWith("ws://", await smartQr.getSocketEndpoint());
            var qr = await smartQr.getQrPayload<object>();
            Assert.True(qr.status, qr.message);
            // An amount of 99.9 is written with two decimals, as 99.90, in the QR string.
            Assert.Contains("99.90", qr.qrString);
            Assert.Equal(PaymentStatus.Pending, (await smartQr.CheckTransactionStatus()).status);
            Pay(guid);
            var paid = await smartQr.CheckTransactionStatus();
            Assert.Equal(PaymentStatus.Completed, paid.status);
            Assert.NotEmpty(paid.traceId);
        }

        [Fact]
        public async Task WeChatPay_QR_is_pending_until_paid_then_completed_with_the_payment_id()
        {
            var guid = Guid.NewGuid().ToString("N");
            var weChatPay = new WeChatPay(Setting("wechatpay", "api_secret"), BaseUrl, "", Setting("wechatpay", "api_id"), "Test Store", "1234", 123.45, guid, 0, 0);
            var qr = await weChatPay.getQrPayload<object>();
            Assert.True(qr.status, qr.message);
            Assert.Contains(guid, qr.qrString);
            Assert.Equal(PaymentStatus.Pending, (await weChatPay.CheckTransactionStatus()).status);
            Pay(guid);
            var paid = await weChatPay.CheckTransactionStatus();
            Assert.Equal(PaymentStatus.Completed, paid.status);
            Assert.NotEmpty(paid.traceId);
            // After completion the payment id is exposed both as the result's trace id and as
            // TranId.
            Assert.Equal(paid.traceId, weChatPay.TranId);
        }

        [Fact]
        public async Task A_wrong_secret_or_password_gives_each_class_its_failure_form()
        {
            // Fonepay, HamroPay, NepalPay and WeChatPay return a failed result with the Gateway's
            // message rather than throwing; Moco is checked only for a false status.
            var fonepay = await Fonepay(Guid.NewGuid().ToString("N"), "wrong").getQrPayload<string>();
            Assert.False(fonepay.status);
            Assert.Contains("Data validation failed", fonepay.message);
            var hamroPay = await HamroPay("wrong").getQrPayload<object>();
            Assert.False(hamroPay.status);
            Assert.Contains("Invalid signature", hamroPay.message);
            Assert.False((await Moco(Guid.NewGuid().ToString("N"), "wrong").getQrPayload<Stream>()).status);
            var nepalPay = await NepalPay(baPassword: "wrong").getQrPayload<NepalPayConfig>();
            Assert.False(nepalPay.status);
            Assert.Contains("Unauthorized", nepalPay.message);
            var weChatPay = await new WeChatPay("wrong", BaseUrl, "", Setting("wechatpay", "api_id"), "Test Store", "1234", 10, Guid.NewGuid().ToString("N"), 0, 0).getQrPayload<object>();
            Assert.False(weChatPay.status);
            Assert.Contains("Invalid sign", weChatPay.message);
            // SmartQr differs: GetToken throws an Exception whose message starts with Access Token
            // generation failed.
            var smartQr = new SmartQr(BaseUrl, Setting("smartqr", "username"), "wrong", "", "", "", 1, "", "");
            Assert.StartsWith("Access Token generation failed", (await Assert.ThrowsAsync<Exception>(() => smartQr.GetToken())).Message);
        }

        [Fact]
        public async Task Status_rules_for_unknown_and_unpaid_payments()
        {
            // A prn for which no QR was made is reported as Failed.
            Assert.Equal(PaymentStatus.Failed, (await Fonepay(Guid.NewGuid().ToString("N")).CheckTransactionStatus()).status);

            var hamroPay = HamroPay();
            var qr = await hamroPay.getQrPayload<object>();
            // A payment the Gateway marks Refunded is reported as NotInitiated.
            Pay(qr.traceId, "Refunded");
            Assert.Equal(PaymentStatus.NotInitiated, (await hamroPay.CheckTransactionStatus(qr.traceId)).status);

            // A missing certificate file makes getQrPayload throw, unlike the wrong password
            // above, which came back as a failed result.
            await Assert.ThrowsAsync<Exception>(() => NepalPay(pfx: Pfx + ".missing").getQrPayload<NepalPayConfig>());
        }
    }
}
