/*
 * Checks what the plug-in sends to BeInTouch about closed orders and what it adds to a paid
 * cheque. xUnit builds a new instance for each test, so the constructor starts the plug-in afresh
 * every time. The tests read the BeInTouch stub's call lines or the console output of the host's
 * Pay.
 */
using System;
using System.IO;
using Plugin.EvbeNor;
using Plugin.EvbeNor.App.Workers;
using Xunit;

namespace Tests
{
    public class ClosedOrdersTests : PluginTest
    {
        public ClosedOrdersTests() => Start();

        [Fact]
        public void LoadClosedOrdersWorker_SendsOnlyClosedOrdersOpenedInLastDay()
        {
            // With isRun false the worker is built without running, and Elapsed does one pass by
            // hand; only order 3 is expected to be sent.
            new LoadClosedOrdersWorker(TimeSpan.FromHours(1), isRun: false).Elapsed();

            Assert.Equal(new[] { "SetOrderGroups orders=[#3]" }, Calls("SetOrderGroups"));
        }

        [Fact]
        public void ClosingCafeSession_SendsOrdersClosedInIt()
        {
            // Paying order 2 closes it with the current time. Closing the session then sends it
            // together with order 3.
            Host.Pay(2);
            Host.CloseCafeSession();

            Assert.Equal(new[] { "SetOrderGroups orders=[#2,#3]" }, Calls("SetOrderGroups"));
        }

        [Fact]
        public void PaidCheque_CarriesJoinLink_NoneWhenJoinUrlIsEmpty()
        {
            // Console.Out is process-wide, so it is swapped only for this test and restored in
            // finally, even when an assert fails.
            var console = Console.Out;
            try
            {
                var cheque = new StringWriter();
                Console.SetOut(cheque);
                Host.Pay(1);
                Assert.Contains("Присоединяйтесь к BeInTouch: https://beintouch.example/join/rest-001", cheque.ToString());

                // Clearing the join URL between the two payments shows that the link line depends
                // on the URL being set.
                PluginContext.PluginConfig.JoinUsUrl = "";
                cheque.GetStringBuilder().Clear();
                Host.Pay(2);
                Assert.DoesNotContain("Присоединяйтесь", cheque.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
