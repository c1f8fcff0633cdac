/*
 * A minimal HTTP server on raw sockets. Start binds one listener per address and runs an accept
 * loop for each on the thread pool. Each accepted connection is handled on its own task: it reads
 * up to the end of the headers, takes the request target from the first line, parses it into
 * RequestParams, raises Route and passes the socket and parameters to the constructor's delegate.
 * That delegate replies through the Send methods, and the connection is closed afterwards, so each
 * connection serves one request. Failures raise Error and reply 400 where the socket still allows
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Handlers;

namespace Plugin.EvbeNor.App.WebServer.Base
{
    /// <summary>
    /// Сокетный HTTP/1.1 сервер: разбирает строку запроса и передаёт сокет клиента и параметры обработчику.
    /// </summary>
    public class WebServerEngine
    {
        #region Private fields
        /// <summary>
        /// Обработчик запроса.
        /// </summary>
        private readonly Action<Socket, RequestParams> _process;
        /// <summary>
        /// Слушающие сокеты.
        /// </summary>
        private readonly List<Socket> _listeners = new List<Socket>();
        #endregion

        #region Events
        /// <summary>
        /// Информационное сообщение сервера.
        /// </summary>
        public event EventHandler<InfoEventArgs> Info;
        /// <summary>
        /// Ошибка при обработке запроса.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;
        /// <summary>
        /// Получен запрос.
        /// </summary>
        public event EventHandler<RouteEventArgs> Route;
        #endregion

        #region Public constructors
        /// <summary>
        /// Создать сервер.
        /// </summary>
        /// <param name="process">Обработчик запроса.</param>
        public WebServerEngine(Action<Socket, RequestParams> process)
        {
            _process = process;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Начать слушать указанные адреса и порт.
        /// </summary>
        public void Start(IEnumerable<string> ips, int port)
        {
            // An unparsable address or a busy port throws partway through the loop. Listeners
            // started before it are already in _listeners, so Stop still closes them.
            foreach (var ip in ips)
            {
                var address = IPAddress.Parse(ip);
                var listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Lets a restart bind the same port while earlier connections are still in
                // TIME_WAIT.
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Bind(new IPEndPoint(address, port));
                // Up to 100 pending connections may queue before being accepted.
                listener.Listen(100);
                lock (_listeners) _listeners.Add(listener);
                Task.Run(() => AcceptLoop(listener));
                Info?.Invoke(this, new InfoEventArgs { Message = $"Web server started on {ip}:{port}" });
            }
        }

        /// <summary>
        /// Перестать слушать.
        /// </summary>
        public void Stop()
        {
            lock (_listeners)
            {
                // With no listeners, Stop returns without raising Info, so a second Stop, or a
                // Stop before Start, does nothing.
                if (!_listeners.Any()) return;
                // Closing a listener makes its pending AcceptAsync throw, which AcceptLoop takes
                // as the signal to return.
                _listeners.ForEach(listener => listener.Close());
                _listeners.Clear();
            }
            Info?.Invoke(this, new InfoEventArgs { Message = "Web server stopped" });
        }

        /// <summary>
        /// Ответить 200 с объектом в JSON.
        /// </summary>
        public void Send_Ok(Socket clientSocket, object content)
            => SendJson(clientSocket, "200 OK", content);

        /// <summary>
        /// Ответить 400 с объектом в JSON.
        /// </summary>
        public void Send_BadRequest(Socket clientSocket, object content)
            => SendJson(clientSocket, "400 Bad Request", content);

        /// <summary>
        /// Ответить 404 с объектом в JSON.
        /// </summary>
        public void Send_NotFound(Socket clientSocket, object content)
            => SendJson(clientSocket, "404 Not Found", content);

        /// <summary>
        /// Ответить 200 с указанным телом.
        /// </summary>
        public void SendOkResponse(Socket clientSocket, byte[] body, string contentType)
            => Send(clientSocket, "200 OK", body, contentType);
        #endregion

        #region Private methods
        /// <summary>
        /// Принимать подключения, пока сокет не закрыт.
        /// </summary>
        private async Task AcceptLoop(Socket listener)
        {
            while (true)
            {
                Socket clientSocket;
                try
                {
                    clientSocket = await listener.AcceptAsync();
                }
                catch (Exception)
                {
                    // Any accept failure, not only a closed listener, ends this loop for good.
                    return;
                }
                // Handling is not awaited, so a slow client does not delay further accepts.
                _ = Task.Run(() => Handle(clientSocket));
            }
        }

        /// <summary>
        /// Обработать запрос и закрыть подключение.
        /// </summary>
        private void Handle(Socket clientSocket)
        {
            try
            {
                // If a client sends nothing for 10 seconds, Receive throws and the request goes to
                // the 400 path below.
                clientSocket.ReceiveTimeout = 10000;
                // For "GET /getOrders?orderId=1 HTTP/1.1", the second word is
                // "/getOrders?orderId=1". An empty line or one without a space throws
                // IndexOutOfRangeException and is answered with 400.
                var target = ReadRequestLine(clientSocket).Split(' ')[1];
                using var requestParams = RequestParams.Parse(target.TrimStart('/'));
                Route?.Invoke(this, new RouteEventArgs { RequestParams = requestParams });
                _process(clientSocket, requestParams);
            }
            catch (Exception ex)
            {
                // Exceptions from reading, parsing, the Route handlers and _process all arrive
                // here. The 400 body carries the exception's type name and message.
                Error?.Invoke(this, new ErrorEventArgs { Exception = ex, Message = ex.Message });
                try
                {
                    Send_BadRequest(clientSocket, new TemplateResponce { Status = RestSharp.ResponseStatus.Error, Error = ex.GetType().Name, ErrorMessage = ex.Message });
                }
                catch (Exception)
                {
                    // Клиент уже отключился.
                }
            }
            finally
            {
                // Closed after every request, matching the Connection: close header that Send
                // writes.
                clientSocket.Close();
            }
        }

        /// <summary>
        /// Прочитать заголовки запроса и вернуть строку запроса.
        /// </summary>
        private static string ReadRequestLine(Socket clientSocket)
        {
            var request = new StringBuilder();
            var buffer = new byte[8192];
            // Reads until the blank line that ends the headers, or until the client closes. Any
            // request body is ignored.
            while (!request.ToString().Contains("\r\n\r\n"))
            {
                var count = clientSocket.Receive(buffer);
                if (count == 0) break;
                request.Append(Encoding.UTF8.GetString(buffer, 0, count));
            }
            // Only the first line is returned, for example "GET /x HTTP/1.1". If nothing was
            // received, it is the empty string.
            return request.ToString().Split("\r\n")[0];
        }

        /// <summary>
        /// Ответить с объектом в JSON.
        /// </summary>
        private static void SendJson(Socket clientSocket, string status, object content)
            => Send(clientSocket, status, Encoding.UTF8.GetBytes(content.ToJson()), "application/json; charset=utf-8");

        /// <summary>
        /// Записать ответ HTTP/1.1.
        /// </summary>
        private static void Send(Socket clientSocket, string status, byte[] body, string contentType)
        {
            // Content-Length counts the bytes of the already encoded body, not characters.
            var header = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            clientSocket.Send(header.Concat(body).ToArray());
        }
        #endregion
    }
}
