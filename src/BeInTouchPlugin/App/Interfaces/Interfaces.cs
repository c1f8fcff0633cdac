using System;
using Awesome.Iiko.Pos.Models;

namespace Plugin.EvbeNor.App.Interfaces
{
    /// <summary>
    /// Настройки подключения к сервису BeInTouch.
    /// </summary>
    public interface IBeInTouchConfig
    {
        /// <summary>
        /// Адрес веб-сокета BeInTouch.
        /// </summary>
        string WebSocketUrl { get; }
    }

    /// <summary>
    /// Настройки плагина, полученные от BeInTouch при подключении.
    /// </summary>
    public interface IPluginConfig
    {
        /// <summary>
        /// Код ресторана в BeInTouch.
        /// </summary>
        string RestaurantCode { get; set; }
        /// <summary>
        /// Ссылка для присоединения гостя к BeInTouch.
        /// </summary>
        string JoinUsUrl { get; set; }
        /// <summary>
        /// Ключ ресторана для веб-сокета.
        /// </summary>
        string Key { get; set; }
    }

    /// <summary>
    /// Настройки локального сервера.
    /// </summary>
    public interface IWebServerConfig
    {
        /// <summary>
        /// Адреса, на которых слушает сервер.
        /// </summary>
        string[] Ips { get; }
        /// <summary>
        /// Порт сервера.
        /// </summary>
        int Port { get; }
        /// <summary>
        /// Передавать ли в BeInTouch демо адрес.
        /// </summary>
        bool EnabledDemo { get; }
        /// <summary>
        /// Демо адрес.
        /// </summary>
        string DemoIp { get; }
    }

    /// <summary>
    /// Настройки подключения к POS серверу BeInTouch.
    /// </summary>
    public interface IPosConfig
    {
        /// <summary>
        /// Включена ли работа с POS сервером.
        /// </summary>
        bool? IsEnabled { get; set; }
        /// <summary>
        /// Адрес POS сервера.
        /// </summary>
        string Address { get; set; }
        /// <summary>
        /// Учетные данные POS сервера строкой.
        /// </summary>
        string CredentialsString { get; set; }
        /// <summary>
        /// Учетные данные POS сервера.
        /// </summary>
        PosCredentials Credentials { get; set; }
        /// <summary>
        /// Порт POS сервера.
        /// </summary>
        int? Port { get; set; }
        /// <summary>
        /// Идентификатор основного кошелька.
        /// </summary>
        Guid WalletId { get; set; }
        /// <summary>
        /// Идентификатор депозитного кошелька.
        /// </summary>
        Guid? DepositWalletId { get; set; }
    }

    /// <summary>
    /// Обработчик локального сервера.
    /// </summary>
    public interface IWebServerHandler
    {
        /// <summary>
        /// Запустить сервер.
        /// </summary>
        void Start();
        /// <summary>
        /// Остановить сервер.
        /// </summary>
        void Stop();
        /// <summary>
        /// Перезапустить сервер.
        /// </summary>
        void Restart();
    }

    /// <summary>
    /// Реестр плагина.
    /// </summary>
    public interface IRegistry
    {
    }
}
