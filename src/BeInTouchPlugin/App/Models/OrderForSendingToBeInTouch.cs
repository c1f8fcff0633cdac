namespace Plugin.EvbeNor.App.Models
{
    /// <summary>
    /// Заказ, ожидающий отправки в BeInTouch.
    /// </summary>
    public class OrderForSendingToBeInTouch
    {
        /// <summary>
        /// Информация о заказе в JSON.
        /// </summary>
        public string OrderJsonData { get; set; }
        /// <summary>
        /// Ревизия заказа.
        /// </summary>
        public int Revision { get; set; }
        /// <summary>
        /// Основной телефон гостя заказа.
        /// </summary>
        public string GuestPhone { get; set; }
    }

    /// <summary>
    /// Внешние данные, сохраняемые в заказе iiko.
    /// </summary>
    /// <typeparam name="T">Тип данных.</typeparam>
    public class OrderExternalData<T>
    {
        /// <summary>
        /// Данные.
        /// </summary>
        public T Data { get; set; }
    }
}
