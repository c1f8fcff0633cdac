// Stand-in for the iiko Front plug-in API (Resto.Front.Api): the interfaces, enums and exceptions
// that the plug-in names, in the namespaces it imports. The host itself is in FrontHost.cs.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }
    public interface ILog { }
    public interface ILicensingService { }
    public interface IPluginIntegrationService { }

    public interface IChequeTaskProcessor
    {
        void BeforeDoCheckAction(ChequeTask chequeTask);
    }

    public interface INotificationService
    {
        IObservable<IOrder> OrderChanged { get; }
        IObservable<ICafeSession> CafeSessionClosing { get; }
        IObservable<(IOrder Order, IOperationService Operations)> NavigatingToPaymentScreen { get; }
    }

    public interface IOperationService
    {
        IHostTerminalSettings GetHostTerminalSettings();
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = true);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<ICafeSession> GetCafeSessions();
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IClient GetClientById(Guid clientId);
        IClient TryGetClientByPhone(ICredentials credentials, string phone);
        void AddClientToOrder(ICredentials credentials, IOrder order, IClient client);
        void PrintOrderItems(ICredentials credentials, IOrder order, IEnumerable<IOrderCookingItem> items);
        void PrintBillCheque(ICredentials credentials, IOrder order, PrinterSelectionMode mode);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession session);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        bool TryEditCurrentOrder(Action<(IOrder, IOperationService, IViewManager)> edit);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Device
{
    public interface IHostTerminalSettings { bool IsMainTerminal { get; } }
}

namespace Resto.Front.Api.Data.Common
{
    public interface ICafeSession { int Number { get; } DateTime OpenTime { get; } }
    public interface IPaymentType { }
}

namespace Resto.Front.Api.Data.Print
{
    public enum PrinterSelectionMode { OrderSetting }

    /// <summary>Fiscal cheque of an order about to be printed; processors may add lines after it.</summary>
    public class ChequeTask
    {
        public IOrder Order { get; init; }
        public List<string> AfterCheque { get; } = new List<string>();
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IPhone { string Value { get; } bool IsMain { get; } }
    public interface IClient { Guid Id { get; } IReadOnlyList<IPhone> Phones { get; } }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }
    public enum OrderItemStatus { Added, Printed }

    public interface IProduct { string Name { get; } }
    public interface IOrderRootItem { }
    public interface IOrderModifierItem { IProduct Product { get; } }
    public interface IOrderCookingItem : IOrderRootItem { OrderItemStatus Status { get; } }
    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        int Revision { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
    }

    public interface IDeliveryOrder : IOrder { IClient Client { get; } }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager { }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityAlreadyInUseException : Exception { }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Guid id, Type type) : base($"{type.Name} '{id}' not found.") { }
    }
}
