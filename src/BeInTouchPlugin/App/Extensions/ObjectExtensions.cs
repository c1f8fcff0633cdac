using Newtonsoft.Json;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Преобразовать объект в JSON.
        /// </summary>
        /// <param name="source">Исходный объект.</param>
        /// <param name="formatting">Форматирование.</param>
        public static string ToJson(this object source, Formatting formatting = Formatting.None)
        {
            return JsonConvert.SerializeObject(source, formatting);
        }
    }
}
