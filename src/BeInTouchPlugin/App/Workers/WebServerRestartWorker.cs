using System;
using Serilog;
using Awesome.Worker.Base;

namespace Plugin.EvbeNor.App.Workers
{
    /// <summary>
    /// Фоновый процесс для перезапуска локального сервера
    /// </summary>
    public class WebServerRestartWorker : BaseWorker
    {
        #region Public constructors
        /// <summary>
        /// Создать фоновый процесс перезапуска локального сервера
        /// </summary>
        /// <param name="interval">Интервал перезапуска фонового процесса.</param>
        /// <param name="isRun">Флаг старта фонового процесса после создания(по умолчанию активен).</param>
        public WebServerRestartWorker(TimeSpan interval, bool isRun = true) : base(nameof(WebServerRestartWorker), interval, isRun, Log.Logger)
        {
            // The server is restarted once at construction, so it runs without waiting a full
            // interval. A failure here is only logged and does not stop the worker from being
            // created.
            try
            {
                PluginContext.WebServerHandler.Restart();
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Код, вызываемый фоновым процессом.
        /// </summary>
        public override void Elapsed()
        {
            try
            {
                // Each tick restarts the server unconditionally. Errors are logged and not
                // rethrown.
                PluginContext.WebServerHandler.Restart();
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
        #endregion
    }
}
