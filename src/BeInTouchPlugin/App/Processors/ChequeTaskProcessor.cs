using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Print;
using Serilog;

namespace Plugin.EvbeNor.App.Processors
{
    /// <summary>
    /// Обработчик печати чека: добавляет после фискального чека ссылку на BeInTouch.
    /// </summary>
    public class ChequeTaskProcessor : IChequeTaskProcessor
    {
        #region Public static methods
        /// <summary>
        /// Зарегистрировать обработчик в iiko Front.
        /// </summary>
        public static IDisposable Register()
            => PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor());
        #endregion

        #region Public methods
        /// <summary>
        /// Перед печатью чека добавить после него ссылку присоединения к BeInTouch, если она задана.
        /// </summary>
        /// <param name="chequeTask">Задание на печать чека.</param>
        public void BeforeDoCheckAction(ChequeTask chequeTask)
        {
            try
            {
                var joinUsUrl = PluginContext.PluginConfig.JoinUsUrl;
                if (string.IsNullOrWhiteSpace(joinUsUrl)) return;

                chequeTask.AfterCheque.Add($"Присоединяйтесь к BeInTouch: {joinUsUrl}");
                Log.Information("Join link has been added to the cheque of order {OrderNumber}:{OrderId}", chequeTask.Order.Number, chequeTask.Order.Id);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }
        #endregion
    }
}
