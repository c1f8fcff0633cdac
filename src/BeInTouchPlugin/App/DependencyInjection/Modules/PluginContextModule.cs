/*
 * Tells the Ninject kernel how to build each plug-in service. The host's operation, notification
 * and credential services are fetched from Resto.Front.Api.PluginContext whenever they are
 * requested. The two configs are read once from XML files beside the plug-in assembly. The
 * clients, the web server handler and the order cache are single shared instances. The payment and
 * guest interfaces each get a new PosClient built from the current PosConfig.
 */
using System.IO;
using Awesome.Iiko.Cache;
using Awesome.Iiko.Pos;
using Awesome.Iiko.Pos.Interfaces;
using Clients.BeInTouch.Clients;
using Ninject.Modules;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Handlers;
using Plugin.EvbeNor.App.Interfaces;
using Plugin.EvbeNor.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace Plugin.EvbeNor.App.DependencyInjection.Modules
{
    /// <summary>
    /// Модуль зависимостей, которые разрешает <see cref="PluginContext"/>.
    /// </summary>
    public class PluginContextModule : NinjectModule
    {
        #region Public methods
        /// <summary>
        /// Зарегистрировать зависимости плагина.
        /// </summary>
        public override void Load()
        {
            // These three bindings have no scope, so each Get reads the host's current property
            // again.
            Bind<IOperationService>().ToMethod(context => Resto.Front.Api.PluginContext.Operations);
            Bind<INotificationService>().ToMethod(context => Resto.Front.Api.PluginContext.Notifications);
            Bind<ICredentials>().ToMethod(context => Resto.Front.Api.PluginContext.Credentials);

            Bind<IPluginConfig>().To<PluginConfig>().InSingletonScope();
            // The file is read on the first Get. For an assembly in folder P, the path is
            // P\WebServerConfig.xml. A missing or malformed file throws from that Get, not from
            // Load.
            Bind<IWebServerConfig>().ToMethod(context => ReadConfig<WebServerConfig>("WebServerConfig.xml")).InSingletonScope();
            Bind<IPosConfig>().ToMethod(context => ReadConfig<PosConfig>("PosConfig.xml")).InSingletonScope();

            Bind<IAuthClient>().To<AuthClient>().InSingletonScope();
            Bind<IOrdersClient>().To<OrdersClient>().InSingletonScope();
            Bind<IWebServerHandler>().To<WebServerHandler>().InSingletonScope();
            Bind<ICache<OrderForSendingToBeInTouch>>().To<InMemoryCache<OrderForSendingToBeInTouch>>().InSingletonScope();

            // There is no scope, so every Get of IPaymentClient or IGuestClient builds its own
            // PosClient. A null Port is passed as 0.
            Bind<IPaymentClient>().ToMethod(context => CreatePosClient());
            Bind<IGuestClient>().ToMethod(context => CreatePosClient());
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Прочитать настройки из XML файла, лежащего рядом с плагином.
        /// </summary>
        /// <param name="fileName">Имя файла настроек.</param>
        internal static T ReadConfig<T>(string fileName)
            => File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(PluginContextModule).Assembly.Location), fileName)).FromXml<T>();

        /// <summary>
        /// Создать клиента POS сервера по текущим настройкам <see cref="IPosConfig"/>.
        /// </summary>
        private static PosClient CreatePosClient()
            => new PosClient(PluginContext.PosConfig.Address, PluginContext.PosConfig.Port ?? 0, PluginContext.PosConfig.Credentials);
        #endregion
    }
}
