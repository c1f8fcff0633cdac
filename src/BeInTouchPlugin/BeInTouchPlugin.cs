using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Serilog;

namespace Plugin.EvbeNor
{
    /// <summary>
    /// Плагин BeInTouch, создаваемый iiko Front.
    /// </summary>
    public sealed class BeInTouchPlugin : IFrontPlugin
    {
        #region Private fields
        /// <summary>
        /// Стек подписок и фоновых процессов плагина.
        /// </summary>
        private readonly Stack<IDisposable> _subscriptions = new Stack<IDisposable>();
        #endregion

        #region Public constructors
        /// <summary>
        /// Создать плагин и запустить его.
        /// </summary>
        public BeInTouchPlugin()
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            Main.Run(_subscriptions);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Освободить подписки в обратном порядке и остановить плагин.
        /// </summary>
        public void Dispose()
        {
            while (_subscriptions.Count > 0)
            {
                try
                {
                    _subscriptions.Pop().Dispose();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, ex.Message);
                }
            }

            Main.Stop();
        }
        #endregion
    }
}
