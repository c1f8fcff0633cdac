using System;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    /// <summary>
    /// Обработчик событий кассовой смены: при её закрытии отправляет в BeInTouch закрытые за смену заказы.
    /// </summary>
    public class CafeSessionEventsHandler : IDisposable
    {
        #region Private fields
        /// <summary>
        /// Подписка на закрытие кассовой смены.
        /// </summary>
        private readonly IDisposable _subscription;
        #endregion

        #region Public constructors
        /// <summary>
        /// Создать обработчик и подписаться на закрытие кассовой смены.
        /// </summary>
        public CafeSessionEventsHandler()
        {
            _subscription = PluginContext.Notifications.CafeSessionClosing.Subscribe(OnCafeSessionClosing);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Отписаться от событий кассовой смены.
        /// </summary>
        public void Dispose()
        {
            _subscription.Dispose();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Отправить заказы, закрытые с открытия смены.
        /// </summary>
        /// <param name="session">Закрываемая кассовая смена.</param>
        private static void OnCafeSessionClosing(ICafeSession session)
        {
            try
            {
                var orders = PluginContext.Operations.GetOrders()
                    .Where(order => order.Status == OrderStatus.Closed && order.CloseTime >= session.OpenTime)
                    .ToList();

                PluginContext.OrdersClient.SetOrderGroups(orders, PluginContext.Operations);

                Log.Information("Cafe session {SessionNumber} is closing. Sent orders count: {OrdersCount}", session.Number, orders.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
        #endregion
    }
}
