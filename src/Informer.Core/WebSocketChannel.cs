/*
 * Keeps a live websocket to the server's message hub and passes each incoming message to the data
 * service. Init must run before StartListener, because building the connection reads the client's
 * cookies and URI and the service's settings. In .NET Framework mode the socket connects straight
 * to the configured URL. Otherwise a negotiate POST first supplies a connection token, the scheme
 * is switched to ws or wss, and a JSON handshake is sent on open. On close it publishes a
 * disconnected state and retries every three seconds; past seven attempts it calls the data
 * service's Reconnect.
 */
using Informer.Core.Messages;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Authentication;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using SuperSocket.ClientEngine;
using WebSocket4Net;
using Task = System.Threading.Tasks.Task;
using System.Windows;


namespace Informer.Core
{
    public class WebSocketChannel
    {

        /// <summary>
        /// Вебсокет
        /// </summary>
        public WebSocket Websocket;

        /// <summary>
        /// Клиент BPM
        /// </summary>
        private BpmClient _bpmClient;

        /// <summary>
        /// Сервис для публикации сообщений в подписчиков
        /// </summary>
        private IPublishService _publishService;

        /// <summary>
        /// Сервис для работы с данными
        /// </summary>
        private IDataService _dataService;
        /// <summary>
        /// Counts reopen attempts since the last successful open. It is incremented before each
        /// retry in Closed and reset to zero in Opened.
        /// </summary>
        private int _reconnectCount;

        /// <summary>
        /// Filled by GetHubResponseAsync; only its connection token is read, to build the socket
        /// URL outside .NET Framework mode.
        /// </summary>
        private HubResponse _hubResponse;

        /// <summary>
        /// Инициализация вебсокера
        /// </summary>
        /// <param name="bpmClient">Клиент BPM</param>
        /// <param name="publishService">Сервис для публикации сообщений</param>
        /// <param name="dataService">Сервис для работы с данными</param>
        public void Init(BpmClient bpmClient, IPublishService publishService, IDataService dataService)
        {
            // These fields are read by CreateWebsocket and by every socket handler, so this call
            // must come before StartListener.
            _bpmClient = bpmClient;
            _dataService = dataService;
            _publishService = publishService;
        }
        /// <summary>
        /// Запуск вебсокета
        /// </summary>
        public void StartListener()
        {
            // Each call builds and wires a new socket. After Open, the result arrives through the
            // Opened, Error or Closed handlers.
            CreateWebsocket();
                    
            Websocket.Open();
        }
        private void Log(string responseText)
        {
            // When logging is on, appends one line to sockets.log in the configured log folder.
            if (_dataService.IsLogEnabled)
            {
                File.AppendAllText(Path.Combine(_dataService.LogPath, "sockets.log"), responseText + Environment.NewLine);
            }
        }

        /// <summary>
        /// Получаем ответ для подключения
        /// </summary>
        private async Task GetHubResponseAsync()
        {
            // Uses the BPM client's cookie container, so the negotiate request carries the session
            // cookies.
            HttpClient client = new HttpClient(new HttpClientHandler
            {
                CookieContainer = _bpmClient.Cookie
            });

            // Posts an empty body to the negotiate endpoint. A non-success status throws here and
            // reaches CreateWebsocket as an AggregateException from Wait.
            HttpResponseMessage response = await client.PostAsync(_dataService.UserSettings.WebSocketServiceUrl + "/negotiate?negotiateVersion=1", null);
            response.EnsureSuccessStatusCode();

            string responseString = await response.Content.ReadAsStringAsync();
            // Stores the reply; CreateWebsocket reads its connectionToken once Wait returns.
            _hubResponse = JsonConvert.DeserializeObject<HubResponse>(responseString);
        }
        

        /// <summary>
        /// Подключение вебсокета
        /// </summary>
        private void CreateWebsocket()
        {
            List<KeyValuePair<string, string>> cookiesList = new List<KeyValuePair<string, string>>();
            Uri bpmUri = new Uri(_bpmClient.BpmUri);

            //если не вызывать метод GetCookies, не будут отправлены куки в разных ваирнатах тут было пусто
            CookieCollection cookieCollection = _bpmClient.Cookie.GetCookies(bpmUri);
            // Logs the server URI and how many cookies were found for it.
            Log(bpmUri.ToString());
            Log(cookieCollection.Count.ToString());
            string wsServiceUri;
            // The configured URL is used as it stands only in .NET Framework mode; the other path
            // needs a successful negotiate call first.
            if (_dataService.IsNetFramework)
            {
                wsServiceUri = _dataService.UserSettings.WebSocketServiceUrl;
            }
            else
            {
                // Runs the async negotiate on the thread pool and blocks until it finishes, so
                // _hubResponse is set before the next line reads it.
                Task.Run(() => GetHubResponseAsync()).Wait();
                var pattern = "https?://";
                // Rewrites only the scheme, https to wss and http to ws, then appends ?id= and the
                // token; for example, an https hub URL becomes a wss URL carrying the token.
                wsServiceUri = Regex.Replace(_dataService.UserSettings.WebSocketServiceUrl, pattern, match => match.Value.StartsWith("https://") ? "wss://" : "ws://") + "?id=" + _hubResponse.connectionToken;                
            }
            
            // Copies each cookie as a name/value pair, the form the WebSocket constructor accepts.
            foreach (Cookie cookie in cookieCollection)
            {
                cookiesList.Add(new KeyValuePair<string, string>(cookie.Name, cookie.Value));
            }

            SslProtocols ssl;
            // TLS 1.1 and 1.2 are enabled only when the BPM URI, not the socket URL, uses https;
            // otherwise the protocol is None.
            if (bpmUri.Scheme == "https")
            {
                ssl = SslProtocols.Tls11 | SslProtocols.Tls12;
            }
            else ssl = SslProtocols.None;

            Log("wsServiceUri " + wsServiceUri);
            Websocket = new WebSocket(wsServiceUri, "", cookiesList, null, "", "",
                WebSocketVersion.None, null, ssl, 0) ;
            // Sends a ping every 10 seconds while the socket is open.
            Websocket.AutoSendPingInterval = 10;
            Websocket.EnableAutoSendPing = true;
            // Any exception from parsing or handling is swallowed, so one bad frame does not stop
            // later messages from being processed.
            Websocket.MessageReceived += (sender, eventArgs) =>
            {
                dynamic messageObject = null;
                try
                {
                    if (_dataService.IsNetFramework)
                    {
                        // A null result, as from a literal null frame, is skipped.
                        messageObject = JsonConvert.DeserializeObject<Message>(eventArgs.Message);
                        if (messageObject != null)
                        {
                            _dataService.HandleWebSocketMessage(messageObject);                                                
                        }
                    }
                    else
                    {
                        // Strips the 0x1E record separator before parsing. Frames without
                        // arguments are skipped, and only the first argument is handled.
                        messageObject = JsonConvert.DeserializeObject<FullMessage>(eventArgs.Message.Replace("\u001E",""));
                        if (messageObject.arguments != null)
                        {
                            _dataService.HandleWebSocketMessage(messageObject.arguments[0]);
                        }        
                    }
                }
                catch (Exception)
                {
                    //ignored
                }
            };
            Websocket.Closed += (sender, args) =>
            {
                if (_dataService.IsLogEnabled)
                {
                    Log("closed " + sender.ToString() + " " + JsonConvert.SerializeObject(args));
                }
                // Subscribers learn of the drop before any retry begins.
                _publishService.Publish(new WebSocketConnectionStateMessage(false));
                // After eight reopen attempts without an Opened event, every later close calls
                // Reconnect. The counter is not reset here, only in Opened.
                if (_reconnectCount > 7)
                {                    
                    _dataService.Reconnect();
                }
                else
                {
                    if (Websocket.State == WebSocketState.Closed)
                    {
                        // Blocks this event thread for three seconds before each attempt.
                        Thread.Sleep(3000);
                        _reconnectCount++;
                        try
                        {
                            // State is checked again after the wait, so an already open socket is
                            // not reopened.
                            if (Websocket.State != WebSocketState.Open)
                            {
                                Websocket.Open();
                            }                            
                        }
                        catch (Exception e)
                        {
                            // A failing Open shows a blocking error box with the exception
                            // message, and the counter stays incremented.
                            System.Windows.MessageBox.Show(e.Message, "Ошибка подключения сокетов",
                                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                        }
                       
                    }
                }                
            };
            // Errors are only logged here; reconnecting is left to the Closed handler.
            Websocket.Error += (sender, eventArgs) =>
            {
                if (_dataService.IsLogEnabled)
                {
                    Log("Error " + sender.ToString() + " " + JsonConvert.SerializeObject(eventArgs));
                }                
            };
            // Outside .NET Framework mode, a JSON protocol handshake ended by 0x1E is sent as the
            // first message. A successful open also clears the retry counter.
            Websocket.Opened += (sender, args) =>
            {
                _publishService.Publish(new WebSocketConnectionStateMessage(true));
                if (!_dataService.IsNetFramework)
                {
                    SendMessage("{\"protocol\":\"json\",\"version\":1}\x1e");
                }
                _reconnectCount = 0;
            };
        }

        /// <summary>
        /// Остановка вебсокета
        /// </summary>
        public void StopListener()
        {
            // Does nothing if StartListener never created a socket.
            Websocket?.Dispose();
        }

        /// <summary>
        /// Отправка сообщения
        /// </summary>
        /// <param name="message">Сообщение</param>
        public void SendMessage(string message)
        {
            // Throws a NullReferenceException if called before StartListener has created the
            // socket.
            Websocket.Send(message);
        }

        /// <summary>
        /// Holds the negotiate reply; only connectionToken is read, to build the socket URL.
        /// </summary>
        public class HubResponse
        {
            public string negotiateVersion { get; set; }

            public string connectionId { get; set; }

            public string connectionToken { get; set; }
        }
    }
}
