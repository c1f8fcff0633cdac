// Stand-in for Awesome.Iiko.Pos, the client of the BeInTouch POS (payments) server. It answers from the
// in-memory BeInTouch stand-in (stubs/BeInTouch/BeInTouchServer.cs) and the host's orders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using Awesome.Iiko.Pos.Exceptions;
using Awesome.Iiko.Pos.Interfaces;
using Awesome.Iiko.Pos.Models;
using Clients.BeInTouch;

namespace Awesome.Iiko.Pos.Models
{
    public sealed record PosCredentials(string Login, string Password);
    public sealed class PaymentLimit { public decimal MinSum { get; set; } public decimal MaxSum { get; set; } }
    public sealed class PaymentInfo { public Guid WalletId { get; set; } public string ProgramName { get; set; } public PaymentLimit PaymentLimit { get; set; } }
    public sealed class Payments { public List<PaymentInfo> Infos { get; set; } }
    public sealed class Wallet { public string Name { get; set; } public decimal Balance { get; set; } }
    public sealed class GuestWallets { public List<Wallet> Wallets { get; set; } }
    public sealed class PosResponse<T> { public T Data { get; set; } }
}

namespace Awesome.Iiko.Pos.Exceptions
{
    public class WalletIdNotFoundException : Exception { }
    public class PaymentLimitNotFoundException : Exception { }
}

namespace Awesome.Iiko.Pos.Interfaces
{
    public interface IPaymentClient
    {
        PosResponse<Payments> GetPayments(Guid orderId);
        PaymentLimit GetPaymentLimit(Guid orderId, Guid walletId);
    }

    public interface IGuestClient
    {
        PosResponse<GuestWallets> GetWallets(string phone);
    }
}

namespace Awesome.Iiko.Pos
{
    /// <summary>Client of the POS server at an address and port, signed in with the given credentials.</summary>
    public sealed class PosClient : IPaymentClient, IGuestClient
    {
        private readonly PosCredentials credentials;

        public PosClient(string address, int port, PosCredentials credentials) => this.credentials = credentials;

        private BeInTouchServer Server(string call)
        {
            var server = BeInTouchServer.Current;
            server.Print($"POS {call}");
            if (credentials != server.PosCredentials) throw new AuthenticationException("Wrong POS credentials.");
            return server;
        }

        private static PaymentLimit Limit(LoyaltyProgram program, Guid orderId)
        {
            var order = Resto.Front.Api.PluginContext.Operations.GetOrderById(orderId) ?? throw new ArgumentException($"Order '{orderId}' not found.");
            return program.MaxPercent is decimal percent ? new PaymentLimit { MinSum = 0m, MaxSum = order.ResultSum * percent / 100m } : null;
        }

        public PosResponse<Payments> GetPayments(Guid orderId)
            => new() { Data = new Payments { Infos = Server($"GetPayments order={orderId}").Programs
                .Select(p => new PaymentInfo { WalletId = p.WalletId, ProgramName = p.Name, PaymentLimit = Limit(p, orderId) }).ToList() } };

        public PaymentLimit GetPaymentLimit(Guid orderId, Guid walletId)
        {
            var program = Server($"GetPaymentLimit order={orderId} wallet={walletId}").Programs.FirstOrDefault(p => p.WalletId == walletId)
                ?? throw new WalletIdNotFoundException();
            return Limit(program, orderId) ?? throw new PaymentLimitNotFoundException();
        }

        public PosResponse<GuestWallets> GetWallets(string phone)
            => new() { Data = new GuestWallets { Wallets = Server($"GetWallets phone={phone}").FindGuest(phone)?.Wallets } };
    }
}
