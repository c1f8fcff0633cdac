/*
 * Exercises the plug-in's HTTP routes through Get, on a plug-in the constructor starts fresh for
 * every test. Covers order listing, billing, error answers and RequestParams parsing of a raw
 * query.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using Plugin.EvbeNor.App.WebServer.Base;
using Xunit;

namespace Tests
{
    public class WebApiTests : PluginTest
    {
        public WebApiTests() => Start();

        [Fact]
        public void GetOrders_ListsOpenOrdersWithoutDelivery_OrOneById()
        {
            var (status, all) = Get("getOrders");
            // The upper-case route must still reach getOrders.
            var (_, one) = Get($"GETORDERS?orderId={Order2}");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(new[] { 1, 2 }, all["Orders"].Select(order => (int)order["Number"]));
            // ResultCount is read as a string, and with orderId the answer holds only the
            // requested order.
            Assert.Equal("1", (string)one["ResultCount"]);
            Assert.Equal(2, (int)one["Orders"][0]["Number"]);
        }

        [Fact]
        public void OrderToBill_PrintsAndBillsOnce_UnknownOrderNotFound()
        {
            var (status, body) = Get($"orderToBill?orderId={Order1}");

            Assert.Equal(HttpStatusCode.OK, status);
            var result = body["Result"];
            Assert.Equal(1, (int)result["Order"]["Status"]);
            Assert.All(result["Order"]["Items"], item => Assert.Equal(1, (int)item["Status"]));
            // PaymentLimit and DepositPaymentLimit carry separate MaxSum values, here 240 and 800
            // from the world's data.
            Assert.Equal(240m, (decimal)result["PaymentLimit"]["Result"]["MaxSum"]);
            Assert.Equal(800m, (decimal)result["DepositPaymentLimit"]["Result"]["MaxSum"]);

            // A second bill of the same order is refused with 400 rather than printed again.
            var (againStatus, again) = Get($"orderToBill?orderId={Order1}");
            Assert.Equal(HttpStatusCode.BadRequest, againStatus);
            Assert.Contains("already bill", (string)again["ErrorMessage"]);

            Assert.Equal(HttpStatusCode.NotFound, Get($"orderToBill?orderId={Guid.NewGuid()}").Status);
        }

        [Fact]
        public void BadRequests_UnknownRoutes_AndFailingActions_AreAnswered()
        {
            Assert.Equal(HttpStatusCode.BadRequest, Get($"addGuest?orderId={Order1}&guest=").Status);
            Assert.Equal(HttpStatusCode.NotFound, Get("noSuchRoute").Status);

            // A failing action answers 400, with the exception type name and Status 2 in the body.
            var (status, body) = Get($"getBonusLimits?orderId={Guid.NewGuid()}");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("InvalidOperationException", (string)body["Error"]);
            Assert.Equal(2, (int)body["Status"]);
        }

        [Fact]
        public void RequestParams_KeepPlus_ReadDotNumbersInAnyLocale_AndFallBackToDefault()
        {
            using var request = RequestParams.Parse("addGuest?guest=+79001112233&orderId=not-a-guid&sum=1.5");
            var culture = CultureInfo.CurrentCulture;
            // ru-RU uses a comma as the decimal separator, so reading 1.5 under it shows that sum
            // is parsed independently of the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            try { Assert.Equal(1.5, request.GetParam("sum", 0.0)); }
            finally { CultureInfo.CurrentCulture = culture; }

            Assert.Equal("addGuest", request.Route);
            // The leading plus survives, where plain form decoding would turn it into a space.
            Assert.Equal("+79001112233", request.GetParam("guest", string.Empty));
            // An unparsable Guid falls back to the given default.
            Assert.Equal(Guid.Empty, request.GetParam("orderId", Guid.Empty));
            Assert.Equal("none", request.GetParam("key", "none"));
        }
    }
}
