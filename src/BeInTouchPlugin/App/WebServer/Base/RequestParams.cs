using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Nancy;
using Nancy.Helpers;

namespace Plugin.EvbeNor.App.WebServer.Base
{
    /// <summary>
    /// Аргументы для события запроса.
    /// </summary>
    public class ErrorEventArgs
    {
        /// <summary>
        /// Получить или задать возникшее исключение.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Получить или задать информацию о возникшей ошибке.
        /// </summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Аргументы для события запроса.
    /// </summary>
    public class InfoEventArgs
    {
        /// <summary>
        /// Получить или задать информационное сообщение.
        /// </summary>
        public string Message { get; set; }
    }

    /// <summary>
    /// Аргументы для события запроса.
    /// </summary>
    public class RouteEventArgs
    {
        /// <summary>
        /// Получить или задать параметры запроса.
        /// </summary>
        public RequestParams RequestParams { get; set; }
    }
    
    /// <summary>
    /// Класс для взаимодействия с сервером
    /// </summary>
    public class RequestParams : IDisposable
    {
        /// <summary>
        /// Маршрут запроса
        /// </summary>
        public string Route { get; set; }
        
        private Dictionary<string, string> _paramDict = new Dictionary<string, string>();
        
        private bool _disposedValue;

        /// <summary>
        /// Распарсить URI запроса
        /// Напр: 
        /// test/7777/?param=str1&amp;param2=str2
        /// </summary>
        /// <param name="uri">URI</param>
        private RequestParams(string uri)
        {
            // Everything before the first '?' is the route; with no '?' the whole URI is the
            // route. Example: "test/7777/?param=str1&param2=str2" gives the route "test/7777/".
            Route = uri.Split('?')[0];

            // With no query string the dictionary stays empty, so every GetParam call returns its
            // default.
            if (uri.Split('?').Length <= 1) return;
            _paramDict = new Dictionary<string, string>();
            // Only the text between the first and second '?' is read. Split on '=' with a limit of
            // 2 keeps later '=' inside the value, and pairs without '=' are dropped. '+' is
            // escaped before decoding so a literal plus survives instead of becoming a space:
            // "a=1+2" gives "1+2". A repeated key makes Add throw, so Parse fails.
            uri.Split('?')[1]
                .Split('&')
                .Select(i => i.Split(new [] {'='}, 2))
                .Where(i => i.Length > 1)
                .Select(i => new { key = i[0], value = HttpUtility.UrlDecode(i[1].Replace("+", "%2B")) })
                .ToList()
                .ForEach(i => _paramDict.Add(i.key, i.value));
        }

        /// <summary>
        /// Получить указанный <see cref="Int32"/> по его имени.
        /// </summary>
        /// <param name="key">Имя параметра.</param>
        /// <param name="defaultValue">Значение по умолчанию.</param>
        public int GetParam(string key, int defaultValue)
        {
            try
            {
                // A missing key makes Single throw and the catch returns the default. Keys are
                // compared case-sensitively. After Dispose the dictionary is null, so every lookup
                // also falls back to the default.
                var kvp = _paramDict.Single(i => i.Key == key);
                // Uses the current culture. Empty, non-numeric or out-of-range values return the
                // default.
                return int.Parse(kvp.Value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Получить указанный <see cref="Double"/> по его имени.
        /// </summary>
        /// <param name="key">Имя параметра.</param>
        /// <param name="defaultValue">Значение по умолчанию.</param>
        public double GetParam(string key, double defaultValue)
        {
            try
            {
                var kvp = _paramDict.Single(i => i.Key == key);
                // Invariant culture, so "1.5" always parses as 1.5 and "1,5" falls back to the
                // default.
                return double.Parse(kvp.Value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Получить указанный <see cref="String"/> по его имени.
        /// </summary>
        /// <param name="key">Имя параметра.</param>
        /// <param name="defaultValue">Значение по умолчанию.</param>
        public string GetParam(string key, string defaultValue)
        {
            try
            {
                var kvp = _paramDict.Single(i => i.Key == key);
                return kvp.Value;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Получить указанный <see cref="Boolean"/> по его имени.
        /// </summary>
        /// <param name="key">Имя параметра.</param>
        /// <param name="defaultValue">Значение по умолчанию.</param>
        public bool GetParam(string key, bool defaultValue)
        {
            try
            {
                var kvp = _paramDict.Single(i => i.Key == key);
                // Only "true" or "false" are accepted, in any letter case. "1" or "yes" return the
                // default.
                return bool.Parse(kvp.Value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Получить указанный <see cref="DateTime"/> по его имени.
        /// </summary>
        /// <param name="key">Имя параметра.</param>
        /// <param name="defaultValue">Значение по умолчанию.</param>
        public DateTime GetParam(string key, DateTime defaultValue)
        {
            try
            {
                var kvp = _paramDict.Single(i => i.Key == key);
                // Parsed with the current culture, so the accepted date formats depend on the
                // host's regional settings.
                return DateTime.Parse(kvp.Value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Получить указанный <see cref="DateTimeOffset"/> по его имени.
        /// </summary>
        /// <param name="key">Имя параметра.</param>
        /// <param name="defaultValue">Значение по умолчанию.</param>
        public DateTimeOffset GetParam(string key, DateTimeOffset defaultValue)
        {
            try
            {
                var kvp = _paramDict.Single(i => i.Key == key);
                return DateTimeOffset.Parse(kvp.Value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Получить указанный <see cref="TimeSpan"/> по его имени.
        /// </summary>
        /// <param name="key">Имя параметра.</param>
        /// <param name="defaultValue">Значение по умолчанию.</param>
        public TimeSpan GetParam(string key, TimeSpan defaultValue)
        {
            try
            {
                var kvp = _paramDict.Single(i => i.Key == key);
                return TimeSpan.Parse(kvp.Value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Получить указанный <see cref="Guid"/> по его имени.
        /// </summary>
        /// <param name="key">Имя параметра.</param>
        /// <param name="defaultValue">Значение по умолчанию.</param>
        public Guid GetParam(string key, Guid defaultValue)
        {
            try
            {
                var kvp = _paramDict.Single(i => i.Key == key);
                return Guid.Parse(kvp.Value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Распарсить URI запроса
        /// Напр: 
        /// test/7777/?param=str1&amp;param2=str2
        /// </summary>
        /// <param name="uri">URI</param>
        public static RequestParams Parse(string uri)
        {
            // The constructor is private, so this is the only way to get an instance.
            return new RequestParams(uri);
        }

        /// <summary>
        /// Освободить ресурсы
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing. The finalizer does the same work as Dispose because
            // 'disposing' is not checked. Afterwards Route is null and GetParam returns only
            // defaults.
            if (!_disposedValue)
            {
                _paramDict.Clear();
                _paramDict = null;
                Route = null;
                _disposedValue = true;
            }
        }

        /// <summary>
        /// Удалить экземпляр класса
        /// </summary>
        ~RequestParams()
        {
            Dispose(false);
        }

        /// <summary>
        /// Освободить ресурсы
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Prevents the finalizer from running Dispose a second time.
            GC.SuppressFinalize(this);
        }
    }
}
