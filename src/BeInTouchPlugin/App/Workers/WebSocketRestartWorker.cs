using Awesome.Worker.Base;
using Plugin.EvbeNor.App.Handlers;
using Serilog;
using System;

namespace Plugin.EvbeNor.App.Workers
{
    /// <summary>
    /// Фоновый процесс для перезапуска сервиса веб-сокета
    /// </summary>
    public class WebSocketRestartWorker : BaseWorker
    {
        private WebSocketHandlerOld WebSocketHandler { get; set; }

        #region Public constructors
        /// <summary>
        /// Создать фоновый процесс перезапуска сервиса веб-сокета
        /// </summary>
        /// <param name="interval">Интервал перезапуска фонового процесса.</param>
        /// <param name="isRun">Флаг старта фонового процесса после создания(по умолчанию активен).</param>
        public WebSocketRestartWorker(TimeSpan interval, bool isRun = true) : base(nameof(WebSocketRestartWorker), interval, isRun, Log.Logger)
        {
            try
            {
                WebSocketHandler = new WebSocketHandlerOld();
                // Elapsed is called here so the socket opens at creation instead of after the
                // first interval.
                Elapsed();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Код, вызываемый фоновым процессом.
        /// </summary>
        public override void Elapsed()
        {
            try
            {
                try
                {
                    // A failing Stop is logged on its own so that Start still runs. On the first
                    // call, Stop runs on a handler that has not been started.
                    WebSocketHandler.Stop();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, ex.Message);
                }
                // Start returns the handler used from now on. If Start throws, the old reference
                // is kept and Stop is called on it next time.
                WebSocketHandler = WebSocketHandler.Start();
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Остановить фоновый процесс и закрыть веб-сокет.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            WebSocketHandler?.Stop();
        }
    }
}
