// Stand-in for the Clients.BeInTouch client library: the clients of the BeInTouch server, their models,
// answering from the in-memory BeInTouch stand-in (BeInTouchServer.cs).
using System;
using System.Collections.Generic;
using Awesome.Iiko.Pos.Models;
using Clients.BeInTouch.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Clients.BeInTouch.Models
{
    public enum OrderStatus { Succeeded, NotSucceeded }

    public sealed class SetOrderResponse { public OrderStatus StatusCode { get; set; } }

    public sealed class ConnectResponse
    {
        public bool IsSuccess { get; set; }
        public string RestaurantCode { get; set; }
        public string JoinUsUrl { get; set; }
        public string Key { get; set; }
        public bool? PosEnabled { get; set; }
        public string PosAddress { get; set; }
        public int? PosPort { get; set; }
        public string CredentialsString { get; set; }
        public PosCredentials Credentials { get; set; }
        public Guid? WalletId { get; set; }
    }
}

namespace Clients.BeInTouch.Clients
{
    public interface IAuthClient
    {
        ConnectResponse Connect(string[] ips, int port, Version pluginVersion, bool isMainTerminal);
        void Disconnect();
    }

    public interface IOrdersClient
    {
        SetOrderResponse SetOrder(string orderJson);
        void SetGuest(Guid orderId, string phone);
        void SetBonusLimit(Guid orderId, decimal maxSum);
        void SetOrderGroups(IEnumerable<IOrder> orders, IOperationService operations);
    }

    public sealed class AuthClient : IAuthClient
    {
        public ConnectResponse Connect(string[] ips, int port, Version pluginVersion, bool isMainTerminal)
            => BeInTouchServer.Current.Connect(ips, port, pluginVersion, isMainTerminal);

        public void Disconnect() => BeInTouchServer.Current.Disconnect();
    }

    public sealed class OrdersClient : IOrdersClient
    {
        public SetOrderResponse SetOrder(string orderJson) => BeInTouchServer.Current.SetOrder(orderJson);
        public void SetGuest(Guid orderId, string phone) => BeInTouchServer.Current.PrintOrderCall("SetGuest", orderId, $"phone={phone}");
        public void SetBonusLimit(Guid orderId, decimal maxSum) => BeInTouchServer.Current.PrintOrderCall("SetBonusLimit", orderId, $"maxSum={maxSum:0.##}");
        public void SetOrderGroups(IEnumerable<IOrder> orders, IOperationService operations) => BeInTouchServer.Current.SetOrderGroups(orders);
    }
}
