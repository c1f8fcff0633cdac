/*
 * Serves requests from an embedded WebServer by binding its action delegates to private handlers.
 * Those handlers look up iiko front orders through PluginContext, print kitchen items and bill
 * cheques, apply bonuses, attach guests and report wallet payment limits. All handlers share
 * PluginContext's Operations, Credentials, PosConfig and PaymentClient, and answer on the client
 * socket they are given. Newer endpoints reply with TemplateResponce objects. GetOrders, AddGuest,
 * GetPaymentTypes, GetBonusLimits and SetOrderToBill serialize anonymous objects or raw lists to
 * indented UTF-8 JSON. Start, Stop and Restart forward to the wrapped server.
 */
using Awesome.Iiko.Pos.Exceptions;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Interfaces;
using Newtonsoft.Json;
using RestSharp.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Exceptions;
using Serilog;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Plugin.EvbeNor.App.Handlers
{
    public class WebServerHandler : IWebServerHandler
    {
        #region Props

        /// <summary>
        /// Created once in the constructor and never replaced; handlers reach its WebServerEngine
        /// to write replies.
        /// </summary>
        private WebServer WebServer { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Binds all eight request actions to handlers in this class, so routing depends on these
        /// assignments.
        /// </summary>
        public WebServerHandler()
        {
            // We must set actions, which will be called in web-server engine functions.

            this.WebServer = new WebServer
            {
                OrderToBillAction = OrderToBill,
                OrderPaymentLimitAction = OrderPaymentLimit,
                BonusesSpendAction = BonusesSpend,
                GetOrdersAction = GetOrders,
                AddGuestAction = AddGuest,
                GetPaymentTypesAction = GetPaymentTypes,
                GetBonusLimitsAction = GetBonusLimits,
                SetOrderToBillAction = SetOrderToBill
            };
        }

        #endregion

        #region Methods

        public void Restart()
        {
            this.WebServer.Restart();
        }

        public void Start()
        {
            this.WebServer.Start();
        }

        public void Stop()
        {
            this.WebServer.Stop();
        }

        #endregion

        #region Server actions
        /// <summary>
        /// Prints pending kitchen items and a bill cheque, then returns both wallet limits with the
        /// refreshed order. An order already in Bill status gets a bad-request reply before any
        /// printing, so repeated calls do not reprint. An unknown id falls through to the not-found
        /// reply at the end.
        /// </summary>
        private void OrderToBill(Socket clientSocket, Guid orderId)
        {
            var credentials = PluginContext.Credentials;

            var order = PluginContext.Operations.GetOrderById(orderId);

            if (order != null && order.Status == Resto.Front.Api.Data.Orders.OrderStatus.Bill)
            {
                this.WebServer.WebServerEngine.Send_BadRequest(clientSocket, new TemplateResponce
                {
                    Status = RestSharp.ResponseStatus.Error,
                    ErrorMessage = $"Order '{orderId}' status is already bill."
                });

                return;
            }

            if (order != null)
            {
                var kitchenPrintItems = order.Items

                    // We print in kitchen items, which has status "not printed" only.

                    .OfType<Resto.Front.Api.Data.Orders.IOrderCookingItem>()

                    .Where(i => i.Status == Resto.Front.Api.Data.Orders.OrderItemStatus.Added)

                    .ToList();

                if (kitchenPrintItems.Any())
                {
                    // Export order items from plugin to kitchen printer with default mode.

                    PluginContext.Operations.PrintOrderItems(credentials,

                                                             order,

                                                             kitchenPrintItems);
                }

                // Export bill to cheque printer with current mode.

                PluginContext.Operations.PrintBillCheque(credentials,

                                                         order,

                                                         PrinterSelectionMode.OrderSetting);

                // Bonus spend limits
                
                var paymentLimit = this.GetPaymentLimit(orderId, PluginContext.PosConfig.WalletId);

                // With no deposit wallet configured, Guid.Empty is passed. Failures come back
                // inside the TemplateResponce rather than as exceptions, so the OK reply is still
                // sent.
                var depositLimit = this.GetPaymentLimit(orderId, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);

                // Re-read after the print calls so the reply reflects the order as they left it,
                // not the snapshot fetched at the start.
                order = order.GetCurrentVersion();

                this.WebServer.WebServerEngine.Send_Ok(clientSocket, new TemplateResponce<OrderToBillResult>
                {
                    Status = RestSharp.ResponseStatus.Completed,
                    Result = new OrderToBillResult
                    {
                        PaymentLimit = paymentLimit,
                        DepositPaymentLimit = depositLimit,
                        Order = order
                    }
                });

                return;
            }

            this.WebServer.WebServerEngine.Send_NotFound(clientSocket, new TemplateResponce
            {
                Status = RestSharp.ResponseStatus.Error,
                ErrorMessage = $"Order '{orderId}' not found."
            });
        }

        /// <summary>
        /// Refreshes the order's payment limits, then reports them for the main and deposit
        /// wallets. Unlike OrderToBill, it prints nothing and does not check the order status.
        /// </summary>
        private void OrderPaymentLimit(Socket clientSocket, Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);

            if (order != null)
            {
                order.UpdatePaymentLimits();

                var paymentLimit = this.GetPaymentLimit(orderId, PluginContext.PosConfig.WalletId);

                var depositLimit = this.GetPaymentLimit(orderId, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);

                this.WebServer.WebServerEngine.Send_Ok(clientSocket, new TemplateResponce<OrderPaymentLimit>
                {
                    Status = RestSharp.ResponseStatus.Completed,
                    Result = new OrderPaymentLimit
                    {
                        PaymentLimit = paymentLimit,
                        DepositPaymentLimit = depositLimit
                    }
                });

                return;
            }

            this.WebServer.WebServerEngine.Send_NotFound(clientSocket, new TemplateResponce
            {
                Status = RestSharp.ResponseStatus.Error,
                ErrorMessage = $"Order '{orderId}' not found."
            });
        }

        /// <summary>
        /// Applies bonus payment to the order and refreshes its limits. It returns only the
        /// main-wallet limit with the current order version. DepositPaymentLimit is left null, and
        /// because that attribute has no NullValueHandling, it serializes as null.
        /// </summary>
        private void BonusesSpend(Socket clientSocket, Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);

            if (order != null)
            {
                PluginContext.Operations.GetOrderById(orderId).AsWithBonuses();

                order.UpdatePaymentLimits();

                var bLimit = this.GetPaymentLimit(orderId, PluginContext.PosConfig.WalletId);

                // Open new session.

                order = order.GetCurrentVersion();

                this.WebServer.WebServerEngine.Send_Ok(clientSocket, new TemplateResponce<BonusesSpendData>
                {
                    Status = RestSharp.ResponseStatus.Completed,
                    Result = new BonusesSpendData
                    {
                        PaymentLimit = bLimit,
                        Order = order
                    }
                });

                return;
            }

            this.WebServer.WebServerEngine.Send_NotFound(clientSocket, new TemplateResponce
            {
                Status = RestSharp.ResponseStatus.Error,
                ErrorMessage = $"Order '{orderId}' not found."
            });
        }

        /// <summary>
        /// Lists open, non-delivery orders. Guid.Empty selects all of them, while any other id
        /// narrows the list to that order, giving a count of 0 or 1. ResultCode and ResultCount are
        /// sent as strings rather than numbers.
        /// </summary>
        private void GetOrders(Socket clientSocket, Guid orderId)
        {
            var orders = PluginContext.Operations.GetOrders(false, false)

                .Where(order => !(order is Resto.Front.Api.Data.Orders.IDeliveryOrder))

                .Where(i => orderId == Guid.Empty || i.Id == orderId)

                .Where(i => !i.CloseTime.HasValue)

                .ToList();

            this.WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(new
            {
                ResultCode = "200",
                ResultCount = $"{orders.Count}",
                Orders = orders
            }.ToJson(Formatting.Indented)), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Attaches a guest, given as a phone number or an encrypted value, to an order. Replies
        /// are plain strings or anonymous JSON rather than TemplateResponce. An empty orderId or an
        /// empty-string guest is rejected before the order is read.
        /// </summary>
        private void AddGuest(Socket clientSocket, Guid orderId, string guest, string key)
        {
            if (orderId == Guid.Empty)
            {
                this.WebServer.WebServerEngine.Send_BadRequest(clientSocket, "Value 'orderId' is not correct or empty.");

                return;
            }

            if (guest == string.Empty)
            {
                this.WebServer.WebServerEngine.Send_BadRequest(clientSocket, "Value 'guest' is not correct or empty.");

                return;
            }

            // Check phone is encrypted.
            if (!Regex.IsMatch(guest, @"(\d){8,}"))
            {
                // Any value without a run of eight or more digits is decrypted. The key is split
                // on ':' and its first two parts are passed to Decrypt, so "a:b" supplies "a" and
                // "b".
                guest = Cryptography.Decrypt(guest, key.Split(':')[0], key.Split(':')[1]);
            }

            var order = PluginContext.Operations.TryGetOrderById(orderId);

            // An order in New status always accepts the guest. In any other status, the guest is
            // accepted only when CustomerIds is null or empty.
            if (order.Status != Resto.Front.Api.Data.Orders.OrderStatus.New && order.CustomerIds?.Any() == true)
            {
                this.WebServer.WebServerEngine.Send_BadRequest(clientSocket, "When re-adding guest, order must be in status 'New'");

                return;
            }

            // The out result is discarded, so the reply is built from the order re-read after the
            // pause, and NeedPay is true in every case.
            OrderExtensions.DoCheckn(orderId, guest, out _);

            // The order may not be immediately changed.

            Thread.Sleep(TimeSpan.FromSeconds(1));

            // Open new session.

            order = PluginContext.Operations.TryGetOrderById(orderId);

            this.WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(new
            {
                ResultCode = "200",
                OrderId = orderId,
                Order = order,
                NeedPay = true
            }.ToJson(Formatting.Indented)), "application/json; charset=utf-8");
        }

        private void GetPaymentTypes(Socket clientSocket)
        {
            // Sends the full list from GetPaymentTypes unfiltered, with no wrapper object around
            // it.
            this.WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(PluginContext.Operations.GetPaymentTypes().ToJson(Formatting.Indented)), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Reports limits in the older format from GetPaymentLimitOld, with a code and message per
        /// wallet instead of TemplateResponce objects. Single requires exactly one open order to
        /// match the id.
        /// </summary>
        private void GetBonusLimits(Socket clientSocket, Guid orderId)
        {
            var order = PluginContext.Operations.GetOrders(false, false).Single(x => x.Id == orderId);

            var defaultLimit = this.GetPaymentLimitOld(order);

            var answer = new
            {
                ResultCode = "200",
                OrderId = orderId.ToString(),
                Order = order,
                Limits = defaultLimit,
                NeedPay = true
            }.ToJson(Formatting.Indented);

            this.WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes(answer), "application/json; charset=utf-8");
        }

        /// <summary>
        /// Follows the same printing flow as OrderToBill but answers in the older style. Errors are
        /// plain strings, and the success body carries the re-read order with no limits.
        /// </summary>
        private void SetOrderToBill(Socket clientSocket, Guid orderId)
        {
            var credentials = PluginContext.Credentials;

            var order = PluginContext.Operations.GetOrders(false, false).Single(x => x.Id == orderId);

            if (order != null && order.Status == Resto.Front.Api.Data.Orders.OrderStatus.Bill)
            {
                this.WebServer.WebServerEngine.Send_BadRequest(clientSocket, $"Order '{orderId}' status is already bill.");

                return;
            }

            if (order != null)
            {
                var kitchenPrintItems = order.Items

                                             // We print in kitchen items, which has status "not printed" only.

                                             .OfType<Resto.Front.Api.Data.Orders.IOrderCookingItem>()

                                             .Where(i => i.Status == Resto.Front.Api.Data.Orders.OrderItemStatus.Added)

                                             .ToList();

                if (kitchenPrintItems.Any())
                {
                    // Export order items from plugin to kitchen printer with default mode.

                    PluginContext.Operations.PrintOrderItems(credentials,

                                                             order,

                                                             kitchenPrintItems);
                }

                // Export bill to cheque printer with current mode.

                PluginContext.Operations.PrintBillCheque(credentials,

                                                         order,

                                                         PrinterSelectionMode.OrderSetting);

                // Fetched again after printing so the reply carries the order state after the
                // cheque.
                order = PluginContext.Operations.GetOrders(false, false).Single(x => x.Id == orderId);

                this.WebServer.WebServerEngine.SendOkResponse(clientSocket, Encoding.UTF8.GetBytes((new
                {
                    ResultCode = "200",
                    OrderId = orderId,
                    Order = order,
                    NeedPay = true
                }).ToJson(Formatting.Indented)), "application/json; charset=utf-8");

                return;
            }

            this.WebServer.WebServerEngine.Send_NotFound(clientSocket, $"Order '{orderId}' not found.");
        }
        #endregion

        #region Private section

        /// <summary>
        /// Wraps the payment client so callers receive a result rather than an exception. Success
        /// gives Completed with Result set. Every failure gives Error status, with the exception
        /// type name in Error and its message in ErrorMessage. The three specifically caught
        /// exceptions are returned without logging.
        /// </summary>
        private TemplateResponce<Awesome.Iiko.Pos.Models.PaymentLimit> GetPaymentLimit(Guid orderId, Guid walletId)
        {
            try
            {
                var result = PluginContext.PaymentClient.GetPaymentLimit(orderId, walletId);

                return new TemplateResponce<Awesome.Iiko.Pos.Models.PaymentLimit>
                {
                    Status = RestSharp.ResponseStatus.Completed,
                    Result = result
                };
            }
            catch (AuthenticationException ex)
            {
                return new TemplateResponce<Awesome.Iiko.Pos.Models.PaymentLimit>
                {
                    Status = RestSharp.ResponseStatus.Error,
                    Error = nameof(AuthenticationException),
                    ErrorMessage = ex.Message
                };
            }
            catch (WalletIdNotFoundException ex)
            {
                return new TemplateResponce<Awesome.Iiko.Pos.Models.PaymentLimit>
                {
                    Status = RestSharp.ResponseStatus.Error,
                    Error = nameof(WalletIdNotFoundException),
                    ErrorMessage = ex.Message
                };
            }
            catch (PaymentLimitNotFoundException ex)
            {
                return new TemplateResponce<Awesome.Iiko.Pos.Models.PaymentLimit>
                {
                    Status = RestSharp.ResponseStatus.Error,
                    Error = nameof(PaymentLimitNotFoundException),
                    ErrorMessage = ex.Message
                };
            }
            catch (Exception ex)
            {
                // EntityAlreadyInUseException is still reported to the client but kept out of the
                // error log; all other unexpected exceptions are logged.
                if (!(ex is EntityAlreadyInUseException))
                {
                    Log.Error(ex, ex.Message);
                }

                return new TemplateResponce<Awesome.Iiko.Pos.Models.PaymentLimit>
                {
                    Status = RestSharp.ResponseStatus.Error,
                    Error = ex.GetType().Name,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Builds the older limit report, filling a code, message, maximum and minimum for the main
        /// and deposit wallets separately. Limits are queried only for orders in Closed or Bill
        /// status. Any other status yields zero sums with code 505 for both wallets. Any exception
        /// sets both to 400 with the exception message.
        /// </summary>
        private object GetPaymentLimitOld(Resto.Front.Api.Data.Orders.IOrder order)
        {
            int summaryCode;
            int depositCode;

            string summaryMessage;
            string depositMessage;

            decimal maxSum;
            decimal depositMax;

            decimal minSum;
            decimal depositMin;

            try
            {
                if (order.Status != Resto.Front.Api.Data.Orders.OrderStatus.Closed &&
                    order.Status != Resto.Front.Api.Data.Orders.OrderStatus.Bill)
                {
                    maxSum = 0;
                    depositMax = 0;

                    minSum = 0;
                    depositMin = 0;

                    // Chained assignment gives both codes the same value, and the same pattern
                    // sets both messages on the next line.
                    summaryCode = depositCode = 505;

                    summaryMessage = depositMessage = "Невозможно получить бонусные лимиты так как заказ не 'Пречек'";
                }
                else
                {
                    // Blocks the request thread for one second before the two limit queries, which
                    // delays the whole reply.
                    Thread.Sleep(1000);

                    var paymentLimit = PluginContext.PaymentClient.GetPaymentLimit(order.Id, PluginContext.PosConfig.WalletId);

                    var depositLimit = PluginContext.PaymentClient.GetPaymentLimit(order.Id, PluginContext.PosConfig.DepositWalletId ?? Guid.Empty);

                    // A null limit affects only this wallet: it gets zero sums and 404, while the
                    // deposit branch below is decided independently.
                    if (paymentLimit == null)
                    {
                        maxSum = 0;
                        minSum = 0;

                        summaryCode = 404;

                        summaryMessage = "Невозможно получить бонусные лимиты так как POS cервер не отвечает";
                    }
                    else
                    {
                        maxSum = paymentLimit.MaxSum;
                        minSum = paymentLimit.MinSum;

                        summaryCode = 200;

                        summaryMessage = "Бонусные лимиты получены успешно";
                    }

                    // Same rule for the deposit wallet. For example, a main limit found and a
                    // deposit limit null gives SummaryCode 200 and DepositCode 404.
                    if (depositLimit == null)
                    {
                        depositMax = 0;
                        depositMin = 0;

                        depositCode = 404;

                        depositMessage = "Невозможно получить бонусные лимиты так как POS cервер не отвечает";
                    }
                    else
                    {
                        depositMax = depositLimit.MaxSum;
                        depositMin = depositLimit.MinSum;

                        depositCode = 200;

                        depositMessage = "Бонусные лимиты получены успешно";
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);

                maxSum = 0;
                depositMax = 0;

                minSum = 0;
                depositMin = 0;

                summaryCode = depositCode = 400;

                summaryMessage = depositMessage = ex.Message;
            }

            // All eight locals are definitely assigned on every path: the non-bill branch, both
            // per-wallet branches, and the catch block.
            return new
            {
                SummaryCode = summaryCode,
                DepositCode = depositCode,
                SummaryMessage = summaryMessage,
                DepositMessage = depositMessage,
                MaxSum = maxSum,
                DepositMax = depositMax,
                MinSum = minSum,
                DepositMin = depositMin
            };
        }

        #endregion
    }
}
