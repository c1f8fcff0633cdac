using Awesome.Worker.Base;
using Serilog;
using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace Plugin.EvbeNor.App.Workers
{
    /// <summary>
    /// Фоновый процесс выгрузки заказов
    /// </summary>
    public class LoadClosedOrdersWorker : BaseWorker
    {
        #region Public constructors
        /// <summary>
        /// Выгрузить завершенные заказы
        /// </summary>
        /// <param name="interval">Интервал перезапуска фонового процесса.</param>
        /// <param name="isRun">Флаг старта фонового процесса после создания(по умолчанию активен).</param>
        public LoadClosedOrdersWorker(TimeSpan interval, bool isRun = true) : base(name: nameof(LoadClosedOrdersWorker), interval: interval, isRun: isRun, logger: Log.Logger)
        { }
        #endregion

        /// <summary>
        /// Код, вызываемый фоновым процессом.
        /// </summary>
        public override void Elapsed()
        {
            try
            {
                // The window is the last 24 hours by local time, inclusive at both ends. It
                // filters on OpenTime, so an order opened before the window is skipped even if it
                // closed inside it. If the interval is shorter than a day, consecutive runs send
                // overlapping orders.
                var to = DateTime.Now;
                var from = to.AddDays(-1);
                // The query is deferred. SetOrderGroups enumerates it, and Count() below runs it
                // again, so the logged count can differ from what was sent.
                var orders = PluginContext.Operations
                    .GetOrders(false)
                    .Where(item => item.Status == OrderStatus.Closed)
                    .Where(x => x.OpenTime >= from && x.OpenTime <= to);
                
                PluginContext.OrdersClient.SetOrderGroups(orders, PluginContext.Operations);

                Log.Information("Send orders: [ {From}, {To} ]\n  Orders count: {OrdersCount}", from, to, orders.Count());
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
    }
}
