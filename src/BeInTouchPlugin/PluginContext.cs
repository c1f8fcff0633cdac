using System;
using Awesome.Iiko.Cache;
using Awesome.Iiko.Pos.Interfaces;
using Clients.BeInTouch.Clients;
using Ninject;
using Ninject.Modules;
using Plugin.EvbeNor.App.DependencyInjection.Controllers;
using Plugin.EvbeNor.App.DependencyInjection.Modules;
using Plugin.EvbeNor.App.Interfaces;
using Plugin.EvbeNor.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

namespace Plugin.EvbeNor
{
    /// <summary>
    /// Основной контекст для внедрения зависимостей плагина.
    /// </summary>
    public static class PluginContext
    {
        #region Private static fields and hidden properties
        /// <summary>
        /// Основной контроллер, отвечающий за выполнения внедрения зависимостей на уровне плагина и локального сервера.
        /// </summary>
        private static readonly NinjectController Controller = new NinjectController(new PluginContextModule());
        #endregion

        #region Public static properties
        /// <summary>
        /// <see cref="IKernel"/> плагина, через который будет производиться внедрения зависимостей.
        /// </summary>
        public static IKernel Kernel => Controller.Kernel;
        /// <summary>
        /// <see cref="ILog"/> iiko, доступен в текущем контексте.
        /// </summary>
        public static ILog IikoLogger => Kernel.Get<ILog>();
        /// <summary>
        /// <see cref="ICredentials"/> плагина, которые предоставил пользователь.
        /// </summary>
        public static ICredentials Credentials => Kernel.Get<ICredentials>();
        /// <summary>
        /// Провайдер доступа к сервисам iiko Front.
        /// </summary>
        public static IServiceProvider Services => Kernel.Get<IServiceProvider>();
        /// <summary>
        /// <see cref="ILicensingService"/> iiko, доступен в текущем контексте.
        /// </summary>
        public static ILicensingService Licensing => Kernel.Get<ILicensingService>();
        /// <summary>
        /// <see cref="IOperationService"/> iiko, доступен в текущем контексте.
        /// </summary>
        public static IOperationService Operations => Kernel.Get<IOperationService>();
        /// <summary>
        /// <see cref="INotificationService"/> iiko, доступен в текущем контексте.
        /// </summary>
        public static INotificationService Notifications => Kernel.Get<INotificationService>();

        /// <summary>
        /// <see cref="IPluginIntegrationService"/> iiko, доступен в текущем контексте.
        /// </summary>
        public static IPluginIntegrationService Integration => Kernel.Get<IPluginIntegrationService>();
        /// <summary>
        /// <see cref="IBeInTouchConfig"/>, доступен в текущем контексте.
        /// </summary>
        public static IBeInTouchConfig BeInTouchConfig => Kernel.Get<IBeInTouchConfig>();
        /// <summary>
        /// <see cref="IPluginConfig"/> плагина, доступен в текущем контексте.
        /// </summary>
        public static IPluginConfig PluginConfig => Kernel.Get<IPluginConfig>();
        /// <summary>
        /// <see cref="IWebServerConfig"/> плагина, доступен в текущем контексте.
        /// </summary>
        public static IWebServerConfig WebServerConfig => Kernel.Get<IWebServerConfig>();
        /// <summary>
        /// <see cref="IPosConfig"/> плагина, доступен в текущем контексте.
        /// </summary>
        public static IPosConfig PosConfig => Kernel.Get<IPosConfig>();
        /// <summary>
        /// <see cref="IRegistry"/> плагина, доступен в текущем контексте.
        /// </summary>
        public static IRegistry Registry => Kernel.Get<IRegistry>();
        /// <summary>
        /// <see cref="IPaymentClient"/> плагина, доступен в текущем контексте.
        /// </summary>
        public static IPaymentClient PaymentClient => Kernel.Get<IPaymentClient>();
        /// <summary>
        /// <see cref="IGuestClient"/> плагина, доступен в текущем контексте.
        /// </summary>
        public static IGuestClient GuestClient => Kernel.Get<IGuestClient>();
        /// <summary>
        /// <see cref="IAuthClient"/> плагина, доступен в текущем контексте.
        /// </summary>
        public static IAuthClient AuthClient => Kernel.Get<IAuthClient>();
        /// <summary>
        /// <see cref="IOrdersClient"/> плагина, доступен в текущем контексте.
        /// </summary>
        public static IOrdersClient OrdersClient => Kernel.Get<IOrdersClient>();
        /// <summary>
        /// <see cref="IWebServerHandler"/> плагина, доступен в текущем контексте.
        /// </summary>
        public static IWebServerHandler WebServerHandler => Kernel.Get<IWebServerHandler>();
        /// <summary>
        /// <see cref="ICache{TValue}"/> с <see cref="OrderForSendingToBeInTouch"/>, используемый для получения и сохранения информации об ожидающих отправку заказах, необходимых для функционирования плагина во взаимодействии с BeInTouch сервисом, доступен в текущем контексте.
        /// </summary>
        public static ICache<OrderForSendingToBeInTouch> OrderForSendingCache => Kernel.Get<ICache<OrderForSendingToBeInTouch>>();
        #endregion

        #region Public static methods
        /// <summary>
        /// Отписаться от всех доступных событий.
        /// </summary>
        public static void ResetModule()
            => Controller.ResetModule();
        /// <summary>
        /// Подписаться на перехватываемые события.
        /// </summary>
        /// <param name="module">Подкласс <see cref="NinjectModule"/>, управляющий внедрением зависимостей.</param>
        public static void SetModule(NinjectModule module)
            => Controller.SetModule(module);
        #endregion
    }
}
