using System;
using System.Collections.Generic;
using System.Reactive.Disposables;

namespace Plugin.EvbeNor.App.Workers
{
    /// <summary>
    /// Содержит в себе раегистрацию фоновых процессов.
    /// </summary>
    public static class Workers
    {
        /// <summary>
        /// Регистрация фоновых процессов.
        /// </summary>
        /// <param name="subscriptions">Стек подписок и диспозиций отправки уведомленй.</param>
        public static void Initialize(Stack<IDisposable> subscriptions)
        {
            //Добавление разных фоновых процессов в композитную подписку.
            var compositeDisposable = new CompositeDisposable
            {
                new SendOrdersToBitWorker(TimeSpan.FromSeconds(10)),
                new WebServerRestartWorker(TimeSpan.FromHours(1)),
                new LoadClosedOrdersWorker(TimeSpan.FromHours(2)),
                new OrderChangedHandlerRestartWorker(TimeSpan.FromDays(1))
            };

            //Добавление фоновых процессов
            subscriptions.Push(compositeDisposable);
        }
    }
}
