using System;
using Plugin.EvbeNor.App.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    /// <summary>
    /// Обработчик перехода на экран оплаты: пересчитывает резерв баллов заказа с гостем.
    /// </summary>
    public class NavigatingScreenHandler : IDisposable
    {
        #region Private fields
        /// <summary>
        /// Подписка на переход к экрану оплаты.
        /// </summary>
        private readonly IDisposable _subscription;
        #endregion

        #region Public constructors
        /// <summary>
        /// Создать обработчик и подписаться на переход к экрану оплаты.
        /// </summary>
        public NavigatingScreenHandler()
        {
            _subscription = PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(args => OnNavigatingToPaymentScreen(args.Order, args.Operations));
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Отписаться от перехода к экрану оплаты.
        /// </summary>
        public void Dispose()
        {
            _subscription.Dispose();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Пересчитать и сохранить резерв баллов заказа через <see cref="IOperationService"/> экрана.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="os">Сервис операций экрана оплаты.</param>
        private static void OnNavigatingToPaymentScreen(IOrder order, IOperationService os)
        {
            try
            {
                if (order.GetCustomer() == null) return;

                var pointsReserve = order.CalcPointsReserve(os);
                order.SetPointsReserve(pointsReserve, os);

                Log.Information("Points reserve {PointsReserve} of order {OrderNumber}:{OrderId} has been recalculated on the payment screen.", pointsReserve, order.Number, order.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
        #endregion
    }
}
