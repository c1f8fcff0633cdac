using Newtonsoft.Json;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class StringExtensions
    {

        /// <summary>
        /// Произвести преобразование строки в объект.
        /// </summary>
        /// <typeparam name="T">Тип объекта.</typeparam>
        /// <param name="source">Исходная строка.</param>
        public static T FromJson<T>(this string source) where T : class
        {
            // A null source throws, while the JSON literal null returns null.
            return JsonConvert.DeserializeObject<T>(source);
        }

        /// <summary>
        /// Преобразует строку содержащую xml - документ в экземпляр класса типа <see cref="T"/>.
        /// </summary>
        /// <typeparam name="T">Тип объекта.</typeparam>
        /// <param name="value">Строка содержащая xml - документ.</param>
        public static T FromXml<T>(this string value)
        {
            using TextReader reader = new StringReader(value);
            var serializer = new XmlSerializer(typeof(T));
            // With no resolver, external DTDs and entities referenced by the document are not
            // fetched.
            var setting = new XmlReaderSettings
            {
                XmlResolver = null
            };
            var xmlReader = XmlReader.Create(reader, setting);
            // Malformed XML or a root element not matching T throws InvalidOperationException.
            return (T) serializer.Deserialize(xmlReader);
        }
    }
}
