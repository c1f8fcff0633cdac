/*
 * Bridges a BeInTouch web socket to the plug-in's local HTTP server. Start connects synchronously,
 * with the restaurant code and key in the query string, then hands the socket to a background
 * receive loop. Each incoming message is treated as a request path and forwarded as a GET to the
 * first configured local address. The response body is sent back as one text message. Stop closes
 * the output side and disposes the socket, which ends the loop.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    /// <summary>
    /// Канал веб-сокета с BeInTouch: каждый полученный запрос выполняется на локальном сервере, ответ отправляется обратно.
    /// </summary>
    public class WebSocketHandlerOld
    {
        #region Private fields
        /// <summary>
        /// Клиент локального сервера.
        /// </summary>
        private static readonly HttpClient LocalClient = new HttpClient();
        /// <summary>
        /// Открытый веб-сокет.
        /// </summary>
        private ClientWebSocket _socket;
        #endregion

        #region Public methods
        /// <summary>
        /// Подключиться к веб-сокету BeInTouch и начать принимать запросы.
        /// </summary>
        /// <returns>Запущенный обработчик.</returns>
        public WebSocketHandlerOld Start()
        {
            // A null code or key becomes an empty value. Both are URL-escaped, so a code "a b" is
            // sent as restaurant=a%20b.
            var url = $"{PluginContext.BeInTouchConfig.WebSocketUrl}?restaurant={Uri.EscapeDataString(PluginContext.PluginConfig.RestaurantCode ?? string.Empty)}&key={Uri.EscapeDataString(PluginContext.PluginConfig.Key ?? string.Empty)}";
            var socket = new ClientWebSocket();
            // Blocks until the handshake finishes. If the connect fails, it throws here and
            // _socket keeps its previous value.
            socket.ConnectAsync(new Uri(url), CancellationToken.None).GetAwaiter().GetResult();

            _socket = socket;
            Task.Run(() => ReceiveLoop(socket));

            Log.Information("Web socket has been connected to {WebSocketUrl}", PluginContext.BeInTouchConfig.WebSocketUrl);
            return this;
        }

        /// <summary>
        /// Закрыть веб-сокет.
        /// </summary>
        public void Stop()
        {
            if (_socket == null) return;

            try
            {
                // Waits at most five seconds for the close frame to go out. The finally block
                // disposes the socket even if this throws.
                _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Stop", CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
            }
            finally
            {
                _socket.Dispose();
                _socket = null;
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Принимать запросы, пока сокет открыт.
        /// </summary>
        private static async Task ReceiveLoop(ClientWebSocket socket)
        {
            var buffer = new byte[8192];
            while (socket.State == WebSocketState.Open)
            {
                try
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        // A message longer than the 8192-byte buffer arrives in several receives,
                        // so chunks are appended until EndOfMessage.
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close) break;

                    var path = Encoding.UTF8.GetString(message.ToArray()).TrimStart('/');
                    using var response = await LocalClient.GetAsync($"http://{PluginContext.WebServerConfig.Ips[0]}:{PluginContext.WebServerConfig.Port}/{path}");
                    var body = await response.Content.ReadAsStringAsync();
                    await socket.SendAsync(Encoding.UTF8.GetBytes(body), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception ex) when (socket.State == WebSocketState.Open)
                {
                    // The filter catches errors only while the socket is open, so the loop logs
                    // them and goes on. Once the socket is closed or aborted, the exception
                    // escapes and ends the loop's task.
                    Log.Error(ex, "Web socket request failed: {ErrorMessage}", ex.Message);
                }
            }
        }
        #endregion
    }
}
