/*
 * Checks how a guest is put on an order and what bonus reserve and main payment limit the plug-in
 * then gives it. Each test starts the plug-in, sometimes after editing the world JSON through the
 * callback passed to Start. It then acts through an HTTP endpoint, an order extension method or a
 * cashier action on Host, and reads the result back from the order.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Awesome.Iiko.Pos.Models;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor;
using Plugin.EvbeNor.App.Extensions;
using Xunit;

namespace Tests
{
    public class CheckInTests : PluginTest
    {
        [Fact]
        public void AddGuest_WithEncryptedPhone_ChecksGuestInWithReserve()
        {
            Start();
            using var aes = Aes.Create();
            // The phone is AES-encrypted in CBC mode with the 16-byte key and IV built from these
            // strings, then Base64-encoded. The same key and IV travel in the key parameter,
            // joined by a colon, and the test expects the endpoint to find the guest from that.
            aes.Key = Encoding.UTF8.GetBytes("0123456789abcdef");
            var phone = Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes("+79001112233"), Encoding.UTF8.GetBytes("fedcba9876543210")));

            // Base64 can hold '+', '/' and '=', so the phone is escaped; otherwise a '+' would be
            // read back as a space when the query is decoded.
            var (status, body) = Get($"addGuest?orderId={Order1}&guest={Uri.EscapeDataString(phone)}&key=0123456789abcdef:fedcba9876543210");

            Assert.Equal(HttpStatusCode.OK, status);
            // The asserted customer id is the client whose phone was encrypted above.
            Assert.Equal("c1000000-0000-0000-0000-000000000001", (string)body["Order"]["CustomerIds"][0]);
            Assert.Equal(200m, Host.GetOrderById(Order1).GetPointsReserve());
        }

        [Fact]
        public void Reserve_IsLeastOfBalanceLessOtherReserves_AndMainLimit_ZeroWhenReservesExceedBalance()
        {
            // The balance is edited in the world JSON before Start, so the plug-in sees 300 from
            // its first call.
            Start(world => world["BeInTouch"]["Guests"][0]["Wallets"][0]["Balance"] = 300);

            Order1.DoCheckn(IvanPhone, out var first);
            Order2.DoCheckn(IvanPhone, out var second);
            // The balance drops only after both reserves exist. The third call, on order 2 again,
            // therefore still counts the 240 held by order 1 against the new 100.
            BeInTouch.Guests[0].Wallets[0].Balance = 100;
            Order2.DoCheckn(IvanPhone, out var third);

            Assert.Equal(240m, first);  // 30 % of 800 < 300
            Assert.Equal(60m, second);  // 300 - 240 < 30 % of 350
            Assert.Equal(0m, third);    // 100 < 240 already reserved
        }

        [Theory]
        [InlineData("BeInTouch.WalletId", "5f0b6a2e-2c4d-4f6e-9a1b-000000000009")]
        [InlineData("BeInTouch.Programs[0].MaxPercent", null)]
        public void MainWalletWithoutPaymentInfoOrLimit_GetsZeroLimit(string path, string value)
        {
            // SelectToken finds the value by its JSON path, and Replace swaps it in the world
            // before Start. The cast to object makes the null case a JSON null token rather than a
            // string-typed token with no value.
            Start(world => world.SelectToken(path).Replace(new JValue((object)value)));

            // No guest is on the order here, and the limit is read from the order that
            // UpdatePaymentLimits returns.
            var order = Host.GetOrderById(Order1).UpdatePaymentLimits();

            Assert.Equal(0m, order.GetMainPaymentLimit().MaxSum);
        }

        [Fact]
        public void GuestWithoutProgramWallet_KeepsMainLimit()
        {
            // The guest's first wallet is renamed, so, as the test name has it, the guest holds no
            // wallet of the program and the main limit must stay at 240.
            Start(world => world["BeInTouch"]["Guests"][0]["Wallets"][0]["Name"] = "Кешбэк");
            Host.AddClientToOrder(null, Host.GetOrderById(Order1), Host.TryGetClientByPhone(null, IvanPhone));

            var order = Host.GetOrderById(Order1).UpdatePaymentLimits();

            Assert.Equal(240m, order.GetMainPaymentLimit().MaxSum);
        }

        [Fact]
        public void OrderPaymentLimit_WithWrongPosCredentials_AnswersAuthenticationError()
        {
            Start();
            // Only the plug-in's POS credentials are changed after Start. The endpoint still
            // answers 200 and reports the failed login inside the body.
            PluginContext.PosConfig.Credentials = new PosCredentials("pos", "wrong");

            var (status, body) = Get($"orderPaymentLimit?orderId={Order1}");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("AuthenticationException", (string)body["Result"]["PaymentLimit"]["Error"]);
        }

        [Fact]
        public void PaymentScreen_RecomputesReserveOfOrderWithGuest()
        {
            Start();
            Host.AddClientToOrder(null, Host.GetOrderById(Order1), Host.TryGetClientByPhone(null, IvanPhone));

            // Opening the payment screen raises NavigatingToPaymentScreen. The subject calls its
            // subscribers on this thread, so the reserve of 200 must already be set when
            // OpenPaymentScreen returns.
            Host.OpenPaymentScreen(1);

            Assert.Equal(200m, Host.GetOrderById(Order1).GetPointsReserve());
        }
    }
}
