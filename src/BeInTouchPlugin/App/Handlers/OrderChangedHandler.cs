using System;
using System.Linq;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Models;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    /// <summary>
    /// Обработчик изменений заказа: ставит каждое изменение в очередь отправки в BeInTouch.
    /// </summary>
    public class OrderChangedHandler : IDisposable
    {
        #region Private fields
        /// <summary>
        /// Подписка на изменения заказов.
        /// </summary>
        private IDisposable _subscription;
        #endregion

        #region Public constructors
        /// <summary>
        /// Создать обработчик и подписаться на изменения заказов.
        /// </summary>
        public OrderChangedHandler()
        {
            Restart();
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Переподписаться на изменения заказов.
        /// </summary>
        public void Restart()
        {
            _subscription?.Dispose();
            _subscription = PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged);
        }

        /// <summary>
        /// Отписаться от изменений заказов.
        /// </summary>
        public void Dispose()
        {
            _subscription?.Dispose();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Поставить изменённый заказ в очередь отправки.
        /// </summary>
        /// <param name="order">Заказ.</param>
        private static void OnOrderChanged(IOrder order)
        {
            try
            {
                var customer = order.GetCustomer();
                PluginContext.OrderForSendingCache.Set(order.Id.ToString(), new OrderForSendingToBeInTouch
                {
                    OrderJsonData = order.ToJson(customer),
                    Revision = order.Revision,
                    GuestPhone = customer?.Phones.FirstOrDefault(phone => phone.IsMain)?.Value
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось поставить заказ {OrderId} в очередь отправки: {ErrorMessage}", order?.Id, ex.Message);
            }
        }
        #endregion
    }
}
