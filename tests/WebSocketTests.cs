/*
 * Checks that BeInTouchServer's requests reach the plug-in over its WebSocket, both on first start
 * and after a WebSocketRestartWorker reconnects. It also checks that a wrong key makes the server
 * refuse the socket while HTTP keeps working.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor;
using Plugin.EvbeNor.App.Workers;
using Xunit;

namespace Tests
{
    public class WebSocketTests : PluginTest
    {
        private string[] OpenOrdersOverWebSocket(int connection)
        {
            // Waits until the server has recorded the given number of socket connections, so each
            // restart has finished connecting before the request is sent.
            WaitFor(() => Calls("WebSocket connected").Length == connection);
            return JObject.Parse(BeInTouch.SendRequest("getOrders"))["Orders"].Select(order => (string)order["Number"]).ToArray();
        }

        [Fact]
        public void BeInTouchRequest_IsAnsweredOverWebSocket_AfterRestart_AndWrongKeyIsRefused()
        {
            Start();
            Assert.Equal(new[] { "1", "2" }, OpenOrdersOverWebSocket(1));

            using (new WebSocketRestartWorker(TimeSpan.FromHours(1), isRun: false))
            {
                Assert.Equal(new[] { "1", "2" }, OpenOrdersOverWebSocket(2));
            }

            PluginContext.PluginConfig.Key = "wrong";
            using (new WebSocketRestartWorker(TimeSpan.FromHours(1), isRun: false))
            {
                Assert.Equal(new[] { "WebSocket refused restaurant=rest-001 key=wrong" }, Calls("WebSocket refused"));
                Assert.Equal(HttpStatusCode.OK, Get("getOrders").Status);
            }
        }
    }
}
