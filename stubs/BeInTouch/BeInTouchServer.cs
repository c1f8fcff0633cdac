// Stand-in for the BeInTouch server and its POS server: in memory, loaded from the world file's "BeInTouch"
// section. It prints one line for each call it takes, and keeps those lines in Calls. It listens for the
// plug-in's web socket on 127.0.0.1 at WebSocketPort and can send a request over it and return the reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Awesome.Iiko.Pos.Models;
using Clients.BeInTouch.Models;
using Newtonsoft.Json.Linq;
using IOrder = Resto.Front.Api.Data.Orders.IOrder;

namespace Clients.BeInTouch
{
    public sealed class LoyaltyProgram { public Guid WalletId { get; set; } public string Name { get; set; } public decimal? MaxPercent { get; set; } }
    public sealed class Guest { public string Phone { get; set; } public List<Wallet> Wallets { get; set; } }

    public sealed class BeInTouchServer
    {
        public string RestaurantCode { get; set; }
        public string JoinUsUrl { get; set; }
        public string Key { get; set; }
        public bool PosEnabled { get; set; }
        public string PosAddress { get; set; }
        public int PosPort { get; set; }
        public string PosLogin { get; set; }
        public string PosPassword { get; set; }
        public Guid WalletId { get; set; }
        public int WebSocketPort { get; set; }
        public List<LoyaltyProgram> Programs { get; set; } = new();
        public List<Guest> Guests { get; set; } = new();

        public static BeInTouchServer Current { get; private set; }
        public List<string> Calls { get; } = new();
        public bool Connected { get; private set; }
        public PosCredentials PosCredentials => new(PosLogin, PosPassword);

        private HttpListener listener;
        private WebSocket socket;

        /// <summary>Loads the "BeInTouch" section of the world JSON, and listens for the web socket when it names a port.</summary>
        public static BeInTouchServer Load(string worldJson)
        {
            Current?.listener?.Close();
            Current?.socket?.Abort();
            Current = JObject.Parse(worldJson)["BeInTouch"]?.ToObject<BeInTouchServer>() ?? new BeInTouchServer();
            if (Current.WebSocketPort > 0) Current.Listen();
            return Current;
        }

        public void Print(string line)
        {
            lock (Calls) Calls.Add(line);
            Console.WriteLine($"[BeInTouch] {line}");
        }

        public Guest FindGuest(string phone)
        {
            static string Digits(string value) => new string((value ?? "").Where(char.IsDigit).ToArray());
            return Guests.FirstOrDefault(guest => Digits(guest.Phone) == Digits(phone));
        }

        public ConnectResponse Connect(string[] ips, int port, Version pluginVersion, bool isMainTerminal)
        {
            Connected = !string.IsNullOrEmpty(RestaurantCode);
            Print($"Connect ips={string.Join(",", ips)} port={port} version={pluginVersion} main={isMainTerminal}: " + (Connected ? "connected" : "refused, no restaurant code"));
            if (!Connected) return new ConnectResponse { IsSuccess = false };
            return new ConnectResponse
            {
                IsSuccess = true, RestaurantCode = RestaurantCode, JoinUsUrl = JoinUsUrl, Key = Key,
                PosEnabled = PosEnabled, PosAddress = PosAddress, PosPort = PosPort,
                CredentialsString = $"{PosLogin}:{PosPassword}", Credentials = PosCredentials, WalletId = WalletId
            };
        }

        public void Disconnect()
        {
            Print("Disconnect");
            Connected = false;
        }

        public SetOrderResponse SetOrder(string orderJson)
        {
            var order = JObject.Parse(orderJson);
            Print($"SetOrder #{order["Number"]} rev={order["Revision"]} BillCode={order["BillCode"]} IsBonusesSpend={order["IsBonusesSpend"]} " +
                  $"MaxSum={order.SelectToken("PaymentLimit.MaxSum")} Client={order.SelectToken("Client.Phones[0].Value")}" + (Connected ? "" : " refused: terminal not connected"));
            return new SetOrderResponse { StatusCode = Connected ? OrderStatus.Succeeded : OrderStatus.NotSucceeded };
        }

        /// <summary>Prints a call that names an order by id, with that order's number on the terminal.</summary>
        public void PrintOrderCall(string call, Guid orderId, string received)
            => Print($"{call} #{Resto.Front.Api.PluginContext.Operations.GetOrderById(orderId)?.Number} order={orderId} {received}");

        public void SetOrderGroups(IEnumerable<IOrder> orders)
            => Print($"SetOrderGroups orders=[{string.Join(",", orders.Select(order => "#" + order.Number))}]");

        #region Web socket
        private void Listen()
        {
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{WebSocketPort}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var query = context.Request.QueryString;
                    if (!context.Request.IsWebSocketRequest || query["key"] != Key)
                    {
                        Print($"WebSocket refused restaurant={query["restaurant"]} key={query["key"]}");
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        continue;
                    }
                    socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    Print($"WebSocket connected restaurant={query["restaurant"]}");
                }
            });
        }

        /// <summary>Sends a request path over the plug-in's web socket and returns its reply.</summary>
        public string SendRequest(string path)
        {
            Print($"WebSocket request {path}");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            lock (this)
            {
                if (socket?.State != WebSocketState.Open) throw new InvalidOperationException("The plug-in's web socket is not connected.");
                socket.SendAsync(Encoding.UTF8.GetBytes(path), WebSocketMessageType.Text, true, timeout.Token).GetAwaiter().GetResult();
                using var reply = new MemoryStream();
                var buffer = new byte[8192];
                WebSocketReceiveResult result;
                do
                {
                    result = socket.ReceiveAsync(buffer, timeout.Token).GetAwaiter().GetResult();
                    reply.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                return Encoding.UTF8.GetString(reply.ToArray());
            }
        }
        #endregion
    }
}
