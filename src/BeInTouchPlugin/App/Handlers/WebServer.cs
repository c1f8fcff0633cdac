using System;
using System.Net.Sockets;
using Plugin.EvbeNor.App.WebServer.Base;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    /// <summary>
    /// Локальный сервер плагина: выбирает действие по маршруту запроса.
    /// </summary>
    public class WebServer
    {
        #region Public properties
        /// <summary>
        /// Действие маршрута getOrders.
        /// </summary>
        public Action<Socket, Guid> GetOrdersAction { get; set; }
        /// <summary>
        /// Действие маршрута addGuest.
        /// </summary>
        public Action<Socket, Guid, string, string> AddGuestAction { get; set; }
        /// <summary>
        /// Действие маршрута orderToBill.
        /// </summary>
        public Action<Socket, Guid> OrderToBillAction { get; set; }
        /// <summary>
        /// Действие маршрута setOrderToBill.
        /// </summary>
        public Action<Socket, Guid> SetOrderToBillAction { get; set; }
        /// <summary>
        /// Действие маршрута orderPaymentLimit.
        /// </summary>
        public Action<Socket, Guid> OrderPaymentLimitAction { get; set; }
        /// <summary>
        /// Действие маршрута bonusesSpend.
        /// </summary>
        public Action<Socket, Guid> BonusesSpendAction { get; set; }
        /// <summary>
        /// Действие маршрута getPaymentTypes.
        /// </summary>
        public Action<Socket> GetPaymentTypesAction { get; set; }
        /// <summary>
        /// Действие маршрута getBonusLimits.
        /// </summary>
        public Action<Socket, Guid> GetBonusLimitsAction { get; set; }
        /// <summary>
        /// Сокетный сервер.
        /// </summary>
        public WebServerEngine WebServerEngine { get; }
        #endregion

        #region Public constructors
        /// <summary>
        /// Создать сервер.
        /// </summary>
        public WebServer()
        {
            WebServerEngine = new WebServerEngine(Process);
            WebServerEngine.Info += (sender, args) => Log.Information("{Message}", args.Message);
            WebServerEngine.Route += (sender, args) => Log.Information("Web server request: {Route}", args.RequestParams.Route);
            WebServerEngine.Error += (sender, args) => Log.Error(args.Exception, "Web server error: {ErrorMessage}", args.Message);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Запустить сервер на адресах и порту из <see cref="PluginContext.WebServerConfig"/>.
        /// </summary>
        public void Start()
        {
            WebServerEngine.Start(PluginContext.WebServerConfig.Ips, PluginContext.WebServerConfig.Port);
        }

        /// <summary>
        /// Остановить сервер.
        /// </summary>
        public void Stop()
        {
            WebServerEngine.Stop();
        }

        /// <summary>
        /// Перезапустить сервер.
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Выполнить действие маршрута запроса.
        /// </summary>
        private void Process(Socket clientSocket, RequestParams request)
        {
            var orderId = request.GetParam("orderId", Guid.Empty);
            switch (request.Route.ToLowerInvariant())
            {
                case "getorders": GetOrdersAction(clientSocket, orderId); break;
                case "addguest": AddGuestAction(clientSocket, orderId, request.GetParam("guest", string.Empty), request.GetParam("key", string.Empty)); break;
                case "ordertobill": OrderToBillAction(clientSocket, orderId); break;
                case "setordertobill": SetOrderToBillAction(clientSocket, orderId); break;
                case "orderpaymentlimit": OrderPaymentLimitAction(clientSocket, orderId); break;
                case "bonusesspend": BonusesSpendAction(clientSocket, orderId); break;
                case "getpaymenttypes": GetPaymentTypesAction(clientSocket); break;
                case "getbonuslimits": GetBonusLimitsAction(clientSocket, orderId); break;
                default:
                    WebServerEngine.Send_NotFound(clientSocket, new TemplateResponce
                    {
                        Status = RestSharp.ResponseStatus.Error,
                        ErrorMessage = $"Route '{request.Route}' not found."
                    });
                    break;
            }
        }
        #endregion
    }
}
