/*
 * Starts and stops the plugin. Run first loads configuration and connects to the auth service. It
 * then pushes background workers (on the main terminal only), order and session handlers, the
 * cheque processor and a web-socket restart worker onto the caller's subscription stack.
 * OrderChangedHandler is kept in a static field so a scheduled worker can restart it. Stop shuts
 * down the web server and disconnects from the auth service.
 */
using Clients.BeInTouch.Models;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Handlers;
using Plugin.EvbeNor.App.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.EvbeNor.App.Processors;
using Plugin.EvbeNor.App.Workers;

namespace Plugin.EvbeNor
{
    /// <summary>
    /// Главный класс плагина, точка входа в программу.
    /// </summary>
    public static class Main
    {
        #region Public fields and properties
        /// <summary>
        /// Глобальный обработчик событий заказа.
        /// </summary>
        public static OrderChangedHandler OrderChangedHandler;
        #endregion

        #region Public methods
        /// <summary>
        /// Запустить плагин.
        /// </summary>
        /// <param name="subscriptions">Стек подписок, по которым будет инициирована рассылка уведомлений.</param>
        public static void Run(Stack<IDisposable> subscriptions)
        {
            // This must run before anything else. It binds IBeInTouchConfig and fills PluginConfig
            // and PosConfig, which the workers and handlers read.
            UpdatePluginConfigs("dev", "2.5.22");

            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                Workers.Initialize(subscriptions);
            }

            // The handler is stored in the static field and pushed in one step, so the restart
            // worker and the disposal stack share the same instance.
            subscriptions.Push(OrderChangedHandler = new OrderChangedHandler());
            subscriptions.Push(new CafeSessionEventsHandler());
            subscriptions.Push(new NavigatingScreenHandler());
            subscriptions.Push(ChequeTaskProcessor.Register());
            try
            {
                // A failure while creating the web-socket worker is logged. The subscriptions
                // already pushed stay in place.
                subscriptions.Push(new WebSocketRestartWorker(TimeSpan.FromMinutes(10)));
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Обновить конфиги плагина.
        /// </summary>
        private static void UpdatePluginConfigs(string releaseType, string pluginVersion)
        {
            // The config is loaded lazily on first resolve and then reused as a singleton.
            PluginContext.Kernel.Bind<App.Interfaces.IBeInTouchConfig>().ToMethod(context => App.Helpers.Config.BeInTouchConfigHelper.Load(releaseType)).InSingletonScope();

            var ips = PluginContext.WebServerConfig.Ips;
            if (PluginContext.WebServerConfig.EnabledDemo)
            {
                // The demo IP is placed first and duplicates are removed, e.g. Ips [A, B] with
                // DemoIp B gives [B, A].
                ips = ips.Prepend(PluginContext.WebServerConfig.DemoIp).Distinct().ToArray();
            }
            var connectResponse = PluginContext.AuthClient.Connect(ips, PluginContext.WebServerConfig.Port, System.Version.Parse(pluginVersion), PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal);
            // On a failed or null response, the plugin and POS configs keep whatever values they
            // already held.
            if (connectResponse?.IsSuccess == true)
            {
                PluginContext.PluginConfig.RestaurantCode = connectResponse?.RestaurantCode;
                PluginContext.PluginConfig.JoinUsUrl = connectResponse?.JoinUsUrl;
                PluginContext.PluginConfig.Key = connectResponse?.Key;
                
                PluginContext.PosConfig.IsEnabled = connectResponse?.PosEnabled;
                PluginContext.PosConfig.Address = connectResponse?.PosAddress;
                PluginContext.PosConfig.CredentialsString = connectResponse?.CredentialsString;
                PluginContext.PosConfig.Credentials = connectResponse?.Credentials;
                PluginContext.PosConfig.Port = connectResponse?.PosPort;
                // A missing wallet id becomes Guid.Empty.
                PluginContext.PosConfig.WalletId = connectResponse?.WalletId ?? Guid.Empty;
            }
        }

        /// <summary>
        /// Остановить плагин.
        /// </summary>
        public static void Stop()
        {
            PluginContext.WebServerHandler.Stop();
            PluginContext.AuthClient.Disconnect();
        }
        #endregion
    }
}
