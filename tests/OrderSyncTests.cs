/*
 * Checks the worker that sends changed orders to BeInTouch. A host change puts the order in the
 * plug-in's order-for-sending cache with its revision. One Elapsed pass sends the order, then its
 * guest and bonus limit, and drops it from the cache once BeInTouch accepts it. The tests read the
 * call lines printed by the BeInTouch stub and that cache, including a disconnected terminal and
 * an order changed again while it is being sent.
 */
using System;
using System.Collections.Generic;
using Clients.BeInTouch.Clients;
using Clients.BeInTouch.Models;
using Plugin.EvbeNor;
using Plugin.EvbeNor.App.Workers;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Tests
{
    public class OrderSyncTests : PluginTest
    {
        /// <summary>
        /// With isRun false the worker does nothing on its own, so each test drives it through
        /// Elapsed.
        /// </summary>
        private readonly SendOrdersToBitWorker worker = new(TimeSpan.FromHours(1), isRun: false);

        private void AddIvanToOrder1()
            => Host.AddClientToOrder(null, Host.GetOrderById(Order1), Host.TryGetClientByPhone(null, IvanPhone));

        [Fact]
        public void OrderChange_IsSentWithGuestAndBonusLimit_AfterOneElapsed()
        {
            Start();
            AddIvanToOrder1();

            worker.Elapsed();

            // Only the form of the bill code is checked: four digits. The revision is 1 because
            // adding the guest is the order's only change after Start.
            Assert.Matches(@"^SetOrder #1 rev=1 BillCode=\d{4} IsBonusesSpend=False MaxSum=0 Client=\+7 \(900\) 111-22-33$", Assert.Single(Calls("SetOrder")));
            Assert.Equal(new[] { $"SetGuest #1 order={Order1} phone=7 (900) 111-22-33" }, Calls("SetGuest"));
            Assert.Equal(new[] { $"SetBonusLimit #1 order={Order1} maxSum=0" }, Calls("SetBonusLimit"));
            Assert.Empty(PluginContext.OrderForSendingCache.GetAll());
        }

        [Fact]
        public void WhileDisconnected_OrderStaysQueued_AndIsSentAfterConnect()
        {
            Start();
            // Once disconnected, the stub answers SetOrder with NotSucceeded. The worker must then
            // keep the order queued and make no guest or limit calls.
            PluginContext.AuthClient.Disconnect();
            AddIvanToOrder1();

            worker.Elapsed();

            Assert.EndsWith("refused: terminal not connected", Assert.Single(Calls("SetOrder")));
            Assert.Empty(Calls("SetGuest"));
            Assert.Equal(1, PluginContext.OrderForSendingCache.Get(Order1.ToString()).Revision);

            // After reconnecting, the next pass sends the order again, and this time it leaves the
            // cache.
            PluginContext.AuthClient.Connect(new[] { "127.0.0.1" }, 8585, new Version(2, 5, 22), true);
            worker.Elapsed();

            Assert.Equal(2, Calls("SetOrder").Length);
            Assert.Single(Calls("SetGuest"));
            Assert.Empty(PluginContext.OrderForSendingCache.GetAll());
        }

        [Fact]
        public void NewerRevisionQueuedDuringSend_StaysQueued()
        {
            Start();
            // The orders client is rebound so that adding the guest happens during SetOrder. This
            // raises order 1 to revision 2 after revision 1 has been sent.
            PluginContext.Kernel.Bind<IOrdersClient>().ToMethod(_ => new ChangingOrdersClient(() => AddIvanToOrder1()));
            // Printing the bill is the first change, so it gives revision 1, which is what gets
            // sent.
            Host.PrintBillCheque(null, Host.GetOrderById(Order1), default);

            worker.Elapsed();

            Assert.Single(Calls("SetOrder #1 rev=1"));
            // Revision 1 was accepted, yet the cache must keep revision 2 for the next pass.
            Assert.Equal(2, PluginContext.OrderForSendingCache.Get(Order1.ToString()).Revision);
        }

        /// <summary>Changes the order while BeInTouch takes it.</summary>
        private sealed class ChangingOrdersClient(Action change) : IOrdersClient
        {
            private readonly OrdersClient client = new();

            /// <summary>
            /// The change runs after BeInTouch has answered but before the worker sees the
            /// response. That is the moment a newer revision can be queued while the sent one is
            /// being removed.
            /// </summary>
            public SetOrderResponse SetOrder(string orderJson)
            {
                var response = client.SetOrder(orderJson);
                change();
                return response;
            }

            public void SetGuest(Guid orderId, string phone) => client.SetGuest(orderId, phone);
            public void SetBonusLimit(Guid orderId, decimal maxSum) => client.SetBonusLimit(orderId, maxSum);
            public void SetOrderGroups(IEnumerable<IOrder> orders, Resto.Front.Api.IOperationService operations) => client.SetOrderGroups(orders, operations);
        }
    }
}
