using System;
using Serilog;
using Awesome.Worker.Base;

namespace Plugin.EvbeNor.App.Workers
{
    /// <summary>
    /// Фоновый процесс для переинициализации обработчика событий заказа
    /// </summary>
    public class OrderChangedHandlerRestartWorker : BaseWorker
    {
        #region Public constructors
        /// <summary>
        /// Фоновый процесс для переинициализации обработчика событий заказа
        /// </summary>
        /// <param name="interval">Интервал перезапуска фонового процесса.</param>
        /// <param name="isRun">Флаг старта фонового процесса после создания(по умолчанию активен).</param>
        public OrderChangedHandlerRestartWorker(TimeSpan interval, bool isRun = true) : base(name: nameof(OrderChangedHandlerRestartWorker), interval: interval, isRun: isRun, logger: Log.Logger)
        { }
        #endregion

        /// <summary>
        /// Код, вызываемый фоновым процессом.
        /// </summary>
        public override void Elapsed()
        {
            try
            {
                // OrderChangedHandler is assigned in Main.Run. Until then this does nothing, yet
                // the success message is still logged.
                Main.OrderChangedHandler?.Restart();
                Log.Information("Order change handler was reloaded according to schedule.");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown out of Elapsed.
                Log.Error(ex, ex.Message);
            }
        }
    }
}
