/*
 * Tests the loyalty integrations against the in-process Gateway, with credentials taken from its
 * settings through Stand.Setting. EarnSikka gets a token, then issues and redeems points, and is
 * refused when asked for more than the balance. FonePoints gets a token, reads a voucher's terms
 * and approves it once; a second approval is refused. HttpHelper.PostData is also checked as a
 * synchronous POST whose response the caller reads and disposes.
 */
using ComFunctionsLib.Helpers;
using ComFunctionsLib.Integrations.Loyalty;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static ComFunctionsLib.Tests.Stand;

namespace ComFunctionsLib.Tests
{
    /// <summary>EarnSikka points and FonePoints vouchers against the gateway stand-in.</summary>
    public class LoyaltyTests
    {
        /// <summary>
        /// Each call builds a new EarnSikka for the same phone number, bill amount and bill id,
        /// with a fresh hyphen-free GUID as the last argument; only the points differ between
        /// tests.
        /// </summary>
        static EarnSikka EarnSikka(int points) =>
            new EarnSikka(BaseUrl, Setting("earnsikka", "id"), Setting("earnsikka", "password"), "9800000001", points, 1200.50m, "bill-7", Guid.NewGuid().ToString("N"));

        static FonePoints FonePoints(string voucher) =>
            new FonePoints(BaseUrl, Setting("fonepoints", "client_id"), Setting("fonepoints", "client_secret"), voucher, 100m);

        [Fact]
        public async Task EarnSikka_issues_and_redeems_points()
        {
            var earnSikka = EarnSikka(25);
            var token = await earnSikka.getToken();
            // issueSikka takes the bare token, while redeemSikka here is given it with a Bearer
            // prefix.
            Assert.NotEmpty(await earnSikka.issueSikka(token));
            Assert.NotEmpty(await earnSikka.redeemSikka("Bearer " + token));
        }

        [Fact]
        public async Task EarnSikka_redeeming_more_than_the_balance_fails()
        {
            // A million points is more than the balance, so the redeem call throws an Exception
            // whose message starts with Redeem Sikka failed and carries the server's reason.
            var earnSikka = EarnSikka(1000000);
            var error = await Assert.ThrowsAsync<Exception>(async () => await earnSikka.redeemSikka(await earnSikka.getToken()));
            Assert.StartsWith("Redeem Sikka failed", error.Message);
            Assert.Contains("Insufficient balance", error.Message);
        }

        [Fact]
        public async Task FonePoints_verifies_and_approves_a_voucher()
        {
            var fonePoints = FonePoints("FP-VOUCHER-100");
            var token = await fonePoints.getToken();
            var detail = await fonePoints.getVoucherDetail(token);
            // The voucher's terms come back as the Gateway holds them: a flat 100 off, costing 250
            // points, on purchases of at least 1000.
            Assert.Equal("FP-VOUCHER-100", detail.Code);
            Assert.Equal(250m, detail.CostPoints);
            Assert.Equal("flat", detail.discount_details.discount_type);
            Assert.Equal(100m, detail.discount_details.flat_amount);
            Assert.Equal(1000m, detail.discount_details.minimum_purchase_amount);
            Assert.True(await fonePoints.approveVoucher(token));
        }

        [Fact]
        public async Task FonePoints_a_used_voucher_is_refused()
        {
            // This voucher code differs from the one in the approval test, so the two tests don't
            // share a used voucher. The first approval must pass and the second must throw.
            var fonePoints = FonePoints("FP-VOUCHER-10P");
            var token = await fonePoints.getToken();
            await fonePoints.approveVoucher(token);
            var error = await Assert.ThrowsAsync<Exception>(() => fonePoints.approveVoucher(token));
            Assert.Equal("Voucher already used", error.Message);
        }

        [Fact]
        public void PostData_posts_synchronously_and_returns_the_response()
        {
            // The anonymous object is serialized as the request body, and the token endpoint
            // answers with an access_token.
            var body = new { grant_type = "client_credentials", client_id = Setting("fonepoints", "client_id"), client_secret = Setting("fonepoints", "client_secret") };
            using (var response = HttpHelper.PostData(BaseUrl + "/third-party/token", body))
            {
                Assert.Equal(200, (int)response.StatusCode);
                Assert.NotEmpty(JObject.Parse(new StreamReader(response.GetResponseStream()).ReadToEnd()).Value<string>("access_token"));
            }
            // Non-ASCII text reaches the server as sent: the hash over the reference still holds.
            using (var response = HttpHelper.PostData(BaseUrl + "/transaction/qr", PaymentTests.Moco("बिल-१").getBody()))
                Assert.Equal("बिल-१", JObject.Parse(new StreamReader(response.GetResponseStream()).ReadToEnd()).Value<string>("referenceNumber"));
        }
    }
}
