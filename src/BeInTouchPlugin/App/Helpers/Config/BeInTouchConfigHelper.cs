using Plugin.EvbeNor.App.DependencyInjection.Modules;
using Plugin.EvbeNor.App.Interfaces;
using Plugin.EvbeNor.App.Models;

namespace Plugin.EvbeNor.App.Helpers.Config
{
    /// <summary>
    /// Загрузка настроек подключения к сервису BeInTouch.
    /// </summary>
    public static class BeInTouchConfigHelper
    {
        /// <summary>
        /// Прочитать BeInTouchConfig.{releaseType}.xml.
        /// </summary>
        /// <param name="releaseType">Тип сборки (dev, release).</param>
        public static IBeInTouchConfig Load(string releaseType)
            => PluginContextModule.ReadConfig<BeInTouchConfig>($"BeInTouchConfig.{releaseType}.xml");
    }
}
