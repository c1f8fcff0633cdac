// Stand-in for the iiko Front host program: an in-memory terminal loaded from the JSON "world" file
// (terminal, cafe sessions, payment types, clients, orders, delivery orders), with the cashier's actions
// that the example offers. Properties named "…HoursAgo" in the world become times that long before now.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>Services that the host hands to a plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations => FrontHost.Current;
        public static INotificationService Notifications => FrontHost.Current;
        public static ICredentials Credentials { get; } = new Credentials();
    }

    public sealed class Credentials : ICredentials { }
    public sealed record Terminal(bool IsMainTerminal) : IHostTerminalSettings;
    public sealed record CafeSession(int Number, DateTime OpenTime, DateTime? CloseTime) : ICafeSession;
    public sealed record PaymentType(Guid Id, string Name) : IPaymentType;
    public sealed record Phone(string Value, bool IsMain) : IPhone;

    public sealed record Client(Guid Id, string Name, Phone[] Phones) : IClient
    {
        IReadOnlyList<IPhone> IClient.Phones => Phones;
    }

    public sealed record Product(string Name) : IProduct;

    public sealed record Modifier(Product Product) : IOrderModifierItem
    {
        IProduct IOrderModifierItem.Product => Product;
    }

    public sealed record OrderItem(Product Product, decimal Amount, decimal Price, OrderItemStatus Status, Modifier[] AssignedModifiers) : IOrderProductItem
    {
        public decimal ResultSum => Amount * Price;
        IProduct IOrderProductItem.Product => Product;
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers ?? Array.Empty<Modifier>();
    }

    public record Order(Guid Id, int Number, int Revision, OrderStatus Status, DateTime OpenTime, DateTime? CloseTime,
        decimal ProcessedPaymentsSum, OrderItem[] Items, Guid[] CustomerIds) : IOrder
    {
        public decimal ResultSum => Items.Sum(item => item.ResultSum);
        IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
        IReadOnlyList<Guid> IOrder.CustomerIds => CustomerIds ?? Array.Empty<Guid>();
    }

    public sealed record DeliveryOrder(Guid Id, int Number, int Revision, OrderStatus Status, DateTime OpenTime, DateTime? CloseTime,
        decimal ProcessedPaymentsSum, OrderItem[] Items, Guid[] CustomerIds, Client Client)
        : Order(Id, Number, Revision, Status, OpenTime, CloseTime, ProcessedPaymentsSum, Items, CustomerIds), IDeliveryOrder
    {
        IClient IDeliveryOrder.Client => Client;
    }

    /// <summary>The terminal: its orders change only through it, each change raising the revision and OrderChanged.</summary>
    public sealed class FrontHost : IOperationService, INotificationService
    {
        private sealed class World
        {
            public Terminal Terminal { get; set; } = new Terminal(true);
            public List<CafeSession> CafeSessions { get; set; } = new();
            public List<PaymentType> PaymentTypes { get; set; } = new();
            public List<Client> Clients { get; set; } = new();
            public List<Order> Orders { get; set; } = new();
            public List<DeliveryOrder> DeliveryOrders { get; set; } = new();
        }

        private sealed class EditSession : IEditSession
        {
            public readonly List<(string Key, string Value, Guid OrderId)> ExternalData = new();
            public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order) => ExternalData.Add((key, value, order.Id));
        }

        private readonly World world;
        private readonly Dictionary<(Guid, string), string> externalData = new();
        private readonly List<IChequeTaskProcessor> chequeProcessors = new();
        private readonly Subject<IOrder> orderChanged = new();
        private readonly Subject<ICafeSession> cafeSessionClosing = new();
        private readonly Subject<(IOrder, IOperationService)> navigatingToPaymentScreen = new();
        private Guid? paymentScreenOrderId;

        public static FrontHost Current { get; private set; }

        private FrontHost(World world)
        {
            this.world = world;
            world.Orders.AddRange(world.DeliveryOrders);
        }

        /// <summary>Loads the world JSON and makes it the current host.</summary>
        public static FrontHost Load(string worldJson)
        {
            var json = JObject.Parse(worldJson);
            foreach (var property in json.Descendants().OfType<JProperty>().Where(p => p.Name.EndsWith("HoursAgo")).ToList())
                property.Replace(new JProperty(property.Name[..^"HoursAgo".Length], DateTime.Now.AddHours(-(double)property.Value)));
            return Current = new FrontHost(json.ToObject<World>());
        }

        #region Notifications
        public IObservable<IOrder> OrderChanged => orderChanged;
        public IObservable<ICafeSession> CafeSessionClosing => cafeSessionClosing;
        public IObservable<(IOrder Order, IOperationService Operations)> NavigatingToPaymentScreen => navigatingToPaymentScreen;
        #endregion

        #region Reading
        public IHostTerminalSettings GetHostTerminalSettings() => world.Terminal;
        public IReadOnlyList<ICafeSession> GetCafeSessions() { lock (world) return world.CafeSessions.ToList(); }
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => world.PaymentTypes;
        public IClient GetClientById(Guid clientId) => world.Clients.FirstOrDefault(client => client.Id == clientId);

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = true)
        {
            lock (world)
                return world.Orders.Where(order => includeDeleted || order.Status != OrderStatus.Deleted)
                    .Where(order => includeDeliveryOrders || order is not IDeliveryOrder).ToList();
        }

        /// <summary>
        /// An unknown id gives null here, as TryGetOrderById does; the iiko Front API's
        /// GetOrderById throws EntityNotFoundException instead.
        /// </summary>
        public IOrder GetOrderById(Guid orderId) { lock (world) return world.Orders.FirstOrDefault(order => order.Id == orderId); }
        public IOrder TryGetOrderById(Guid orderId) => GetOrderById(orderId);

        public IClient TryGetClientByPhone(ICredentials credentials, string phone)
        {
            static string Digits(string value) => new string((value ?? "").Where(char.IsDigit).ToArray());
            return world.Clients.FirstOrDefault(client => client.Phones.Any(p => Digits(p.Value) == Digits(phone)));
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (world) return externalData.GetValueOrDefault((order.Id, key));
        }
        #endregion

        #region Changes
        private IOrder Change(Guid orderId, Func<Order, Order> change)
        {
            Order changed;
            lock (world)
            {
                var index = world.Orders.FindIndex(order => order.Id == orderId);
                if (index < 0) throw new EntityNotFoundException(orderId, typeof(IOrder));
                changed = world.Orders[index] = change(world.Orders[index]) with { Revision = world.Orders[index].Revision + 1 };
            }
            orderChanged.OnNext(changed);
            return changed;
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession session)
        {
            foreach (var (key, value, orderId) in ((EditSession)session).ExternalData)
            {
                lock (world) externalData[(orderId, key)] = value;
                Change(orderId, order => order);
            }
        }

        public void AddClientToOrder(ICredentials credentials, IOrder order, IClient client)
            => Change(order.Id, o => o with { CustomerIds = (o.CustomerIds ?? Array.Empty<Guid>()).Append(client.Id).Distinct().ToArray() });

        public void PrintOrderItems(ICredentials credentials, IOrder order, IEnumerable<IOrderCookingItem> items)
        {
            var printed = items.ToList();
            Console.WriteLine($"[iiko] Kitchen ticket, order #{order.Number}:");
            printed.OfType<OrderItem>().ToList().ForEach(item => Console.WriteLine($"[iiko]   {item.Product.Name} x {item.Amount}"));
            Change(order.Id, o => o with { Items = o.Items.Select(item => printed.Contains(item) ? item with { Status = OrderItemStatus.Printed } : item).ToArray() });
        }

        public void PrintBillCheque(ICredentials credentials, IOrder order, PrinterSelectionMode mode)
        {
            var billed = Change(order.Id, o => o with { Status = OrderStatus.Bill });
            Console.WriteLine($"[iiko] Bill, order #{billed.Number}: {billed.ResultSum:0.00}");
        }

        public bool TryEditCurrentOrder(Action<(IOrder, IOperationService, IViewManager)> edit)
        {
            var order = paymentScreenOrderId is Guid id ? GetOrderById(id) : null;
            if (order != null) edit((order, this, null));
            return order != null;
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            lock (chequeProcessors) chequeProcessors.Add(processor);
            return Disposable.Create(() => { lock (chequeProcessors) chequeProcessors.Remove(processor); });
        }
        #endregion

        #region Cashier's actions
        private Order ByNumber(int number)
        {
            lock (world) return world.Orders.FirstOrDefault(order => order.Number == number) ?? throw new ArgumentException($"No order #{number}.");
        }

        /// <summary>The cashier opens the payment screen of an order.</summary>
        public void OpenPaymentScreen(int number)
        {
            var order = ByNumber(number);
            paymentScreenOrderId = order.Id;
            Console.WriteLine($"[iiko] Payment screen of order #{number}");
            navigatingToPaymentScreen.OnNext((order, this));
        }

        /// <summary>The cashier pays an order: the cheque processors run, the cheque is printed, the order closes.</summary>
        public void Pay(int number)
        {
            var order = ByNumber(number);
            var task = new ChequeTask { Order = order };
            lock (chequeProcessors) chequeProcessors.ToList().ForEach(processor => processor.BeforeDoCheckAction(task));
            Console.WriteLine($"[iiko] Cheque, order #{number}:");
            order.Items.ToList().ForEach(item => Console.WriteLine($"[iiko]   {item.Product.Name} {item.Amount} x {item.Price:0.00} = {item.ResultSum:0.00}"));
            Console.WriteLine($"[iiko]   Total: {order.ResultSum:0.00}");
            task.AfterCheque.ForEach(line => Console.WriteLine($"[iiko]   {line}"));
            paymentScreenOrderId = null;
            Change(order.Id, o => o with { Status = OrderStatus.Closed, CloseTime = DateTime.Now, ProcessedPaymentsSum = o.ResultSum });
        }

        /// <summary>The cashier closes the open cafe session.</summary>
        public void CloseCafeSession()
        {
            CafeSession session;
            lock (world) session = world.CafeSessions.FirstOrDefault(s => s.CloseTime == null) ?? throw new InvalidOperationException("No open cafe session.");
            Console.WriteLine($"[iiko] Closing cafe session #{session.Number}");
            cafeSessionClosing.OnNext(session);
            lock (world) world.CafeSessions[world.CafeSessions.IndexOf(session)] = session with { CloseTime = DateTime.Now };
        }
        #endregion
    }
}
