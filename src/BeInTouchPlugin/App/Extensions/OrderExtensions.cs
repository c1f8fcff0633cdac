using Awesome.Iiko.Pos;
using Awesome.Iiko.Pos.Exceptions;
using Awesome.Iiko.Pos.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.EvbeNor.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Plugin.EvbeNor.App.Extensions
{
    /// <summary>
    /// Order helpers that keep plugin state in iiko order external data under the keys below. Every
    /// read and write goes through the current revision of the order, not the instance passed in.
    /// </summary>
    public static class OrderExtensions
    {
        private const string WithBonusesKey = "WithBonuses";
        private const string MainPaymentLimitKey = "MainPaymentLimit";
        private const string ParentOrderIdKey = "ParentOrderId";
        private const string ClientBalanceKey = "ClientBalance";
        private const string PointsReserveKey = "PointsReserve";

        /// <summary>
        ///     Сохранение внешних данных для заказа.
        /// </summary>
        /// <typeparam name="T">Тип данных.</typeparam>
        /// <param name="order">Заказ.</param>
        /// <param name="key">Ключ для сохранения свойства в заказе iiko.</param>
        /// <param name="data">Данные.</param>
        /// <param name="operationService">Позволяет переопределить <see cref="PluginContext.Operations"/> для использования в рамках <see cref="IOperationService.TryEditCurrentOrder(System.Action{ValueTuple{IOrder, IOperationService, IViewManager}})"/></param>
        /// <param name="retry">Повторить попытка получения информации при исключении: <see cref="EntityAlreadyInUseException"/>.</param>
        public static IOrder SetExternalData<T>(this IOrder order, string key, T data, IOperationService operationService = null, bool retry = true)
        {
            // Declared outside the try so the failure logs can include whatever payload was built.
            OrderExternalData<T> orderExternalData = null;
            try
            {
                // Re-read first so the edit session is built against the latest revision of the
                // order.
                order = order.GetCurrentVersion();
                // The value is wrapped so GetExternalData can unwrap Data, so both sides must use
                // OrderExternalData<T> with the same T.
                orderExternalData = new OrderExternalData<T> {Data = data};

                var operationJson = orderExternalData.ToJson();
                // The same service must create and submit the session. Inside TryEditCurrentOrder
                // that is the service passed in, not PluginContext.Operations.
                var session = (operationService ?? PluginContext.Operations).CreateEditSession();
                session.AddOrderExternalData(key, operationJson, true, order);
                (operationService ?? PluginContext.Operations).SubmitChanges(PluginContext.Credentials, session);
                Log.Information("Set external data to order {OrderNum}:{OrderId} key:{Key} data:{@Data}", order.Number, order.Id, key, orderExternalData);
                return order;
            }
            catch (EntityAlreadyInUseException)
            {
                // Only one retry: the nested call passes retry false, so a second
                // EntityAlreadyInUseException is logged and swallowed instead of recursing.
                if (retry) PluginContext.Operations.TryEditCurrentOrder(args => order = order.SetExternalData(key, data, args.Item2, false));
                else Log.Information("{ExceptionName}. External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}", nameof(EntityAlreadyInUseException), order.Number, order.Id, key, orderExternalData);
                return order;
            }
            catch (Exception e)
            {
                Log.Error(e, "External data not set to order {OrderNum}:{OrderId} key:{Key} data:{@Data}: {ErrorMessage}", order.Number, order.Id, key, orderExternalData, e.Message);
                // Any other failure is logged and rethrown, so wrappers such as AsWithBonuses
                // decide whether to swallow it.
                throw;
            }
        }

        /// <summary>
        ///     Получение внешних данных для заказа.
        /// </summary>
        /// <typeparam name="T">Тип данных.</typeparam>
        /// <param name="order">Заказ.</param>
        /// <param name="key">Ключ для сохранения свойства в заказе iiko.</param>
        public static T GetExternalData<T>(this IOrder order, string key)
        {
            // A missing key parses "{}" and yields default(T): null for Guid?, decimal? and
            // PaymentLimit, and 0 for decimal.
            return (PluginContext.Operations.TryGetOrderExternalDataByKey(order.GetCurrentVersion(), key) ?? "{}")
                .FromJson<OrderExternalData<T>>()
                .Data;
        }

        /// <summary>
        ///     Проверка заказа на присутствие блюд, которые при чекине не отправляются в пос.
        /// </summary>
        /// <param name="order">Заказ.</param>
        public static bool CanIgnored(this IOrder order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));
            // True when at least one root item matches. Items that are not product items count as
            // not matching.
            return order.Items.Any(item => item.CanIgnored());
        }

        /// <summary>
        ///     Проверка заказа на присутствие блюд, которые при чекине не отправляются в пос.
        /// </summary>
        /// <param name="orderItem"></param>
        private static bool CanIgnored(this IOrderRootItem orderItem)
        {
            try
            {
                // For items that are not IOrderProductItem the cast gives null, the next line
                // throws, and the catch returns false.
                var positionItem = orderItem as IOrderProductItem;
                return positionItem.Product.Name.Equals("Приятного аппетита", StringComparison.OrdinalIgnoreCase) ||
                       positionItem.AssignedModifiers.Any(item => item.Product.Name.Equals("Приятного аппетита", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                Log.Error(e, "Неудалось получить информацию о позиции: {@Position}", orderItem);
                return false;
            }
        }

        /// <summary>
        ///     Получение кода заказа на баре
        /// </summary>
        /// <param name="order">Заказа.</param>
        public static string GetOrderCode(this IOrder order)
        {
            try
            {
                // Null for a null or delivery order. An empty string means the code could not be
                // computed, for example when there is no cafe session to read.
                if (order == null || order is IDeliveryOrder) return null;
                // Uses the session with the highest number, so the code changes when a new session
                // opens.
                var sessionOpenTime = PluginContext.Operations.GetCafeSessions().OrderByDescending(item => item.Number).FirstOrDefault().OpenTime;
                var day = sessionOpenTime.Day;
                var month = sessionOpenTime.Month * 100;
                // For example, order 57 in a session opened on 14 March gives 57 + 14 + 300 = 371,
                // padded to "0371".
                var codeDigits = ((order.Number + day + month) % 10000).ToString("0000");
                // Digits are reordered as second, fourth, first, third, so "0371" becomes "3107".
                return $"{codeDigits[1]}{codeDigits[3]}{codeDigits[0]}{codeDigits[2]}";
            }
            catch (Exception e)
            {
                Log.Error(e, "Не удалось получить код заказа: {ErrorMessage}", e.Message);
            }

            return string.Empty;
        }

        /// <summary>
        ///     Начислить баллы.
        /// </summary>
        /// <param name="order">Заказ.</param>
        public static IOrder AsWithBonuses(this IOrder order)
        {
            try
            {
                // После списания тела лимита становятся 0, исходя из этого,
                // обновляем заказ перед запрошенном на списание.
                return order.UpdatePaymentLimits().SetExternalData(WithBonusesKey, true);
            }
            catch (Exception e)
            {
                // Any failure here, including a failed limit refresh, leaves the flag unchanged
                // and returns the caller's order.
                Log.Error(e, e.Message);
                return order;
            }
        }

        /// <summary>
        ///     Списать баллы.
        /// </summary>
        /// <param name="order">Заказ.</param>
        public static IOrder AsWithoutBonuses(this IOrder order)
        {
            try
            {
                return order.SetExternalData(WithBonusesKey, false);
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                return order;
            }
        }

        /// <summary>
        ///     Проверка на спиание баллов.
        /// </summary>
        public static bool CheckWithBonuses(this IOrder order)
        {
            try
            {
                // No stored flag reads as false.
                return order.GetExternalData<bool?>(WithBonusesKey) ?? default;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                return false;
            }
        }

        /// <summary>
        ///     Получение последней версии заказа.
        /// </summary>
        /// <param name="order">Заказ.</param>
        public static IOrder GetCurrentVersion(this IOrder order)
        {
            // A null order is looked up by Guid.Empty.
            return PluginContext.Operations.GetOrderById(order?.Id ?? Guid.Empty);
        }

        /// <summary>
        ///     Привязать клиента к заказу.
        /// </summary>
        /// <param name="order">Заказа.</param>
        /// <param name="guestPhone">Номер телефона гостя.</param>
        public static IOrder AddClient(this IOrder order, string guestPhone)
        {
            order = order.GetCurrentVersion();
            var client = PluginContext.Operations.TryGetClientByPhone(PluginContext.Credentials, guestPhone);
            // Fails before any edit is attempted, so an unknown phone leaves the order untouched.
            if (client == null) throw new InvalidOperationException("Номер телефона гостя не найден в системе");
            try
            {
                PluginContext.Operations.AddClientToOrder(PluginContext.Credentials, order, client);
            }
            catch (EntityAlreadyInUseException)
            {
                // Retried once inside the current order edit. A failure there is not caught here.
                PluginContext.Operations.TryEditCurrentOrder(args => args.Item2.AddClientToOrder(PluginContext.Credentials, order, client));
            }

            // This is the revision read at the start, before the client was attached.
            return order;
        }

        /// <summary>
        ///     Записывает внешний Id основного (родительского) заказа.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="parentOrderId">Id основного (родительского) заказа.</param>
        /// <param name="operationService">Позволяет переопределить <see cref="PluginContext.Operations"/> для использования в рамках <see cref="IOperationService.TryEditCurrentOrder(System.Action{ValueTuple{IOrder, IOperationService, IViewManager}})"/></param>
        public static IOrder SetParentId(this IOrder order, Guid parentOrderId, IOperationService operationService = null)
        {
            return order.SetExternalData(ParentOrderIdKey, parentOrderId, operationService);
        }

        /// <summary>
        /// Возвращает Id основного (родительского) заказа.
        /// </summary>
        /// <param name="order">Заказ.</param>
        public static Guid? GetParentId(this IOrder order)
        {
            return order.GetExternalData<Guid?>(ParentOrderIdKey);
        }

        /// <summary>
        /// Возвращает Id всех дочерних заказов из разделённого.
        /// </summary>
        /// <param name="orderId">Id основного (родительского) заказа.</param>
        public static IEnumerable<IOrder> GetChildOrders(this Guid orderId)
        {
            // Lazy: each enumeration queries all orders again and reads ParentOrderId from every
            // non-delivery order.
            return PluginContext.Operations.GetOrders(false, false)
                .Where(item => item is not IDeliveryOrder)
                .Where(item => item.GetParentId() == orderId);
        }

        /// <summary>
        /// Обновление бонусных лимитов заказа
        /// </summary>
        /// <remarks>
        /// Обновляет бонусные лимиты заказа путем запроса payments.
        /// В случае ошибки выставляет значение лимита равным 0 и логирует ошибку.
        /// </remarks>
        /// <param name="order">Заказ.</param>
        /// <param name="operationService">Позволяет переопределить <see cref="PluginContext.Operations"/> для использования в рамках <see cref="IOperationService.TryEditCurrentOrder(System.Action{ValueTuple{IOrder, IOperationService, IViewManager}})"/></param>
        public static IOrder UpdatePaymentLimits(this IOrder order, IOperationService operationService = null)
        {
            try
            {
                order = order.GetCurrentVersion();
                // Every call blocks the calling thread for one second, and callers such as
                // CalcPointsReserve and the web handlers inherit the delay.
                Thread.Sleep(TimeSpan.FromSeconds(1));
                var mainWalletId = PluginContext.PosConfig?.WalletId ?? Guid.Empty;
                // Without a configured main wallet nothing is written, and the stored limit and
                // balance stay as they were.
                if (mainWalletId != Guid.Empty)
                {
                    var blocksByPaymentList = PluginContext.PaymentClient.GetPayments(order.Id)
                        .Data.Infos
                        .Where(info => info.WalletId == mainWalletId);

                    // Both checks raise dedicated exceptions so the catches below can log them at
                    // information level while still storing a zero limit.
                    if(blocksByPaymentList.Any() == false) throw new WalletIdNotFoundException();

                    // Takes the first main-wallet block that carries a limit. Its program name
                    // selects the guest wallet below.
                    var mainBlocksByPayment = blocksByPaymentList.FirstOrDefault(item => item.PaymentLimit != null);

                    if (mainBlocksByPayment == null) throw new PaymentLimitNotFoundException();

                    var programName = mainBlocksByPayment.ProgramName;
                    var paymentLimit = mainBlocksByPayment.PaymentLimit;

                    // The balance is refreshed only when the customer has a main phone. Otherwise
                    // the previously stored balance remains.
                    var phone = order.GetCustomer()?.Phones.FirstOrDefault(item => item.IsMain)?.Value;
                    if (string.IsNullOrWhiteSpace(phone) == false)
                    {
                        // A guest with no wallet named like the program (case-insensitive) gets a
                        // stored balance of 0.
                        var balance = PluginContext.GuestClient.GetWallets(phone).Data.Wallets?
                            .FirstOrDefault(item => item.Name.Equals(programName, StringComparison.OrdinalIgnoreCase))
                            ?.Balance ?? 0.0m;

                        order.SetExternalData(ClientBalanceKey, balance, operationService);
                    }

                    // Written after the balance, so a failed balance lookup lands in a catch and
                    // stores a zero limit instead.
                    order.SetExternalData(MainPaymentLimitKey, paymentLimit, operationService);
                }

                return order;
            }
            catch (WalletIdNotFoundException)
            {
                Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(WalletIdNotFoundException));
                // Анонимуса бот (поскольку он ходит под себя) не сможет получить значение из payments,
                // следоательно предотвращается чек-ин (с бонусами или без).
                // Чтобы устранить проблему, просто делается нулевым лимит.
                order.SetExternalData(MainPaymentLimitKey,
                    new PaymentLimit
                    {
                        MaxSum = 0m,
                        MinSum = 0m
                    }, operationService);

                return order;
            }
            catch (PaymentLimitNotFoundException)
            {
                Log.Information("Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ExceptionName}", order.Number, order.Id, nameof(PaymentLimitNotFoundException));
                // Анонимуса бот (поскольку он ходит под себя) не сможет получить значение из payments,
                // следоательно предотвращается чек-ин (с бонусами или без).
                // Чтобы устранить проблему, просто делается нулевым лимит.
                order.SetExternalData(MainPaymentLimitKey,
                    new PaymentLimit
                    {
                        MaxSum = 0m,
                        MinSum = 0m
                    }, operationService);

                return order;
            }
            catch (Exception e)
            {
                Log.Warning(e, "Не удалось обновить бонусные лимиты для заказа {OrderNumber}:{OrderId} из-за ошибки: {ErrorMessage}", order.Number, order.Id, e.Message);
                // Every failure path stores MaxSum and MinSum of 0, which makes CalcPointsReserve
                // return 0 for this order.
                order.SetExternalData(MainPaymentLimitKey,
                    new PaymentLimit
                    {
                        MaxSum = 0m,
                        MinSum = 0m
                    }, operationService);

                return order;
            }
        }

        /// <summary>
        ///     Получает основной платежной лимит по заказу.
        /// </summary>
        /// <param name="order">Заказа.</param>
        public static PaymentLimit GetMainPaymentLimit(this IOrder order)
        {
            try
            {
                return order.GetExternalData<PaymentLimit>(MainPaymentLimitKey);
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Получение клиента из заказа.
        /// </summary>
        public static IClient GetCustomer(this IOrder order)
        {
            // Delivery orders carry the client directly. Other orders use only their first
            // customer id.
            if (order is IDeliveryOrder delivery) return delivery.Client;
            if (order.CustomerIds?.Any() == true)
            {
                var customerId = order.CustomerIds.First();
                return PluginContext.Operations.GetClientById(customerId);
            }

            return null;
        }

        /// <summary>
        ///     Остаток и списание баллов.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="guestPhone">Телефон гостя.</param>
        public static void DoCheckn(this IOrder order, string guestPhone, out decimal outLimit)
        {
            DoCheckn(order.Id, guestPhone, out outLimit);
        }

        /// <summary>
        /// An id that no longer resolves is treated as the parent of a split order, and the
        /// reserves of its children are summed into outLimit.
        /// </summary>
        public static void DoCheckn(this Guid orderIikoId, string guestPhone, out decimal outLimit)
        {
            outLimit = 0;
            var found = PluginContext.Operations.TryGetOrderById(orderIikoId);

            if (found == null)
            {
                // GetChildOrders is lazy, so Any, the loop and the log below each run the query
                // again.
                var orders = GetChildOrders(orderIikoId);
                if (orders.Any())
                {
                    // Заказ был разделён и необходимо произвести расчет лимитов для всех суб-заказов.
                    foreach (var childOrder in orders)
                    {
                        // Children resolve as existing orders, so each takes the normal path below
                        // and does not recurse further.
                        childOrder.DoCheckn(guestPhone, out var localOutLimit);
                        outLimit += localOutLimit;
                    }

                    Log.Warning(
                        "Произведен чекин через приложение гостя (или чат бот) в сплит заказ.\nId исходного заказа: {ParentOrderId}\nId дочерних заказов: {childOrderIds}",
                        orderIikoId, orders.Select(item => item.Id).ToArray());

                    return;
                }
                
                outLimit = 0;
                // Reached when neither the order nor any child was found.
                throw new EntityNotFoundException(orderIikoId, typeof(IOrder));
            }

            // Проблема в том, что write-back кэша (получившие данные о максимальных суммах) происходит асинхронной,
            // следоватлеьно можно начислить больше бонусов, чем позволяет бонусная программный лимит.
            // Для решения проблемы, начисленные бонусы записываем в заказ.
            // Имея эти данные, возможно рассчитать правильный лимит.
            var orderWithClient = found.GetCurrentVersion().AsWithoutBonuses().AddClient(guestPhone);
            // The bonus flag was cleared before the client was attached, so check-in always starts
            // without bonus spending.
            var pointsReserve = orderWithClient.CalcPointsReserve();
            // Stored on the order so later CalcPointsReserve calls for the same guest subtract it
            // from the balance.
            found.SetPointsReserve(pointsReserve);
            outLimit = pointsReserve;
        }

        /// <summary>
        /// Возврат максимальной суммы списания бонусов для заказа.
        /// </summary>
        /// <param name="order">Заказ</param>
        public static decimal CalcPointsReserve(this IOrder order, IOperationService operationService = null)
        {
            // Only the unpaid remainder can be covered by points. A fully paid order returns 0
            // before any limit request.
            var orderSum = order.ResultSum - order.ProcessedPaymentsSum;
            if (orderSum <= 0) return 0m;
            // The refreshed order replaces the argument, so a client attached just before is seen
            // by GetCustomer below.
            order = order.UpdatePaymentLimits(operationService);
            var mainPaymentLimit = order.GetMainPaymentLimit()?.MaxSum ?? 0.0m;
            if (mainPaymentLimit <= 0) return 0m;

            // Other open orders (New or Bill) of the same customer. When this order has no
            // customer the list is empty.
            var elseOrders = PluginContext.Operations.GetOrders(false, false)
                .Where(item => item.Id != order.Id && item.Id != order.GetParentId()) // Исключаем родительский заказ, поскольку он является таким же экземпляром как и дочерние.
                .Where(item => item.Status is OrderStatus.New or OrderStatus.Bill)
                .Where(item => item.GetCustomer() != null && item.GetCustomer().Id == order.GetCustomer()?.Id)
                .ToList();
            // Логика по исключению, когда резервы двух или более заказов, которые были
            // получены из разделённого заказа, ошибочно получают резервы в размере исходного заказа.
            elseOrders.ForEach(item =>
            {
                // Applies only when both orders store the same parent id.
                if (item.GetParentId()?.Equals(order.GetParentId()) == true)
                {
                    if (item.GetPointsReserve() == order.GetPointsReserve())
                    {
                        Log.Information("Была произведена корректировака при расчете общего резерва так как резервы дочерних заказов совпали.");
                        item.SetPointsReserve(null, operationService); // Резерв у остальных обнуляется
                    }
                }
            });
            // GetPointsReserve re-reads each order, so siblings cleared above count as zero.
            var guestAllReserves = elseOrders.Sum(item => item.GetPointsReserve() ?? 0.0m);
            var guestBalance = order.GetGuestBalance();

            // Если по какой-то причине не удалось получить баланс клиента, то
            // резервы списания баллов для всех заказов равна 0
            if (guestBalance < guestAllReserves)
            {
                // Reached when the balance is below the other reserves. This is treated as a
                // failed balance read, and nothing can be spent.
                Log.Warning("Общий резерв баллов превысил баланс гостя! Вероятно не удалось запросить баланс гостя. Order:{OrderNum}:{OrderId}",
                    order.Number, order.Id);
                guestBalance = 0m;
            }
            else
            {
                guestBalance -= guestAllReserves; // Исключение резервов других заказов из баланса
            }

            // For example, unpaid 800, limit 500 and balance 1200 with 300 reserved elsewhere
            // gives 900, then 500, and it stays 500. The result never exceeds the limit or the
            // unpaid sum.
            if (guestBalance > mainPaymentLimit) guestBalance = mainPaymentLimit;
            if (guestBalance > orderSum) guestBalance = orderSum;

            return guestBalance;
        }

        /// <summary>
        /// Устанавливает резерв заказа по списанию баллов для данного заказа.
        /// </summary>
        /// <param name="order">Заказа</param>
        /// <param name="value">Резерв баллов для заказа</param>
        /// <param name="operationService">Позволяет переопределить <see cref="PluginContext.Operations"/> для использования в рамках <see cref="IOperationService.TryEditCurrentOrder(System.Action{ValueTuple{IOrder, IOperationService, IViewManager}})"/></param>
        public static IOrder SetPointsReserve(this IOrder order, decimal? value, IOperationService operationService = null)
        {
            // Passing null stores an empty reserve, which reads back as null and sums as 0.
            return order.SetExternalData(PointsReserveKey, value, operationService);
        }

        /// <summary>
        /// Получение резерва заказа по списанию баллов для данного заказа
        /// </summary>
        public static decimal? GetPointsReserve(this IOrder order)
        {
            try
            {
                return order.GetExternalData<decimal?>(PointsReserveKey);
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Baланс клиента до чекина.
        /// </summary>
        /// <param name="order">Заказ</param>
        public static decimal GetGuestBalance(this IOrder order)
        {
            try
            {
                // A missing balance reads as 0, so CalcPointsReserve then returns 0.
                return order.GetExternalData<decimal>(ClientBalanceKey);
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                return 0.0m;
            }
        }

        /// <summary>
        ///     Добавляет к данным заказа код, состояние начисления баллов для заказа, телефон и максимальная сумма списания
        ///     баллов.
        /// </summary>
        /// <param name="order">Заказ.</param>
        /// <param name="client">Клиент.</param>
        public static string ToJson(this IOrder order, IClient client)
        {
            // Each block below has its own try, so a failure only leaves that field out of the
            // JSON.
            var orderJson = JsonConvert.DeserializeObject<JObject>(order.ToJson());

            // Код заказа (на баре)
            var orderCode = "Not set";
            try
            {
                orderCode = order.GetOrderCode();
                // Delivery orders and failed lookups produce no BillCode field.
                if (string.IsNullOrWhiteSpace(orderCode) == false) orderJson.Add("BillCode", order.GetOrderCode());
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            // Списывать баллы или нет.
            var isBonusesSpend = false;
            try
            {
                orderJson.Add("IsBonusesSpend", isBonusesSpend = order.CheckWithBonuses());
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            // Основной телефон гостя.
            var guestPhone = "Not set";
            try
            {
                if (order is not IDeliveryOrder)
                {
                    // Delivery orders get no Client field. The logged phone is the client's first
                    // phone, not necessarily the main one.
                    orderJson.Add("Client", JsonConvert.DeserializeObject<JToken>(client.ToJson()));
                    guestPhone = client.Phones.FirstOrDefault()?.Value;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            // Максимальный лимит
            decimal maxSum = 0m;
            try
            {
                var outLimit = order.GetPointsReserve() ?? 0.0m;
                // A positive stored reserve takes precedence over the main payment limit. The
                // MinSum sent is always 0.
                if (outLimit > 0)
                {
                    maxSum = outLimit;
                }
                else
                {
                    maxSum = order.GetMainPaymentLimit()?.MaxSum ?? 0.0m;
                }
                
                orderJson.Add("PaymentLimit",
                    JsonConvert.DeserializeObject<JToken>(new PaymentLimit
                    {
                        MaxSum = maxSum,
                        MinSum = 0m
                    }.ToJson()));
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            Log.Information(
                "Order {OrderNumber}:{OrderId} has been transferred to queue for sending.\n BillCode:{BillCode}\n IsBonusesSpend:{IsBonusesSpend}\n Phone:{Phone}\n MaxSum:{MaxSum}\n Status:{Status}\n Revision:{Revision}",
                order.Number, order.Id, orderCode, isBonusesSpend, guestPhone, maxSum, order.Status, order.Revision);

            return orderJson.ToJson(Formatting.Indented);
        }
    }
}
