/*
 * Runs a TLS WebSocket server that serves one browser connection at a time and connects it to the
 * host application through delegate callbacks. The server is built lazily the first time the
 * WebSocketServer property is read, and each session behavior gets the owning instance through
 * Initialize. Incoming text frames are parsed into WebSocketMessage and passed to
 * OnBrowserMessage; replies go out through Send on the socket stored when a session opened. The
 * server and the active socket are static fields, so every instance of the class shares them.
 */
using Newtonsoft.Json;
using log4net;
using DraveNex.Models;
using DraveNex.Resources;
using System;
using System.Dynamic;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace DraveNex.Controllers
{
    public class WebSocket
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(WebSocket));

        private static WebSocketServer _WebSocketServer;
        private static WebSocketSharp.WebSocket _WebSocket;

        private WebSocketServer WebSocketServer
        {
            get
            {
                if (_WebSocketServer == null)
                {
                    try
                    {
                        // The second argument turns on TLS, so clients must connect over wss on
                        // port 8443.
                        _WebSocketServer = new WebSocketServer(8443, true);
                        _WebSocketServer.SslConfiguration.ServerCertificate = new X509Certificate2(Certificate.Root, "CERTIFICATE_PASSWORD");
                        _WebSocketServer.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                        // The initializer runs for each new session and binds it to the instance
                        // whose property read created the static server.
                        _WebSocketServer.AddWebSocketService<WebSocketRoot>("/", connect => connect.Initialize(this));
                    }
                    catch (Exception e)
                    {
                        log.Error("WebSocket Server Initialize failed " + e.Message);
                        // On failure the error is reported, and the property still returns
                        // whatever the field holds.
                        OnWebSocketError?.Invoke(e.Message);
                    }
                }
                return _WebSocketServer;
            }
        }

        public delegate void OnEvent();
        public delegate void OnMessageEvent(string action, TransactionMessage message);
        public delegate void OnTextEvent(string text);

        public OnEvent OnWebSocketStart;
        public OnEvent OnWebSocketStop;
        public OnTextEvent OnWebSocketError;

        public OnEvent OnBrowserConnect;
        public OnTextEvent OnBrowserDisconnect;
        public OnTextEvent OnBrowserError;
        public OnMessageEvent OnBrowserMessage;

        public void Start()
        {
            try
            {
                WebSocketServer.Start();
                // OnWebSocketStart is raised only when the server is listening after Start, so a
                // start that neither throws nor listens raises no event.
                if (WebSocketServer.IsListening)
                {
                    log.Info("WebSocket Server Started");
                    OnWebSocketStart?.Invoke();
                }
            }
            catch (Exception e)
            {
                log.Error("WebSocket Server Start failed " + e.Message);
                OnWebSocketError?.Invoke(e.Message);
            }
        }

        public void Stop()
        {
            // When the server is not listening, Stop does nothing and raises no event.
            if (WebSocketServer.IsListening)
            {
                try
                {
                    WebSocketServer.Stop();
                    log.Info("WebSocket Server Stopped");
                    OnWebSocketStop?.Invoke();
                }
                catch (Exception e)
                {
                    log.Error("WebSocket Server Stop failed " + e.Message);
                    OnWebSocketError?.Invoke(e.Message);
                }
            }
        }

        public bool IsListening()
        {
            return WebSocketServer.IsListening;
        }

        public void Send(string action, string message = "", bool status = true, dynamic json = null)
        {
            // When the server is not listening or no live browser socket is stored, the call
            // returns without sending anything.
            if (WebSocketServer.IsListening && _WebSocket != null && _WebSocket.IsAlive)
            {
                dynamic responseMessage = new ExpandoObject();
                responseMessage.status = status;
                responseMessage.action = action;
                responseMessage.message = message;
                if (json != null)
                {
                    // The payload is serialized to a string before being placed in the envelope.
                    // For example, json {a:1} arrives as "json":"{\"a\":1}", so the receiver must
                    // parse it a second time.
                    responseMessage.json = JsonConvert.SerializeObject(json);
                }
                string text = JsonConvert.SerializeObject(responseMessage);
                _WebSocket.Send(text);
            }
        }

        public class WebSocketRoot : WebSocketBehavior
        {
            private WebSocket WebSocket;

            public void Initialize(WebSocket WebSocket)
            {
                this.WebSocket = WebSocket;
                // The session ignores handshake extension requests such as compression.
                IgnoreExtensions = true;
            }
            
            protected override void OnOpen()
            {                
                // The new session is already counted here. The first browser sees a count of 1 and
                // is accepted. A second one sees 2, gets a status false "open" reply and is
                // closed.
                if (Sessions.Count > 1)
                {
                    log.Info("Too many connections " + Sessions.Count);
                    dynamic Response = new ExpandoObject();
                    Response.status = false;
                    Response.action = "open";
                    Response.message = "Too many connections";
                    Send(JsonConvert.SerializeObject(Response));
                    Context.WebSocket.Close();
                }
                else
                {
                    // Send replies through this static field, so each accepted connection replaces
                    // the socket used for outgoing messages.
                    _WebSocket = Context.WebSocket;
                    log.Info("Connection opened " + ID);
                    this.WebSocket.OnBrowserConnect?.Invoke();
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                if(e.WasClean)
                {
                    log.Info("Connection close " + e.Code);
                }
                else
                {
                    log.Error("Connection close " + e.Code);
                }

                // OnBrowserDisconnect is raised only when no sessions remain. Closing a rejected
                // extra connection while the accepted one stays counted raises no disconnect.
                if (Sessions.Count == 0)
                {
                    WebSocket.OnBrowserDisconnect?.Invoke(e.Code.ToString());
                }
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText)
                {
                    WebSocketMessage socketMessage = JsonConvert.DeserializeObject<WebSocketMessage>(e.Data);

                    // Messages with an empty action are dropped without any reply.
                    if (socketMessage.Action == "")
                    {
                        return;
                    }
                    
                    WebSocket.OnBrowserMessage?.Invoke(socketMessage.Action, socketMessage.Transaction);

                }
            }

            protected override void OnError(ErrorEventArgs e)
            {
                log.Error(e.Message);
                WebSocket.OnBrowserError?.Invoke(e.Message);
            }
        }
    }
}
