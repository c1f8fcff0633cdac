using System;
using System.Xml.Serialization;
using Awesome.Iiko.Pos.Models;
using Plugin.EvbeNor.App.Interfaces;

namespace Plugin.EvbeNor.App.Models
{
    /// <summary>
    /// Настройки подключения к сервису BeInTouch (BeInTouchConfig.{releaseType}.xml).
    /// </summary>
    public class BeInTouchConfig : IBeInTouchConfig
    {
        /// <inheritdoc />
        public string WebSocketUrl { get; set; }
    }

    /// <summary>
    /// Настройки плагина, полученные от BeInTouch при подключении.
    /// </summary>
    public class PluginConfig : IPluginConfig
    {
        /// <inheritdoc />
        public string RestaurantCode { get; set; }
        /// <inheritdoc />
        public string JoinUsUrl { get; set; }
        /// <inheritdoc />
        public string Key { get; set; }
    }

    /// <summary>
    /// Настройки локального сервера (WebServerConfig.xml).
    /// </summary>
    public class WebServerConfig : IWebServerConfig
    {
        /// <inheritdoc />
        public string[] Ips { get; set; }
        /// <inheritdoc />
        public int Port { get; set; }
        /// <inheritdoc />
        public bool EnabledDemo { get; set; }
        /// <inheritdoc />
        public string DemoIp { get; set; }
    }

    /// <summary>
    /// Настройки подключения к POS серверу (PosConfig.xml и ответ BeInTouch при подключении).
    /// </summary>
    public class PosConfig : IPosConfig
    {
        /// <inheritdoc />
        public bool? IsEnabled { get; set; }
        /// <inheritdoc />
        public string Address { get; set; }
        /// <inheritdoc />
        public string CredentialsString { get; set; }
        /// <inheritdoc />
        [XmlIgnore]
        public PosCredentials Credentials { get; set; }
        /// <inheritdoc />
        public int? Port { get; set; }
        /// <inheritdoc />
        public Guid WalletId { get; set; }
        /// <inheritdoc />
        public Guid? DepositWalletId { get; set; }
    }
}
