/*
 * Each tick drains the cache of orders waiting to be sent. Every cached entry is posted through
 * the orders client. After an accepted post, the worker also sends the guest phone and, when POS
 * integration is on, a bonus limit. An entry leaves the cache when its value is null, when the
 * post returns null, when its item throws, or after an accepted post whose revision is not older
 * than the cached one. A NotSucceeded status leaves the entry in place for the next tick.
 */
using System;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using Awesome.Worker.Base;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Models;
using Resto.Front.Api.Data.Orders;

namespace Plugin.EvbeNor.App.Workers
{
    /// <summary>
    /// Фоновый процесс для отправки ожидающих синхронизацию завершенных заказов и предзаказов
    /// </summary>
    public class SendOrdersToBitWorker : BaseWorker
    {
        #region Public constructors
        /// <summary>
        /// Создать фоновый процесс сохранения завершенных заказов в BIT сервис
        /// </summary>
        /// <param name="interval">Интервал перезапуска фонового процесса.</param>
        /// <param name="isRun">Флаг старта фонового процесса после создания(по умолчанию активен).</param>
        public SendOrdersToBitWorker(TimeSpan interval, bool isRun = true) : base(nameof(SendOrdersToBitWorker), interval, isRun, Log.Logger)
        { }
        #endregion

        #region Private methods
        /// <summary>
        /// Получить ответ о корректности сохранения информации о заказе.
        /// </summary>
        /// <param name="orderCacheKey">Информация в кэше с заказом, необходимым для отправки.</param>
        /// <param name="orderJson">Информация отправляемого заказа.</param>
        /// <param name="revision">Ревизия отправляемого заказа.</param>
        /// <param name="phone">Информация о гостевом номере.</param>
        private void SendOrder(string orderCacheKey, string orderJson, int revision, string phone)
        {
            // The cache key must be a GUID string. If parsing throws, the catch in Elapsed logs
            // the error and drops the entry.
            var id = Guid.Parse(orderCacheKey);

            var response = PluginContext.OrdersClient.SetOrder(orderJson);
            if (response == null)
            {
                // A null response drops the entry without a retry.
                PluginContext.OrderForSendingCache.Remove(orderCacheKey);
                return;
            }

            // Any status other than NotSucceeded counts as sent. NotSucceeded skips everything
            // below and keeps the entry, so it is retried on the next tick.
            if (response.StatusCode != Clients.BeInTouch.Models.OrderStatus.NotSucceeded)
            {
                Log.Information("Order {OrderId} with revision {Revision} has been sent.", id, revision);
                
                try
                {
                    // The phone is sent with every "+" removed, e.g. "+79001234567" becomes
                    // "79001234567". A failure here is logged and does not stop the bonus-limit
                    // step or the cache removal.
                    if (!string.IsNullOrWhiteSpace(phone))
                    {
                        PluginContext.OrdersClient.SetGuest(id, phone.Replace("+", ""));
                        Log.Information("Guest number {GuestNumber} for order {OrderId} with revision {Revision} has been sent.", phone, id, revision);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, ex.Message);
                }
                
                try
                {
                    // Comparing with true treats a null config or a null flag as disabled.
                    if(PluginContext.PosConfig?.IsEnabled == true)
                    {
                        var restoOrder = PluginContext.Operations.TryGetOrderById(id);
                    
                        // A bonus limit is sent only for orders found locally that have at least
                        // one customer attached.
                        if (restoOrder != null && restoOrder.CustomerIds.Any())
                        {
                            // Если на заказе зарезервированы баллы под лимит, ориентируемся именно на него
                            decimal maxBonusLimit;
                            // Reserved points win over the payment limit. A reserve of 150 gives a
                            // limit of 150. A null or zero reserve falls back to the main payment
                            // limit's MaxSum, or to 0 when there is none.
                            var pointsReserved = restoOrder.GetPointsReserve() ?? 0.0m;
                            if (pointsReserved > 0m)
                            {
                                maxBonusLimit = pointsReserved;
                            }
                            else
                            {
                                maxBonusLimit = restoOrder.GetMainPaymentLimit()?.MaxSum ?? 0.0m;
                            }
                        
                            PluginContext.OrdersClient.SetBonusLimit(id, maxBonusLimit);
                            Log.Information("Bonus limit maxSum {MaxSum} for order {OrderId} with revision {Revision} has been sent.", maxBonusLimit, id, revision);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Information(ex, "Не удалось получить бонусные лимиты для отправки из-за ошибки: {ErrorMessage}", ex.Message);
                }
                
                // The cache may have received a newer revision while this one was being sent.
                // Removal happens only if the cached revision is at most the sent one. Sent 3 with
                // cached 4 keeps the entry, so revision 4 goes out on a later tick. A missing
                // entry maps to int.MinValue and passes the check.
                if ((PluginContext.OrderForSendingCache.Get(orderCacheKey)?.Revision ?? int.MinValue) <= revision)
                {
                    PluginContext.OrderForSendingCache.Remove(orderCacheKey);
                }
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Код, вызываемый фоновым процессом.
        /// </summary>
        public override void Elapsed()
        {
            try
            {
                var paramList = PluginContext.OrderForSendingCache.GetAll();

                if (paramList == null || !paramList.Any())
                    return;

                // ToList copies the entries first, so the removals made inside the loop do not
                // touch the sequence being walked.
                paramList.ToList().ForEach(item =>
                {
                    try
                    {
                        if (item.Value is null)
                        {
                            PluginContext.OrderForSendingCache.Remove(item.Key);
                            return;
                        }

                        SendOrder(item.Key, item.Value.OrderJsonData, item.Value.Revision, item.Value.GuestPhone);
                    }
                    catch (Exception ex)
                    {
                        // A failing item is logged and removed, so it is not retried. The other
                        // items still run.
                        Log.Error(ex, "Отправка информации о заказа завершилась ошибкой: {ErrorMessage}\n Order Id: {OrderId}\n Order Revision: {OrderRevision}\n Order GuestPhone: {OrderGuestPhone}", ex.Message, item.Key, item.Value?.Revision, item.Value?.GuestPhone);
                        PluginContext.OrderForSendingCache.Remove(item.Key);
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
        #endregion
    }
}
